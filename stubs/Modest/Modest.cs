// Stand-in for the Modest Toolset's framework library (Modest.dll).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Modest.CommandLine;
using Modest.Modularity;

namespace Modest.Modularity
{
	public sealed class ComponentAttribute(string id, string name) : Attribute
	{
		public readonly Guid Id = new(id);
		public readonly string Name = name;
	}

	public sealed class MissingComponentException(Guid componentId) : Exception
	{
		public readonly Guid ComponentId = componentId;
	}

	public sealed class Components
	{
		public static readonly Components Instance = new();
		public readonly Dictionary<string, Guid> InputToolchains = new(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<Guid, object> instances = new();

		public void LoadPlugin(string file)
		{
			var path = Path.Combine(AppContext.BaseDirectory, file);
			if (!File.Exists(path)) return;
			foreach (var type in Assembly.LoadFrom(path).GetTypes()) {
				var attribute = type.GetCustomAttribute<ComponentAttribute>();
				if (attribute == null) continue;
				if ((instances[attribute.Id] = Activator.CreateInstance(type)) is IInputToolchain) InputToolchains[attribute.Name] = attribute.Id;
			}
		}

		public object GetRequired(Guid id)
		{
			return instances.TryGetValue(id, out var instance) ? instance : throw new MissingComponentException(id);
		}
	}
}

namespace Modest.CommandLine
{
	public interface IParameterObject
	{
		void Load(IParameterObject parameters);
		object Clone();
	}

	public abstract class ParameterObject : IParameterObject
	{
		private readonly Dictionary<string, string> errors = new();

		public string this[string name]
		{
			set { errors[name] = value; }
		}

		public string Error
		{
			get { return string.Join(" ", errors.Values.OfType<string>()); }
		}

		protected virtual void OnPropertyChanged(string propertyName) { }
		public abstract void Load(IParameterObject parameters);
		public abstract object Clone();
	}

	public sealed class ParameterAttribute(string name) : Attribute
	{
		public readonly string Name = name;
		public string Shortcut, Placeholder;
		public bool AllowMultipleValues;
	}

	public sealed class InputToolchainAttribute : Attribute
	{
	}

	public sealed class CommandLineParser(Type[] types)
	{
		private readonly PropertyInfo[] properties = types.SelectMany(t => t.GetProperties()).Where(p => p.IsDefined(typeof(ParameterAttribute))).ToArray();

		private static ParameterAttribute Parameter(PropertyInfo property)
		{
			return property.GetCustomAttribute<ParameterAttribute>();
		}

		public void Parse(IParameterObject target, string[] args)
		{
			var files = new List<string>();
			for (var i = 0; i < args.Length; i++) {
				var arg = args[i];
				var property = properties.FirstOrDefault(p => Parameter(p).Name != null && (arg == "--" + Parameter(p).Name || arg == "-" + Parameter(p).Shortcut));
				if (!arg.StartsWith('-')) {
					files.Add(arg);
				} else if (property == null) {
					throw new ParsingException("Unknown option \"" + arg + "\".");
				} else if (property.PropertyType == typeof(bool)) {
					property.SetValue(target, true);
				} else if (++i == args.Length) {
					throw new ParsingException("Missing value for option \"" + arg + "\".");
				} else {
					property.SetValue(target, Parameter(property).AllowMultipleValues ? ((string[])property.GetValue(target) ?? []).Append(args[i]).ToArray() : Convert(property, args[i], arg));
				}
			}
			if (files.Count > 0) properties.First(p => Parameter(p).Name == null).SetValue(target, files.ToArray());
		}

		private static object Convert(PropertyInfo property, string text, string option)
		{
			var type = property.PropertyType;
			try {
				if (property.IsDefined(typeof(InputToolchainAttribute)) && Components.Instance.InputToolchains.TryGetValue(text, out var id)) return id;
				if (type == typeof(Guid)) return Guid.Parse(text);
				if (type.IsEnum) return Enum.Parse(type, text, true);
				if (type == typeof(FileInfo) || type == typeof(DirectoryInfo)) return Activator.CreateInstance(type, text);
				return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
			} catch (Exception) {
				throw new ParsingException("Invalid value \"" + text + "\" for option \"" + option + "\".");
			}
		}

		public void PrintUsageInformation()
		{
			Console.WriteLine("Usage: " + CommandLineHelper.ExecutableName + " [options] files");
			foreach (var type in types) Console.WriteLine(type.GetCustomAttribute<DescriptionAttribute>().Description);
			foreach (var property in properties) {
				var parameter = Parameter(property);
				var value = property.GetCustomAttribute<DefaultValueAttribute>()?.Value;
				if (parameter.Name == null) continue;
				Console.WriteLine("  --{0}{1}{2}\n      {3}{4}", parameter.Name, parameter.Shortcut == null ? "" : ", -" + parameter.Shortcut, parameter.Placeholder == null ? "" : " <" + parameter.Placeholder + ">",
					property.GetCustomAttribute<DescriptionAttribute>().Description, value == null ? "" : " Default: " + System.Convert.ToString(value, CultureInfo.InvariantCulture) + ".");
			}
		}

		public sealed class ParsingException(string message) : Exception(message)
		{
		}
	}

	public static class CommandLineHelper
	{
		public static string ExecutableName
		{
			get { return AppDomain.CurrentDomain.FriendlyName; }
		}

		public static bool CanReadFile(string file)
		{
			try {
				File.OpenRead(file).Dispose();
				return true;
			} catch (Exception) {
				return false;
			}
		}

		public static IInputToolchain SelectInputToolchain(string[] files)
		{
			var toolchain = Components.Instance.InputToolchains.Values.Select(Components.Instance.GetRequired).OfType<IInputToolchain>().FirstOrDefault(t => files?.All(f => Path.GetExtension(f) == t.FileExtension) == true);
			if (toolchain == null) Console.Error.WriteLine((files == null ? "No input files specified." : "No input toolchain for " + string.Join(", ", files) + ".") + "\nUse " + ExecutableName + " --help to show usage information.");
			return toolchain;
		}

		public static void UsingInputStreams(string[] files, Action<Stream[]> action)
		{
			var streams = files.Select(File.OpenRead).ToArray();
			try {
				action(streams);
			} finally {
				foreach (var stream in streams) stream.Dispose();
			}
		}

		public static void BindToConsole(OperationState state)
		{
			state.Changed += () => Console.Error.WriteLine("{0} {1:0%}", state.Status, state.Progress);
		}
	}
}

namespace Modest
{
	public interface IInputToolchain
	{
		string FileExtension { get; }
		IParameterObject GetDefaultInputParameters();
		IModel Load(IParameterObject parameters, Stream[] streams, IEnumerable<string> fileNames, OperationState state, IErrorHandler errors);
	}

	public interface IModel
	{
		string OriginalDocument { get; }
		IDictionary<string, Type> Constants { get; }
		StateSpace Explore(Experiment experiment, CancellationToken token);
	}

	public sealed class StateSpace
	{
		public string[] Names;
		public readonly List<int[]> States = new();
		public readonly List<(int Target, double Probability)[][]> Choices = new();
		public readonly List<(string Name, bool Maximum, Func<int[], bool> Goal)> Properties = new();
	}

	public interface IAnalysisToolchain
	{
		Guid AnalysisEngine { get; }
		IDictionary<string, Type> GetExperimentParameters(IParameterObject parameters, IModel model);
		IAnalysisResults Analyze(IParameterObject parameters, IModel model, Experiment[] experiments, OperationState state, IErrorHandler errors);
	}

	public interface IAnalysisEngine
	{
		EngineParameters EngineParameters { get; }
	}

	public sealed class EngineParameters : Dictionary<string, object>
	{
		public void SetValue(string name, object value)
		{
			this[name] = value;
		}
	}

	public interface IAnalysisResults
	{
		void WriteResults(StreamWriterTextStream output);
	}

	public sealed class StreamWriterTextStream(TextWriter writer)
	{
		public void WriteLine(string line)
		{
			writer.WriteLine(line);
		}
	}

	public sealed class DocumentLocation(string document, int line = 0, int column = 0)
	{
		public override string ToString()
		{
			return line == 0 ? document : document + "(" + line + "," + column + ")";
		}
	}

	public interface IErrorHandler
	{
		void Error(DocumentLocation location, string message);
		IErrorHandler GetLocationErrorHandler(DocumentLocation location, Guid source);
	}

	public sealed class ConsoleOutputHandler(DocumentLocation fallback) : IErrorHandler
	{
		public static readonly ConsoleOutputHandler Instance = new(null);

		public void Error(DocumentLocation location, string message)
		{
			Console.Error.WriteLine((location ?? fallback) + ": error: " + message);
		}

		public IErrorHandler GetLocationErrorHandler(DocumentLocation location, Guid source)
		{
			return new ConsoleOutputHandler(location);
		}

		public void WriteResults(IAnalysisResults results)
		{
			results.WriteResults(new StreamWriterTextStream(Console.Out));
		}
	}

	public sealed class OperationState(CancellationToken token, int interval)
	{
		private readonly Stopwatch watch = Stopwatch.StartNew();
		private OperationState parent;
		private double weight, progress;
		private string status;

		public event Action Changed;
		public CancellationToken CancellationToken { get; } = token;

		public string Status
		{
			get { return status; }
			set {
				status = value;
				parent?.Status = value;
				Report(true);
			}
		}

		public double Progress
		{
			get { return progress; }
			set {
				parent?.Progress += (value - progress) * weight;
				progress = value;
				Report(false);
			}
		}

		public OperationState[] Bind(float[] weights)
		{
			return weights.Select(w => new OperationState(CancellationToken, interval) { parent = this, weight = w / weights.Sum() }).ToArray();
		}

		public void MarkCompleted()
		{
			this.Changed = null;
		}

		private void Report(bool now)
		{
			if (!now && watch.ElapsedMilliseconds < interval) return;
			watch.Restart();
			Changed?.Invoke();
		}
	}

	public sealed class Experiment : Dictionary<string, object>
	{
		public override string ToString()
		{
			return string.Join(", ", this.Select(entry => entry.Key + "=" + System.Convert.ToString(entry.Value, CultureInfo.InvariantCulture)));
		}

		public static Experiment[] Parse(IDictionary<string, Type> parameters, string[] strings, CultureInfo culture, IErrorHandler errors)
		{
			var name = "";
			try {
				return (strings ?? [""]).Select(text => {
					var experiment = new Experiment();
					foreach (var parts in text.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(a => a.Split('=', 2))) experiment[name = parts[0].Trim()] = System.Convert.ChangeType(parts[1].Trim(), parameters[name], culture);
					name = parameters.Keys.FirstOrDefault(k => !experiment.ContainsKey(k));
					return name == null ? experiment : throw new ArgumentException();
				}).ToArray();
			} catch (KeyNotFoundException) {
				errors.Error(null, "Unknown constant \"" + name + "\".");
			} catch (ArgumentException) {
				errors.Error(null, "No value given for constant \"" + name + "\".");
			} catch (Exception) {
				errors.Error(null, "Invalid value for constant \"" + name + "\".");
			}
			return null;
		}
	}
}
