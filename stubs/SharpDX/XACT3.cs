// Stand-in for SharpDX.XACT3, the XACT sound engine: no sound comes out. The settings list the
// category names and the sound bank the cue names, one a line; cues keep their state and variables.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace SharpDX.XACT3 {
	public enum CreationFlags { None = 0 }
	[Flags] public enum CueState { Created = 1, Preparing = 2, Prepared = 4, Playing = 8, Stopping = 16, Stopped = 32, Paused = 64 }
	[Flags] public enum StopFlags { Release = 0, Immediate = 1 }

	internal static class NameList {
		public static List<string> Read(Stream stream) {
			List<string> names = new List<string>();
			using(StreamReader reader = new StreamReader(stream)) {
				for(string line = reader.ReadLine(); line != null; line = reader.ReadLine()) { if(line.Trim().Length > 0) { names.Add(line.Trim()); } }
			}
			return names;
		}
	}

	public class AudioEngineSettings {
		internal readonly List<string> Categories;
		public AudioEngineSettings(Stream stream) { Categories = NameList.Read(stream); }
	}

	public class AudioEngine : IDisposable {
		private readonly AudioEngineSettings mySettings;

		public AudioEngine(CreationFlags flags, AudioEngineSettings settings) { mySettings = settings; }

		/// <summary>
		/// DoWork is empty here, so nothing advances between calls; in XACT, DoWork does the
		/// engine's periodic processing and is meant to be called often.
		/// </summary>
		public void DoWork() { }
		/// <summary>The category's index, or -1 when there is none of that name.</summary>
		public short GetCategory(string name) { return (short)mySettings.Categories.IndexOf(name); }

		public void SetVolume(short category, float volume) {
			if(category < 0 || category >= mySettings.Categories.Count) { throw new ArgumentOutOfRangeException("category"); }
			Trace.WriteLine(string.Format("sound: volume {0} = {1}", mySettings.Categories[category], volume));
		}

		public void Dispose() { }
	}

	public class SoundBank : IDisposable {
		private readonly List<string> myCues;

		public SoundBank(AudioEngine engine, Stream stream) { myCues = NameList.Read(stream); }

		public short GetCueIndex(string name) { return (short)myCues.IndexOf(name); }

		/// <summary>
		/// The flags and the time offset are ignored here; in XACT the offset, in milliseconds,
		/// sets how far into the cue playing starts.
		/// </summary>
		public Cue Prepare(short cueIndex, int flags, int timeOffset = 0) {
			if(cueIndex < 0 || cueIndex >= myCues.Count) { throw new ArgumentOutOfRangeException("cueIndex"); }
			return new Cue(myCues[cueIndex]);
		}

		public void Dispose() { }
	}

	public struct CueProperties { public string FriendlyName; }
	public struct CueInstanceProperties { public CueProperties CueProperties; }

	/// <summary>Prepared, then Playing and Paused by turns, until Stopped.</summary>
	public class Cue : IDisposable {
		private readonly string myName;
		private readonly Dictionary<short, float> myVariables = new Dictionary<short, float>();

		internal Cue(string name) { myName = name; State = CueState.Prepared; }

		public CueState State { get; private set; }
		public CueInstanceProperties Properties { get { return new CueInstanceProperties { CueProperties = new CueProperties { FriendlyName = myName } }; } }

		public float GetVariable(short index) { float v; myVariables.TryGetValue(index, out v); return v; }
		public void SetVariable(short index, float value) { myVariables[index] = value; }

		public void Play() { if(State == CueState.Prepared) { Change(CueState.Playing); } }
		public void Pause(bool pause) {
			if(pause && State == CueState.Playing) { Change(CueState.Paused); }
			else if(!pause && State == CueState.Paused) { Change(CueState.Playing); }
		}
		/// <summary>
		/// The flags are ignored and the cue goes straight to Stopped; in XACT a release stop lets
		/// the cue play out its release and pass through Stopping first.
		/// </summary>
		public void Stop(StopFlags flags) { if(State != CueState.Stopped) { Change(CueState.Stopped); } }

		private void Change(CueState state) {
			State = state;
			Trace.WriteLine(string.Format("sound: cue {0} {1}", myName, state));
		}

		public void Dispose() { }
	}

	/// <summary>Prepared (State bit 4) once loaded, in memory or streaming from its file.</summary>
	public class WaveBank : IDisposable {
		public WaveBank(AudioEngine engine, DataStream data) { State = data.Length > 0 ? 4 : 0; }

		public WaveBank(AudioEngine engine, string path, int offset, short packetSize) {
			using(FileStream file = File.OpenRead(path)) { State = file.Length > offset ? 4 : 0; }
		}

		public int State { get; private set; }
		public void Dispose() { State = 0; }
	}
}
