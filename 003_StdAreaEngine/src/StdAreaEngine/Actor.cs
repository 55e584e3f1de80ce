using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using GustFront;
using RVII;

namespace StdAreaEngine
{
    public interface IActor : IRenderable, IBounds, IHasMember
    {
        Cuboid Location { get; }
        Point Offset { get; }
        bool Visible { get; }
        ActorMaterial Material { get; }
        IList<GeometryData> GetCurrentGeometry();
        void DeclareData(string name);
    }

    public interface IGlobalActor : IActor
    {
        Area Area { get; }
        event EventHandler PositionChanged;
    }

    /// <summary>
    /// The look of actors: data Texture (the tag of a Texture element) and, for each motion name, a
    /// list of five numbers a part: x, y, z, tex, c.
    /// </summary>
    public class ActorMaterial : Element
    {
        public ActorMaterial(string tag) : base(tag) { }

        public TextureInfo TextureInfo
        {
            get { return (TextureInfo)Element.GetElement(GetData("Texture").AsString()); }
        }

        public IList<GeometryData> GetGeometry(IRenderable owner, string motion)
        {
            List<GeometryData> result = new List<GeometryData>(4);
            IList parts = motion == null ? null : GetData(motion).Instance as IList;
            for (int i = 0; parts != null && i + 4 < parts.Count; i += 5)
            {
                GeometryData part = new GeometryData(owner);
                part.X = Convert.ToInt32(parts[i]);
                part.Y = Convert.ToInt32(parts[i + 1]);
                part.Z = Convert.ToInt32(parts[i + 2]);
                part.T = new GeometryTexture { Tex = Convert.ToInt32(parts[i + 3]), C = Convert.ToInt32(parts[i + 4]) };
                result.Add(part);
            }
            return result;
        }
    }

    /// <summary>
    /// What actors, heroes and vehicles share: place, look and visibility are element data (X, Y, Z,
    /// OffsetX, OffsetY, Visible, Motion, Material and Area, the last two as tags), so scripts reach
    /// them by name and SaveData keeps them. Setting X, Y, Z or Area raises PositionChanged.
    /// </summary>
    public abstract class AreaActor : Element, IActor
    {
        protected AreaActor(string tag) : base(tag)
        {
            foreach (string name in new[] { "X", "Y", "Z", "OffsetX", "OffsetY", "Visible", "Motion", "Material", "Area" })
            {
                DeclareData(name);
            }
            foreach (string name in new[] { "X", "Y", "Z", "OffsetX", "OffsetY" })
            {
                base.SetMember(name, new ScriptValue[] { 0 });
            }
            base.SetMember("Visible", new ScriptValue[] { true });
        }

        public event EventHandler PositionChanged;

        public Area Area
        {
            get { return (Area)Element.GetElement(GetData("Area").AsString()); }
        }

        public ActorMaterial Material
        {
            get { return (ActorMaterial)Element.GetElement(GetData("Material").AsString()); }
            set { base.SetMember("Material", new ScriptValue[] { value == null ? null : value.Tag }); }
        }

        public string Motion
        {
            get { return GetData("Motion").AsString(); }
            set { base.SetMember("Motion", new ScriptValue[] { value }); }
        }

        public bool Visible
        {
            get { return GetData("Visible").AsBoolean(); }
        }

        public Point Offset
        {
            get { return new Point(GetData("OffsetX").AsInt32(), GetData("OffsetY").AsInt32()); }
        }

        public Cuboid Location
        {
            get { return new Cuboid(new Vector(GetData("X").AsInt32(), 1), new Vector(GetData("Y").AsInt32(), 1), new Vector(GetData("Z").AsInt32(), 5)); }
        }

        public Cuboid Bounds
        {
            get { return Location; }
        }

        public TextureInfo TextureInfo
        {
            get { return Material == null ? null : Material.TextureInfo; }
        }

        public IList<GeometryData> GetCurrentGeometry()
        {
            return Material == null ? new List<GeometryData>() : Material.GetGeometry(this, Motion);
        }

        public override bool SetMember(string name, ScriptValue[] @params)
        {
            bool tag = Util.CaseInsensitiveEquals(name, "Material") || Util.CaseInsensitiveEquals(name, "Area");
            if (tag && @params[0].Instance is Element)
            {
                @params = new ScriptValue[] { ((Element)@params[0].Instance).Tag };
            }
            if (!base.SetMember(name, @params))
            {
                return false;
            }
            bool moved = Util.CaseInsensitiveEquals(name, "X") || Util.CaseInsensitiveEquals(name, "Y") || Util.CaseInsensitiveEquals(name, "Z") || Util.CaseInsensitiveEquals(name, "Area");
            if (moved && PositionChanged != null)
            {
                PositionChanged(this, EventArgs.Empty);
            }
            return true;
        }
    }

    /// <summary>
    /// An actor of one area process, made by AddActor.
    /// </summary>
    public class Actor : AreaActor
    {
        public Actor(string tag, Cuboid location) : base(tag)
        {
            base.SetMember("X", new ScriptValue[] { location.X.Source });
            base.SetMember("Y", new ScriptValue[] { location.Y.Source });
            base.SetMember("Z", new ScriptValue[] { location.Z.Source });
        }

        public int OrderInClass { get; set; }
    }

    /// <summary>
    /// A party member, loaded with LoadData as a Hero element.
    /// </summary>
    public class Hero : AreaActor, IGlobalActor
    {
        public Hero(string tag) : base(tag) { }

        public int OrderInClass
        {
            get { return Array.IndexOf(Element.GetElements("Hero"), this) + 1; }
        }
    }

    /// <summary>
    /// A vehicle, loaded with LoadData as a Vehicle element; data Hover makes it hover.
    /// </summary>
    public class Vehicle : AreaActor, IGlobalActor
    {
        public Vehicle(string tag) : base(tag) { }

        public int OrderInClass
        {
            get { return Array.IndexOf(Element.GetElements("Vehicle"), this) + 1; }
        }

        public bool IsHover
        {
            get { return GetData("Hover").AsBoolean(); }
        }
    }
}
