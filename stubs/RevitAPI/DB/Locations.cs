// Stand-in for Revit's API (Autodesk.Revit.DB): Revit is the host and is not on these machines.
// Where elements are: locations, levels, base points, boxes.
namespace Autodesk.Revit.DB
{
    public abstract class Location
    {
        internal Element Element { get; set; }

        /// <summary>Moves the element by translation (in a transaction).</summary>
        public bool Move(XYZ translation)
        {
            Element?.Document?.CheckModifiable();
            return MoveBy(translation);
        }

        protected abstract bool MoveBy(XYZ translation);
    }

    public class LocationPoint : Location
    {
        /// <summary>Stand-in only: Revit gives elements their locations.</summary>
        public LocationPoint(XYZ point) { Point = point; }

        public XYZ Point { get; private set; }

        protected override bool MoveBy(XYZ translation) { Point = Point + translation; return true; }
    }

    public class Level : Element
    {
        /// <summary>Height above the project's origin, in feet.</summary>
        public double Elevation { get; set; }
    }

    /// <summary>The project base point or the survey point (told apart by category).</summary>
    public class BasePoint : Element
    {
        /// <summary>Stand-in only: a point at the origin.</summary>
        public BasePoint() { Location = new LocationPoint(XYZ.Zero); }

        /// <summary>Where the point is, in the project's internal coordinates.</summary>
        public XYZ Position => (Location as LocationPoint)?.Point ?? XYZ.Zero;
    }

    public class ProjectLocation : Element { }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        /// <summary>Maps the box's own coordinates (those of Min and Max) to the model's.</summary>
        public Transform Transform { get; set; } = Transform.Identity;
    }
}
