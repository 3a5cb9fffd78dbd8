// Stand-in for Revit's API (Autodesk.Revit.DB): Revit is the host and is not on these machines.
// What part 3 reads of elements: parameters, level, location, bounding box, materials; instances and symbols.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        private readonly List<Parameter> _parameters = new List<Parameter>();
        private Location _location;

        /// <summary>The element's level; the stand-in's elements have none.</summary>
        public ElementId LevelId { get; } = ElementId.InvalidElementId;

        /// <summary>Stand-in: settable, to place the element.</summary>
        public virtual Location Location
        {
            get => _location;
            set { _location = value; if (value != null) { value.Element = this; } }
        }

        /// <summary>Stand-in only: adds a parameter holding a string, double (internal units), int or ElementId.</summary>
        public Parameter AddParameter(string name, BuiltInParameterGroup group, object value,
            DisplayUnitType displayUnit = DisplayUnitType.DUT_UNDEFINED, BuiltInParameter builtIn = BuiltInParameter.INVALID)
        {
            var parameter = new Parameter(this, new InternalDefinition(name, group, builtIn), value, displayUnit);
            _parameters.Add(parameter);
            return parameter;
        }

        /// <summary>The parameters in the order the properties palette shows them.</summary>
        public IList<Parameter> GetOrderedParameters() => new List<Parameter>(_parameters);

        public Parameter LookupParameter(string name) => _parameters.FirstOrDefault(p => p.Definition.Name == name);

        /// <summary>The built-in parameter, or null when the element has none: ELEM_FAMILY_PARAM for an element with a type, and for a base point (its category's name).</summary>
        public Parameter get_Parameter(BuiltInParameter parameterId)
        {
            var own = _parameters.FirstOrDefault(p => parameterId != BuiltInParameter.INVALID && ((InternalDefinition)p.Definition).BuiltInParameter == parameterId);
            if (own != null || parameterId != BuiltInParameter.ELEM_FAMILY_PARAM) { return own; }
            var type = Document?.GetElement(GetTypeId()) as ElementType;
            var family = type?.FamilyName ?? (this is BasePoint ? Category?.Name : null);
            return family == null ? null : new Parameter(this, new InternalDefinition("族", BuiltInParameterGroup.PG_IDENTITY_DATA, parameterId), type?.Id ?? ElementId.InvalidElementId, DisplayUnitType.DUT_UNDEFINED, family);
        }

        /// <summary>The box around the element's geometry (the same in every view), or null when it has none.</summary>
        public BoundingBoxXYZ get_BoundingBox(View view)
        {
            var points = ExtentPoints().ToList();
            if (points.Count == 0) { return null; }
            return new BoundingBoxXYZ
            {
                Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)),
            };
        }

        /// <summary>The materials of the element's geometry, in the order met; the stand-in paints nothing.</summary>
        public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials)
        {
            if (returnPaintMaterials) { return new List<ElementId>(); }
            return Meshes(get_Geometry(new Options())).Select(m => m.MaterialElementId)
                .Where(id => id != ElementId.InvalidElementId).Distinct().ToList();
        }

        internal virtual IEnumerable<XYZ> ExtentPoints() => Meshes(get_Geometry(new Options())).SelectMany(m => m.Vertices);

        private static IEnumerable<Mesh> Meshes(GeometryElement geometry)
        {
            if (geometry == null) { yield break; }
            foreach (var g in geometry)
            {
                var inner = g is Mesh m ? new[] { m }
                    : g is GeometryInstance gi ? Meshes(gi.GetInstanceGeometry())
                    : g is GeometryElement ge ? Meshes(ge) : Enumerable.Empty<Mesh>();
                foreach (var mesh in inner) { yield return mesh; }
            }
        }
    }

    public partial class FamilyInstance
    {
        /// <summary>Stand-in only: the ids of the nested instances that belong to this one.</summary>
        public List<ElementId> SubComponentIds { get; } = new List<ElementId>();

        public ICollection<ElementId> GetSubComponentIds() => new List<ElementId>(SubComponentIds);

        /// <summary>True when the placement mirrors the symbol (a left-handed transform).</summary>
        public bool Mirrored => Transform.BasisX.CrossProduct(Transform.BasisY).DotProduct(Transform.BasisZ) < 0;

        public XYZ HandOrientation => Transform.BasisX;

        /// <summary>The point the instance is placed at, unless a location was set.</summary>
        public override Location Location
        {
            get => base.Location ?? new LocationPoint(Transform.Origin) { Element = this };
            set => base.Location = value;
        }
    }

    public partial class FamilySymbol
    {
        /// <summary>The symbol's preview image; the stand-in renders nothing, so a blank bitmap of the size asked.</summary>
        public System.Drawing.Bitmap GetPreviewImage(System.Drawing.Size size) => new System.Drawing.Bitmap(size.Width, size.Height);
    }

    public partial class XYZ
    {
        public XYZ Negate() => new XYZ(-X, -Y, -Z);
    }

    public partial class FilteredElementCollector : IEnumerable<Element>
    {
        public FilteredElementCollector OfCategory(BuiltInCategory category)
        {
            _elements = _elements.Where(e => e.Category != null && e.Category.Id.IntegerValue == (int)category);
            return this;
        }

        public IEnumerator<Element> GetEnumerator() => ToElements().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
