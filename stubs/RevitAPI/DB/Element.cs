// Stand-in for Revit's API (Autodesk.Revit.DB): Revit is the host and is not on these machines.
// An in-memory model: elements are added to a Document, which gives them their ids.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public string UniqueId { get; internal set; }
        public Document Document { get; internal set; }
        public virtual string Name { get; set; } = string.Empty;
        public Category Category { get; set; }

        /// <summary>The id of the element's type; the stand-in's plain elements have none.</summary>
        public virtual ElementId GetTypeId() => ElementId.InvalidElementId;

        /// <summary>Stand-in only: the element's own geometry (meshes, instances), in its own coordinates.</summary>
        public IList<GeometryObject> Geometry { get; } = new List<GeometryObject>();

        public virtual GeometryElement get_Geometry(Options options)
        {
            return Geometry.Count == 0 ? null : new GeometryElement(Geometry);
        }
    }

    public class ElementType : Element
    {
        public string FamilyName { get; set; } = string.Empty;
    }

    public class Material : Element
    {
        public Color Color { get; set; } = new Color(128, 128, 128);
        /// <summary>0 to 100.</summary>
        public int Transparency { get; set; }
        public ElementId AppearanceAssetId { get; set; } = ElementId.InvalidElementId;
    }

    public class AppearanceAssetElement : Element
    {
        private readonly Visual.Asset _asset;
        /// <summary>Stand-in only.</summary>
        public AppearanceAssetElement(Visual.Asset asset) { _asset = asset; }
        public Visual.Asset GetRenderingAsset() => _asset;
    }

    public class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
    }

    public class Group : Element
    {
        /// <summary>Stand-in only: the ids of the group's members.</summary>
        public List<ElementId> MemberIds { get; } = new List<ElementId>();
        public ICollection<ElementId> GetMemberIds() => new List<ElementId>(MemberIds);
    }

    public partial class FamilySymbol : ElementType { }

    public partial class FamilyInstance : Element
    {
        /// <summary>Stand-in only: an instance of symbol placed with transform.</summary>
        public FamilyInstance(FamilySymbol symbol, Transform transform)
        {
            Symbol = symbol;
            Transform = transform ?? Transform.Identity;
        }

        public FamilySymbol Symbol { get; }
        internal Transform Transform { get; }

        public override ElementId GetTypeId() => Symbol.Id;

        public override GeometryElement get_Geometry(Options options)
        {
            return new GeometryElement(new GeometryObject[] { new GeometryInstance(Symbol, Transform) });
        }
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public class Truss : Element
    {
        /// <summary>Stand-in only: the ids of the truss members.</summary>
        public List<ElementId> MemberIds { get; } = new List<ElementId>();
        public ICollection<ElementId> Members => new List<ElementId>(MemberIds);
    }
}
