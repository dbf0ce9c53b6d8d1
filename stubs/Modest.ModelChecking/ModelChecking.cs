// Stand-in for the Modest Toolset's model-checking plug-in (Modest.ModelChecking.dll): the analysis parameters.
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using Modest.CommandLine;

namespace Modest.ModelChecking
{
	public enum MDPAnalysisTechnique { ValueIteration }

	public enum ConvergenceMode { RelativeError, AbsoluteError }

	public enum CompressionMode { Default, None }

	public sealed class ModelCheckingAnalysisToolchain
	{
		public abstract class AnalysisParams : ParameterObject
		{
			private static readonly PropertyInfo[] Properties = typeof(AnalysisParams).GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);

			protected AnalysisParams() { }

			protected AnalysisParams(AnalysisParams other)
			{
				this.Load(other);
			}

			protected AnalysisParams(SerializationInfo information, StreamingContext context)
			{
				foreach (var property in Properties) property.SetValue(this, information.GetValue(property.Name, property.PropertyType));
			}

			public bool FlattenModel { get; set; }
			public double ResidualProbability { get; set; } = 0.05;
			public MDPAnalysisTechnique AnalysisTechnique { get; set; }
			public ConvergenceMode ConvergenceMode { get; set; }
			public double ConvergenceEpsilon { get; set; } = 1e-6;
			public int MaximumValueIterationCount { get; set; }
			public int MaximumValueIterationTime { get; set; }
			public bool FixDeadlocks { get; set; } = true;
			public bool EnableProb0Precomputation { get; set; }
			public bool EnableProb1Precomputation { get; set; }
			public bool EnablePartitioning { get; set; }
			public string PartitioningPropertyName { get; set; }
			public DirectoryInfo StorageLocation { get; set; }
			public CompressionMode StorageCompressionMode { get; set; }

			public override void Load(IParameterObject parameters)
			{
				foreach (var property in Properties) property.SetValue(this, property.GetValue(parameters));
			}

			public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
			{
				foreach (var property in Properties) info.AddValue(property.Name, property.GetValue(this));
			}
		}
	}
}
