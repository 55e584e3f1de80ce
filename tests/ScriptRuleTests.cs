/*
 * These tests use GustFront directly through ScriptHost, without starting the game. They check how
 * element files round-trip, how yield resumes, how an ended process ends its action and its
 * engine, and how errors carry module and line.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using GustFront;
using Xunit;

// The rules of the script library that the commands rest on.
public class ScriptRuleTests {
	[Fact]
	public void ElementFilesReadBackWhatSaveWrote() {
		string text = "# comment\n[E_ONE]\nN = 3\nD = -1.5\nS = \"a \\\"q\\\" \\\\ b\"\nB = true\nZ = null\nL = {1, {\"x\", 2.0}}\n[E_TWO]\nN = 4\n";
		Element[] first = Element.Load(new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(text))), "RuleType", typeof(UserElement));
		Assert.Equal(new[] { "E_ONE", "E_TWO" }, Array.ConvertAll(first, e => e.Tag));
		var saved = new MemoryStream();
		using(var w = new StreamWriter(saved)) { Element.Save(w, "RuleType"); }
		Element[] again = Element.Load(new StreamReader(new MemoryStream(saved.ToArray())), "RuleType", typeof(UserElement));
		Element e1 = Element.GetElement("e_one");
		// Loading the saved text again leaves two RuleType elements, not four, and the lower-case
		// tag finds the element from the second load.
		Assert.Same(again[0], e1);
		Assert.Equal(2, Element.GetElements("RuleType").Length);
		// Values keep their types: 3 stays an int and -1.5 a double, escapes are decoded and null
		// is kept. A missing key reads as null, and SetMember on it gives false.
		Assert.Equal(3, e1.GetData("N").Instance);
		Assert.Equal(-1.5, e1.GetData("D").Instance);
		Assert.Equal("a \"q\" \\ b", e1.GetData("S").Instance);
		Assert.Equal(true, e1.GetData("B").Instance);
		Assert.Null(e1.GetData("Z").Instance);
		var list = (IList)e1.GetData("L").Instance;
		Assert.Equal(1, list[0]);
		Assert.Equal(2.0, ((IList)list[1])[1]);
		Assert.Null(e1.GetData("Missing").Instance);
		Assert.False(e1.SetMember("Missing", new ScriptValue[] { 1 }));
	}

	[Fact]
	public void YieldResumesWhereItStopped() {
		var host = new ScriptHost();
		host.Output.Clear();
		host.BeginProcess(ScriptHost.Module("i = 0\nwhile i < 3\n  i = i + 1\n  if i % 2 == 0\n    Out(\"even\")\n  else\n    Out(i)\n  end\n  yield\nend\nOut(\"done\" + i, not false and 1 == 1.0, 7 / 2, 7 / 2.0)"), null);
		// Each Step runs the script up to its next yield. The first gives 1, the next two add
		// "even" and 3, and the last leaves the loop and writes "done3", true, 3 from integer
		// division 7 / 2, and 3.5.
		host.Step();
		Assert.Equal(new object[] { 1 }, host.Output.ToArray());
		host.Step();
		host.Step();
		Assert.Equal(new object[] { 1, "even", 3 }, host.Output.ToArray());
		host.Step();
		Assert.Equal(new object[] { 1, "even", 3, "done3", true, 3, 3.5 }, host.Output.ToArray());
	}

	class Counter : GustFront.Action {
		public int Ticks, Ends;
		public Counter() : base(null) { }
		public override void Tick(TimeSpan delta) { Ticks++; }
		public override void EndOfAction() { Ends++; }
	}

	[Fact]
	public void AnEndedProcessEndsItsActionsAndTheEngine() {
		var counter = new Counter();
		bool engineEnded = false;
		var done = new ScriptHost.UnregisterActionCallback(a => engineEnded = true);
		var engine = new EndingHost(done, counter);
		engine.BeginProcess(ScriptHost.Module("Start()\nyield\nyield"), null);
		engine.Step();
		engine.Step();
		// Start() runs the Counter as the process's action, and it ticks once in each of the two
		// steps. The third step ends the script, which ends the action once and calls the engine's
		// unregister callback.
		Assert.Equal(2, counter.Ticks);
		Assert.Equal(0, counter.Ends);
		engine.Step();
		Assert.Equal(1, engine.EndedProcesses);
		Assert.Equal(1, counter.Ends);
		Assert.True(engineEnded);
	}

	class EndingHost : ScriptHost {
		public EndingHost(UnregisterActionCallback unreg, Counter c) : base(unreg) { counter = c; }
		readonly Counter counter;
		protected override System.Collections.Generic.IDictionary<string, CommandImpl> GetCommandMap() {
			var map = base.GetCommandMap();
			map["Start"] = p => { RunProcessAction(counter); return null; };
			return map;
		}
	}

	[Fact]
	public void ErrorsNameModuleAndLine() {
		var e = Assert.Throws<Exception>(() => ScriptHost.Run("a = 1\n\nNoSuchCommand(a)"));
		Assert.Matches(@"mr_\w+\.txt\(3\): unknown command NoSuchCommand", e.Message);
		e = Assert.Throws<Exception>(() => ScriptHost.Module("if 1\nOut(1"));
		Assert.Matches(@"\(2\): syntax error", e.Message);
		e = Assert.Throws<Exception>(() => ScriptHost.Run("Out(nobody)\nOut(x.Y)"));
		// Out(nobody) on the first line passes, so only x.Y on the second line raises the
		// unknown-name error.
		Assert.Matches(@"\(2\): unknown name x", e.Message);
	}
}
