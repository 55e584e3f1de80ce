// Stand-ins for SharpDX.XInput (no pad is connected here) and SharpDX.RawInput (the keyboard: the
// KeyDown and KeyUp events of the registered window).
using System;
using System.Windows.Forms;
using SharpDX.Multimedia;

namespace SharpDX.XInput {
	public enum UserIndex { One = 0, Two = 1, Three = 2, Four = 3, Any = 255 }

	[Flags]
	public enum GamepadButtonFlags : short {
		None = 0, DPadUp = 1, DPadDown = 2, DPadLeft = 4, DPadRight = 8, Start = 16, Back = 32, LeftThumb = 64, RightThumb = 128,
		LeftShoulder = 256, RightShoulder = 512, A = 4096, B = 8192, X = 16384, Y = -32768,
	}

	public struct Gamepad {
		public GamepadButtonFlags Buttons;
		public byte LeftTrigger, RightTrigger;
		public short LeftThumbX, LeftThumbY, RightThumbX, RightThumbY;
	}

	public struct State { public int PacketNumber; public Gamepad Gamepad; }

	public class Controller {
		public Controller(UserIndex userIndex) { }
		/// <summary>
		/// No pad is ever reported here, unlike XInput, which reports whether a controller is
		/// plugged in at that index.
		/// </summary>
		public bool IsConnected { get { return false; } }
		public State GetState() { return new State(); }
	}
}

namespace SharpDX.RawInput {
	[Flags] public enum DeviceFlags { None = 0, Remove = 1, NoLegacy = 0x30 }
	[Flags] public enum ScanCodeFlags { Make = 0, Break = 1 }

	public class KeyboardInputEventArgs : EventArgs {
		public KeyboardInputEventArgs(Keys key, ScanCodeFlags flags) { Key = key; ScanCodeFlags = flags; }
		public Keys Key { get; private set; }
		public ScanCodeFlags ScanCodeFlags { get; private set; }
	}

	public static class Device {
		private static Control theTarget;

		public static event EventHandler<KeyboardInputEventArgs> KeyboardInput;

		/// <summary>Hooks the keys of the window with that handle; DeviceFlags.Remove unhooks.</summary>
		public static void RegisterDevice(UsagePage usagePage, UsageId usageId, DeviceFlags flags, IntPtr target = default(IntPtr)) {
			if(theTarget != null) {
				theTarget.KeyDown -= OnKeyDown;
				theTarget.KeyUp -= OnKeyUp;
				theTarget = null;
			}
			if((flags & DeviceFlags.Remove) == 0) {
				// Keys come from this control's KeyDown and KeyUp events rather than raw input
				// messages, and usagePage and usageId are ignored.
				theTarget = Control.FromHandle(target);
				theTarget.KeyDown += OnKeyDown;
				theTarget.KeyUp += OnKeyUp;
			}
		}

		private static void OnKeyDown(object sender, KeyEventArgs e) { Raise(e.KeyCode, ScanCodeFlags.Make); }
		private static void OnKeyUp(object sender, KeyEventArgs e) { Raise(e.KeyCode, ScanCodeFlags.Break); }

		private static void Raise(Keys key, ScanCodeFlags flags) {
			EventHandler<KeyboardInputEventArgs> handler = KeyboardInput;
			if(handler != null) { handler(null, new KeyboardInputEventArgs(key, flags)); }
		}
	}
}

namespace SharpDX.Windows {
	public class RenderForm : Form {
		public RenderForm(string text) { Text = text; }
	}

	/// <summary>Pumps the window's messages and calls the callback until the window is closed.</summary>
	public static class RenderLoop {
		public delegate void RenderCallback();

		public static void Run(Control form, RenderCallback renderCallback, bool useApplicationDoEvents = false) {
			bool closed = false;
			Form f = form as Form;
			if(f != null) { f.FormClosed += (s, e) => closed = true; }
			while(true) {
				Application.DoEvents();
				if(closed || form.IsDisposed) { break; }
				renderCallback();
			}
		}
	}
}
