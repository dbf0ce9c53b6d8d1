// Stand-in for the Modest Toolset's model-checking plug-in (Modest.ModelChecking.dll).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Modest.CommandLine;
using Modest.Modularity;

namespace Modest.ModelChecking;

/// <summary>
/// Value iteration is the only technique in this stub's enum, whereas mcsta also offers further
/// techniques, such as interval iteration.
/// </summary>
public enum MDPAnalysisTechnique { ValueIteration }

public enum ConvergenceMode { RelativeError, AbsoluteError }

public enum CompressionMode { Default, None }

[Component("91BA9FE8-149D-49CC-A180-3FD5DD846098", "mcsta")]
public sealed class ModelCheckingAnalysisToolchain : IAnalysisToolchain
{
	public Guid AnalysisEngine
	{
		get { return new Guid("5C1F7E2A-8B3D-4A96-B0E4-2D7F9A1C6E38"); }
	}

	public IDictionary<string, Type> GetExperimentParameters(IParameterObject parameters, IModel model)
	{
		return model.Constants;
	}

	public IAnalysisResults Analyze(IParameterObject parameters, IModel model, Experiment[] experiments, OperationState state, IErrorHandler errors)
	{
		var engine = (ValueIterationEngine)Components.Instance.GetRequired(AnalysisEngine);
		var results = new AnalysisResults();
		try {
			foreach (var experiment in experiments) {
				state.Status = "Exploring...";
				results.Add(("Experiment " + experiment).Trim() + ":");
				engine.Analyze(model.Explore(experiment, state.CancellationToken), (AnalysisParams)parameters, state, results);
				state.Progress += 1.0 / experiments.Length;
			}
			return results;
		} catch (OperationCanceledException) {
			Console.Error.WriteLine("Cancelled.");
		} catch (InvalidOperationException ex) {
			errors.Error(new DocumentLocation(model.OriginalDocument), ex.Message);
		}
		return null;
	}

	public abstract class AnalysisParams : ParameterObject
	{
		private static readonly PropertyInfo[] Properties = typeof(AnalysisParams).GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);

		protected AnalysisParams() { }

		protected AnalysisParams(AnalysisParams other)
		{
			Load(other);
		}

		protected AnalysisParams(SerializationInfo information, StreamingContext context)
		{
			foreach (var property in Properties) property.SetValue(this, information.GetValue(property.Name, property.PropertyType));
		}

		/// <summary>
		/// The engine here reads only FixDeadlocks, the two precomputation switches,
		/// ConvergenceMode, ConvergenceEpsilon and the two iteration limits. FlattenModel,
		/// ResidualProbability, AnalysisTechnique, the partitioning settings and the storage
		/// settings are stored and copied but have no effect in this stub.
		/// </summary>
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

public sealed class AnalysisResults : List<string>, IAnalysisResults
{
	public void WriteResults(StreamWriterTextStream output)
	{
		foreach (var line in this) output.WriteLine(line);
	}
}

[Component("5C1F7E2A-8B3D-4A96-B0E4-2D7F9A1C6E38", "ValueIteration")]
public sealed class ValueIterationEngine : IAnalysisEngine
{
	public EngineParameters EngineParameters { get; } = new();

	public void Analyze(StateSpace space, ModelCheckingAnalysisToolchain.AnalysisParams settings, OperationState state, List<string> results)
	{
		var choices = space.Choices;
		var count = choices.Count;
		for (var s = 0; s < count; s++) {
			if (choices[s].Length > 0) continue;
			if (!settings.FixDeadlocks) throw new InvalidOperationException("Deadlock in state " + string.Join(", ", space.Names.Zip(space.States[s], (n, v) => n + "=" + v)) + ".");
			choices[s] = [[(s, 1.0)]];
		}
		bool[] Fix(bool[] start, Func<int, bool[], bool> rule)
		{
			var set = (bool[])start.Clone();
			for (var changed = true; changed;) changed = Enumerable.Range(0, count).Count(s => !set[s] && rule(s, set) && (set[s] = true)) > 0;
			return set;
		}
		var options = new ParallelOptions { MaxDegreeOfParallelism = (int)EngineParameters["ThreadCount"] is var threads && threads > 0 ? threads : -1, CancellationToken = state.CancellationToken };
		var iterations = 0;
		foreach (var (name, maximum, isGoal) in space.Properties) {
			state.Status = "Checking " + name + "...";
			var goal = space.States.Select(isGoal).ToArray();
			var positive = settings.EnableProb0Precomputation || settings.EnableProb1Precomputation ? Fix(goal, (s, r) => maximum ? choices[s].Any(c => c.Any(t => r[t.Target])) : choices[s].All(c => c.Any(t => r[t.Target]))) : null;
			var one = goal;
			if (settings.EnableProb1Precomputation && maximum) {
				var all = positive;
				while (!all.SequenceEqual(one = Fix(goal, (s, r) => choices[s].Any(c => c.All(t => all[t.Target]) && c.Any(t => r[t.Target]))))) all = one;
			} else if (settings.EnableProb1Precomputation) {
				one = Fix(positive.Select(p => !p).ToArray(), (s, r) => !goal[s] && choices[s].Any(c => c.Any(t => r[t.Target]))).Select(r => !r).ToArray();
			}
			var known = Enumerable.Range(0, count).Select(s => one[s] || settings.EnableProb0Precomputation && !positive[s]).ToArray();
			var values = one.Select(o => o ? 1.0 : 0).ToArray();
			var watch = Stopwatch.StartNew();
			for (var (error, done) = (double.PositiveInfinity, 0); error >= settings.ConvergenceEpsilon; done++, iterations++) {
				if (settings.MaximumValueIterationCount > 0 && done >= settings.MaximumValueIterationCount || settings.MaximumValueIterationTime > 0 && watch.Elapsed.TotalSeconds >= settings.MaximumValueIterationTime) {
					Console.Error.WriteLine("Warning: " + name + " did not converge.");
					break;
				}
				var old = values;
				var next = values = (double[])values.Clone();
				Parallel.For(0, count, options, s => {
					var sums = choices[s].Select(c => c.Sum(t => t.Probability * old[t.Target]));
					if (!known[s]) next[s] = maximum ? sums.Max() : sums.Min();
				});
				error = Enumerable.Range(0, count).Max(s => Math.Abs(next[s] - old[s]) / (settings.ConvergenceMode == ConvergenceMode.AbsoluteError || next[s] == 0 ? 1 : next[s]));
			}
			results.Add("  " + name + ": " + values[0].ToString(CultureInfo.InvariantCulture));
		}
		if ((bool)EngineParameters["CollectDiagnostics"]) results.AddRange(["  states: " + count, "  transitions: " + choices.Sum(c => c.Sum(d => d.Length)), "  iterations: " + iterations]);
	}
}
