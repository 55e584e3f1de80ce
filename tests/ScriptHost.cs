using System;
using System.Collections.Generic;
using System.IO;
using GustFront;

// Runs script modules on a plain GustFront engine; Out(value) records what a script reports.
public class ScriptHost : ScriptEngine {
	public static readonly ScriptManager Manager = NewManager();
	public readonly List<object> Output = new List<object>();
	public int EndedProcesses;

	static ScriptManager NewManager() { var m = new ScriptManager(null); m.Fire(); return m; }

	public ScriptHost() : base(null, Manager) { }

	public static ModuleInfo Module(string script) {
		string path = Path.Combine(Path.GetTempPath(), "mr_" + Guid.NewGuid().ToString("N") + ".txt");
		File.WriteAllText(path, script);
		return Manager.ParseModule(path);
	}

	public static List<object> Run(string script) {
		var host = new ScriptHost();
		host.BeginProcess(Module(script), new ScriptValue[0]);
		for(int i = 0; i < 100 && host.EndedProcesses == 0; i++) { host.Step(); }
		return host.Output;
	}

	public void Step() { TickAllProcess(TimeSpan.FromMilliseconds(16)); }

	protected override void EndProcess(ActionProcessInfo api) { base.EndProcess(api); EndedProcesses++; }

	protected override IDictionary<string, CommandImpl> GetCommandMap() {
		var map = new Dictionary<string, CommandImpl>(base.GetCommandMap());
		map["Out"] = p => { foreach(var v in p) { Output.Add(v.Instance); } return null; };
		return map;
	}
}
