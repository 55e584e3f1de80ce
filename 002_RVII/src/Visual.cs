/*
 * Drawing helpers for script rendering: filled rectangles from the shared white texture, text
 * rasterized through GDI into cached textures, and an off-screen window mode. Text textures stay
 * in tmap, keyed by string and font. DrawString marks each entry it draws, and TrimFontTexCache,
 * called at the start of each RVIIManager.Render, disposes the entries not drawn since the
 * previous call and clears the marks. A string therefore keeps its texture only while it is drawn
 * every frame. BeginWindowMode and EndWindowMode must be paired inside a running sprite batch:
 * drawing between them goes to the shared window texture, which the end call copies into the
 * parent target.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

using SharpDX;
using SharpDX.Direct3D9;
using VectorFloat2 = SharpDX.Vector2;
using VectorInt = SharpDX.Mathematics.Interop.RawRectangle;
using Color = System.Drawing.Color;
using Rectangle = System.Drawing.Rectangle;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;
using Font = System.Drawing.Font;

namespace RVII {
	public static class Visual {
		public static void Paint(GraphicsObjects go, Rectangle bounds, Color c) {
			// Stretches the 1x1 texture to the bounds size and moves it to the bounds location, so
			// a 40x20 rectangle at (10,5) covers x 10 to 49 and y 5 to 24; the transform is then
			// reset so later draws are unaffected.
			go.SpriteBatch.Transform = Matrix.Scaling(bounds.Width, bounds.Height, 1.0f) * Matrix.Translation(GSConv.Vector3(bounds.Location));
			go.SpriteBatch.Draw(RVIIManager.Global.PlaneTex, GSConv.Color(c));
			go.SpriteBatch.Transform = Matrix.Identity;
		}

		private class SpriteTextData {
			public Texture Tex { get; set; }
			public bool Used { get; set; }
		}

		private struct SpriteTextKey : IEquatable<SpriteTextKey> {
			public String Text;
			public Font Font;
			public SpriteTextKey(String t, Font f) { Text = t; Font = f; }
			public bool Equals(SpriteTextKey other) { return Text.Equals(other.Text) && Font.Equals(other.Font); }
		}

		private static Surface parent_rt = null;
		private static Surface wnd_rt = null;
		private static Dictionary<SpriteTextKey, SpriteTextData> tmap = new Dictionary<SpriteTextKey, SpriteTextData>(128);

		internal static void TrimFontTexCache() {
			bool more;
			// A Dictionary cannot be changed while it is enumerated, so each pass removes one
			// unused entry, breaks out and restarts until a pass finds none.
			do {
				more = false;
				foreach(KeyValuePair<SpriteTextKey, SpriteTextData> i in tmap) {
					if(!i.Value.Used) {
						i.Value.Tex.Dispose();
						tmap.Remove(i.Key);
						more = true;
						break;
					}
				}
			} while(more);
			// Survivors are marked unused so the next trim removes them unless they are drawn
			// first.
			foreach(KeyValuePair<SpriteTextKey, SpriteTextData> i in tmap) {
				i.Value.Used = false;
			}
		}

		internal static void ClearFontTexCache() {
			if(tmap != null) { foreach(KeyValuePair<SpriteTextKey, SpriteTextData> i in tmap) { if(i.Value != null && i.Value.Tex != null) { i.Value.Tex.Dispose(); } } tmap.Clear(); }
		}

		/// <summary>
		/// Smallest power of two not below length, e.g. 100 becomes 128, while 0 or 1 gives 1.
		/// </summary>
		private static int NormalizeLengthForTexture(int length) {
			int result = 1;
			for(; result < length; result *= 2) {}
			return result;
		}

		private static void DrawString(GraphicsObjects go, Font f, String text, VectorFloat2 location, Color textColor) {
			if(text.Length == 0) { return; }
			SpriteTextKey key = new SpriteTextKey(text, f);
			SpriteTextData data;
			// On a miss the text is measured, rounded up to power-of-two sides, drawn by GDI into
			// a bitmap and copied into a new managed texture.
			if(!tmap.TryGetValue(key, out data)) {
				Size s = System.Windows.Forms.TextRenderer.MeasureText(text, f);
				s.Width = NormalizeLengthForTexture(s.Width);
				s.Height = NormalizeLengthForTexture(s.Height);
				byte[] b = new byte[s.Width * s.Height * 4];
				using(Bitmap bmp = new Bitmap(s.Width, s.Height)) {
					using(Graphics g = Graphics.FromImage(bmp)) {
						// Clearing to Color.Empty leaves a transparent background, so only the
						// glyphs carry alpha.
						g.Clear(Color.Empty);
						System.Windows.Forms.TextRenderer.DrawText(g, text, f, Point.Empty, Color.White);
					}
					// Format32bppArgb stores each pixel as B, G, R, A bytes, the same layout as
					// A8R8G8B8, so the bytes are copied without conversion.
					System.Drawing.Imaging.BitmapData bd = bmp.LockBits(new Rectangle(0, 0, s.Width, s.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
					try { System.Runtime.InteropServices.Marshal.Copy(bd.Scan0, b, 0, b.Length); }
					finally { bmp.UnlockBits(bd); }
				}
				data = new SpriteTextData();
				data.Tex = new Texture(go.SpriteBatch.Device, s.Width, s.Height, 1, Usage.None, Format.A8R8G8B8, Pool.Managed);
				DataRectangle w = data.Tex.LockRectangle(0, LockFlags.None);
				for(int i = 0; i < s.Height; i++) {
					// The source rows are 4*Width bytes apart and the texture rows Pitch bytes
					// apart, so the copy goes row by row, 4*Width bytes each.
					System.Runtime.InteropServices.Marshal.Copy(b, 4 * s.Width * i, (IntPtr)(w.DataPointer.ToInt64() + w.Pitch * i), 4 * s.Width);
				}
				data.Tex.UnlockRectangle(0);
				tmap.Add(key, data);
			}
			// The glyphs are white, so the tint passed as textColor sets their colour.
			go.SpriteBatch.Draw(data.Tex, GSConv.Color(textColor), null, null, new Vector3(location, 0.0f));
			data.Used = true;
		}

		public static void DrawString(GraphicsObjects go, FontInfo f, String text, Point location) { DrawString(go, f.Instance, text, GSConv.Vector2(location), Color.White); }
		public static void DrawString(GraphicsObjects go, FontInfo f, String text, Point location, Color c) { DrawString(go, f.Instance, text, GSConv.Vector2(location), c); }

		public static void DrawString(GraphicsObjects go, FontInfo f, String text, Rectangle bounds, Color c, StringAlignment vertical, StringAlignment horizontal) {
			Size draw = System.Windows.Forms.TextRenderer.MeasureText(text, f.Instance);
			// location first holds the measured size, and each switch replaces one coordinate with
			// its aligned position, e.g. Center with bounds X 0, width 200 and text width 80 gives
			// X 60.
			VectorFloat2 location = new VectorFloat2(draw.Width, draw.Height);
			switch(vertical) {
			case StringAlignment.Near: location.Y = bounds.Y; break;
			case StringAlignment.Center: location.Y = bounds.Y + (bounds.Height - location.Y) / 2.0f; break;
			case StringAlignment.Far: location.Y = bounds.Y + bounds.Height - location.Y; break;
			}
			switch(horizontal) {
			case StringAlignment.Near: location.X = bounds.X; break;
			case StringAlignment.Center: location.X = bounds.X + (bounds.Width - location.X) / 2.0f; break;
			case StringAlignment.Far: location.X = bounds.X + bounds.Width - location.X; break;
			}
			DrawString(go, f.Instance, text, location, c);
		}

		public static void BeginWindowMode(GraphicsObjects go) {
			// parent_rt doubles as the in-window-mode flag, so a nested call throws.
			if(parent_rt == null) {
				// The batch is ended before the target switch and restarted on the window target.
				go.SpriteBatch.End();
				parent_rt = go.SpriteBatch.Device.GetRenderTarget(0);
				wnd_rt = RVIIManager.Global.WndTex.GetSurfaceLevel(0);
				go.SpriteBatch.Device.SetRenderTarget(0, wnd_rt);
				// Clearing to Color.Empty makes the window texture transparent before drawing into
				// it.
				go.SpriteBatch.Device.Clear(ClearFlags.Target, GSConv.Color(Color.Empty), 1.0f, 0);
				go.SpriteBatch.Begin(SpriteFlags.DoNotSaveState | SpriteFlags.AlphaBlend);
			}
			else { throw new InvalidOperationException("Visual.BeginWindowMode is already called."); }
		}

		public static void EndWindowMode(GraphicsObjects go, Rectangle bounds, Color c) {
			if(parent_rt != null) {
				go.SpriteBatch.End();
				go.SpriteBatch.Device.SetRenderTarget(0, parent_rt);
				go.SpriteBatch.Begin(SpriteFlags.DoNotSaveState | SpriteFlags.AlphaBlend);
				// Only the top-left bounds-sized part of the window texture is copied, placed at
				// the bounds location and tinted by c, so window content must be drawn relative to
				// the texture's origin.
				go.SpriteBatch.Draw(RVIIManager.Global.WndTex, GSConv.Color(c), new Nullable<VectorInt>(GSConv.Rectangle(new Rectangle(0, 0, bounds.Width, bounds.Height))), null, GSConv.Vector3(bounds.Location));
				// Both surface references are released, and nulling parent_rt allows the next
				// BeginWindowMode.
				wnd_rt.Dispose(); wnd_rt = null;
				parent_rt.Dispose(); parent_rt = null;
			}
			else { throw new InvalidOperationException("Visual.BeginWindowMode is not called yet."); }
		}
	}
}
