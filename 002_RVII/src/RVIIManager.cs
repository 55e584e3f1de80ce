/*
 * Runs the game host: Fire reads RVII.ini and builds a window, a windowed Direct3D 9 device, an
 * XACT audio engine and sound bank, keyboard button mappings and private fonts. It then registers
 * a boot script action and drives a loop that ticks and renders each frame, pacing frames to about
 * sixty a second. Tick and Render share the myDevMustReset flag. When Present reports a lost
 * device, drawing and game updates stop until Tick resets the device and rebuilds its render
 * targets. Save and Load handle element files in a per-slot data folder, and Extinguisher releases
 * audio, shaders, textures, the device and fonts before closing the window.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Threading;
using System.Collections.Generic;

using SharpDX;
using SharpDX.Direct3D9;
using SharpDX.Windows;
using SharpDX.XACT3;
using GustFront;
using Action = GustFront.Action;
using Rectangle = System.Drawing.Rectangle;
using Font = System.Drawing.Font;

namespace RVII {
	public sealed class RVIIManager : ScriptManager {
		/// <summary>
		/// Set by the constructor so static helpers such as Visual can reach the device and shared
		/// textures; the most recently constructed manager is the one returned by Global.
		/// </summary>
		private static RVIIManager globalInstance;
		private RenderForm myForm;
		private Direct3D myD3D;
		private Device myDev;
		private Sprite mySprite;
		/// <summary>
		/// myPlaneTex is a 1x1 white texture that Visual.Paint stretches into filled rectangles,
		/// myShaderTex is the off-screen target each frame is composed in before being copied to
		/// the back buffer, and myWndTex is the target Visual's window mode draws into.
		/// </summary>
		private Texture myPlaneTex, myShaderTex, myWndTex;
		private AudioEngine myAudioEngine;
		private SoundBank mySoundBank;
		private PrivateFontCollection myPFC;
		private PresentParameters myD3DPP;
		/// <summary>
		/// Stopwatch timestamp of the previous frame, used to compute the delta passed to Tick.
		/// </summary>
		private long myPrevTick;
		/// <summary>
		/// Set when Present reports a lost device; while it is true Render draws nothing and Tick
		/// tries a device reset instead of advancing the game.
		/// </summary>
		private bool myDevMustReset;

		public RVIIManager(Action.UnregisterActionCallback unreg) : base(unreg) {
			globalInstance = this;
		}

		public static RVIIManager Global { get { return globalInstance; } }
		internal System.Windows.Forms.Form Window { get { return myForm; } }
		internal Device GraphicsDevice { get { return myDev; } }
		internal Texture ShaderTex { get { return myShaderTex; } }
		internal Texture WndTex { get { return myWndTex; } }
		internal Texture PlaneTex { get { return myPlaneTex; } }
		internal AudioEngine AudioEngine { get { return myAudioEngine; } }
		internal SoundBank SoundBank { get { return mySoundBank; } }

		public Rectangle GetViewBounds() {
			Viewport vp = myDev.Viewport;
			return new Rectangle(vp.X, vp.Y, vp.Width, vp.Height);
		}

		internal bool Save(int slotNumber, string typeName, string fileName) {
			// Builds Data/SlotNN/fileName under the current directory, with the slot padded to two
			// digits, so slot 3 maps to the folder Slot03.
			String nfn = Util.CombinePath(Environment.CurrentDirectory, "Data", String.Format("Slot{0:00}", slotNumber), fileName);
			// There is no false path: the method returns true once writing finishes, and errors
			// surface as exceptions.
			using(StreamWriter input = new StreamWriter(GetStreamToWrite(nfn), TextEncoding)) { Element.Save(input, typeName); }
			return true;
		}

		internal Element[] Load(int slotNumber, string typeName, string fileName) {
			String nfn = Util.CombinePath(Environment.CurrentDirectory, "Data", String.Format("Slot{0:00}", slotNumber), fileName);
			using(StreamReader output = new StreamReader(GetStreamToRead(nfn), TextEncoding)) {
				// A plugin that claims the type name loads it first; otherwise the built-in names
				// are matched case-insensitively, and any other name is loaded as plain
				// UserElement objects.
				IHasElement p = globalInstance.GetPluginElementInterface(typeName);
				if(p != null) { return p.LoadElement(output, typeName); }
				else if(Util.CaseInsensitiveEquals(typeName, "Texture")) { return Element.Load(output, typeName, typeof(TextureInfo)); }
				else if(Util.CaseInsensitiveEquals(typeName, "Shader")) {
					Element[] shaders = Element.Load(output, typeName, typeof(ShaderInfo));
					// Each shader's Path is opened and compiled into an Effect on the current
					// device, so shaders can only be loaded after Fire has created myDev.
					foreach(ShaderInfo i in shaders) { using(Stream str = GetStreamToRead(i.GetData("Path").AsString())) { i.Instance = Effect.FromStream(myDev, str, ShaderFlags.OptimizationLevel1); } }
					return shaders;
				}
				else if(Util.CaseInsensitiveEquals(typeName, "WaveBank")) { return Element.Load(output, typeName, typeof(WaveInfo)); }
				else { return Element.Load(output, typeName, typeof(UserElement)); }
			}
		}

		private void EndOfTheGame(Action obj) {
			// Passed to BootEngine as its unregister callback: when the boot script finishes,
			// every other registered action is ended before the boot action itself is
			// unregistered.
			foreach(Action i in GetRegisteredActions()) { if(i != obj) { i.EndOfAction(); } }
			UnregisterAction(obj);
		}

		public override void Fire() {
			base.Fire();

			Element screen;
			// Only the first element read from RVII.ini under the RVII type is used as the screen
			// settings.
			using(StreamReader input = new StreamReader(GetStreamToRead("RVII.ini"), TextEncoding)) { screen = Element.Load(input, "RVII", typeof(UserElement))[0]; }

			myForm = new RenderForm(screen.GetData("Title").AsString());
			myForm.MaximizeBox = false;
			myForm.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			// The client area gets the same ScreenWidth and ScreenHeight as the back buffer below,
			// so the picture is presented without scaling.
			myForm.ClientSize = new System.Drawing.Size(screen.GetData("ScreenWidth").AsInt32(), screen.GetData("ScreenHeight").AsInt32());
			myForm.Show();

			myD3D = new Direct3D();
			myD3DPP.BackBufferWidth = screen.GetData("ScreenWidth").AsInt32();
			myD3DPP.BackBufferHeight = screen.GetData("ScreenHeight").AsInt32();
			myD3DPP.BackBufferFormat = Format.Unknown;
			myD3DPP.BackBufferCount = 1;
			myD3DPP.AutoDepthStencilFormat = Format.Unknown;
			myD3DPP.FullScreenRefreshRateInHz = 0;
			myD3DPP.MultiSampleType = MultisampleType.None;
			myD3DPP.MultiSampleQuality = 0;
			myD3DPP.PresentationInterval = PresentInterval.Default;
			myD3DPP.PresentFlags = PresentFlags.None;
			myD3DPP.SwapEffect = SwapEffect.Copy;
			myD3DPP.Windowed = true;
			myD3DPP.DeviceWindowHandle = myForm.Handle;
			myDev = new Device(myD3D, 0, DeviceType.Hardware, myForm.Handle, CreateFlags.HardwareVertexProcessing, myD3DPP);
			// The sprite and textures are sized from the back buffer values set above, and this
			// same method rebuilds them after a device reset.
			PrepareD3DResource();

			{
				// The audio settings and sound bank files are named in RVII.ini by the AudioEngine
				// and SoundBank entries.
				AudioEngineSettings xaSettings = new AudioEngineSettings(GetStreamToRead(screen.GetData("AudioEngine").AsString()));
				myAudioEngine =  new AudioEngine(CreationFlags.None, xaSettings);
				mySoundBank = new SoundBank(myAudioEngine, GetStreamToRead(screen.GetData("SoundBank").AsString()));
			}

			InputUtil.RegisterKeyboard();
			// The two tables share codes: the key commented Left is paired with 0x29, which is
			// paired here with button 3, and z reaches button 4 through 0x01.
			InputUtil.MapButton(0x2C, 0);
			InputUtil.MapButton(0x2B, 1);
			InputUtil.MapButton(0x2A, 2);
			InputUtil.MapButton(0x29, 3);
			InputUtil.MapButton(0x01, 4);
			InputUtil.MapButton(0x02, 5);
			InputUtil.MapButton(0x03, 6);
			InputUtil.MapButton(0x04, 7);
			InputUtil.MapKeyToButton(0x25, 0x29);	//Left
			InputUtil.MapKeyToButton(0x27, 0x2A);	//Right
			InputUtil.MapKeyToButton(0x26, 0x2B);	//Up
			InputUtil.MapKeyToButton(0x28, 0x2C);	//Down
			InputUtil.MapKeyToButton(0x5A, 0x01);	//z
			InputUtil.MapKeyToButton(0x58, 0x02);	//x
			InputUtil.MapKeyToButton(0x41, 0x03);	//a
			InputUtil.MapKeyToButton(0x53, 0x04);	//s

			myPFC = new PrivateFontCollection();
			// Each entry in the Fonts list names a font element; its Path is loaded directly if
			// that file exists, otherwise from the Fonts folder under SYSTEMROOT.
			foreach(String i in (System.Collections.IList)screen.GetData("Fonts").Instance) {
				UserElement f = (UserElement)Element.GetElement(i);
				String path = f.GetData("Path").AsString();
				if(File.Exists(path)) { myPFC.AddFontFile(path); }
				else { myPFC.AddFontFile(Util.CombinePath(Environment.GetEnvironmentVariable("SYSTEMROOT"), "Fonts", path)); }
				String name = f.GetData("Name").AsString();
				float size = f.GetData("Size").AsSingle();
				int style = f.GetData("Style").AsInt32();
				// The collection grows with each added file, so families from earlier entries are
				// searched again; the first family whose name matches case-insensitively is used,
				// and an entry with no match keeps its data unchanged.
				foreach(FontFamily j in myPFC.Families) {
					if(Util.CaseInsensitiveEquals(j.Name, name)) {
						FontInfo fi = new FontInfo(f.Tag);
						fi.Instance = new Font(j, size, (FontStyle)style);
						fi.Source = f;
						// The element's data becomes the FontInfo, whose Source points back at the
						// original element.
						f.Data = fi;
						break;
					}
				}
			}

			// The module named by the Boot entry runs as the root action, with EndOfTheGame as its
			// unregister callback.
			RegisterAction(new BootEngine(EndOfTheGame, null, ParseModule(screen.GetData("Boot").AsString())));
			// Taken just before the loop so the first frame's delta does not include the setup
			// time above.
			myPrevTick = Stopwatch.GetTimestamp();
			RenderLoop.Run(myForm, () => {
				long tick = Stopwatch.GetTimestamp();
				// Converts Stopwatch ticks to TimeSpan ticks (100 ns); on the first frame
				// myPrevTick is the start of the loop, so the first delta covers only that frame.
				Tick(new TimeSpan((tick - myPrevTick) * TimeSpan.TicksPerSecond / Stopwatch.Frequency));
				Render(null);
				myPrevTick = tick;
				// Time spent in this frame's Tick and Render.
				TimeSpan last = new TimeSpan((Stopwatch.GetTimestamp() - tick) * TimeSpan.TicksPerSecond / Stopwatch.Frequency);
				// Sleeps for the rest of a 1/60 second frame: 10,000,000 / 60 / 10,000 is about
				// 16.67 ms, so a frame that took 5 ms sleeps 11 ms and one over budget sleeps 0.
				Thread.Sleep(Math.Max(0, (int)(TimeSpan.TicksPerSecond / 60.0 / TimeSpan.TicksPerMillisecond - last.TotalMilliseconds)));
			});
		}

		private void PrepareD3DResource() {
			mySprite = new Sprite(myDev);
			// Its single pixel is written with all bits set, opaque white in A8R8G8B8, so tinting
			// it while drawing gives any solid colour.
			myPlaneTex = new Texture(myDev, 1, 1, 1, Usage.None, Format.A8R8G8B8, Pool.Managed);
			System.Runtime.InteropServices.Marshal.WriteInt32(myPlaneTex.LockRectangle(0, LockFlags.None).DataPointer, unchecked((int)(0xFFFFFFFF)));
			myPlaneTex.UnlockRectangle(0);
			// Render-target textures live in the default pool, which is why all of these are
			// released and recreated around a device reset.
			myShaderTex = new Texture(myDev, myD3DPP.BackBufferWidth, myD3DPP.BackBufferHeight, 1, Usage.RenderTarget, Format.X8R8G8B8, Pool.Default);
			myWndTex = new Texture(myDev, myD3DPP.BackBufferWidth, myD3DPP.BackBufferHeight, 1, Usage.RenderTarget, Format.A8R8G8B8, Pool.Default);
		}

		/// <summary>
		/// Each field is nulled after disposal, so calling this again, as Tick does every frame
		/// while waiting to reset, does nothing further.
		/// </summary>
		private void UnprepareD3DResource() {
			if(mySprite != null) { mySprite.Dispose(); mySprite = null; }
			if(myPlaneTex != null) { myPlaneTex.Dispose(); myPlaneTex = null; }
			if(myShaderTex != null) { myShaderTex.Dispose(); myShaderTex = null; }
			if(myWndTex != null) { myWndTex.Dispose(); myWndTex = null; }
		}

		public override void Extinguisher() {
			InputUtil.UnregisterKeyboard();

			Element[] elements = Element.GetElements("WaveBank");
			if(elements != null) {
				foreach(WaveInfo i in elements) {
					if(i != null && i.Instance != null) {
						i.Instance.Dispose();
						i.Instance = null;
					}
				}
			}
			// The sound bank is released before the audio engine it was created on.
			if(mySoundBank != null) { mySoundBank.Dispose(); mySoundBank = null; }
			if(myAudioEngine != null) { myAudioEngine.Dispose(); myAudioEngine = null; }

			elements = Element.GetElements("Shader");
			if(elements != null) {
				foreach(ShaderInfo i in elements) {
					if(i != null && i.Instance != null) {
						i.Instance.Dispose();
						i.Instance = null;
					}
				}
			}

			// Cached text textures belong to the device, so they are released before it is
			// disposed.
			Visual.ClearFontTexCache();
			elements = Element.GetElements("Texture");
			if(elements != null) {
				foreach(TextureInfo i in elements) {
					if(i != null && i.Instance != null) {
						i.Instance.Dispose();
						i.Instance = null;
					}
				}
			}
			UnprepareD3DResource();
			// The device goes only after every texture, sprite and effect created on it.
			if(myDev != null) { myDev.Dispose(); myDev = null; }
			if(myD3D != null) { myD3D.Dispose(); myD3D = null; }

			if(myPFC != null) { myPFC.Dispose(); myPFC = null; }

			if(myForm != null) { myForm.Close(); myForm = null; }
			base.Extinguisher();
		}

		public override void Tick(TimeSpan delta) {
			// While the device is lost, input, audio and scripts are not advanced.
			if(!myDevMustReset) {
				InputUtil.PollState();
				myAudioEngine.DoWork();
				base.Tick(delta);
			}
			else {
				UnprepareD3DResource();
				// Reset is tried only when the device reports it can be reset; if Reset throws,
				// the thread sleeps a second and the next Tick tries again.
				if(myDev.TestCooperativeLevel() == SharpDX.Direct3D9.ResultCode.DeviceNotReset) {
					try {
						myDev.Reset(myD3DPP);
						PrepareD3DResource();
						myDevMustReset = false;
					}
					catch {
						Thread.Sleep(1000);
					}
				}
			}
		}

		public override void Render(IGraphicsDevice r) {
			if(myDevMustReset) { return; }
			GraphicsObjects go = new GraphicsObjects(mySprite);
			myDev.BeginScene();
			try {
				Visual.TrimFontTexCache();
				// The scene is composed in myShaderTex and then copied to the saved back buffer
				// with one sprite draw; the back buffer reference is disposed once the copy is
				// queued.
				Surface backBuffer = myDev.GetRenderTarget(0);
				using(Surface shaderSurface = myShaderTex.GetSurfaceLevel(0)) {
					myDev.SetRenderTarget(0, shaderSurface);
					myDev.Clear(ClearFlags.Target, (ColorBGRA)SharpDX.Color.Black, 1.0f, 0);
					go.SpriteBatch.Begin(SpriteFlags.DoNotSaveState | SpriteFlags.AlphaBlend);
					base.Render(go);
					go.SpriteBatch.End();
				}
				myDev.SetRenderTarget(0, backBuffer);
				go.SpriteBatch.Begin(SpriteFlags.DoNotSaveState);
				// This batch has no alpha blending, so the copy replaces the back buffer contents
				// outright.
				go.SpriteBatch.Draw(myShaderTex, (ColorBGRA)SharpDX.Color.White);
				go.SpriteBatch.End();
				backBuffer.Dispose();
			}
			finally { myDev.EndScene(); }
			// Present is called after EndScene; a DeviceLost result sets the flag for Tick to
			// recover, and any other error propagates.
			try { myDev.Present(); }
			catch(SharpDXException e) {
				if(e.ResultCode == SharpDX.Direct3D9.ResultCode.DeviceLost) { myDevMustReset = true; }
				else { throw; }
			}
		}
		// just for DirectX debugging (you can set breakpoint easily)
		private void StepFrame() {
			long tick = Stopwatch.GetTimestamp();
			Tick(new TimeSpan((tick - myPrevTick) * TimeSpan.TicksPerSecond / Stopwatch.Frequency));
			Render(null);
			myPrevTick = tick;
			TimeSpan last = new TimeSpan((Stopwatch.GetTimestamp() - tick) * TimeSpan.TicksPerSecond / Stopwatch.Frequency);
			Thread.Sleep(Math.Max(0, (int)(TimeSpan.TicksPerSecond / 60.0 / TimeSpan.TicksPerMillisecond - last.TotalMilliseconds)));
		}

		/// <summary>
		/// Root script engine: each frame it ticks and renders all its processes before its own
		/// script, and its command map is the base map copied with nothing added.
		/// </summary>
		private sealed class BootEngine : RVIIEngine {
			public BootEngine(Action.UnregisterActionCallback unreg, ScriptEngine parent, ModuleInfo script, params ScriptValue[] args)
				: base(unreg, script, args) { }

			protected override IDictionary<String, CommandImpl> GetCommandMap() {
				Dictionary<String, CommandImpl> map = new Dictionary<String, CommandImpl>(base.GetCommandMap());
				return map;
			}
			public override void Render(IGraphicsDevice r) { base.RenderAllProcess(r); base.Render(r); }
			public override void Tick(TimeSpan delta)      { base.TickAllProcess(delta); base.Tick(delta); }
		}
	}
}
