// Stand-in for the GustFront script library (see Core.cs): a parsed script module, compiled to a
// flat list of statements with jumps so that a process can stop at `yield` and go on next frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace GustFront {
	public sealed class ModuleInfo {
		internal enum Op { Eval, Assign, SetMember, Yield, JumpIfFalse, Jump }

		internal sealed class Statement {
			public Op Op;
			public int Line;
			public string Name;
			public Node A, B;
			public int Target;
		}

		private readonly string myName;
		private readonly List<Statement> myCode = new List<Statement>();

		internal string Name { get { return myName; } }
		internal IList<Statement> Code { get { return myCode; } }

		internal ModuleInfo(string name, string text) {
			myName = name;
			Stack<Statement> blocks = new Stack<Statement>();
			string[] lines = text.Replace("\r\n", "\n").Split('\n');
			for(int n = 1; n <= lines.Length; n++) {
				Parser p = new Parser(lines[n - 1], name, n);
				if(p.AtEnd) { continue; }
				Statement s = new Statement { Line = n };
				if(p.Accept("yield")) { s.Op = Op.Yield; }
				else if(p.Accept("if") || p.Accept("while")) {
					s.Op = Op.JumpIfFalse;
					s.Name = p.Previous;
					s.A = p.Expression();
					s.Target = myCode.Count;
					blocks.Push(s);
				}
				else if(p.Accept("else")) {
					if(blocks.Count == 0 || blocks.Peek().Name != "if") { throw p.Error("else without if"); }
					Statement open = blocks.Pop();
					s.Op = Op.Jump;
					s.Name = "else";
					open.Target = myCode.Count + 1;
					blocks.Push(s);
				}
				else if(p.Accept("end")) {
					if(blocks.Count == 0) { throw p.Error("end without if or while"); }
					Statement open = blocks.Pop();
					if(open.Name == "while") {
						myCode.Add(new Statement { Op = Op.Jump, Line = n, Target = open.Target });
					}
					open.Target = myCode.Count;
					p.ExpectEnd();
					continue;
				}
				else {
					Node left = p.Expression();
					if(p.Accept("=")) {
						s.B = p.Expression();
						if(left is NameNode) { s.Op = Op.Assign; s.Name = ((NameNode)left).Name; }
						else if(left is MemberNode && ((MemberNode)left).Args == null) { s.Op = Op.SetMember; s.A = ((MemberNode)left).Target; s.Name = ((MemberNode)left).Member; }
						else { throw p.Error("cannot assign to this"); }
					}
					else { s.Op = Op.Eval; s.A = left; }
				}
				p.ExpectEnd();
				myCode.Add(s);
			}
			if(blocks.Count > 0) { throw new Exception(string.Format("{0}({1}): end expected", name, blocks.Peek().Line)); }
		}

		/// <summary>A literal value of an element file.</summary>
		internal static object ParseValue(string text, string name, int line) {
			Parser p = new Parser(text, name, line);
			Node value = p.Expression();
			p.ExpectEnd();
			return value.Eval(null);
		}

		/// <summary>Runs the process's statements until `yield` (false) or the end (true).</summary>
		internal bool Run(ScriptEngine.ActionProcessInfo p) {
			while(p.Position < myCode.Count) {
				Statement s = myCode[p.Position++];
				try {
					switch(s.Op) {
					case Op.Yield: return false;
					case Op.Eval: s.A.Eval(p); break;
					case Op.Assign: p.Variables[s.Name] = s.B.Eval(p); break;
					case Op.SetMember:
						if(!MemberNode.Of(s.A.Eval(p), s.Name).SetMember(s.Name, new[] { new ScriptValue(s.B.Eval(p)) })) { throw new Exception("unknown member " + s.Name); }
						break;
					case Op.JumpIfFalse: if(!Node.IsTrue(s.A.Eval(p))) { p.Position = s.Target; } break;
					case Op.Jump: p.Position = s.Target; break;
					}
				}
				catch(Exception e) {
					throw new Exception(string.Format("{0}({1}): {2}", myName, s.Line, e.Message), e);
				}
			}
			return true;
		}

		//---------------------------------------------------------------------------------------------
		private sealed class Parser {
			private readonly List<string> myTokens = new List<string>();
			private readonly string myModule;
			private readonly int myLine;
			private int myPos;

			public Parser(string text, string module, int line) {
				myModule = module;
				myLine = line;
				for(int i = 0; i < text.Length;) {
					char c = text[i];
					if(char.IsWhiteSpace(c)) { i++; }
					else if(c == '#') { break; }
					else if(c == '"') {
						StringBuilder b = new StringBuilder("\"");
						for(i++; ; i++) {
							if(i >= text.Length) { throw Error("unterminated string"); }
							if(text[i] == '"') { i++; break; }
							if(text[i] == '\\' && i + 1 < text.Length) { i++; }
							b.Append(text[i]);
						}
						myTokens.Add(b.ToString());
					}
					else if(char.IsLetterOrDigit(c) || c == '_') {
						int start = i;
						bool number = char.IsDigit(c);
						while(i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_' || (number && text[i] == '.' && i + 1 < text.Length && char.IsDigit(text[i + 1])))) { i++; }
						myTokens.Add(text.Substring(start, i - start));
					}
					else {
						string two = i + 1 < text.Length ? text.Substring(i, 2) : "";
						string op = two == "==" || two == "!=" || two == "<=" || two == ">=" ? two : c.ToString();
						if("==!=<=>=+-*/%(){}[],.".IndexOf(op, StringComparison.Ordinal) < 0) { throw Error("unexpected " + op); }
						myTokens.Add(op);
						i += op.Length;
					}
				}
			}

			public bool AtEnd { get { return myPos >= myTokens.Count; } }
			public string Previous { get { return myTokens[myPos - 1]; } }
			private string Peek { get { return AtEnd ? null : myTokens[myPos]; } }

			public Exception Error(string message) {
				return new Exception(string.Format("{0}({1}): syntax error: {2}", myModule, myLine, message));
			}

			public bool Accept(string token) {
				if(Peek != token) { return false; }
				myPos++;
				return true;
			}

			private void Expect(string token) { if(!Accept(token)) { throw Error(token + " expected"); } }
			public void ExpectEnd() { if(!AtEnd) { throw Error("unexpected " + Peek); } }

			private static readonly string[][] theLevels = {
				new[] { "or" }, new[] { "and" }, null, new[] { "==", "!=", "<", "<=", ">", ">=" }, new[] { "+", "-" }, new[] { "*", "/", "%" },
			};

			public Node Expression() { return Binary(0); }

			private Node Binary(int level) {
				if(level == 2) { return Accept("not") ? new UnaryNode("not", Binary(2)) : Binary(3); }
				if(level == theLevels.Length) { return Unary(); }
				Node left = Binary(level + 1);
				while(Peek != null && Array.IndexOf(theLevels[level], Peek) >= 0) {
					string op = myTokens[myPos++];
					left = new BinaryNode(op, left, Binary(level + 1));
				}
				return left;
			}

			private Node Unary() {
				return Accept("-") ? new UnaryNode("-", Unary()) : Postfix(Primary());
			}

			private Node Primary() {
				string t = Peek;
				if(t == null) { throw Error("value expected"); }
				myPos++;
				if(t == "(") { Node inner = Expression(); Expect(")"); return inner; }
				if(t == "{") { return new ListNode(Items("}")); }
				if(t[0] == '"') { return new LiteralNode(t.Substring(1)); }
				if(t == "true" || t == "false") { return new LiteralNode(t == "true"); }
				if(t == "null") { return new LiteralNode(null); }
				if(char.IsDigit(t[0])) {
					int i; long l; double d;
					if(int.TryParse(t, NumberStyles.None, CultureInfo.InvariantCulture, out i)) { return new LiteralNode(i); }
					if(long.TryParse(t, NumberStyles.None, CultureInfo.InvariantCulture, out l)) { return new LiteralNode(l); }
					if(double.TryParse(t, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out d)) { return new LiteralNode(d); }
					throw Error("bad number " + t);
				}
				if(char.IsLetter(t[0]) || t[0] == '_') { return Accept("(") ? new CallNode(t, Items(")")) : (Node)new NameNode(t); }
				throw Error("unexpected " + t);
			}

			private Node Postfix(Node target) {
				while(true) {
					if(Accept(".")) {
						string member = Peek;
						if(member == null || !(char.IsLetter(member[0]) || member[0] == '_')) { throw Error("member name expected"); }
						myPos++;
						target = new MemberNode(target, member, Accept("(") ? Items(")") : null);
					}
					else if(Accept("[")) { Node index = Expression(); Expect("]"); target = new IndexNode(target, index); }
					else { return target; }
				}
			}

			private List<Node> Items(string close) {
				List<Node> items = new List<Node>();
				if(Accept(close)) { return items; }
				do { items.Add(Expression()); } while(Accept(","));
				Expect(close);
				return items;
			}
		}

		//---------------------------------------------------------------------------------------------
		internal abstract class Node {
			public abstract object Eval(ScriptEngine.ActionProcessInfo p);

			public static bool IsTrue(object v) {
				if(v == null) { return false; }
				if(v is bool) { return (bool)v; }
				return !IsNumber(v) || Convert.ToDouble(v, CultureInfo.InvariantCulture) != 0;
			}

			public static bool IsNumber(object v) {
				return v is int || v is long || v is short || v is byte || v is double || v is float || v is decimal;
			}

			/// <summary>Arguments; a bare variable name arrives as a reference to that variable.</summary>
			protected static ScriptValue[] Arguments(List<Node> args, ScriptEngine.ActionProcessInfo p) {
				ScriptValue[] result = new ScriptValue[args.Count];
				for(int i = 0; i < result.Length; i++) {
					NameNode name = args[i] as NameNode;
					if(name != null && (p.Variables.ContainsKey(name.Name) || Element.GetElement(name.Name) == null)) { result[i] = new ScriptEngine.VariableReference(p, name.Name); }
					else { result[i] = new ScriptValue(args[i].Eval(p)); }
				}
				return result;
			}
		}

		private sealed class LiteralNode : Node {
			private readonly object myValue;
			public LiteralNode(object value) { myValue = value; }
			public override object Eval(ScriptEngine.ActionProcessInfo p) { return myValue; }
		}

		private sealed class ListNode : Node {
			private readonly List<Node> myItems;
			public ListNode(List<Node> items) { myItems = items; }
			public override object Eval(ScriptEngine.ActionProcessInfo p) {
				IList list = CollectionUtil.CreateStdList(myItems.Count);
				foreach(Node i in myItems) { list.Add(i.Eval(p)); }
				return list;
			}
		}

		private sealed class NameNode : Node {
			public readonly string Name;
			public NameNode(string name) { Name = name; }
			public override object Eval(ScriptEngine.ActionProcessInfo p) {
				object value;
				if(p != null && p.Variables.TryGetValue(Name, out value)) { return value; }
				Element e = Element.GetElement(Name);
				if(e == null) { throw new Exception("unknown name " + Name); }
				return e;
			}
		}

		private sealed class CallNode : Node {
			private readonly string myName;
			private readonly List<Node> myArgs;
			public CallNode(string name, List<Node> args) { myName = name; myArgs = args; }
			public override object Eval(ScriptEngine.ActionProcessInfo p) {
				if(p == null) { throw new Exception("unknown name " + myName); }
				ScriptValue result = p.Engine.Call(myName, Arguments(myArgs, p));
				return result == null ? null : result.Instance;
			}
		}

		private sealed class MemberNode : Node {
			public readonly Node Target;
			public readonly string Member;
			public readonly List<Node> Args;
			public MemberNode(Node target, string member, List<Node> args) { Target = target; Member = member; Args = args; }

			public static IHasMember Of(object target, string member) {
				IHasMember result = target as IHasMember;
				if(result == null) { throw new Exception(string.Format("{0} has no member {1}", target ?? "null", member)); }
				return result;
			}

			public override object Eval(ScriptEngine.ActionProcessInfo p) {
				ScriptValue result;
				IHasMember target = Of(Target.Eval(p), Member);
				if(!target.GetMember(Member, Args == null ? new ScriptValue[0] : Arguments(Args, p), out result)) { throw new Exception("unknown member " + Member); }
				return result == null ? null : result.Instance;
			}
		}

		private sealed class IndexNode : Node {
			private readonly Node myTarget, myIndex;
			public IndexNode(Node target, Node index) { myTarget = target; myIndex = index; }
			public override object Eval(ScriptEngine.ActionProcessInfo p) {
				IList list = myTarget.Eval(p) as IList;
				if(list == null) { throw new Exception("a list is needed before ["); }
				return list[Convert.ToInt32(myIndex.Eval(p), CultureInfo.InvariantCulture) - 1];
			}
		}

		private sealed class UnaryNode : Node {
			private readonly string myOp;
			private readonly Node myValue;
			public UnaryNode(string op, Node value) { myOp = op; myValue = value; }
			public override object Eval(ScriptEngine.ActionProcessInfo p) {
				object v = myValue.Eval(p);
				return myOp == "not" ? (object)!IsTrue(v) : BinaryNode.Arithmetic("-", 0, v);
			}
		}

		private sealed class BinaryNode : Node {
			private readonly string myOp;
			private readonly Node myLeft, myRight;
			public BinaryNode(string op, Node left, Node right) { myOp = op; myLeft = left; myRight = right; }

			public override object Eval(ScriptEngine.ActionProcessInfo p) {
				if(myOp == "and") { return IsTrue(myLeft.Eval(p)) && IsTrue(myRight.Eval(p)); }
				if(myOp == "or") { return IsTrue(myLeft.Eval(p)) || IsTrue(myRight.Eval(p)); }
				object a = myLeft.Eval(p), b = myRight.Eval(p);
				switch(myOp) {
				case "==": return AreEqual(a, b);
				case "!=": return !AreEqual(a, b);
				case "<": return Compare(a, b) < 0;
				case "<=": return Compare(a, b) <= 0;
				case ">": return Compare(a, b) > 0;
				case ">=": return Compare(a, b) >= 0;
				}
				if(myOp == "+" && (a is string || b is string)) {
					return Convert.ToString(a, CultureInfo.InvariantCulture) + Convert.ToString(b, CultureInfo.InvariantCulture);
				}
				return Arithmetic(myOp, a, b);
			}

			private static bool AreEqual(object a, object b) {
				if(IsNumber(a) && IsNumber(b)) { return Convert.ToDouble(a, CultureInfo.InvariantCulture) == Convert.ToDouble(b, CultureInfo.InvariantCulture); }
				return Equals(a, b);
			}

			private static int Compare(object a, object b) {
				if(IsNumber(a) && IsNumber(b)) { return Convert.ToDouble(a, CultureInfo.InvariantCulture).CompareTo(Convert.ToDouble(b, CultureInfo.InvariantCulture)); }
				if(a is string && b is string) { return string.CompareOrdinal((string)a, (string)b); }
				throw new Exception(string.Format("cannot compare {0} and {1}", a ?? "null", b ?? "null"));
			}

			/// <summary>Integer maths stays integer (int, or long when either is long); a fraction makes it double.</summary>
			public static object Arithmetic(string op, object a, object b) {
				if(!IsNumber(a) || !IsNumber(b)) { throw new Exception(string.Format("cannot apply {0} to {1} and {2}", op, a ?? "null", b ?? "null")); }
				if(a is double || a is float || a is decimal || b is double || b is float || b is decimal) {
					double x = Convert.ToDouble(a, CultureInfo.InvariantCulture), y = Convert.ToDouble(b, CultureInfo.InvariantCulture);
					switch(op) { case "+": return x + y; case "-": return x - y; case "*": return x * y; case "/": return x / y; default: return x % y; }
				}
				if(a is long || b is long) {
					long x = Convert.ToInt64(a), y = Convert.ToInt64(b);
					switch(op) { case "+": return x + y; case "-": return x - y; case "*": return x * y; case "/": return x / y; default: return x % y; }
				}
				int i = Convert.ToInt32(a), j = Convert.ToInt32(b);
				switch(op) { case "+": return i + j; case "-": return i - j; case "*": return i * j; case "/": return i / j; default: return i % j; }
			}
		}
	}
}
