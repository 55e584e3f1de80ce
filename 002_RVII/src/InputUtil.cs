/*
 * Turns one XInput gamepad, or keyboard keys when no pad is connected, into a 32-bit mask of
 * logical buttons each time PollState runs, and keeps the last 60 masks. Raw keyboard events
 * update a shared key table that PollState reads. Each logical slot is bound by MapButton to a
 * physical code that IsButtonDown tests, and SetInputInterval can make a held slot produce
 * repeated presses. Callers read results through GetState and GetPreviousState after a poll.
 */
using SharpDX.XInput;
using SharpDX.RawInput;
using System.Windows.Forms;

namespace RVII {
	public static class InputUtil {
		/// <summary>
		/// Indexed by logical bit 0..31; Map holds a physical code understood by IsButtonDown.
		/// </summary>
		private static ButtonSetting[] button_settings = new ButtonSetting[32];
		/// <summary>
		/// Indexed by physical code, holding the key index read from global_key_state.
		/// </summary>
		private static byte[] key_button_map = new byte[64];
		/// <summary>
		/// Index 0 is the newest mask, index 59 the oldest.
		/// </summary>
		private static int[] state_buffer = new int[60];

		private struct ButtonSetting {
			public byte Map;
			public byte Interval1;
			public byte Interval2;
			/// <summary>
			/// 0 turns repeat off, 1 uses Interval1 before the first repeat, 2 uses Interval2 for
			/// later repeats.
			/// </summary>
			public byte IntervalRef;
		}

		/// <summary>
		/// A diagonal code is true only when both of its directions are down. Sticks count past
		/// half deflection (16384) and triggers from 64. Codes with no case, including 0, are never
		/// down.
		/// </summary>
		private static bool IsButtonDown(Gamepad gps, int button) {
			switch (button) {
				case 1:
				return (gps.Buttons & GamepadButtonFlags.A) != 0;
				case 2:
				return (gps.Buttons & GamepadButtonFlags.B) != 0;
				case 3:
				return (gps.Buttons & GamepadButtonFlags.X) != 0;
				case 4:
				return (gps.Buttons & GamepadButtonFlags.Y) != 0;
				case 5:
				return (gps.Buttons & GamepadButtonFlags.LeftShoulder) != 0;
				case 6:
				return (gps.Buttons & GamepadButtonFlags.RightShoulder) != 0;
				case 7:
				return (gps.Buttons & GamepadButtonFlags.Back) != 0;
				case 8:
				return (gps.Buttons & GamepadButtonFlags.Start) != 0;
				case 9:
				return (gps.Buttons & GamepadButtonFlags.LeftThumb) != 0;
				case 10:
				return (gps.Buttons & GamepadButtonFlags.RightThumb) != 0;

				case 32:
				return false;
				case 33:
				return (gps.Buttons & GamepadButtonFlags.DPadUp) != 0; //UP
				case 34:
				return (gps.Buttons & GamepadButtonFlags.DPadRight) != 0 && (gps.Buttons & GamepadButtonFlags.DPadUp) != 0; //UP-RIGHT
				case 35:
				return (gps.Buttons & GamepadButtonFlags.DPadRight) != 0; //RIGHT
				case 36:
				return (gps.Buttons & GamepadButtonFlags.DPadDown) != 0 && (gps.Buttons & GamepadButtonFlags.DPadRight) != 0; //RIGHT-DOWN
				case 37:
				return (gps.Buttons & GamepadButtonFlags.DPadDown) != 0; //DOWN
				case 38:
				return (gps.Buttons & GamepadButtonFlags.DPadLeft) != 0 && (gps.Buttons & GamepadButtonFlags.DPadDown) != 0; //DOWN-LEFT
				case 39:
				return (gps.Buttons & GamepadButtonFlags.DPadLeft) != 0; //LEFT
				case 40:
				return (gps.Buttons & GamepadButtonFlags.DPadUp) != 0 && (gps.Buttons & GamepadButtonFlags.DPadLeft) != 0; //LEFT-UP

				case 41:
				return gps.LeftThumbX <= -16384;
				case 42:
				return gps.LeftThumbX >= 16384;
				case 43:
				return gps.LeftThumbY >= 16384;
				case 44:
				return gps.LeftThumbY <= -16384;
				case 45:
				return gps.LeftTrigger >= 64;
				case 46:
				return gps.RightTrigger >= 64;

				case 49:
				return gps.RightThumbX <= -16384;
				case 50:
				return gps.RightThumbX >= 16384;
				case 51:
				return gps.RightThumbY >= 16384;
				case 52:
				return gps.RightThumbY <= -16384;
				default:
				return false;
			}
		}
		private static bool[] global_key_state = new bool[256];

		/// <summary>
		/// A scan code without the Break flag is a key press; with it, a release.
		/// </summary>
		private static void KeyboardInputProc(object sender, KeyboardInputEventArgs args) {
			if ((args.ScanCodeFlags & ScanCodeFlags.Break) == 0) {
				global_key_state[(int)args.Key] = true;
			} else {
				global_key_state[(int)args.Key] = false;
			}
		}

		internal static void RegisterKeyboard() {
			// The events arrive through the window whose handle is passed here.
			Device.RegisterDevice(SharpDX.Multimedia.UsagePage.Generic, SharpDX.Multimedia.UsageId.GenericKeyboard, DeviceFlags.NoLegacy, RVIIManager.Global.Window.Handle);
			Device.KeyboardInput += KeyboardInputProc;
		}
		internal static void UnregisterKeyboard() {
			Device.KeyboardInput -= KeyboardInputProc;
			Device.RegisterDevice(SharpDX.Multimedia.UsagePage.Generic, SharpDX.Multimedia.UsageId.GenericKeyboard, DeviceFlags.Remove);
		}

		internal static void PollState() {
			Controller controller = new Controller(UserIndex.One);
			var gamepad_state = new SharpDX.XInput.Gamepad();

			if (!controller.IsConnected) {
				// Only codes 1 to 4 and 41 to 44 can be driven from the keyboard. Opposite keys
				// held together cancel to 0, so neither direction reaches the stick threshold.
				gamepad_state = new Gamepad();
				gamepad_state.LeftThumbX = 0;
				if (global_key_state[key_button_map[42]]) {
					gamepad_state.LeftThumbX += 16384;
				}
				if (global_key_state[key_button_map[41]]) {
					gamepad_state.LeftThumbX -= 16384;
				}
				gamepad_state.LeftThumbY = 0;
				if (global_key_state[key_button_map[43]]) {
					gamepad_state.LeftThumbY += 16384;
				}
				if (global_key_state[key_button_map[44]]) {
					gamepad_state.LeftThumbY -= 16384;
				}
				gamepad_state.Buttons = GamepadButtonFlags.None;
				if (global_key_state[key_button_map[1]]) {
					gamepad_state.Buttons |= GamepadButtonFlags.A;
				}
				if (global_key_state[key_button_map[2]]) {
					gamepad_state.Buttons |= GamepadButtonFlags.B;
				}
				if (global_key_state[key_button_map[3]]) {
					gamepad_state.Buttons |= GamepadButtonFlags.X;
				}
				if (global_key_state[key_button_map[4]]) {
					gamepad_state.Buttons |= GamepadButtonFlags.Y;
				}
			} else {
				gamepad_state = controller.GetState().Gamepad;
			}

			// Shift the history one frame older, dropping the oldest mask.
			for (int i = state_buffer.Length - 2; i >= 0; i--) {
				state_buffer[i + 1] = state_buffer[i];
			}
			int new_state = 0;
			for (int i = 0; i < button_settings.Length; i++) {
				if (IsButtonDown(gamepad_state, button_settings[i].Map)) {
					new_state |= 1 << i;
				}
			}
			state_buffer[0] = new_state;
			for (int i = 0; i < button_settings.Length; i++) {
				ButtonSetting setting = button_settings[i];
				int interval = 0;
				if (setting.IntervalRef == 2) {
					interval = setting.Interval2;
				} else if (setting.IntervalRef == 1) {
					interval = setting.Interval1;
				}
				// Repeat: if the bit is set now and in the previous interval-1 frames, clearing it
				// in the previous frame makes the hold look like a fresh press. With Interval1 at
				// 20, that first happens once the bit has been set in the current frame and the 19
				// before it. The cleared bit stays in the history, so the next repeat needs a new
				// run of Interval2 frames after it.
				if (interval > 0) {
					int mask = 1 << i;
					if ((state_buffer[0] & mask) != 0) {
						bool valid = true;
						for (int j = 1; j < interval; j++) {
							if ((state_buffer[j] & mask) == 0) {
								valid = false;
								break;
							}
						}
						if (valid) {
							state_buffer[1] &= ~mask;
							setting.IntervalRef = 2;
						}
					} else {
						// Releasing the button puts the slot back on Interval1.
						setting.IntervalRef = 1;
					}
					// setting is a struct copy, so its change must be written back.
					button_settings[i] = setting;
				}
			}
		}

		public static void MapButton(int button, int index) {
			button_settings[index].Map = (byte)button;
		}
		public static void MapKeyToButton(int key, int button) {
			key_button_map[button] = (byte)key;
		}
		public static void SetInputInterval(int index, int time1, int time2) {
			ButtonSetting setting = button_settings[index];
			setting.Interval1 = (byte)time1;
			setting.Interval2 = (byte)time2;
			// A zero for either time turns off repeat for this slot.
			if (time1 == 0 || time2 == 0) {
				setting.IntervalRef = 0;
			} else {
				setting.IntervalRef = 1;
			}
			button_settings[index] = setting;
		}
		public static int GetState() {
			return state_buffer[0];
		}
		/// <summary>
		/// Comparing this with GetState shows press edges, including the repeat edges PollState
		/// makes.
		/// </summary>
		public static int GetPreviousState() {
			return state_buffer[1];
		}
	}
}
