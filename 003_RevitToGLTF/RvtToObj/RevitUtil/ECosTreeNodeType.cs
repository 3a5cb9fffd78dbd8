namespace RvtToObj.RevitUtil
{
    /// <summary>
    /// The kind of a tree node. -familyTree.json stores it as its number, so the order is fixed.
    /// </summary>
    public enum ECosTreeNodeType
    {
        DisplayName,
        Element,
        FamilySymbol,
        DirectoryType,
        TypeFamilyType,
        Other
    }
}
