// Stand-in for the GustFront script library (see Core.cs): script engines run module processes a
// frame at a time, with the commands of every IHasCommand plugin.
using System;
using System.Collections.Generic;

namespace GustFront {
	public class ScriptEngine : Action {
		/// <summary>A running module: its place, its variables and its actions.</summary>
		public class ActionProcessInfo : Action {
			internal readonly ScriptEngine Engine;
			internal readonly ModuleInfo Module;
			internal readonly Dictionary<string, object> Variables = new Dictionary<string, object>();
			internal int Position;

			internal ActionProcessInfo(ScriptEngine engine, ModuleInfo module, ScriptValue[] args) : base(null) {
				Engine = engine;
				Module = module;
				for(int i = 0; args != null && i < args.Length; i++) { Variables["arg" + (i + 1)] = args[i] == null ? null : args[i].Instance; }
			}
		}

		public sealed class ThreadInfo {
			/// <summary>The process whose script or actions run now.</summary>
			public ActionProcessInfo Process { get; internal set; }
		}

		internal sealed class VariableReference : ScriptValue {
			private readonly ActionProcessInfo myProcess;
			private readonly string myName;
			public VariableReference(ActionProcessInfo process, string name) : base(null) { myProcess = process; myName = name; }
			public override object Instance {
				get { object value; myProcess.Variables.TryGetValue(myName, out value); return value; }
			}
			public void Set(object value) { myProcess.Variables[myName] = value is ScriptValue ? ((ScriptValue)value).Instance : value; }
		}

		private readonly ScriptManager myManager;
		private readonly List<ActionProcessInfo> myProcesses = new List<ActionProcessInfo>();
		private readonly ThreadInfo myThread = new ThreadInfo();
		private IDictionary<string, CommandImpl> myCommands;

		public ScriptEngine(UnregisterActionCallback unreg, ScriptManager manager) : base(unreg) {
			myManager = manager;
		}

		public ThreadInfo CurrentThread { get { return myThread; } }

		/// <summary>Starts a process; its script runs from the next TickAllProcess.</summary>
		public ActionProcessInfo BeginProcess(ModuleInfo module, ScriptValue[] args) {
			ActionProcessInfo api = new ActionProcessInfo(this, module, args);
			myProcesses.Add(api);
			return api;
		}

		/// <summary>
		/// Runs each process's script until yield or its end, then ticks its actions; a process whose
		/// script has ended goes through EndProcess, and an engine with no process left ends.
		/// </summary>
		protected void TickAllProcess(TimeSpan delta) {
			foreach(ActionProcessInfo api in myProcesses.ToArray()) {
				if(!myProcesses.Contains(api)) { continue; }
				myThread.Process = api;
				if(api.Module.Run(api)) { EndProcess(api); }
				else { api.Tick(delta); }
			}
			if(myProcesses.Count == 0) { EndOfAction(); }
		}

		protected void RenderAllProcess(IGraphicsDevice r) {
			foreach(ActionProcessInfo api in myProcesses.ToArray()) { api.Render(r); }
		}

		public void RunProcessAction(Action a) { myThread.Process.RegisterAction(a); }

		public void UnregisterThreadAction(Action a) {
			foreach(ActionProcessInfo api in myProcesses) { api.UnregisterAction(a); }
		}

		/// <summary>Ends the process's actions and takes it off.</summary>
		protected virtual void EndProcess(ActionProcessInfo api) {
			myProcesses.Remove(api);
			foreach(Action a in api.GetRegisteredActions()) {
				api.UnregisterAction(a);
				a.EndOfAction();
			}
		}

		public override void EndOfAction() {
			foreach(ActionProcessInfo api in myProcesses.ToArray()) { EndProcess(api); }
			base.EndOfAction();
		}

		/// <summary>The commands of every IHasCommand plugin, one instance each per engine.</summary>
		protected virtual IDictionary<string, CommandImpl> GetCommandMap() {
			Dictionary<string, CommandImpl> map = new Dictionary<string, CommandImpl>();
			foreach(Type t in myManager.CommandPlugins) {
				IHasCommand plugin = (IHasCommand)Activator.CreateInstance(t);
				plugin.SetTarget(this);
				foreach(KeyValuePair<string, CommandImpl> i in plugin.GetCommandMap()) { map[i.Key] = i.Value; }
			}
			return map;
		}

		internal ScriptValue Call(string name, ScriptValue[] args) {
			if(myCommands == null) { myCommands = GetCommandMap(); }
			CommandImpl command;
			if(!myCommands.TryGetValue(name, out command)) { throw new Exception("unknown command " + name); }
			return command(args);
		}

		public static bool IsVarRef(ScriptValue v) { return v is VariableReference; }

		public static void SetToVariable(ScriptValue v, object value) { ((VariableReference)v).Set(value); }
	}
}
