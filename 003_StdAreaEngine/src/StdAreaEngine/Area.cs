using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using GustFront;
using RVII;

namespace StdAreaEngine
{
    /// <summary>
    /// A tile map, loaded with LoadData as an Area element: data Texture (the tag of a Texture
    /// element), Mag (drawn at 2x), Materials (three numbers a material: Tex, C, M; material n is
    /// the n-th) and Blocks (five values a block: name, x, y, width and height in cells).
    /// </summary>
    public class Area : Element, IRenderable
    {
        private List<GeometryTexture> myMaterials;
        private List<AreaBlock> myBlocks;

        public Area(string tag) : base(tag) { }

        public TextureInfo TextureInfo
        {
            get { return (TextureInfo)Element.GetElement(GetData("Texture").AsString()); }
        }

        private void Prepare()
        {
            lock (this)
            {
                if (myBlocks != null)
                {
                    return;
                }
                myMaterials = new List<GeometryTexture>();
                IList m = GetData("Materials").Instance as IList ?? new ArrayList();
                for (int i = 0; i + 2 < m.Count; i += 3)
                {
                    myMaterials.Add(new GeometryTexture { Tex = Convert.ToInt32(m[i]), C = Convert.ToInt32(m[i + 1]), M = Convert.ToInt32(m[i + 2]) });
                }
                myBlocks = new List<AreaBlock>();
                IList b = GetData("Blocks").Instance as IList ?? new ArrayList();
                for (int i = 0; i + 4 < b.Count; i += 5)
                {
                    AreaBlock block = new AreaBlock(Convert.ToString(b[i]), this);
                    block.GeometryBounds = new Rectangle(Convert.ToInt32(b[i + 1]), Convert.ToInt32(b[i + 2]), Convert.ToInt32(b[i + 3]), Convert.ToInt32(b[i + 4]));
                    myBlocks.Add(block);
                }
            }
        }

        /// <summary>
        /// Material n, counting from 1; every cell of a material shares it. Null when there is none.
        /// </summary>
        internal GeometryTexture GetMaterial(int n)
        {
            Prepare();
            return n >= 1 && n <= myMaterials.Count ? myMaterials[n - 1] : null;
        }

        public IList<AreaBlock> GetBlocks()
        {
            Prepare();
            return myBlocks;
        }

        /// <summary>
        /// Sets item index (0 Tex, 1 C, 2 M) of material n, so every cell of it changes at once.
        /// </summary>
        public void SetAreaMaterial(int material, int index, int value)
        {
            GeometryTexture t = GetMaterial(material);
            switch (index)
            {
                case 0: t.Tex = value; break;
                case 1: t.C = value; break;
                case 2: t.M = value; break;
                default: throw new ArgumentOutOfRangeException("index");
            }
        }

        /// <summary>
        /// A part of an area, loaded from Area/(area tag)/Block/(name).ini: one cell a line, x, y, z
        /// and material.
        /// </summary>
        public class AreaBlock
        {
            private readonly Dictionary<Tuple<int, int, int>, GeometryTexture> myCells = new Dictionary<Tuple<int, int, int>, GeometryTexture>();

            public AreaBlock(string name, Area area)
            {
                this.Name = name;
                this.Area = area;
            }

            public string Name { get; private set; }
            public Area Area { get; private set; }
            public Rectangle GeometryBounds { get; internal set; }
            public bool IsLoaded { get; private set; }

            public void LoadGeometry(Stream stream)
            {
                using (StreamReader reader = new StreamReader(stream))
                {
                    for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
                    {
                        if (line.Trim().Length == 0 || line.TrimStart()[0] == '#')
                        {
                            continue;
                        }
                        string[] v = line.Split(',');
                        SetThere(int.Parse(v[0]), int.Parse(v[1]), int.Parse(v[2]), int.Parse(v[3]));
                    }
                }
                IsLoaded = true;
            }

            public void Unload()
            {
                myCells.Clear();
                IsLoaded = false;
            }

            /// <summary>What stands in the cell, or null.</summary>
            public GeometryTexture GetThere(int x, int y, int z)
            {
                GeometryTexture t;
                myCells.TryGetValue(Tuple.Create(x, y, z), out t);
                return t;
            }

            /// <summary>Puts material n in the cell; 0 clears it.</summary>
            public void SetThere(int x, int y, int z, int material)
            {
                GeometryTexture t = material == 0 || Area == null ? null : Area.GetMaterial(material);
                if (t == null)
                {
                    myCells.Remove(Tuple.Create(x, y, z));
                }
                else
                {
                    myCells[Tuple.Create(x, y, z)] = t;
                }
            }

            public static AreaBlock Combine(AreaBlock[] blocks)
            {
                AreaBlock result = new AreaBlock(null, blocks.Length > 0 ? blocks[0].Area : null);
                foreach (AreaBlock block in blocks)
                {
                    foreach (KeyValuePair<Tuple<int, int, int>, GeometryTexture> cell in block.myCells)
                    {
                        result.myCells[cell.Key] = cell.Value;
                    }
                    result.GeometryBounds = result.GeometryBounds.IsEmpty ? block.GeometryBounds : Rectangle.Union(result.GeometryBounds, block.GeometryBounds);
                }
                result.IsLoaded = true;
                return result;
            }

            /// <summary>
            /// The cells inside the view (pixels, a cell lifted 16 pixels a layer) and the visibility
            /// cuboid, with pixel X, Y and height Z. Where background is not 0, that tile fills the
            /// cells of the view that hold nothing at height 0.
            /// </summary>
            public IList<GeometryData> GetVisibleGeometry(Rectangle pixelBounds, int background, Cuboid visibility)
            {
                List<GeometryData> result = new List<GeometryData>(myCells.Count);
                foreach (KeyValuePair<Tuple<int, int, int>, GeometryTexture> cell in myCells)
                {
                    int x = cell.Key.Item1, y = cell.Key.Item2, z = cell.Key.Item3;
                    if (visibility.IntersectsWith(new Cuboid(new Vector(x, 1), new Vector(y, 1), new Vector(z, 1)))
                        && pixelBounds.IntersectsWith(new Rectangle(x * 32, y * 32 - z / 5 * 16, 32, 32)))
                    {
                        result.Add(new GeometryData(Area) { X = x * 32, Y = y * 32, Z = z, T = cell.Value });
                    }
                }
                if (background != 0)
                {
                    GeometryTexture bg = new GeometryTexture { Tex = background };
                    for (int y = (int)Math.Floor(pixelBounds.Top / 32.0); y * 32 < pixelBounds.Bottom; y++)
                    {
                        for (int x = (int)Math.Floor(pixelBounds.Left / 32.0); x * 32 < pixelBounds.Right; x++)
                        {
                            if (GetThere(x, y, 0) == null)
                            {
                                result.Add(new GeometryData(Area) { X = x * 32, Y = y * 32, Z = 0, T = bg });
                            }
                        }
                    }
                }
                return result;
            }
        }
    }
}
