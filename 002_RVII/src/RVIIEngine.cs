/*
 * Builds a script engine that starts its first process from the given module and arguments when it
 * is constructed. It adds commands to the base command map for save data, screen size, texture and
 * wave-bank loading, shader parameters, audio cues and volume, and input mapping. Load and unload
 * commands take a descriptor element as their first argument and switch its Instance between null
 * and a live resource. They return true only when they change it. ApplyFullScreenEffect lets
 * subclasses draw the current frame again through a shader.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using GustFront;
using SharpDX;
using SharpDX.Direct3D9;
using SharpDX.XACT3;
using SDCore = SharpDX.Direct3D9;
using Action = GustFront.Action;

namespace RVII {
	using Color = System.Drawing.Color;
	using FontImpl = System.Drawing.Font;

	//-----------------------------------------------------------------------
	public abstract class RVIIEngine : ScriptEngine {

		//-------------------------------------------------------------------
		private ActionProcessInfo myFirstProcess;

		protected ActionProcessInfo FirstProcess {
			get { return myFirstProcess; }
		}

		//-------------------------------------------------------------------
		protected RVIIEngine(Action.UnregisterActionCallback unreg, ModuleInfo script, ScriptValue[] args) : base(unreg, RVIIManager.Global) {
			// The process starts during construction, so FirstProcess is set as soon as the object
			// exists.
			myFirstProcess = BeginProcess(script, args);
		}

		//-------------------------------------------------------------------
		private ScriptValue cmdLoadData(ScriptValue[] @params) {
			return new ScriptValue(RVIIManager.Global.Load(@params[0].AsInt32(), @params[1].AsString(), @params[2].AsString()));
		}

		private ScriptValue cmdSaveData(ScriptValue[] @params) {
			return new ScriptValue(RVIIManager.Global.Save(@params[0].AsInt32(), @params[1].AsString(), @params[2].AsString()));
		}

		private ScriptValue cmdGetScreenSize(ScriptValue[] @params) {
			// Only the size of the view bounds is returned, wrapped as a point for script.
			return new ScriptValue(new PointWrapper((System.Drawing.Point)RVIIManager.Global.GetViewBounds().Size));
		}

		private ScriptValue cmdToggleFullScreen(ScriptValue[] @params) {
			throw new NotSupportedException();
		}

		private ScriptValue cmdLoadTexture(ScriptValue[] @params) {
			var t = (TextureInfo)@params[0].Instance;
			if(t.Instance == null) {
				using(Stream str = RVIIManager.Global.GetStreamToRead(t.GetData("Path").AsString())) {
					// Path comes from the element's "Path" data. The texture has one level, format
					// A8R8G8B8 and the managed pool, and uses no filtering. Colour key 0 turns
					// colour keying off.
					t.Instance = Texture.FromStream(RVIIManager.Global.GraphicsDevice, str, -1, -1, 1, SDCore.Usage.None, SDCore.Format.A8R8G8B8, SDCore.Pool.Managed, SDCore.Filter.None, SDCore.Filter.None, 0);
				}
				// True means the texture was loaded now; false means it was already loaded and
				// nothing was read.
				return true;
			}
			return false;
		}

		private ScriptValue cmdUnloadTexture(ScriptValue[] @params) {
			var t = (TextureInfo)@params[0].Instance;
			if(t.Instance != null) {
				t.Instance.Dispose();
				t.Instance = null;
				return true;
			}
			return false;
		}

		private ScriptValue cmdGetShaderParam(ScriptValue[] @params) {
			var eff = ((ShaderInfo)@params[0].Instance).Instance;
			// The parameter is looked up by name at the top level of the effect, since the parent
			// handle is null.
			var h = eff.GetParameter(null, @params[1].AsString());
			var desc = eff.GetParameterDescription(h);
			// Only bool, int, float and string parameters can be read; any other type throws.
			switch(desc.Type) {
				case ParameterType.Bool: return eff.GetValue<bool>(h);
				case ParameterType.Int: return eff.GetValue<int>(h);
				case ParameterType.Float: return eff.GetValue<float>(h);
				case ParameterType.String: return eff.GetString(h);
				default: throw new Exception("取得できない種類のパラメータです。");
			}
		}

		private ScriptValue cmdSetShaderParam(ScriptValue[] @params) {
			var eff = ((ShaderInfo)@params[0].Instance).Instance;
			var h = eff.GetParameter(null, @params[1].AsString());
			var desc = eff.GetParameterDescription(h);
			// The script value is converted to the parameter's own type, so for a float parameter
			// an argument of 1 is stored as 1.0f.
			switch(desc.Type) {
				case ParameterType.Bool: eff.SetValue<bool>(h, @params[2].AsBoolean()); break;
				case ParameterType.Int: eff.SetValue<int>(h, @params[2].AsInt32()); break;
				case ParameterType.Float: eff.SetValue<float>(h, @params[2].AsSingle()); break;
				case ParameterType.String: eff.SetString(h, @params[2].AsString()); break;
				default: throw new Exception("設定できない種類のパラメータです。");
			}
			return true;
		}

		private ScriptValue cmdLoadWaveBank(ScriptValue[] @params) {
			var wav = (WaveInfo)@params[0].Instance;
			if(wav.Instance == null) {
				// "IsStreaming" chooses between reading the whole bank into memory and streaming
				// it from the file.
				var stream = wav.GetData("IsStreaming");
				if(!stream.AsBoolean()) {
					var buff = (byte[])null;
					using(var str = RVIIManager.Global.GetStreamToRead(wav.GetData("Path").AsString())) {
						buff = new byte[(int)str.Length];
						str.Read(buff, 0, buff.Length);
					}
					wav.Instance = new WaveBank(RVIIManager.Global.AudioEngine, DataStream.Create(buff, true, false));
				} else
					wav.Instance = new WaveBank(RVIIManager.Global.AudioEngine, wav.GetData("Path").AsString(), wav.GetData("Offset").AsInt32(), wav.GetData("Packet").AsInt16());
				// Waits for bit value 4 in State by pumping the audio engine, at most 1000 times
				// with a 10 ms sleep each, so the wait lasts at least about 10 seconds before the
				// timeout exception.
				for(int i = 0; i < 1000; ++i) {
					if((wav.Instance.State & 4) == 0) {
						RVIIManager.Global.AudioEngine.DoWork();
						Thread.Sleep(10);
					} else
						return true;
				}
				throw new Exception("ウェーブバンクの読み込みがタイムアウトしました。");
			}
			return false;
		}

		private ScriptValue cmdUnloadWaveBank(ScriptValue[] @params) {
			var wav = (WaveInfo)@params[0].Instance;
			if(wav.Instance != null) {
				wav.Instance.Dispose();
				wav.Instance = null;
				return true;
			}
			return false;
		}

		private ScriptValue cmdPlayAudio(ScriptValue[] @params) {
			// The cue is found by name in the global sound bank, prepared, started, and returned
			// wrapped so that script can control it.
			var idx = RVIIManager.Global.SoundBank.GetCueIndex(@params[0].AsString());
			var cue = RVIIManager.Global.SoundBank.Prepare(idx, 0);
			cue.Play();
			return new ScriptValue(new CueWrapper(cue));
		}

		private ScriptValue cmdSetVolume(ScriptValue[] @params) {
			// Volume is given as a percentage, so 50 becomes 0.5f; the 100.0f divisor keeps the
			// division in floating point.
			RVIIManager.Global.AudioEngine.SetVolume(RVIIManager.Global.AudioEngine.GetCategory(@params[0].AsString()), @params[1].AsInt32() / 100.0f);
			return 0;
		}

		//Lua側は1開始、C#側は0開始なので若干変換が必要。
		private ScriptValue cmdMapButtonToInput(ScriptValue[] @params) {
			// A script button of 1 becomes index 0; the first argument passes through unchanged.
			InputUtil.MapButton(@params[0].AsInt32(), @params[1].AsInt32() - 1);
			return 0;
		}

		private ScriptValue cmdMapKeyToButton(ScriptValue[] @params) {
			InputUtil.MapKeyToButton(@params[0].AsInt32(), @params[1].AsInt32());
			return 0;
		}

		//Lua側は1開始、C#側は0開始なので若干変換が必要。
		private ScriptValue cmdSetInputInterval(ScriptValue[] @params) {
			// Only the first argument is shifted; the two interval values pass through unchanged.
			InputUtil.SetInputInterval(@params[0].AsInt32() - 1, @params[1].AsInt32(), @params[2].AsInt32());
			return 0;
		}

		private ScriptValue cmdGetInputState(ScriptValue[] @params) {
			return InputUtil.GetState();
		}

		private ScriptValue cmdGetPreviousInputState(ScriptValue[] @params) {
			return InputUtil.GetPreviousState();
		}

		//-------------------------------------------------------------------
		protected override IDictionary<string, CommandImpl> GetCommandMap() {
			// The base commands are copied first and these are added with Add, so a name that
			// already exists in the base map throws instead of replacing it.
			return new Dictionary<string, CommandImpl>(base.GetCommandMap()) {
				{"LoadData", cmdLoadData},
				{"SaveData", cmdSaveData},
				{"GetScreenSize", cmdGetScreenSize},
				{"ToggleFullScreen", cmdToggleFullScreen},
				{"LoadTexture", cmdLoadTexture},
				{"UnloadTexture", cmdUnloadTexture},
				{"GetShaderParam", cmdGetShaderParam},
				{"SetShaderParam", cmdSetShaderParam},
				{"LoadWaveBank", cmdLoadWaveBank},
				{"UnloadWaveBank", cmdUnloadWaveBank},
				{"PlayAudio", cmdPlayAudio},
				{"SetVolume", cmdSetVolume},
				{"MapButtonToInput", cmdMapButtonToInput},
				{"MapKeyToButton", cmdMapKeyToButton},
				{"SetInputInterval", cmdSetInputInterval},
				{"GetInputState", cmdGetInputState},
				{"GetPreviousInputState", cmdGetPreviousInputState},
			};
		}

		/// <summary>
		/// 全画面シェーダーを適用して描画します。
		/// </summary>
		protected void ApplyFullScreenEffect(IGraphicsDevice r, Effect fx) {
			// The cast throws unless the device was created as GraphicsObjects.
			var d = (GraphicsObjects)r;
			// Ending the batch flushes the queued sprites into ShaderTex before it is copied.
			d.SpriteBatch.End();
			// ShaderTex is the render target being drawn into, so the effect reads a copy of it
			// in WndTex.
			using(Surface scene = RVIIManager.Global.ShaderTex.GetSurfaceLevel(0))
			using(Surface copy = RVIIManager.Global.WndTex.GetSurfaceLevel(0)) { d.SpriteBatch.Device.StretchRectangle(scene, null, copy, null, TextureFilter.None); }
			d.SpriteBatch.Begin(SpriteFlags.DoNotSaveState);
			// The effect returns the number of passes, and the copy is drawn once per pass.
			int pass = fx.Begin(FX.DoNotSaveState);
			for(int i = 0; i < pass; ++i) {
				fx.BeginPass(i);
				d.SpriteBatch.Draw(RVIIManager.Global.WndTex, GSConv.Color(Color.White));
				fx.EndPass();
			}
			fx.End();
			// The batch is ended and started again with alpha blending, so the caller can keep
			// drawing sprites after the effect.
			d.SpriteBatch.End();
			d.SpriteBatch.Begin(SpriteFlags.DoNotSaveState | SpriteFlags.AlphaBlend);
		}
	}
}
