/*
 * A mutable integer X/Y pair that converts to and from System.Drawing.Point, hands equality,
 * hashing and text to that Point, and lets script code read and write X and Y by name, ignoring
 * case.
 */
using GustFront;

namespace RVII
{
	public struct PointWrapper : IHasMember
	{
		private int X;
		private int Y;

		public static PointWrapper Zero { get { return new PointWrapper(0, 0); } }
		public System.Drawing.Point ToPoint()
		{
			return new System.Drawing.Point(X, Y);
		}
		public PointWrapper(int x, int y)
		{
			X = x;
			Y = y;
		}
		public PointWrapper(System.Drawing.Point location)
		{
			X = location.X;
			Y = location.Y;
		}
		public override bool Equals(object obj)
		{
			if (obj is PointWrapper)
				return Equals((PointWrapper)obj);
			// Any non-wrapper object is compared with the Point form, so a wrapper (1,2) equals a
			// Point at (1,2).
			return ToPoint().Equals(obj);
		}
		public bool Equals(PointWrapper other)
		{
			return ToPoint().Equals(other.ToPoint());
		}
		public static bool operator ==(PointWrapper a, PointWrapper b)
		{
			return a.ToPoint() == b.ToPoint();
		}
		public static bool operator !=(PointWrapper a, PointWrapper b)
		{
			return a.ToPoint() != b.ToPoint();
		}
		public override int GetHashCode()
		{
			return ToPoint().GetHashCode();
		}
		public override string ToString()
		{
			return ToPoint().ToString();
		}

		public bool GetMember(string name, ScriptValue[] @params, out ScriptValue result)
		{
			if (Util.CaseInsensitiveEquals(name, "X"))
				result = X;
			else if (Util.CaseInsensitiveEquals(name, "Y"))
				result = Y;
			else
			{
				// An unknown name sets result to a null string value and returns false.
				result = (string)null;
				return false;
			}
			return true;
		}
		public bool SetMember(string name, ScriptValue[] @params)
		{
			// Only the first parameter is read, through AsInt32; because this is a struct, a set
			// made through a copy changes only that copy.
			if (Util.CaseInsensitiveEquals(name, "X"))
				X = @params[0].AsInt32();
			else if (Util.CaseInsensitiveEquals(name, "Y"))
				Y = @params[0].AsInt32();
			else
				return false;
			return true;
		}
	}
}
