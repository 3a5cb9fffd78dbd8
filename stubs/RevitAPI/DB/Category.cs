// Stand-in for Revit's API (Autodesk.Revit.DB): Revit is the host and is not on these machines.
namespace Autodesk.Revit.DB
{
    /// <summary>Revit's ids of the categories the project names.</summary>
    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_Walls = -2000011,
        OST_Floors = -2000032,
        OST_Roofs = -2000035,
        OST_Doors = -2000023,
        OST_Windows = -2000014,
        OST_Furniture = -2000080,
        OST_GenericModel = -2000151,
        OST_Levels = -2000240,
        OST_Materials = -2000700,
        OST_Rooms = -2000160,
        OST_ProjectBasePoint = -2001271,
        OST_SharedBasePoint = -2001272,
        OST_Truss = -2001336,
        OST_IOSModelGroups = -2000095,
        OST_RvtLinks = -2001352,
        OST_Entourage = -2001370,
    }

    public enum CategoryType { Invalid = 0, Model = 1, Annotation = 2, Internal = 3, AnalyticalModel = 4 }

    public class Category
    {
        /// <summary>Stand-in only: Revit makes categories itself.</summary>
        public Category(BuiltInCategory id, string name, CategoryType type = CategoryType.Model)
        {
            Id = new ElementId(id);
            Name = name;
            CategoryType = type;
        }

        public ElementId Id { get; }
        public string Name { get; }
        public CategoryType CategoryType { get; }
    }
}
