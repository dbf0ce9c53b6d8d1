/*
 * Runs exhaustive model checking from the command line. Main loads the plugin assemblies and
 * parses the arguments into McstaParams, then Run loads the model through an input toolchain and
 * AnalyseModel hands it to a fixed analysis toolchain and its engine. Components are found by Guid
 * through the shared Components singleton, and diagnostics go through the shared
 * ConsoleOutputHandler. Progress is tracked by one OperationState split into a loading step and an
 * analysis step. McstaParams checks its own values as they are assigned, and Run stops before any
 * work if an error was recorded.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.Contracts;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security;
using System.Text;
using System.Threading;
using Modest;
using Modest.CommandLine;
using Modest.Modularity;
using Modest.ModelChecking;

namespace Modest.Executables.Mcsta
{
	internal sealed class Program
	{
		/// <summary>
		/// Plugins are loaded before anything else so that components requested later by Guid
		/// (input toolchain, analysis toolchain, engine) can be found. A component that is still
		/// missing surfaces as the MissingComponentException caught around Run.
		/// </summary>
		private static void Main(string[] args)
		{
			var manager = Modest.Modularity.Components.Instance;

			manager.LoadPlugin("Modest.Language.dll");
			manager.LoadPlugin("Modest.Automaton.dll");
			manager.LoadPlugin("Modest.GuardedCommands.dll");
			manager.LoadPlugin("Modest.Uppaal.dll");
			manager.LoadPlugin("Modest.ModelChecking.dll");

			var program = new Program();

			var parameters = new McstaParams();
			var parser = new CommandLine.CommandLineParser(new[] { typeof(McstaParams) });
			try {
				// Parsing fills the existing parameters object. A ParsingException prints its
				// message and the --help hint, and the program exits without running anything.
				parser.Parse(parameters, args);
			} catch (CommandLine.CommandLineParser.ParsingException ex) {
				UsageError(ex.Message);
				return;
			}

			// Help takes precedence: when it is requested, Run is skipped even if other options
			// were given.
			if (parameters.ShowHelp) {
				parser.PrintUsageInformation();
			} else {
				try {
					program.Run(parameters);
				} catch (MissingComponentException ex) {
					// Only the executable's base name is printed; for a name such as mcsta.exe,
					// GetFileNameWithoutExtension gives mcsta.
					Console.Error.WriteLine("Error: Could not load component, check your {0} installation.", Path.GetFileNameWithoutExtension(CommandLineHelper.ExecutableName));
					Console.Error.WriteLine("       Missing component is {0}.", ex.ComponentId.ToString());
				}
			}
		}

		/// <summary>
		/// Because of Conditional("DEBUG"), calls to this method are removed entirely from builds
		/// without the DEBUG symbol.
		/// </summary>
		[Conditional("DEBUG")]
		private static void DebugReadKey()
		{
			Console.WriteLine("Press any key to continue.");
			Console.ReadKey();
		}

		/// <summary>
		/// Writes the message to standard error, followed by a pointer to --help.
		/// </summary>
		private static void UsageError(string message)
		{
			Console.Error.WriteLine(message);
			Console.Error.WriteLine("Use " + CommandLineHelper.ExecutableName + " --help to show usage information.");
		}

		private void Run(McstaParams parameters)
		{
			var errors = ConsoleOutputHandler.Instance;

			// Validation messages recorded by McstaParams are checked before a toolchain is chosen
			// or any file is opened.
			if (!string.IsNullOrEmpty(parameters.Error)) {
				UsageError(parameters.Error);
				return;
			}

			IInputToolchain inputToolchain;
			// Guid.Empty means no --input option was given, so the toolchain is picked from the
			// input file names. A null result from either branch ends the run quietly here.
			if (parameters.InputFormalism == Guid.Empty) {
				inputToolchain = CommandLineHelper.SelectInputToolchain(parameters.InputFiles);
			} else {
				inputToolchain = (IInputToolchain)Modest.Modularity.Components.Instance.GetRequired(parameters.InputFormalism);
			}
			if (inputToolchain == null) return;

			var cts = new CancellationTokenSource();
			// Ctrl+C cancels the token instead of killing the process. Setting e.Cancel to true
			// keeps the process alive, so the loading and analysis steps can observe the
			// cancellation.
			Console.CancelKeyPress += (sender, e) => { cts.Cancel(); e.Cancel = true; };

			var publicOperationState = new OperationState(cts.Token, 500) { Status = "Initialising..." };
			// Splits progress into two steps, indexed 0 for loading and 1 for analysis. The values
			// 3 and 97 are given as the steps' shares.
			var stepOperationState = publicOperationState.Bind(new float[] { 3f, 97f });
			CommandLineHelper.BindToConsole(publicOperationState);

			var inputParams = inputToolchain.GetDefaultInputParameters();
			IModel model = null;

			// The model is assigned inside the callback and captured from the outer scope. It
			// stays null if loading did not produce one, and Run then returns below.
			CommandLineHelper.UsingInputStreams(parameters.InputFiles, (streams) => {
				model = inputToolchain.Load(
					inputParams,
					streams,
					parameters.InputFiles.Select(p => Path.GetFileName(p)),
					stepOperationState[0],
					errors);
			});

			if (model == null) return;

			// A null result means the experiments could not be parsed; see AnalyseModel.
			var analysisResults = AnalyseModel(model, parameters, stepOperationState[1], errors);

			// Progress is forced to 1 and the status set to "Done." only on success.
			if (analysisResults != null) {
				publicOperationState.Progress = 1;
				publicOperationState.Status = "Done.";
			}

			// MarkCompleted is called whether or not analysis succeeded, so the progress operation
			// always ends.
			publicOperationState.MarkCompleted();

			if (analysisResults != null) {
				// Results are written to the console after the operation is marked completed.
				ConsoleOutputHandler.Instance.WriteResults(analysisResults);

				if (parameters.OutputFile != null) {
					// FileInfo caches the file's state from when it was created during argument
					// parsing. Refresh makes that state current before opening.
					parameters.OutputFile.Refresh();
					// FileMode.Create truncates an existing file. FileMode.CreateNew throws if the
					// file already exists, and the catch below reports that error. So without -Y,
					// an existing output file is left untouched.
					FileMode outputFileMode = parameters.OverwriteOutput ? FileMode.Create : FileMode.CreateNew;
					try {
						// FileShare.None opens the file exclusively while the results are written.
						using (var outputFileStream = parameters.OutputFile.Open(outputFileMode, FileAccess.Write, FileShare.None)) {
							using (var outputFileStreamWriter = new StreamWriter(outputFileStream, Encoding.UTF8)) {
								// The writer is disposed before the stream, which flushes the
								// UTF-8 text into the file.
								analysisResults.WriteResults(new StreamWriterTextStream(outputFileStreamWriter));
							}
						}
					} catch (Exception ex) {
						Console.Error.WriteLine("Error writing results to file: " + ex.Message);
					}
				}
			}
		}

		/// <summary>
		/// Resolves the analysis toolchain by a fixed Guid and parses the experiments from the -E
		/// strings. It then configures the toolchain's engine and runs the analysis. Returns null
		/// without analysing if experiment parsing fails.
		/// </summary>
		private IAnalysisResults AnalyseModel(IModel model, McstaParams parameters, OperationState operationState, IErrorHandler errors)
		{
			// The same Guid selects the toolchain and tags errors from experiment parsing as
			// coming from it.
			var toolchainId = new Guid("91BA9FE8-149D-49CC-A180-3FD5DD846098");
			var analysisTool = (IAnalysisToolchain)Modest.Modularity.Components.Instance.GetRequired(toolchainId);

			// The invariant culture makes numbers parse the same on every locale: -E "D=3.0" reads
			// 3.0 even where the comma is the decimal separator. Parse errors are reported against
			// the model's original document.
			var experiments = Experiment.Parse(
				analysisTool.GetExperimentParameters(parameters, model),
				parameters.Experiments,
				CultureInfo.InvariantCulture,
				errors.GetLocationErrorHandler(new DocumentLocation(model.OriginalDocument), toolchainId)
			);
			if (experiments == null) return null;

			var analysisEngine = (IAnalysisEngine)Modest.Modularity.Components.Instance.GetRequired(analysisTool.AnalysisEngine);
			// Engine settings come straight from the command line. ThreadCount 0 is passed through
			// unchanged.
			analysisEngine.EngineParameters.SetValue("CollectDiagnostics", parameters.CollectDiagnostics);
			analysisEngine.EngineParameters.SetValue("ThreadCount", parameters.ThreadCount);

			return analysisTool.Analyze(parameters, model, experiments, operationState, errors);
		}

		/// <summary>
		/// Options for this tool. The class adds its own fields for input, output and run control.
		/// It redeclares many base AnalysisParams properties with new only to attach command-line
		/// attributes; those values are still stored in the base.
		/// </summary>
		[DefaultProperty("InputFile")]
		[Description("Performs exhaustive model checking for networks of STA, PTA or MDP.")]
		private class McstaParams : ModelCheckingAnalysisToolchain.AnalysisParams
		{
			private string[] inputFiles;
			private Guid inputFormalism;
			private bool showHelp;
			private string[] experiments;
			private bool collectDiagnostics;
			private int threadCount;
			private FileInfo outputFile;
			private bool overwriteOutput;

			public McstaParams() { }
			public McstaParams(McstaParams other) : base(other) { }
			/// <summary>
			/// Rebuilds the object from serialized data using the keys written by GetObjectData.
			/// Values go through the property setters, so validation in OnPropertyChanged runs for
			/// them. A null or empty outputFile string becomes a null OutputFile.
			/// </summary>
			public McstaParams(SerializationInfo information, StreamingContext context)
				: base(information, context)
			{
				this.InputFiles = (string[])information.GetValue("inputFiles", typeof(string[]));
				this.InputFormalism = (Guid)information.GetValue("inputFormalism", typeof(Guid));
				this.ShowHelp = information.GetBoolean("showHelp");
				this.Experiments = (string[])information.GetValue("experiments", typeof(string[]));
				this.CollectDiagnostics = information.GetBoolean("collectDiagnostics");
				this.ThreadCount = information.GetInt32("threadCount");
				
				var outputFileName = information.GetString("outputFile");
				this.OutputFile = string.IsNullOrEmpty(outputFileName) ? null : new FileInfo(outputFileName);
				
				this.OverwriteOutput = information.GetBoolean("overwriteOutput");
			}

			/// <summary>
			/// Key names here must match those read by the deserialization constructor. OutputFile
			/// is stored as its full path string, or null when no output file was set.
			/// </summary>
			public override void GetObjectData(SerializationInfo info, StreamingContext context)
			{
				base.GetObjectData(info, context);
				info.AddValue("inputFiles", inputFiles);
				info.AddValue("inputFormalism", inputFormalism);
				info.AddValue("showHelp", showHelp);
				info.AddValue("experiments", experiments);
				info.AddValue("collectDiagnostics", collectDiagnostics);
				info.AddValue("threadCount", threadCount);
				info.AddValue("outputFile", (outputFile == null) ? null : outputFile.FullName);
				info.AddValue("overwriteOutput", overwriteOutput);
			}

			/// <summary>
			/// Accepts only another McstaParams: null throws ArgumentNullException and any other
			/// type throws ArgumentException. The base values are loaded first, then each field is
			/// copied through its setter so change notification and validation run. Arrays are
			/// shared by reference, not copied.
			/// </summary>
			public override void Load(IParameterObject parameters)
			{
				if (parameters == null) throw new ArgumentNullException("parameters");

				var otherParameters = parameters as McstaParams;
				if (otherParameters == null) throw new ArgumentException();

				base.Load(parameters);
				this.InputFiles = otherParameters.inputFiles;
				this.InputFormalism = otherParameters.inputFormalism;
				this.ShowHelp = otherParameters.showHelp;
				this.Experiments = otherParameters.experiments;
				this.CollectDiagnostics = otherParameters.collectDiagnostics;
				this.ThreadCount = otherParameters.threadCount;
				this.OutputFile = otherParameters.outputFile;
				this.OverwriteOutput = otherParameters.overwriteOutput;
			}

			public override object Clone()
			{
				return new McstaParams(this);
			}

			[Browsable(true)]
			[Category("Input")]
			[global::Modest.CommandLine.Parameter(null, Placeholder = "files"), Description("Specifies the input files.")]
			public string[] InputFiles
			{
				get { return inputFiles; }
				set {
					// The array comparison is by reference, so assigning a new array with the same
					// contents still raises the change notification and re-runs file validation.
					if (inputFiles != value) {
						inputFiles = value;
						this.OnPropertyChanged("InputFiles");
					}
				}
			}

			[Browsable(true)]
			[Category("Input")]
			[global::Modest.CommandLine.Parameter("input", Shortcut = "I"), global::Modest.CommandLine.InputToolchain]
			[Description("The input formalism to use. If omitted, the input formalism is selected based on the input file names.")]
			public Guid InputFormalism
			{
				get { return inputFormalism; }
				set {
					if (inputFormalism != value) {
						inputFormalism = value;
						this.OnPropertyChanged("InputFormalism");
					}
				}
			}

			/// <summary>
			/// Redeclared only to expose the base setting as the --flatten/-F option.
			/// </summary>
			[Browsable(true)]
			[Category("Input")]
			[global::Modest.CommandLine.Parameter("flatten", Shortcut = "F"), DefaultValue(false), Description("Flatten the model, i.e. generate only one module.")]
			public new bool FlattenModel
			{
				get { return base.FlattenModel; }
				set { base.FlattenModel = value; }
			}
			
			[Browsable(true)]
			[Category("")]
			[global::Modest.CommandLine.Parameter("help", Shortcut = "?"), DefaultValue(false), Description("Show usage information.")]
			public bool ShowHelp
			{
				get { return showHelp; }
				set {
					if (showHelp != value) {
						showHelp = value;
						this.OnPropertyChanged("ShowHelp");
					}
				}
			}

			/// <summary>
			/// AllowMultipleValues lets -E be repeated; each occurrence adds one string, and each
			/// string is parsed as a separate experiment.
			/// </summary>
			[Browsable(true)]
			[Category("Input")]
			[global::Modest.CommandLine.Parameter("experiment", Shortcut = "E", Placeholder = "constants", AllowMultipleValues = true)]
			[Description("Use the specified values for uninitialized constants, as in -E \"C1=5, C2=6, D=3.0\". May be specified more than once in order to perform multiple experiments.")]
			public string[] Experiments
			{
				get { return experiments; }
				set {
					if (experiments != value) {
						experiments = value;
						this.OnPropertyChanged("Experiments");
					}
				}
			}

			[Browsable(true)]
			[Category("Configuration")]
			[global::Modest.CommandLine.Parameter("collect-diagnostics", Shortcut = "D"), Description("Collect diagnostic information during simulation. May reduce performance."), DefaultValue(false)]
			public bool CollectDiagnostics
			{
				get { return collectDiagnostics; }
				set {
					if (collectDiagnostics != value) {
						collectDiagnostics = value;
						this.OnPropertyChanged("CollectDiagnostics");
					}
				}
			}

			/// <summary>
			/// Negative values are accepted by the setter but recorded as a validation error in
			/// OnPropertyChanged.
			/// </summary>
			[Browsable(true)]
			[Category("Configuration")]
			[global::Modest.CommandLine.Parameter("threads", Shortcut = "J", Placeholder = "n"), DefaultValue(0)]
			[Description("The number of threads to use for model checking, or 0 to use one thread per CPU core (default).")]
			public int ThreadCount
			{
				get { return threadCount; }
				set
				{
					if (threadCount != value)
					{
						threadCount = value;
						this.OnPropertyChanged("ThreadCount");
					}
				}
			}

			[Browsable(true)]
			[Category("")]
			[global::Modest.CommandLine.Parameter("output", Shortcut = "O", Placeholder = "file"), Description("If specified, the analysis results will be written to this file.")]
			public FileInfo OutputFile
			{
				get { return outputFile; }
				set
				{
					if (outputFile != value)
					{
						outputFile = value;
						this.OnPropertyChanged("OutputFile");
					}
				}
			}

			/// <summary>
			/// Run uses this flag to choose FileMode.Create (overwrite) over FileMode.CreateNew.
			/// </summary>
			[Browsable(true)]
			[Category("")]
			[global::Modest.CommandLine.Parameter("no-prompt-overwrite", Shortcut = "Y"), Description("Suppresses prompting to confirm you want to overwrite an existing output file.")]
			public bool OverwriteOutput
			{
				get { return overwriteOutput; }
				set {
					if (overwriteOutput != value) {
						overwriteOutput = value;
						this.OnPropertyChanged("OverwriteOutput");
					}
				}
			}

			#region Timed model parameters

			[Browsable(true)]
			[Category("Timed Models")]
			[global::Modest.CommandLine.Parameter("sta-prob", Shortcut = "R", Placeholder = "p"), DefaultValue(0.05)]
			[Description("The residual probability for interval abstraction of sampling assignments in STA.")]
			public new double ResidualProbability
			{
				get { return base.ResidualProbability; }
				set { base.ResidualProbability = value; }
			}

			#endregion

			#region Model checking settings

			[Browsable(true)]
			[Category("Configuration")]
			[global::Modest.CommandLine.Parameter("technique", Placeholder = "mode"), DefaultValue(MDPAnalysisTechnique.ValueIteration)]
			[Description("The analysis technique to use (default: value iteration).")]
			public new MDPAnalysisTechnique AnalysisTechnique
			{
				get { return base.AnalysisTechnique; }
				set { base.AnalysisTechnique = value; }
			}

			[Browsable(true)]
			[Category("Configuration")]
			[global::Modest.CommandLine.Parameter("convergence", Placeholder = "mode"), DefaultValue(ConvergenceMode.RelativeError)]
			[Description("The kind of error to use for detecting convergence (default: relative convergence).")]
			public new ConvergenceMode ConvergenceMode
			{
				get { return base.ConvergenceMode; }
				set { base.ConvergenceMode = value; }
			}

			[Browsable(true)]
			[Category("Configuration")]
			[global::Modest.CommandLine.Parameter("epsilon", Placeholder = "x"), DefaultValue(1e-6)]
			[Description("The threshold to use for detecting convergence (default: 1e-6).")]
			public new double ConvergenceEpsilon
			{
				get { return base.ConvergenceEpsilon; }
				set { base.ConvergenceEpsilon = value; }
			}

			[Browsable(true)]
			[Category("Configuration")]
			[global::Modest.CommandLine.Parameter("max-iters", Placeholder = "n"), DefaultValue(0)]
			[Description("The maximum number of iterations, or 0 for no upper bound (default).")]
			public new int MaximumValueIterationCount
			{
				get { return base.MaximumValueIterationCount; }
				set { base.MaximumValueIterationCount = value; }
			}

			[Browsable(true)]
			[Category("Configuration")]
			[global::Modest.CommandLine.Parameter("max-vi-time", Placeholder = "n"), DefaultValue(0)]
			[Description("The maximum time for value iteration in seconds, or 0 for no upper bound (default).")]
			public new int MaximumValueIterationTime
			{
				get { return base.MaximumValueIterationTime; }
				set { base.MaximumValueIterationTime = value; }
			}

			/// <summary>
			/// Negated view of the base FixDeadlocks: passing --nofixdl stores FixDeadlocks =
			/// false. Both properties read and write the same base value.
			/// </summary>
			[Browsable(true)]
			[Category("Configuration")]
			[global::Modest.CommandLine.Parameter("nofixdl"), DefaultValue(false)]
			[Description("Do not silently add self-loops to deadlock states.")]
			public bool NoFixDeadlocks
			{
				get { return !base.FixDeadlocks; }
				set { base.FixDeadlocks = !value; }
			}

			/// <summary>
			/// Hidden from browsing so that only the negated --nofixdl form is offered.
			/// </summary>
			[Browsable(false)]
			public new bool FixDeadlocks
			{
				get { return base.FixDeadlocks; }
				set { base.FixDeadlocks = value; }
			}

			[Browsable(true)]
			[Category("Configuration")]
			[global::Modest.CommandLine.Parameter("p0"), DefaultValue(false), Description("Enable precomputation of probability 0 states.")]
			public new bool EnableProb0Precomputation
			{
				get { return base.EnableProb0Precomputation; }
				set { base.EnableProb0Precomputation = value; }
			}

			[Browsable(true)]
			[Category("Configuration")]
			[global::Modest.CommandLine.Parameter("p1"), DefaultValue(false), Description("Enable precomputation of probability 1 states.")]
			public new bool EnableProb1Precomputation
			{
				get { return base.EnableProb1Precomputation; }
				set { base.EnableProb1Precomputation = value; }
			}

			[Browsable(true)]
			[Category("Configuration")]
			[global::Modest.CommandLine.Parameter("partition", Shortcut = "P"), DefaultValue(false)]
			[Description("Perform partitioned state space exploration and analysis.")]
			public new bool EnablePartitioning
			{
				get { return base.EnablePartitioning; }
				set { base.EnablePartitioning = value; }
			}

			/// <summary>
			/// Null leaves the choice of partitions to the analysis.
			/// </summary>
			[Browsable(true)]
			[Category("Configuration")]
			[global::Modest.CommandLine.Parameter("part-prop", Placeholder = "name"), DefaultValue(null)]
			[Description("The name of a state property. Each value of this property determines a partition in the partitioned analysis. If not specified, the partitions are determined automatically.")]
			public new string PartitioningPropertyName
			{
				get { return base.PartitioningPropertyName; }
				set { base.PartitioningPropertyName = value; }
			}

			/// <summary>
			/// Null keeps all partitioned data in main memory.
			/// </summary>
			[Browsable(true)]
			[Category("Configuration")]
			[global::Modest.CommandLine.Parameter("part-store", Placeholder = "folder"), DefaultValue(null)]
			[Description("A secondary storage location for use in partitioned state space exploration and analysis. If not specified, all data is kept in main memory.")]
			public new DirectoryInfo StorageLocation
			{
				get { return base.StorageLocation; }
				set { base.StorageLocation = value; }
			}

			[Browsable(true)]
			[Category("Configuration")]
			[global::Modest.CommandLine.Parameter("part-compress", Placeholder = "mode"), DefaultValue(CompressionMode.Default)]
			[Description("The type of compression to use for data in secondary storage.")]
			public new CompressionMode StorageCompressionMode
			{
				get { return base.StorageCompressionMode; }
				set { base.StorageCompressionMode = value; }
			}

			#endregion

			/// <summary>
			/// Validates after every change. The base handler runs first, then the InputFiles and
			/// ThreadCount rules are applied. Messages are stored through the indexer under the
			/// property's name, and assigning null clears the entry. Other properties are not
			/// checked here.
			/// </summary>
			protected override void OnPropertyChanged(string propertyName)
			{
				base.OnPropertyChanged(propertyName);

				if (propertyName == "InputFiles")
				{
					bool ok = true;
					// A null file list counts as valid. Otherwise the files are checked in order
					// and the loop stops at the first failure. For ["a.modest", "b.modest"] with
					// only b.modest missing, the message names b.modest.
					if (inputFiles != null) {
						foreach (var file in inputFiles) {
							if (!File.Exists(file)) {
								this["InputFiles"] = "File \"" + file + "\" not found.";
								ok = false;
								break;
							}
							if (!CommandLineHelper.CanReadFile(file)) {
								this["InputFiles"] = "Cannot read file \"" + file + "\".";
								ok = false;
								break;
							}
						}
					}
					// Clears any earlier error once every file exists and is readable.
					if (ok) this["InputFiles"] = null;
				}

				if (propertyName == "ThreadCount") {
					// Zero is allowed: per the option's description, it means one thread per CPU
					// core.
					if (threadCount < 0) {
						this["ThreadCount"] = "The number of threads for model checking must be non-negative.";
					} else {
						this["ThreadCount"] = null;
					}
				}
			}
		}
	}
}
