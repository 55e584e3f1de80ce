/*
 * A one-dimensional span stored as a start (Source) and a Length, with Target as its exclusive
 * end; the overlap, containment, shifting and equality members all work from these two fields.
 */
namespace StdAreaEngine
{
    public struct Vector
    {
        public int Source;
        public int Length;

        public Vector(int source, int length)
        {
            this.Source = source;
            this.Length = length;
        }

        /// <summary>
        /// Target is Source plus Length, so (3,4) gives 7; setting Target keeps Source and
        /// recomputes Length.
        /// </summary>
        public int Target
        {
            get
            {
                return this.Source + this.Length;
            }
            set
            {
                this.Length = value - this.Source;
            }
        }

        /// <summary>
        /// Spans are half-open, so (0,5) and (5,3) meet at 5 but do not intersect.
        /// </summary>
        public bool IntersectsWith(Vector vec)
        {
            return (this.Source <= vec.Source && vec.Source < this.Target) ||
                (vec.Source <= this.Source && this.Source < vec.Target);
        }

        /// <summary>
        /// End points may coincide, so (0,5) contains (2,3), whose Target is also 5.
        /// </summary>
        public bool Contains(Vector vec)
        {
            return (this.Source <= vec.Source) && !(vec.Target > this.Target);
        }

        /// <summary>
        /// Only Source changes, so Target shifts by the same amount.
        /// </summary>
        public void Offset(int v)
        {
            this.Source += v;
        }

        public static Vector Zero
            = new Vector(0, 0);

        public static bool operator ==(Vector a, Vector b)
        {
            return (a.Source == b.Source) && (a.Length == b.Length);
        }

        public static bool operator !=(Vector a, Vector b)
        {
            return (a.Source != b.Source) || (a.Length != b.Length);
        }

        public override bool Equals(object obj)
        {
            return obj is Vector && this == (Vector)obj;
        }

        /// <summary>
        /// オブジェクトのハッシュ コードを返します。
        /// </summary>
        public override int GetHashCode()
        {
            // Both fields feed the hash, so vectors that compare equal give equal hash codes.
            return new SharpDX.Vector2(this.Source, this.Length).GetHashCode();
        }
    }
}
