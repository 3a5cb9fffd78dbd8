using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RvtToObj.RevitUtil;
using Xunit;

/// <summary>
/// Leaves are ordered as added, while the tree groups them by category and then by family. "Empty"
/// has no geometry and the tag is an annotation, so both must stay out of every list.
/// </summary>
public class RevitUtilTests
{
    /// <summary>Two desks and a chair (family instances), a wall, and elements that are not model elements.</summary>
    private static Document Office(out View3D view)
    {
        var doc = TestModel.WallsAndFloor(out view);
        var furniture = new Category(BuiltInCategory.OST_Furniture, "家具");
        var desk = doc.Add(new FamilySymbol { Name = "1200", FamilyName = "Desk", Category = furniture });
        var chair = doc.Add(new FamilySymbol { Name = "Std", FamilyName = "Chair", Category = furniture });
        // D2 is added after C1, so grouping puts both desks under one "Desk" node ahead of "Chair"
        // even though they are not adjacent.
        foreach (var (symbol, name) in new[] { (desk, "D1"), (chair, "C1"), (desk, "D2") })
            doc.Add(new FamilyInstance(symbol, null) { Name = name, Category = furniture });
        // Model category with no meshes: it should be excluded for lacking geometry.
        TestModel.AddElement(doc, BuiltInCategory.OST_GenericModel, "常规模型", "Empty");
        var tag = TestModel.AddElement(doc, BuiltInCategory.OST_Doors, "Tags", "Tag", TestModel.Box(new XYZ(0, 0, 0), new XYZ(1, 1, 1), ElementId.InvalidElementId));
        // The tag has a mesh, so only this annotation category keeps it out of the model elements.
        tag.Category = new Category(BuiltInCategory.OST_Doors, "Tags", CategoryType.Annotation);
        return doc;
    }

    [Fact]
    public void ModelElements_AreModelCategoryInstancesWithGeometry()
    {
        var doc = Office(out var view);
        var names = new[] { "Wall 1", "Wall 2", "Floor", "D1", "C1", "D2" };
        Assert.Equal(names, ElementJudgment.GetModelElementInDocument(doc, null).Select(e => e.Name));
        Assert.Equal(new[] { "D1", "C1", "D2" }, FilterUtil.FilterType(doc, typeof(FamilyInstance)).Select(e => e.Name));
        Assert.Equal(new[] { view.Id }, FilterUtil.FilterType(doc, typeof(View)).Select(e => e.Id));
    }

    [Fact]
    public void ElementTree_IsCategoryFamilyElement_AndChecksPropagate()
    {
        var doc = Office(out var view);
        List<ITreeNodeModel> flat = null;
        var roots = new CosAssignmentManager().GenerateElementTree(doc, ElementJudgment.GetModelElementInDocument(doc, view).ToList(), ref flat);

        Assert.Equal(new[] { "Walls", "Floors", "家具" }, roots.Select(r => r.DisplayText));
        var furniture = roots[2];
        // The bracketed number counts instances of that family, e.g. D1 and D2 give "Desk[2]".
        Assert.Equal(new[] { "Desk[2]", "Chair[1]" }, furniture.Children.Select(c => c.DisplayText));
        Assert.All(furniture.Children, c => Assert.Equal(ECosTreeNodeType.DisplayName, c.DataType));
        // Walls are plain elements, not family instances, so each forms its own group under its
        // own name.
        Assert.Equal(new[] { "Wall 1[1]", "Wall 2[1]" }, roots[0].Children.Select(c => c.DisplayText));
        // Only leaf element nodes go into the flat list: three walls/floor plus three furniture.
        Assert.Equal(6, flat.Count);
        Assert.All(flat, n => Assert.Equal(ECosTreeNodeType.Element, n.DataType));
        var d2 = flat.Single(n => n.DisplayText == "D2");
        Assert.Equal("Desk[2]", d2.Parent.DisplayText);
        Assert.Equal("D2", doc.GetElement(new ElementId(d2.ElementId)).Name);

        Assert.All(flat, n => Assert.False(n.IsChecked));
        furniture.Children[0].IsChecked = true;
        // One checked family out of two leaves the category indeterminate, shown as null.
        Assert.Null(furniture.IsChecked);
        Assert.True(d2.IsChecked);
        furniture.Children[1].IsChecked = true;
        Assert.True(furniture.IsChecked);
        furniture.IsChecked = false;
        Assert.All(flat, n => Assert.False(n.IsChecked));
    }
}
