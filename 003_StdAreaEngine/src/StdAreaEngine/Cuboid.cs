/*
 * A value type of three Vector spans, one for each axis, compared and hashed axis by axis. Two
 * cuboids intersect only when their spans overlap on every axis.
 */
using System.Drawing;

namespace StdAreaEngine
{
    /// <summary>
    /// A box of cells: X and Y count 32-pixel cells, Z counts height, 5 to a layer.
    /// </summary>
    public struct Cuboid
    {
        public Vector X;
        public Vector Y;
        public Vector Z;

        public Cuboid(Vector x, Vector y, Vector z)
        {
            this.X = x;
            this.Y = y;
            this.Z = z;
        }

        public static Cuboid Zero
            = new Cuboid(Vector.Zero, Vector.Zero, Vector.Zero);

        /// <summary>
        /// Uses the Source of X and Y and drops Z. Actor's constructor reads Source in the same way
        /// for the X, Y and Z it stores.
        /// </summary>
        public Point Location
        {
            get
            {
                return new Point(this.X.Source, this.Y.Source);
            }
        }

        /// <summary>
        /// All three axes must overlap, so boxes that share a column but not a height range do not
        /// intersect. Area's visibility test relies on this for each cell.
        /// </summary>
        public bool IntersectsWith(Cuboid c)
        {
            return this.X.IntersectsWith(c.X) && this.Y.IntersectsWith(c.Y) && this.Z.IntersectsWith(c.Z);
        }

        public static bool operator ==(Cuboid a, Cuboid b)
        {
            return a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        }

        public static bool operator !=(Cuboid a, Cuboid b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is Cuboid && this == (Cuboid)obj;
        }

        /// <summary>
        /// Y is weighted by 31 and Z by 961 (31 squared). A plain XOR would give a cuboid and a
        /// copy with two axes swapped the same hash; the weights make that much less likely.
        /// </summary>
        public override int GetHashCode()
        {
            return this.X.GetHashCode() ^ (this.Y.GetHashCode() * 31) ^ (this.Z.GetHashCode() * 961);
        }
    }
}
