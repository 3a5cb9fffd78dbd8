// Stand-in for Revit's API (Autodesk.Revit.DB): Revit is the host and is not on these machines.
namespace Autodesk.Revit.DB
{
    public enum ViewType { Undefined = 0, FloorPlan = 1, CeilingPlan = 2, Elevation = 3, ThreeD = 4, Schedule = 5, DrawingSheet = 6, Section = 117 }

    public partial class View : Element
    {
        public virtual ViewType ViewType { get; set; } = ViewType.FloorPlan;
        public bool IsTemplate { get; set; }
    }

    public partial class View3D : View
    {
        public override ViewType ViewType { get; set; } = ViewType.ThreeD;
    }

    public class Options
    {
        public View View { get; set; }
        public bool ComputeReferences { get; set; }
    }
}
