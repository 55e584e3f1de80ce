using System.Drawing;

using VectorBGRA = SharpDX.ColorBGRA;
using VectorInt = SharpDX.Mathematics.Interop.RawRectangle;
using VectorFloat2 = SharpDX.Vector2;
using VectorFloat3 = SharpDX.Vector3;

namespace RVII {
	public static class GSConv {
		public static VectorBGRA Color(Color c) { return new VectorBGRA(c.R, c.G, c.B, c.A); }
		/// <summary>
		/// RawRectangle takes left, top, right and bottom, not width and height, so the edges are
		/// passed here.
		/// </summary>
		public static VectorInt Rectangle(Rectangle r) { return new VectorInt(r.Left, r.Top, r.Right, r.Bottom); }
		public static VectorFloat2 Vector2(Point p) { return new VectorFloat2(p.X, p.Y); }
		/// <summary>
		/// Z is 0 because sprites here are drawn flat.
		/// </summary>
		public static VectorFloat3 Vector3(Point p) { return new VectorFloat3(p.X, p.Y, 0.0f); }
	}
}
