// Stand-in for the Modest Toolset's Modest input plug-in (Modest.Language.dll).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Modest.CommandLine;
using Modest.Modularity;

namespace Modest.Language;

[Component("0B9C8D55-3E2A-4C67-9D1F-6A4E2B7C5D10", "Modest")]
public sealed class ModestInputToolchain : IInputToolchain
{
	public string FileExtension
	{
		get { return ".modest"; }
	}

	public IParameterObject GetDefaultInputParameters()
	{
		return null;
	}

	public IModel Load(IParameterObject parameters, Stream[] streams, IEnumerable<string> fileNames, OperationState state, IErrorHandler errors)
	{
		var model = new ModestModel(fileNames.First(), new StreamReader(streams[0]).ReadToEnd());
		try {
			model.Parse();
			state.Progress = 1;
			return model;
		} catch (FormatException ex) {
			errors.Error(model.Location, ex.Message);
			return null;
		}
	}
}

internal delegate double Expr(int[] state);

internal delegate Location Compiler(Location next, Location exit);

internal sealed class Location
{
	public int Id;
	public Edge Edge;
	public Location[] Also;
	public Expr Guard;
}

internal sealed record Edge(string Action, Branch[] Branches);

internal sealed record Branch(Expr Weight, (int, Expr)[] Assignments, Location Target);

internal sealed class ModestModel(string document, string text) : IModel
{
	private static readonly Regex Token = new(@"//.*|\s+|(\d+(\.\d+)?|\w+|\{=|=\}|::|\.\.|&&|\|\||[<>=!]=|<>|\S)");
	private static readonly string[] Operators = { "||", "&&", "== !=", "< <= > >=", "+ -", "* / %" };
	private readonly List<(string Text, int Index)> tokens = Token.Matches(text).Where(m => m.Groups[1].Success).Select(m => (m.Value, m.Index)).Append(("end of file", text.Length)).ToList();
	private readonly Dictionary<string, Expr> names = new() { ["true"] = s => 1, ["false"] = s => 0 };
	private readonly List<(string Name, Type Type, Expr Value)> constants = new();
	private readonly List<(string Name, Expr Low, Expr High, Expr Initial)> variables = new();
	private readonly List<(string Name, bool Maximum, Func<int[], bool> Goal)> properties = new();
	private readonly HashSet<string> actions = new() { "tau" };
	private readonly Dictionary<string, Location> processes = new();
	private readonly Dictionary<string, int> calls = new();
	private readonly List<Location> locations = new();
	private readonly List<Location> entries = new();
	private List<HashSet<string>> alphabets;
	private double[] values;
	private int position;

	public string OriginalDocument { get; } = document;

	public IDictionary<string, Type> Constants
	{
		get { return constants.Where(c => c.Value == null).ToDictionary(c => c.Name, c => c.Type); }
	}

	public DocumentLocation Location
	{
		get {
			var lines = text[..tokens[position].Index].Split('\n');
			return new DocumentLocation(OriginalDocument, lines.Length, lines[^1].Length + 1);
		}
	}

	private string Peek
	{
		get { return tokens[position].Text; }
	}

	private bool Accept(string token)
	{
		if (Peek != token) return false;
		position++;
		return true;
	}

	private void Expect(params string[] expected)
	{
		foreach (var token in expected) if (!Accept(token)) throw new FormatException("\"" + token + "\" expected.");
	}

	private Location New(Edge edge = null, Expr guard = null, params Location[] also)
	{
		var location = new Location { Id = locations.Count, Edge = edge, Guard = guard, Also = also };
		locations.Add(location);
		return location;
	}

	private Location Process(string name)
	{
		if (!processes.TryGetValue(name, out var location)) processes[name] = location = New();
		return location;
	}

	public void Parse()
	{
		while (true) {
			if (Accept("action")) {
				do actions.Add(Next()); while (Accept(","));
			} else if (Accept("const")) {
				var type = Next();
				var name = Next();
				var index = constants.Count;
				constants.Add((name, type == "int" ? typeof(int) : type == "bool" ? typeof(bool) : typeof(double), Accept("=") ? Expression() : null));
				names[name] = s => values[index];
			} else if (Peek is "int" or "bool") {
				Expr low = null, high = null;
				if (Next() == "int" && Accept("(")) {
					low = Expression();
					Expect("..");
					high = Expression();
					Expect(")");
				}
				var name = Next();
				var index = variables.Count;
				variables.Add((name, low, high, Accept("=") ? Expression() : s => 0));
				names[name] = s => s[entries.Count + index];
			} else if (Accept("property")) {
				var name = Next();
				Expect("=");
				// Only Pmax or Pmin over an eventually-goal is parsed in this stub; Modest also
				// has other property forms, such as the expected-reward queries Xmin and Xmax,
				// which this stub does not accept.
				var maximum = Accept("Pmax");
				if (!maximum) Expect("Pmin");
				Expect("(", "<>");
				var goal = Expression();
				properties.Add((name, maximum, s => goal(s) != 0));
				Expect(")");
			} else if (Accept("process")) {
				var name = Next();
				// Only an empty "()" parameter list is accepted here, whereas Modest processes can
				// declare parameters; a declaration such as process P(int n) fails with ""\")\"
				// expected."".
				Expect("(", ")");
				var body = Statement();
				Process(name).Also = [body(New(), null)];
				continue;
			} else {
				break;
			}
			Expect(";");
		}
		var system = Accept("par") ? Alternatives() : [Statement()];
		Expect("end of file");
		entries.AddRange(system.Select(c => c(New(), null)));
		foreach (var call in calls) {
			position = call.Value;
			if (processes[call.Key].Also.Length == 0) throw new FormatException("Unknown process \"" + call.Key + "\".");
		}
		alphabets = entries.Select(e => Reach(e, []).Select(l => l.Edge?.Action).ToHashSet()).ToList();
	}

	private string Next()
	{
		return tokens[position++].Text;
	}

	private static HashSet<Location> Reach(Location location, HashSet<Location> seen)
	{
		if (seen.Add(location)) foreach (var next in location.Also.Concat(location.Edge?.Branches.Select(b => b.Target) ?? [])) Reach(next, seen);
		return seen;
	}

	private List<Compiler> Alternatives()
	{
		List<Compiler> alternatives = [];
		Expect("{");
		while (Accept("::")) alternatives.Add(Behaviour());
		Expect("}");
		return alternatives;
	}

	private Compiler Behaviour()
	{
		var first = Statement();
		if (!Accept(";")) return first;
		var rest = Behaviour();
		return (next, exit) => first(rest(next, exit), exit);
	}

	private Compiler Statement()
	{
		if (Accept("{")) {
			var block = Behaviour();
			Expect("}");
			return block;
		}
		if (Peek is "alt" or "do") {
			var loop = Next() == "do";
			var alternatives = Alternatives();
			return (next, exit) => {
				var location = New();
				location.Also = alternatives.Select(a => loop ? a(location, next) : a(next, exit)).ToArray();
				return location;
			};
		}
		if (Accept("when")) {
			var guard = Unary();
			var guarded = Statement();
			return (next, exit) => New(null, guard, guarded(next, exit));
		}
		if (Accept("break")) return (next, exit) => exit;
		if (Accept("stop")) return (next, exit) => New();
		if (tokens[position + 1].Text == "(") {
			calls.TryAdd(Peek, position);
			var process = Next();
			Expect("(", ")");
			return (next, exit) => Process(process);
		}
		var name = Peek == "{=" ? "tau" : Peek;
		if (!actions.Contains(name)) throw new FormatException("Unknown action \"" + name + "\".");
		if (Peek != "{=") position++;
		var branches = new List<(Expr Weight, (int, Expr)[] Assignments, Compiler Then)>();
		if (Accept("palt")) {
			Expect("{");
			while (Accept(":")) {
				var weight = Expression();
				Expect(":");
				branches.Add((weight, Assignments(), Accept(";") ? Behaviour() : null));
			}
			Expect("}");
		} else {
			branches.Add((s => 1, Assignments(), null));
		}
		return (next, exit) => New(new Edge(name, branches.Select(b => new Branch(b.Weight, b.Assignments, b.Then?.Invoke(next, exit) ?? next)).ToArray()));
	}

	private (int, Expr)[] Assignments()
	{
		List<(int, Expr)> assignments = [];
		if (!Accept("{=")) return assignments.ToArray();
		do {
			var variable = variables.FindIndex(v => v.Name == Peek);
			if (variable < 0) throw new FormatException("Unknown variable \"" + Peek + "\".");
			position++;
			Expect("=");
			assignments.Add((variable, Expression()));
		} while (Accept(","));
		Expect("=}");
		return assignments.ToArray();
	}

	private Expr Expression(int level = 0)
	{
		if (level == Operators.Length) return Unary();
		var left = Expression(level + 1);
		while (Operators[level].Split(' ').Contains(Peek)) {
			var (op, l, r) = (Next(), left, Expression(level + 1));
			left = s => Apply(op, l(s), r(s));
		}
		return left;
	}

	private static double Apply(string op, double a, double b)
	{
		return op switch {
			"+" => a + b,
			"-" => a - b,
			"*" => a * b,
			"/" => a / b,
			"%" => a % b,
			_ => (op switch { "||" => a != 0 || b != 0, "&&" => a != 0 && b != 0, "==" => a == b, "!=" => a != b, "<" => a < b, "<=" => a <= b, ">" => a > b, _ => a >= b }) ? 1 : 0
		};
	}

	private Expr Unary()
	{
		if (Accept("(")) {
			var inner = Expression();
			Expect(")");
			return inner;
		}
		if (Accept("!")) {
			var operand = Unary();
			return s => operand(s) == 0 ? 1 : 0;
		}
		if (Accept("-")) {
			var operand = Unary();
			return s => -operand(s);
		}
		if (char.IsDigit(Peek.FirstOrDefault())) {
			var value = double.Parse(Next(), CultureInfo.InvariantCulture);
			return s => value;
		}
		if (!names.TryGetValue(Peek, out var name)) throw new FormatException("Unknown name \"" + Peek + "\".");
		position++;
		return name;
	}

	public StateSpace Explore(Experiment experiment, CancellationToken token)
	{
		values = new double[constants.Count];
		for (var i = 0; i < values.Length; i++) values[i] = constants[i].Value?.Invoke(null) ?? Convert.ToDouble(experiment[constants[i].Name]);
		var space = new StateSpace { Names = entries.Select((e, p) => processes.FirstOrDefault(q => q.Value == e).Key ?? "process " + p).Concat(variables.Select(v => v.Name)).ToArray() };
		var index = new Dictionary<string, int>();
		int Add(int[] state)
		{
			var key = string.Join(",", state);
			if (!index.TryGetValue(key, out var i)) {
				index[key] = i = space.States.Count;
				space.States.Add(state);
			}
			return i;
		}
		var initial = entries.Select(e => e.Id).Concat(variables.Select(v => 0)).ToArray();
		for (var v = 0; v < variables.Count; v++) Assign(initial, v, variables[v].Initial(initial));
		Add(initial);
		for (var i = 0; i < space.States.Count; i++) {
			token.ThrowIfCancellationRequested();
			var state = space.States[i];
			var enabled = entries.Select((e, p) => Enabled(locations[state[p]], state).Select(edge => (p, edge)).ToArray()).ToArray();
			var choices = enabled.SelectMany(edges => edges.Where(e => e.edge.Action == "tau").Select(e => new[] { e }));
			foreach (var action in actions.Where(a => a != "tau" && alphabets.Any(x => x.Contains(a)))) {
				choices = choices.Concat(enabled.Where((edges, p) => alphabets[p].Contains(action)).Aggregate(new[] { new (int, Edge)[0] }.AsEnumerable(), (combinations, edges) => combinations.SelectMany(c => edges.Where(e => e.edge.Action == action).Select(e => c.Append(e).ToArray()))));
			}
			space.Choices.Add(choices.Select(c => Successors(state, c, Add)).ToArray());
		}
		space.Properties.AddRange(properties);
		return space;
	}

	private IEnumerable<Edge> Enabled(Location location, int[] state)
	{
		return location.Guard?.Invoke(state) == 0 ? [] : location.Also.SelectMany(l => Enabled(l, state)).Append(location.Edge).Where(e => e != null);
	}

	private (int, double)[] Successors(int[] state, (int Process, Edge Edge)[] choice, Func<int[], int> add)
	{
		var outcomes = new[] { (State: state, Probability: 1.0) }.AsEnumerable();
		foreach (var (process, edge) in choice) {
			var total = edge.Branches.Sum(b => b.Weight(state));
			outcomes = outcomes.SelectMany(o => edge.Branches.Select(b => {
				var target = (int[])o.State.Clone();
				target[process] = b.Target.Id;
				foreach (var (variable, value) in b.Assignments) Assign(target, variable, value(state));
				return (target, o.Probability * b.Weight(state) / total);
			}));
		}
		return outcomes.Where(o => o.Probability > 0).Select(o => (add(o.State), o.Probability)).ToArray();
	}

	private void Assign(int[] state, int variable, double value)
	{
		var (name, low, high, _) = variables[variable];
		if (low != null && (value < low(state) || value > high(state))) throw new InvalidOperationException("The value " + value + " is out of range for variable \"" + name + "\".");
		state[entries.Count + variable] = (int)value;
	}
}
