// Stand-in for SharpDX.Direct3D9, the Direct3D 9 renderer: no pixels come out. Textures keep their
// own pixel memory, and the device writes each presented frame that differs from the last one to
// Trace, one line per sprite draw, so a run shows what it drew.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using SharpDX.Mathematics.Interop;

namespace SharpDX.Direct3D9 {
	public enum Format { Unknown = 0, A8R8G8B8 = 21, X8R8G8B8 = 22 }
	public enum MultisampleType { None = 0 }
	public enum PresentInterval { Default = 0 }
	[Flags] public enum PresentFlags { None = 0 }
	public enum SwapEffect { Discard = 1, Flip = 2, Copy = 3 }
	public enum DeviceType { Hardware = 1 }
	[Flags] public enum CreateFlags { None = 0, HardwareVertexProcessing = 0x40 }
	[Flags] public enum ClearFlags { None = 0, Target = 1 }
	[Flags] public enum Usage { None = 0, RenderTarget = 1 }
	public enum Pool { Default = 0, Managed = 1 }
	[Flags] public enum LockFlags { None = 0 }
	[Flags] public enum SpriteFlags { None = 0, DoNotSaveState = 1, AlphaBlend = 16 }
	[Flags] public enum Filter { None = 1 }
	[Flags] public enum ShaderFlags { None = 0, OptimizationLevel1 = 0 }
	[Flags] public enum FX { None = 0, DoNotSaveState = 1 }
	public enum ParameterType { Void = 0, Bool = 1, Int = 2, Float = 3, String = 4 }
	public enum SamplerState { MagFilter = 5 }
	public enum TextureFilter { None = 0, Point = 1, Linear = 2 }

	public static class ResultCode {
		public static readonly ResultDescriptor DeviceLost = new ResultDescriptor(unchecked((int)0x88760868), "SharpDX.Direct3D9", "D3DERR_DEVICELOST", "DeviceLost", "The device is lost.");
		public static readonly ResultDescriptor DeviceNotReset = new ResultDescriptor(unchecked((int)0x88760869), "SharpDX.Direct3D9", "D3DERR_DEVICENOTRESET", "DeviceNotReset", "The device is lost and can be reset.");
	}

	public struct SurfaceDescription { public int Width, Height; public Format Format; }

	public struct PresentParameters {
		public int BackBufferWidth, BackBufferHeight, BackBufferCount, MultiSampleQuality, FullScreenRefreshRateInHz;
		public Format BackBufferFormat, AutoDepthStencilFormat;
		public MultisampleType MultiSampleType;
		public PresentInterval PresentationInterval;
		public PresentFlags PresentFlags;
		public SwapEffect SwapEffect;
		public bool Windowed;
		public IntPtr DeviceWindowHandle;
	}

	public class Direct3D : IDisposable { public void Dispose() { } }

	public class Surface : IDisposable {
		internal readonly string Name;
		internal readonly Texture Owner;
		internal Surface(string name, Texture owner = null) { Name = name; Owner = owner; }
		public void Dispose() { }
	}

	public class Device : IDisposable {
		private PresentParameters myParams;
		private readonly Surface myBackBuffer = new Surface("BackBuffer");
		private Surface myTarget;
		private readonly List<string> myFrame = new List<string>();
		private string myLastFrame;

		public Device(Direct3D direct3D, int adapter, DeviceType deviceType, IntPtr controlHandle, CreateFlags createFlags, params PresentParameters[] presentParameters) {
			myParams = presentParameters[0];
			myTarget = myBackBuffer;
		}

		public RawViewport Viewport { get { return new RawViewport { Width = myParams.BackBufferWidth, Height = myParams.BackBufferHeight, MaxDepth = 1.0f }; } }

		/// <summary>
		/// Does nothing here, unlike Direct3D, which fills the render target with the colour.
		/// </summary>
		public void Clear(ClearFlags flags, ColorBGRA color, float z, int stencil) { }
		public void BeginScene() { myFrame.Clear(); }
		public void EndScene() { }
		public Surface GetRenderTarget(int index) { return myTarget; }
		public void SetRenderTarget(int index, Surface target) { myTarget = target; }
		public void SetSamplerState(int sampler, SamplerState state, TextureFilter filter) { }
		/// <summary>Never lost here.</summary>
		public Result TestCooperativeLevel() { return Result.Ok; }
		public void Reset(params PresentParameters[] presentParameters) { myParams = presentParameters[0]; }

		/// <summary>Writes the frame to Trace when it differs from the last one written.</summary>
		public void Present() {
			// Nothing reaches the window here, unlike Direct3D, which shows the back buffer.
			string frame = string.Join(Environment.NewLine, myFrame);
			if(frame != myLastFrame) {
				Trace.WriteLine(string.Format("frame: {0} draws", myFrame.Count));
				if(frame.Length > 0) { Trace.WriteLine(frame); }
				myLastFrame = frame;
			}
		}

		/// <summary>No pixels are copied; the copy is recorded in the frame.</summary>
		public void StretchRectangle(Surface source, RawRectangle? sourceRect, Surface dest, RawRectangle? destRect, TextureFilter filter) { myFrame.Add(string.Format("copy {0} to {1}", source.Name, dest.Name)); }

		/// <summary>A draw that samples the texture it renders into is marked, as its result is undefined.</summary>
		internal void Record(Texture texture, string draw) { myFrame.Add(string.Format("draw {0} {1}{2}", myTarget.Name, draw, myTarget.Owner == texture ? " (reads its own target)" : "")); }
		public void Dispose() { }
	}

	public class Texture : IDisposable {
		private readonly int myWidth, myHeight;
		private readonly string myName;
		private IntPtr myBits;

		public Texture(Device device, int width, int height, int levelCount, Usage usage, Format format, Pool pool) : this(width, height, width + "x" + height) { }

		private Texture(int width, int height, string name) { myWidth = width; myHeight = height; myName = name; }

		internal string Name { get { return myName; } }

		/// <summary>Reads the image size with System.Drawing; the name is the file's name.</summary>
		public static Texture FromStream(Device device, Stream stream, int width, int height, int levelCount, Usage usage, Format format, Pool pool, Filter filter, Filter mipFilter, int colorKey) {
			// Width, height, format, filter and colour key are ignored and the pixels are not
			// kept, unlike Direct3D, which loads the image into the texture.
			using(System.Drawing.Image image = System.Drawing.Image.FromStream(stream)) {
				FileStream file = stream as FileStream;
				return new Texture(image.Width, image.Height, file != null ? Path.GetFileName(file.Name) : image.Width + "x" + image.Height);
			}
		}

		/// <summary>
		/// The level is ignored and the format is always A8R8G8B8, whereas Direct3D reports each
		/// level's own size and the texture's real format.
		/// </summary>
		public SurfaceDescription GetLevelDescription(int level) { return new SurfaceDescription { Width = myWidth, Height = myHeight, Format = Format.A8R8G8B8 }; }
		public Surface GetSurfaceLevel(int level) { return new Surface(myName, this); }

		/// <summary>
		/// The texture's own pixel memory, 4 bytes a pixel; as a driver may, it pads each row to a
		/// multiple of 256 bytes, so Pitch can exceed 4 * width.
		/// </summary>
		public DataRectangle LockRectangle(int level, LockFlags flags) {
			int pitch = (4 * myWidth + 255) / 256 * 256;
			// Memory starts zeroed, so a texture from FromStream locks to zeros rather than the
			// image.
			if(myBits == IntPtr.Zero) {
				myBits = Marshal.AllocHGlobal(pitch * myHeight);
				Marshal.Copy(new byte[pitch * myHeight], 0, myBits, pitch * myHeight);
			}
			return new DataRectangle(myBits, pitch);
		}

		public void UnlockRectangle(int level) { }

		public void Dispose() {
			if(myBits != IntPtr.Zero) { Marshal.FreeHGlobal(myBits); myBits = IntPtr.Zero; }
		}
	}

	public class Sprite : IDisposable {
		private readonly Device myDevice;

		public Sprite(Device device) { myDevice = device; Transform = Matrix.Identity; }

		public Device Device { get { return myDevice; } }
		public Matrix Transform { get; set; }

		public void Begin(SpriteFlags flags) { }
		public void End() { }

		/// <summary>Records the draw: texture, source rectangle, position and scale after Transform, colour.</summary>
		public void Draw(Texture texture, ColorBGRA color, RawRectangle? sourceRect = null, Vector3? center = null, Vector3? position = null) {
			// The center argument is ignored here, whereas Direct3D offsets the sprite by it.
			Vector3 at = Vector3.TransformCoordinate(position ?? Vector3.Zero, Transform);
			string source = sourceRect.HasValue ? string.Format("({0},{1},{2},{3})", sourceRect.Value.Left, sourceRect.Value.Top, sourceRect.Value.Right, sourceRect.Value.Bottom) : "all";
			myDevice.Record(texture, string.Format(CultureInfo.InvariantCulture, "{0} src={1} pos=({2:0.##},{3:0.##}) scale=({4:0.##},{5:0.##}) color={6:X8}",
				texture.Name, source, at.X, at.Y, Transform.M11, Transform.M22, color.ToBgra()));
		}

		public void Dispose() { }
	}

	public class EffectHandle {
		internal readonly string Name;
		internal EffectHandle(string name) { Name = name; }
	}

	public struct ParameterDescription { public string Name; public ParameterType Type; }

	/// <summary>
	/// Reads the top-level bool, int, float and string declarations with their initial values;
	/// Begin gives the number of pass blocks.
	/// </summary>
	public class Effect : IDisposable {
		private static readonly Regex theDeclaration = new Regex(@"^\s*(bool|int|float|string)\s+(\w+)\s*(?:=\s*([^;]*))?;");
		private readonly Dictionary<string, object> myValues = new Dictionary<string, object>();
		private int myPasses;

		public static Effect FromStream(Device device, Stream stream, ShaderFlags flags) {
			Effect fx = new Effect();
			int depth = 0;
			using(StreamReader reader = new StreamReader(stream, System.Text.Encoding.UTF8, true, 1024, true)) {
				for(string line = reader.ReadLine(); line != null; line = reader.ReadLine()) {
					Match m = theDeclaration.Match(line);
					if(depth == 0 && m.Success) { fx.myValues[m.Groups[2].Value] = Parse(m.Groups[1].Value, m.Groups[3].Value.Trim()); }
					fx.myPasses += Regex.Matches(line, @"\bpass\b").Count;
					depth += line.Split('{').Length - line.Split('}').Length;
				}
			}
			return fx;
		}

		private static object Parse(string type, string text) {
			switch(type) {
			case "bool": return text == "true";
			case "int": return text.Length == 0 ? 0 : int.Parse(text, CultureInfo.InvariantCulture);
			case "float": return text.Length == 0 ? 0.0f : float.Parse(text.TrimEnd('f'), CultureInfo.InvariantCulture);
			default: return text.Trim('"');
			}
		}

		/// <summary>
		/// Any name gives a handle here, even one the effect does not declare.
		/// </summary>
		public EffectHandle GetParameter(EffectHandle parent, string name) { return new EffectHandle(name); }

		public ParameterDescription GetParameterDescription(EffectHandle handle) {
			object v;
			myValues.TryGetValue(handle.Name, out v);
			ParameterType type = v is bool ? ParameterType.Bool : v is int ? ParameterType.Int : v is float ? ParameterType.Float : v is string ? ParameterType.String : ParameterType.Void;
			return new ParameterDescription { Name = handle.Name, Type = type };
		}

		public T GetValue<T>(EffectHandle handle) where T : struct { return (T)myValues[handle.Name]; }
		public void SetValue<T>(EffectHandle handle, T value) where T : struct { myValues[handle.Name] = value; }
		public string GetString(EffectHandle handle) { return (string)myValues[handle.Name]; }
		public void SetString(EffectHandle handle, string value) { myValues[handle.Name] = value; }

		/// <summary>
		/// Counts every pass word in the file across all techniques, whereas Direct3D gives the
		/// passes of the current technique.
		/// </summary>
		public int Begin(FX flags) { return myPasses; }
		public void BeginPass(int pass) { }
		public void EndPass() { }
		public void End() { }
		public void Dispose() { }
	}
}
