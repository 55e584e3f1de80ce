// Stand-in for the GustFront script library (see Core.cs): the root action, its files and the
// plugins found among the DLLs beside the program.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace GustFront {
	public class ScriptManager : Action {
		private readonly List<Type> myCommandPlugins = new List<Type>();
		private readonly List<IHasElement> myElementPlugins = new List<IHasElement>();

		public ScriptManager(UnregisterActionCallback unreg) : base(unreg) { }

		internal IList<Type> CommandPlugins { get { return myCommandPlugins; } }

		public Encoding TextEncoding { get { return new UTF8Encoding(false); } }

		/// <summary>Finds the IHasCommand and IHasElement plugins among the DLLs beside the program.</summary>
		public virtual void Fire() {
			string self = typeof(ScriptManager).Assembly.GetName().Name;
			foreach(string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll")) {
				Assembly asm;
				try { asm = Assembly.LoadFrom(file); }
				catch(BadImageFormatException) { continue; }
				if(!Array.Exists(asm.GetReferencedAssemblies(), n => n.Name == self)) { continue; }
				foreach(Type t in asm.GetTypes()) {
					if(t.IsAbstract || t.IsInterface || t.GetConstructor(Type.EmptyTypes) == null) { continue; }
					if(typeof(IHasCommand).IsAssignableFrom(t)) { myCommandPlugins.Add(t); }
					if(typeof(IHasElement).IsAssignableFrom(t)) { myElementPlugins.Add((IHasElement)Activator.CreateInstance(t)); }
				}
			}
		}

		/// <summary>Ends every action still registered.</summary>
		public virtual void Extinguisher() {
			foreach(Action a in GetRegisteredActions()) { a.EndOfAction(); }
		}

		public Stream GetStreamToRead(string path) {
			return File.OpenRead(Path.Combine(Environment.CurrentDirectory, path));
		}

		public Stream GetStreamToWrite(string path) {
			string full = Path.Combine(Environment.CurrentDirectory, path);
			Directory.CreateDirectory(Path.GetDirectoryName(full));
			return File.Create(full);
		}

		public ModuleInfo ParseModule(string path) {
			using(StreamReader reader = new StreamReader(GetStreamToRead(path), TextEncoding)) { return new ModuleInfo(path, reader.ReadToEnd()); }
		}

		public IHasElement GetPluginElementInterface(string typeName) {
			return myElementPlugins.Find(p => p.IsLoadableElement(typeName));
		}
	}
}
