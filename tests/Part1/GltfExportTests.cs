using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using GltfPluginsData.GltfExporterAPI;
using Newtonsoft.Json.Linq;
using Xunit;

public class GltfExportTests
{
    [Fact]
    public void Export_WritesGltfAndBin_WithANodePerElementAndItsMaterials()
    {
        var doc = TestModel.WallsAndFloor(out var view);
        var path = Path.Combine(TestModel.NewFolder(), "house.gltf");
        var settings = new GltfExportSettings(path);

        new GltfExporter(settings).Export(doc, view);

        var gltf = JObject.Parse(File.ReadAllText(path));
        var names = gltf["nodes"].Select(n => (string)n["name"]).ToList();
        Assert.Contains("Walls", names);
        Assert.Contains("Floors", names);
        var meshNodes = gltf["nodes"].Where(n => n["mesh"] != null).ToList();
        // Two walls and one floor, each with one mesh node.
        Assert.Equal(3, meshNodes.Count);
        foreach (var mesh in gltf["meshes"])
        {
            var indices = (int)mesh["primitives"][0]["indices"];
            // Each element is a box of 12 triangles, so 36 indices.
            Assert.Equal(36, (int)gltf["accessors"][indices]["count"]);
        }
        var colors = gltf["materials"].ToDictionary(m => (string)m["name"], m => m["pbrMetallicRoughness"]["baseColorFactor"].Select(v => (float)v).ToArray());
        // Colours are the material's 0-255 values divided by 255; Concrete's red of 200 gives
        // about 0.784.
        Assert.Equal(200 / 255f, colors["Concrete"][0], 3);
        Assert.Equal(80 / 255f, colors["Wood"][1], 3);
        var buffer = gltf["buffers"][0];
        var bin = File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(path), (string)buffer["uri"]));
        // byteLength must equal the .bin file's size exactly.
        Assert.Equal((int)buffer["byteLength"], bin.Length);
        Assert.False(Directory.Exists(settings.TemporaryFolder));

        // A box's corners take the mean of differing facet normals, still of unit length.
        var normals = gltf["accessors"][(int)gltf["meshes"][0]["primitives"][0]["attributes"]["NORMAL"]];
        // The data starts at the buffer view's offset plus the accessor's offset; each VEC3 of
        // floats takes 12 bytes.
        int start = (int)gltf["bufferViews"][(int)normals["bufferView"]]["byteOffset"] + (int)normals["byteOffset"];
        for (int i = start; i < start + 12 * (int)normals["count"]; i += 12)
        { Assert.Equal(1, new XYZ(BitConverter.ToSingle(bin, i), BitConverter.ToSingle(bin, i + 4), BitConverter.ToSingle(bin, i + 8)).GetLength(), 5); }
    }

    static JObject Export(Document doc, View3D view)
    {
        var path = Path.Combine(TestModel.NewFolder(), "house.gltf");
        new GltfExporter(new GltfExportSettings(path)).Export(doc, view);
        return JObject.Parse(File.ReadAllText(path));
    }

    [Fact]
    public void Export_OfAViewWithNothingToExport_LeavesNoSceneNodeBehind()
    {
        var doc = new Document("Empty", "/models/Empty.rvt");
        var gltf = Export(doc, doc.Add(new View3D { Name = "{3D}" }));
        // With no elements, nodes are missing or empty.
        Assert.Empty(gltf["nodes"] ?? new JArray());
        // The scene lists no nodes instead of pointing at a root node that was never written.
        Assert.Null(gltf["scenes"][0]["nodes"]);
    }

    [Fact]
    public void GroupTakingTheOnlyMemberOfACategory_KeepsTheCategoryAfterIt()
    {
        var doc = TestModel.WallsAndFloor(out var view);
        var steel = TestModel.AddMaterial(doc, "Steel", 90, 90, 100).Id;
        var table = TestModel.AddElement(doc, BuiltInCategory.OST_Furniture, "Furniture", "Table", TestModel.Box(new XYZ(2, 2, 0), new XYZ(3, 3, 1), steel));
        TestModel.AddElement(doc, BuiltInCategory.OST_GenericModel, "Generic Models", "Block", TestModel.Box(new XYZ(5, 2, 0), new XYZ(6, 3, 1), steel));
        // The group takes the table, the Furniture category's only member, so no Furniture node is
        // expected.
        var group = doc.Add(new Group { Name = "Group 1", Category = new Category(BuiltInCategory.OST_IOSModelGroups, "Model Groups") });
        group.MemberIds.Add(table.Id);
        group.Geometry.Add(TestModel.Box(new XYZ(2, 2, 1), new XYZ(3, 3, 2), steel));

        var gltf = Export(doc, view);

        var root = gltf["nodes"][(int)gltf["scenes"][0]["nodes"].Single()];
        // Generic Models, whose block comes after the table, must stay, ahead of Model Groups.
        Assert.Equal(new[] { "Walls", "Floors", "Generic Models", "Model Groups" }, root["children"].Select(i => (string)gltf["nodes"][(int)i]["name"]));
    }

    /// <summary>An entourage's content comes as RPC, not polymeshes: a placed one's instance geometry is written, one without an instance gives none.</summary>
    [Fact]
    public void Export_OfEntourages_WritesAPlacedOnesGeometry_AndTheRest()
    {
        var doc = TestModel.WallsAndFloor(out var view);
        TestModel.AddElement(doc, BuiltInCategory.OST_Entourage, "Entourage", "Tree", TestModel.Box(new XYZ(2, 2, 0), new XYZ(3, 3, 4), new ElementId(100000)));
        var tree = doc.Add(new FamilySymbol { Name = "Tree" });
        tree.Geometry.Add(TestModel.Box(XYZ.Zero, new XYZ(1, 1, 4), ElementId.InvalidElementId));
        doc.Add(new FamilyInstance(tree, Transform.CreateTranslation(new XYZ(5, 2, 0))) { Category = new Category(BuiltInCategory.OST_Entourage, "Entourage") });

        var gltf = Export(doc, view);

        // Three house nodes and the placed instance; the entourage element with geometry of its
        // own gives no node.
        Assert.Equal(4, gltf["nodes"].Count(n => n["mesh"] != null));
        // The symbol's box (1, 1, 4) moved by (5, 2, 0) ends at (6, 3, 4); the instance's mesh is
        // the fourth.
        Assert.Equal(new[] { 6.0, 3, 4 }, gltf["accessors"][(int)gltf["meshes"][3]["primitives"][0]["attributes"]["POSITION"]]["max"].Select(v => (double)v));
    }

    [Fact]
    public void Export_WithUvsOnOneElementOnly_PointsEveryIndexAccessorAtTheIndexView()
    {
        var doc = TestModel.WallsAndFloor(out var view);
        var box = TestModel.Box(new XYZ(0, 9, 0), new XYZ(1, 10, 1), new ElementId(100000));
        // Only this box gets texture coordinates, taken from x and y + z.
        foreach (var p in box.Vertices) { box.Uvs.Add(new UV(p.X, p.Y + p.Z)); }
        TestModel.AddElement(doc, BuiltInCategory.OST_GenericModel, "Generic Models", "Block", box);

        var gltf = Export(doc, view);

        var primitives = gltf["meshes"].SelectMany(m => m["primitives"]).ToList();
        // Three house boxes and the block, one primitive each.
        Assert.Equal(4, primitives.Count);
        // 34963 is the ELEMENT_ARRAY_BUFFER target, so every indices accessor, with or without
        // UVs, must use the index view.
        Assert.All(primitives, p => Assert.Equal(34963, (int)gltf["bufferViews"][(int)gltf["accessors"][(int)p["indices"]]["bufferView"]]["target"]));
        Assert.Single(primitives, p => p["attributes"]["TEXCOORD_0"] != null);
    }

    /// <summary>A flat side × side grid of points at height z.</summary>
    static Mesh Grid(int side, double z, ElementId material)
    {
        var points = new System.Collections.Generic.List<XYZ>();
        var triangles = new System.Collections.Generic.List<int>();
        for (int i = 0; i < side; i++)
        {
            for (int j = 0; j < side; j++)
            {
                points.Add(new XYZ(i, j, z));
                // a is the point at (i-1, j-1) and b the one a row on; each cell gets two
                // triangles. With side 3, i = 1 and j = 1 give a = 0 and b = 3: (0, 3, 1) and (1,
                // 3, 4).
                int a = (i - 1) * side + j - 1, b = a + side;
                if (i > 0 && j > 0) { triangles.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 }); }
            }
        }
        return new Mesh(points, triangles, material);
    }

    /// <summary>
    /// Indices are unsigned shorts: a primitive past 65535 vertices (one polymesh, or two merged
    /// under a raised vertex limit) fails the export instead of wrapping.
    /// </summary>
    [Theory]
    [InlineData(GroupMeshes.ByElement, 1)]
    [InlineData(GroupMeshes.ByMaterial, 1)]
    [InlineData(GroupMeshes.ByElement, 2)]
    [InlineData(GroupMeshes.ByMaterial, 2)]
    public void PrimitiveOver65535Vertices_FailsTheExport(GroupMeshes grouping, int polymeshes)
    {
        var doc = TestModel.WallsAndFloor(out var view);
        var concrete = new ElementId(100000);
        // 257² = 66049 vertices is past 65535. Two grids of 200² = 40000 make 80000 together,
        // which the raised limit of 100000 lets into one primitive.
        var meshes = polymeshes == 1 ? new[] { Grid(257, 0, concrete) } : new[] { Grid(200, 0, concrete), Grid(200, 1, concrete) };
        TestModel.AddElement(doc, BuiltInCategory.OST_GenericModel, "Generic Models", "Terrain", meshes);
        var settings = new GltfExportSettings(Path.Combine(TestModel.NewFolder(), "terrain.gltf"))
        { MeshGrouping = grouping, MeshVerticesCountLimit = polymeshes == 1 ? -1 : 100000 };

        Assert.Throws<OverflowException>(() => new GltfExporter(settings).Export(doc, view));
    }
}
