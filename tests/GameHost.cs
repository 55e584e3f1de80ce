using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GustFront;

// A plugin of the tests, found beside the program like any other: Out(values) records what a script
// reports, Window() gives the window's title and client size, Close() closes it, Key(code, down)
// presses or releases a key in it.
public class TestCommands : IHasCommand {
	public static readonly List<object> Output = new List<object>();

	public void SetTarget(ScriptEngine target) { }

	public IDictionary<string, CommandImpl> GetCommandMap() {
		return new Dictionary<string, CommandImpl> {
			{ "Out", p => { foreach(var v in p) { Output.Add(v.Instance); } return null; } },
			{ "Window", p => { var f = Application.OpenForms[0]; return f.Text + " " + f.ClientSize.Width + "x" + f.ClientSize.Height; } },
			{ "Close", p => { Application.OpenForms[0].Close(); return null; } },
			{ "Key", p => {
				var form = Application.OpenForms[0];
				var args = new KeyEventArgs((Keys)p[0].AsInt32());
				typeof(Control).GetMethod(p[1].AsBoolean() ? "OnKeyDown" : "OnKeyUp", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { args });
				return null;
			} },
		};
	}
}

// Runs the game on a copy of its data folder with a test's Boot module, until that module ends.
public static class GameHost {
	public static readonly string DataFolder = FindDataFolder();

	static string FindDataFolder() {
		for(var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent) {
			if(File.Exists(Path.Combine(d.FullName, "001_MortalRoar", "RVII.ini"))) { return Path.Combine(d.FullName, "001_MortalRoar"); }
		}
		throw new DirectoryNotFoundException("001_MortalRoar");
	}

	// Closes the window when the Boot module has ended, or after ten seconds.
	class Closer : GustFront.Action {
		public int Frames;
		public Closer() : base(null) { }
		public override void Tick(TimeSpan delta) { if(++Frames == 600) { EndOfAction(); } }
		public override void EndOfAction() { foreach(Form f in Application.OpenForms.Cast<Form>().ToArray()) { f.Close(); } }
	}

	/// <summary>A new game folder: the shipped data, the given Boot module and files (path, text).</summary>
	public static string MakeFolder(string boot, params string[] files) {
		string dir = Path.Combine(Path.GetTempPath(), "mortalroar_" + Guid.NewGuid().ToString("N"));
		foreach(string f in new[] { "RVII.ini", "Sound/Categories.txt", "Sound/Cues.txt" }) {
			Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, f)));
			File.Copy(Path.Combine(DataFolder, f), Path.Combine(dir, f));
		}
		for(int i = 0; i < files.Length; i += 2) {
			Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, files[i])));
			File.WriteAllText(Path.Combine(dir, files[i]), files[i + 1]);
		}
		Directory.CreateDirectory(Path.Combine(dir, "Script"));
		File.WriteAllText(Path.Combine(dir, "Script", "Boot.txt"), boot);
		return dir;
	}

	/// <summary>Runs the game in the folder; gives what it wrote to Trace.</summary>
	public static string Run(string folder) {
		var trace = new StringWriter();
		var listener = new TextWriterTraceListener(trace);
		Trace.Listeners.Add(listener);
		Output.Clear();
		Environment.CurrentDirectory = folder;
		try {
			var manager = new RVII.RVIIManager(null);
			var closer = new Closer();
			manager.RegisterAction(closer);
			try { manager.Fire(); }
			finally { manager.Extinguisher(); }
			if(closer.Frames >= 600) { throw new TimeoutException("The Boot module did not end."); }
		}
		finally {
			Trace.Flush();
			Trace.Listeners.Remove(listener);
		}
		return trace.ToString();
	}

	/// <summary>
	/// Runs a Boot module in a new game folder. Drawing text with a font of a private font collection
	/// sometimes fails inside libgdiplus (a GDI+ GenericError, see README.md): such a run is tried again.
	/// </summary>
	public static string Play(string boot, params string[] files) {
		string folder = MakeFolder(boot, files);
		for(int i = 0; ; i++) {
			try { return Run(folder); }
			catch(Exception e) when(i < 3 && e.ToString().Contains("GDI+ status: GenericError")) { }
		}
	}

	/// <summary>Runs MyGame.Main in the folder; gives what it wrote to MortalRoar.log.</summary>
	public static string Main(string folder) {
		Environment.CurrentDirectory = folder;
		int listeners = Trace.Listeners.Count;
		typeof(MortalRoar.MyGame).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new string[0] });
		while(Trace.Listeners.Count > listeners) { Trace.Listeners[listeners].Close(); Trace.Listeners.RemoveAt(listeners); }
		return File.ReadAllText(Path.Combine(folder, "MortalRoar.log"));
	}

	public static List<object> Output { get { return TestCommands.Output; } }

	/// <summary>A new blank PNG file; its path as a script string literal holds it.</summary>
	public static string Png(string name, int width, int height) {
		string path = Path.Combine(Path.GetTempPath(), name + Guid.NewGuid().ToString("N") + ".png");
		using(var b = new Bitmap(width, height)) { b.Save(path, ImageFormat.Png); }
		return path.Replace("\\", "\\\\");
	}

	/// <summary>The frames the stand-in renderer wrote, each starting with its draw count.</summary>
	public static string[] Frames(string log) { return log.Split(new[] { "frame: " }, StringSplitOptions.RemoveEmptyEntries); }
}
