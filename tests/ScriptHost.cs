/*
 * Gives tests a script engine of their own on one shared ScriptManager, already fired. Module
 * writes a script to a new temporary file and parses it, and Run starts it as a process and steps
 * it until a process has ended.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GustFront;

// Runs script modules on a plain GustFront engine, with the commands of every plugin.
public class ScriptHost : ScriptEngine {
	public static readonly ScriptManager Manager = NewManager();
	public List<object> Output { get { return TestCommands.Output; } }
	public int EndedProcesses;

	static ScriptManager NewManager() { var m = new ScriptManager(null); m.Fire(); return m; }

	public ScriptHost(UnregisterActionCallback unreg = null) : base(unreg, Manager) { }

	public static ModuleInfo Module(string script) {
		string path = Path.Combine(Path.GetTempPath(), "mr_" + Guid.NewGuid().ToString("N") + ".txt");
		File.WriteAllText(path, script);
		return Manager.ParseModule(path);
	}

	public static List<object> Run(string script) {
		var host = new ScriptHost();
		host.Output.Clear();
		host.BeginProcess(Module(script), new ScriptValue[0]);
		// Each step ticks every process by 16 ms, and EndProcess counts endings. After 100 steps,
		// Run returns the output even if the script has not ended.
		for(int i = 0; i < 100 && host.EndedProcesses == 0; i++) { host.Step(); }
		return host.Output;
	}

	public void Step() { TickAllProcess(TimeSpan.FromMilliseconds(16)); }

	protected override void EndProcess(ActionProcessInfo api) { base.EndProcess(api); EndedProcesses++; }
}
