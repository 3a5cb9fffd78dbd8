// Stand-in for Revit's API (Autodesk.Revit.DB): Revit is the host and is not on these machines.
// What part 3 does with views: 3D views made from a view family type, section boxes, shown categories.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewFamily { Invalid = 101, ThreeDimensional = 102 }

    public enum ViewDetailLevel { Undefined = 0, Coarse = 1, Medium = 2, Fine = 3 }

    public enum DisplayStyle { Undefined = 0, Wireframe = 1, HLR = 2, Shading = 3, ShadingWithEdges = 4 }

    public class ViewFamilyType : ElementType
    {
        /// <summary>Stand-in: settable, to make the type.</summary>
        public ViewFamily ViewFamily { get; set; }
    }

    public partial class View
    {
        private readonly HashSet<ElementId> _hiddenCategories = new HashSet<ElementId>();
        private ViewDetailLevel _detailLevel = ViewDetailLevel.Coarse;
        private DisplayStyle _displayStyle = DisplayStyle.HLR;

        public bool CanBePrinted => !IsTemplate;

        public ViewDetailLevel DetailLevel
        {
            get => _detailLevel;
            set { Document?.CheckModifiable(); _detailLevel = value; }
        }

        public DisplayStyle DisplayStyle
        {
            get => _displayStyle;
            set { Document?.CheckModifiable(); _displayStyle = value; }
        }

        /// <summary>True for the categories of the document.</summary>
        public bool CanCategoryBeHidden(ElementId categoryId) => Document != null && Document.Settings.Categories.Cast<Category>().Any(c => c.Id == categoryId);

        public void SetCategoryHidden(ElementId categoryId, bool hide)
        {
            if (!CanCategoryBeHidden(categoryId)) { throw new Exceptions.ArgumentException("The category can't be hidden in this view."); }
            Document.CheckModifiable();
            if (hide) { _hiddenCategories.Add(categoryId); } else { _hiddenCategories.Remove(categoryId); }
        }
    }

    public partial class View3D
    {
        private bool _sectionBoxActive;
        private BoundingBoxXYZ _sectionBox;

        /// <summary>A new isometric 3D view of the given 3D view family type (in a transaction).</summary>
        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            if (!(document.GetElement(viewFamilyTypeId) is ViewFamilyType type) || type.ViewFamily != ViewFamily.ThreeDimensional)
            { throw new Exceptions.ArgumentException("viewFamilyTypeId is not a 3D view family type."); }
            document.CheckModifiable();
            int number = new FilteredElementCollector(document).OfClass(typeof(View3D)).Count() + 1;
            // The new view keeps no link to the view family type it was made from, unlike Revit,
            // where the created view takes that type.
            return document.Add(new View3D { Name = "3D View " + number });
        }

        public bool IsSectionBoxActive
        {
            get => _sectionBoxActive;
            set { Document?.CheckModifiable(); _sectionBoxActive = value; }
        }

        /// <summary>The section box; until one is set, the box around the model.</summary>
        public BoundingBoxXYZ GetSectionBox()
        {
            var box = _sectionBox ?? ModelBox();
            return box == null ? null : new BoundingBoxXYZ { Min = box.Min, Max = box.Max, Transform = box.Transform };
        }

        public void SetSectionBox(BoundingBoxXYZ boundingBox)
        {
            Document?.CheckModifiable();
            _sectionBox = new BoundingBoxXYZ { Min = boundingBox.Min, Max = boundingBox.Max, Transform = boundingBox.Transform };
        }

        private BoundingBoxXYZ ModelBox()
        {
            var boxes = Document == null ? new List<BoundingBoxXYZ>() : Document.Elements.Where(e => !(e is View)).Select(e => e.get_BoundingBox(null)).Where(b => b != null).ToList();
            if (boxes.Count == 0) { return null; }
            return new BoundingBoxXYZ
            {
                Min = new XYZ(boxes.Min(b => b.Min.X), boxes.Min(b => b.Min.Y), boxes.Min(b => b.Min.Z)),
                Max = new XYZ(boxes.Max(b => b.Max.X), boxes.Max(b => b.Max.Y), boxes.Max(b => b.Max.Z)),
            };
        }
    }
}
