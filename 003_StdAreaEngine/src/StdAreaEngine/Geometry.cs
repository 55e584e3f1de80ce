using RVII;

namespace StdAreaEngine
{
    public interface IBounds
    {
        Cuboid Bounds { get; }
    }

    public interface IRenderable
    {
        TextureInfo TextureInfo { get; }
    }

    /// <summary>
    /// What stands in a cell: Tex is the tile number from 1 (negative draws mirrored), C the
    /// collision mask and M the ground material.
    /// </summary>
    public class GeometryTexture
    {
        public int Tex;
        public int C;
        public int M;
    }

    /// <summary>
    /// One drawn or tested part of a renderable: its place and what stands there.
    /// </summary>
    public class GeometryData
    {
        public IRenderable R;
        public int X;
        public int Y;
        public int Z;
        public GeometryTexture T;

        public GeometryData(IRenderable r)
        {
            this.R = r;
        }
    }
}
