/*
 * Keeps a loaded graphics, audio or font resource next to its descriptor element, with one typed
 * descriptor per kind: textures, shader effects, XACT wave banks and fonts. Instance stays null
 * until a load command in RVIIEngine fills it, and the matching unload command disposes it and
 * sets it back to null. GraphicsObjects passes the sprite batch to drawing code as an
 * IGraphicsDevice. CueWrapper lets script query and control a playing cue by member name.
 */
using System;
using GustFront;
using SharpDX.Direct3D9;
using SharpDX.XACT3;
using FontImpl = System.Drawing.Font;


namespace RVII {

	/// <summary>
	/// 各種コンテンツに関する情報を管理します。
	/// </summary>
	///-----------------------------------------------------------------------
	public abstract class ContentInfo<T> : Element {

		/// <summary>
		/// Null means not loaded; the load and unload commands test this before acting, so a second
		/// load or unload does nothing.
		/// </summary>
		public T Instance { get; set; }

		//-------------------------------------------------------------------
		protected ContentInfo(string tagName) : base(tagName) { }

		//-------------------------------------------------------------------
		public override Element Duplicate(string newTag) {
			throw new NotImplementedException();
		}
	}

	//-----------------------------------------------------------------------
	public sealed class TextureInfo : ContentInfo<Texture> {

		public TextureInfo(string tagName)
			: base(tagName) {}
	}

	//-----------------------------------------------------------------------
	public class ShaderInfo : ContentInfo<Effect> {

		public ShaderInfo(string tagName)
			: base(tagName) {}
	}

	//-----------------------------------------------------------------------
	public class GraphicsObjects : IGraphicsDevice {
		/// <summary>
		/// Sprite batch handed in by the creator; ApplyFullScreenEffect casts the device back to
		/// this class to reach it and its Device.
		/// </summary>
		private Sprite mySpriteBatch;

		public GraphicsObjects(Sprite sprite_batch) {
			mySpriteBatch = sprite_batch;
		}

		public Sprite SpriteBatch {
			get { return mySpriteBatch; }
		}
	}

	//-----------------------------------------------------------------------
	public sealed class WaveInfo : ContentInfo<WaveBank> {

		public WaveInfo(string tagName)
			: base(tagName) {}
	}

	//-----------------------------------------------------------------------
	public class CueWrapper : IHasMember {
		private Cue c;

		public CueWrapper(Cue c) {
			this.c = c;
		}

		/// <summary>
		/// Names that start with "Is" compare the cue's current state with a single state, so only
		/// one of them is true at a time. The call returns true for every handled name and false
		/// for any other, so unknown members are reported as missing. GetVariable and SetVariable
		/// take the variable index from the first argument as Int16, and Stop reads its flags from
		/// the first argument as Int32.
		/// </summary>
		public bool GetMember(string name, ScriptValue[] @params, out ScriptValue result) {
			// Action members such as Play, Pause or SetVariable give this null string back as
			// their result.
			result = (string)null;
			switch(name) {
				case "IsCreated": result = c.State == SharpDX.XACT3.CueState.Created; break;
				case "IsPaused": result = c.State == SharpDX.XACT3.CueState.Paused; break;
				case "IsPlaying": result = c.State == SharpDX.XACT3.CueState.Playing; break;
				case "IsPrepared": result = c.State == SharpDX.XACT3.CueState.Prepared; break;
				case "IsPreparing": result = c.State == SharpDX.XACT3.CueState.Preparing; break;
				case "IsStopped": result = c.State == SharpDX.XACT3.CueState.Stopped; break;
				case "IsStopping": result = c.State == SharpDX.XACT3.CueState.Stopping; break;
				case "Name": result = c.Properties.CueProperties.FriendlyName; break;
				case "GetVariable": result = c.GetVariable(@params[0].AsInt16()); break;
				case "SetVariable": c.SetVariable(@params[0].AsInt16(), @params[1].AsSingle()); break;
				case "Play": c.Play(); break;
				case "Pause": c.Pause(true); break;
				case "Resume": c.Pause(false); break;
				case "Stop": c.Stop((StopFlags)@params[0].AsInt32()); break;
				default: return false;
			}
			return true;
		}

		/// <summary>
		/// Script cannot assign cue members; every name is refused.
		/// </summary>
		public bool SetMember(string name, ScriptValue[] @params) {
			return false;
		}
	}

	//-----------------------------------------------------------------------
	public class FontInfo : ContentInfo<FontImpl> {

		/// <summary>
		/// Shared fallback font, created once by the static constructor as a 13-point generic
		/// monospace font tagged "F_DEF".
		/// </summary>
		private static FontInfo myDefaultFont;

		static FontInfo() {
			myDefaultFont = new FontInfo("F_DEF");
			myDefaultFont.Instance = new FontImpl(System.Drawing.FontFamily.GenericMonospace, 13.0f); 
		}
		public static FontInfo DefaultFont {
			get { return myDefaultFont; }
		}

		private Element mySource;

		public Element Source {
			get { return mySource; }
			// Only code in this assembly may change the source element.
			internal set { mySource = value; }
		}

		public FontInfo(string tagName)
			: base(tagName) {}
	}
}
