// Stand-in for Revit's API (Autodesk.Revit.DB): Revit is the host and is not on these machines.
namespace Autodesk.Revit.DB
{
    public partial class View : Element
    {
        /// <summary>The stand-in's views are no templates.</summary>
        public bool IsTemplate { get; }
    }

    public partial class View3D : View { }

    public class Options
    {
        public View View { get; set; }
    }
}
