using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Newtonsoft.Json.Linq;
using TELSALIA.Revit.GltfExporterAPI;
using Xunit;
using GroupMeshes = GltfPluginsData.GltfExporterAPI.GroupMeshes;

public class Part2GltfExporterTests
{
    /// <summary>The glTF JSON of a .gltf, or of a .glb's first chunk.</summary>
    static JObject Read(string path)
    {
        // A .gltf is plain JSON; a .glb keeps its JSON chunk's length at byte 12 and its text from
        // byte 20.
        if (Path.GetExtension(path) == ".gltf") { return JObject.Parse(File.ReadAllText(path)); }
        var bytes = File.ReadAllBytes(path);
        Assert.Equal("glTF", Encoding.ASCII.GetString(bytes, 0, 4));
        return JObject.Parse(Encoding.UTF8.GetString(bytes, 20, BitConverter.ToInt32(bytes, 12)));
    }

    /// <summary>
    /// Nodes without a mesh, such as root and category nodes, are left out.
    /// </summary>
    static List<string> MeshNodeNames(JObject gltf) => gltf["nodes"].Where(n => n["mesh"] != null).Select(n => (string)n["name"]).ToList();

    [Theory]
    [InlineData("house.gltf")]
    [InlineData("house.glb")]
    public void Export_WritesEveryElementOfTheView(string fileName)
    {
        var doc = TestModel.WallsAndFloor(out var view);
        var settings = new GltfExportSettings(Path.Combine(TestModel.NewFolder(), fileName));

        new GltfExporter(settings).Export(doc, view);

        var gltf = Read(settings.OutputFilePath);
        Assert.Equal(3, MeshNodeNames(gltf).Count);
        Assert.All(gltf["meshes"], m => Assert.Equal(36, (int)gltf["accessors"][(int)m["primitives"][0]["indices"]]["count"]));
        // Both the names and their order are checked.
        Assert.Equal(new[] { "Concrete", "Wood" }, gltf["materials"].Select(m => (string)m["name"]));
    }

    [Fact]
    public void Export_WithDraco_BuildsTheGlbThroughTheToolkit()
    {
        TestModel.UseConverterStandIn();
        var doc = TestModel.WallsAndFloor(out var view);
        var settings = new GltfExportSettings(Path.Combine(TestModel.NewFolder(), "house.gltf")) { ApplyDracoCompression = true };

        new GltfExporter(settings).Export(doc, view);

        // Read takes the settings' OutputFilePath, which may no longer be the path given, as the
        // LOD settings test shows.
        Assert.Contains("KHR_draco_mesh_compression", Read(settings.OutputFilePath)["extensionsUsed"].Select(e => (string)e));
    }

    [Fact]
    public void Export_WithLod_AddsTheLowerLevels()
    {
        TestModel.UseConverterStandIn();
        var doc = TestModel.WallsAndFloor(out var view);
        var settings = new GltfExportSettings(Path.Combine(TestModel.NewFolder(), "house.gltf")) { ApplyMicrosoftLodExtension = true };

        new GltfExporter(settings).Export(doc, view);

        Assert.Contains("MSFT_lod", Read(settings.OutputFilePath)["extensionsUsed"].Select(e => (string)e));
    }

    [Theory]
    [InlineData(3, "chosen.gltf")]
    [InlineData(3, "chosen.glb")]
    [InlineData(4, "chosen.gltf")]
    [InlineData(5, "chosen.gltf")]
    public void ExportOfChosenElements_WritesOnlyTheirNodes(int variant, string fileName)
    {
        var doc = TestModel.WallsAndFloor(out var view);
        var steel = TestModel.AddMaterial(doc, "Steel", 90, 90, 100);
        var chosen = TestModel.AddElement(doc, BuiltInCategory.OST_Walls, "Walls", "Wall 3", TestModel.Box(new XYZ(0, 9, 0), new XYZ(10, 10, 3), steel.Id));
        var settings = new GltfExportSettings(Path.Combine(TestModel.NewFolder(), fileName)) { MeshGrouping = GroupMeshes.ByMaterial };
        var exporter = new GltfExporter(settings);
        var ids = new List<ElementId> { chosen.Id };

        if (variant == 3) { exporter.Export3(doc, view, ids); }
        else if (variant == 4) { exporter.Export4(doc, view, ids); }
        else { exporter.Export5(doc, view, ids, copyFiles: true); }

        var gltf = Read(settings.OutputFilePath);
        // Mesh nodes are named by the element id, and only the chosen element's node is written.
        Assert.Equal(new[] { chosen.Id.IntegerValue.ToString() }, MeshNodeNames(gltf));
        // Only the chosen element's material is written.
        Assert.Equal("Steel", (string)gltf["materials"].Single()["name"]);
        // A .gltf needs its .bin in the output folder; a .glb embeds it.
        Assert.True(fileName.EndsWith(".glb") || File.Exists(Path.Combine(settings.OutputDirectoryPath, (string)gltf["buffers"][0]["uri"])));
    }

    /// <summary>A group whose member, the only floor, was exported before it and before a table: every element stays in the scene.</summary>
    [Fact]
    public void Export_KeepsEveryElementInTheSceneWhenAGroupTakesAnEarlierMember()
    {
        var doc = TestModel.WallsAndFloor(out var view);
        var floor = new FilteredElementCollector(doc).WhereElementIsNotElementType().ToElements().Single(e => e.Name == "Floor");
        // The table's box has no material.
        TestModel.AddElement(doc, BuiltInCategory.OST_Furniture, "Furniture", "Table", TestModel.Box(new XYZ(2, 2, 0), new XYZ(3, 3, 1), null));
        var group = doc.Add(new Group { Name = "Group", Category = new Category(BuiltInCategory.OST_IOSModelGroups, "Model Groups") });
        group.MemberIds.Add(floor.Id);
        group.Geometry.Add(TestModel.Box(new XYZ(4, 2, 0), new XYZ(5, 3, 1), null));
        var settings = new GltfExportSettings(Path.Combine(TestModel.NewFolder(), "house.gltf")) { MeshGrouping = GroupMeshes.ByMaterial };

        new GltfExporter(settings).Export(doc, view);

        var gltf = Read(settings.OutputFilePath);
        var reached = new List<string>();
        // Walks from the scene's root nodes through their children, so a mesh node left out of the
        // tree is not reached.
        void Walk(int i) { if (gltf["nodes"][i]["mesh"] != null) { reached.Add((string)gltf["nodes"][i]["name"]); } foreach (var c in gltf["nodes"][i]["children"] ?? new JArray()) { Walk((int)c); } }
        foreach (var n in gltf["scenes"][0]["nodes"]) { Walk((int)n); }
        // Every mesh node must be reachable from the scene.
        Assert.Equal(MeshNodeNames(gltf).OrderBy(n => n), reached.OrderBy(n => n));
    }

    /// <summary>An entourage's content comes as RPC, not polymeshes: its placed instance's geometry is written.</summary>
    [Fact]
    public void Export_WritesAPlacedEntouragesGeometry()
    {
        var doc = TestModel.WallsAndFloor(out var view);
        var tree = doc.Add(new FamilySymbol { Name = "Tree" });
        tree.Geometry.Add(TestModel.Box(XYZ.Zero, new XYZ(1, 1, 4), ElementId.InvalidElementId));
        var placed = doc.Add(new FamilyInstance(tree, Transform.CreateTranslation(new XYZ(2, 2, 0))) { Category = new Category(BuiltInCategory.OST_Entourage, "Entourage") });
        var settings = new GltfExportSettings(Path.Combine(TestModel.NewFolder(), "house.gltf")) { MeshGrouping = GroupMeshes.ByMaterial };

        new GltfExporter(settings).Export(doc, view);

        var gltf = Read(settings.OutputFilePath);
        var mesh = gltf["meshes"][(int)gltf["nodes"].Single(n => (string)n["name"] == placed.Id.IntegerValue.ToString())["mesh"]];
        // The symbol's box (1, 1, 4) moved by (2, 2, 0) ends at (3, 3, 4).
        Assert.Equal(new[] { 3.0, 3, 4 }, gltf["accessors"][(int)mesh["primitives"][0]["attributes"]["POSITION"]]["max"].Select(v => (double)v));
    }

    /// <summary>A wall without texture coordinates beside one with them: each primitive's indices still come from the index view.</summary>
    [Fact]
    public void Export_PointsEveryIndexAccessorAtTheIndexView()
    {
        var doc = TestModel.WallsAndFloor(out var view);
        var points = new[] { new XYZ(0, 9, 0), new XYZ(10, 9, 0), new XYZ(0, 10, 0) };
        // A single triangle with UVs; the other elements have none.
        var triangle = new Mesh(points, new[] { 0, 1, 2 }, new ElementId(100000));
        foreach (var p in points) { triangle.Uvs.Add(new UV(p.X, p.Y)); }
        TestModel.AddElement(doc, BuiltInCategory.OST_Walls, "Walls", "Wall 3", triangle);
        var settings = new GltfExportSettings(Path.Combine(TestModel.NewFolder(), "house.gltf")) { MeshGrouping = GroupMeshes.ByMaterial };

        new GltfExporter(settings).Export(doc, view);

        var gltf = Read(settings.OutputFilePath);
        Assert.Single(gltf["meshes"], m => m["primitives"][0]["attributes"]["TEXCOORD_0"] != null);
        // 34963 is the ELEMENT_ARRAY_BUFFER target, which every indices accessor must use, with
        // UVs or without.
        Assert.All(gltf["meshes"].SelectMany(m => m["primitives"]), p => Assert.Equal(34963, (int)gltf["bufferViews"][(int)gltf["accessors"][(int)p["indices"]]["bufferView"]]["target"]));
    }

    /// <summary>A polymesh of more vertices than 16-bit indices reach stops the export instead of wrapping its indices.</summary>
    [Theory]
    [InlineData(GroupMeshes.ByElement, typeof(Exception))]
    [InlineData(GroupMeshes.ByMaterial, typeof(InvalidOperationException))]
    public void Export_RejectsAPolymeshPastTheVertexLimit(GroupMeshes grouping, Type error)
    {
        var doc = TestModel.WallsAndFloor(out var view);
        // The triangle uses only three of the 70000 points, yet the polymesh's vertex count is
        // still past 65535.
        var points = Enumerable.Range(0, 70000).Select(i => new XYZ(i, i % 2, 0)).ToList();
        TestModel.AddElement(doc, BuiltInCategory.OST_Floors, "Floors", "Site", new Mesh(points, new[] { 0, 1, 69999 }, new ElementId(100000)));
        var settings = new GltfExportSettings(Path.Combine(TestModel.NewFolder(), "site.gltf")) { MeshGrouping = grouping };

        // Assert.Throws checks the exact type, so ByElement must throw exactly Exception, not a
        // subclass.
        Assert.Throws(error, () => new GltfExporter(settings).Export(doc, view));
    }

    [Fact]
    public void ExportOfAnEmptyView_ListsNoMissingNodeInItsScene()
    {
        var doc = new Document("Empty", "/models/Empty.rvt");
        var view = doc.Add(new View3D { Name = "{3D}" });
        var settings = new GltfExportSettings(Path.Combine(TestModel.NewFolder(), "empty.gltf")) { MeshGrouping = GroupMeshes.ByMaterial };

        new GltfExporter(settings).Export(doc, view);

        var gltf = Read(settings.OutputFilePath);
        // Every node index a scene lists must name a node that exists.
        Assert.All(gltf["scenes"].SelectMany(s => s["nodes"] ?? new JArray()), n => Assert.InRange((int)n, 0, (gltf["nodes"]?.Count() ?? 0) - 1));
    }

    /// <summary>Prism appearances with a plain colour and no roughness (nor f0): the colour is kept and no roughness is written.</summary>
    [Theory]
    [InlineData("PrismLayeredSchema", "layered_diffuse")]
    [InlineData("PrismMetalSchema", "metal_f0")]
    [InlineData("PrismOpaqueSchema", "opaque_albedo")]
    [InlineData("PrismTransparentSchema", "transparent_color")]
    public void Export_PrismAppearanceWithoutRoughness(string schema, string colour)
    {
        var doc = TestModel.WallsAndFloor(out var view);
        var asset = new Asset(schema);
        // The fourth value, 0, does not make the colour transparent; the alpha stays 1.
        asset.Add(new AssetPropertyDoubleArray4d(colour, 0.2, 0.4, 0.6, 0));
        ((Material)doc.GetElement(new ElementId(100000))).AppearanceAssetId = doc.Add(new AppearanceAssetElement(asset)).Id; // Concrete
        var settings = new GltfExportSettings(Path.Combine(TestModel.NewFolder(), "house.gltf")) { MeshGrouping = GroupMeshes.ByMaterial };

        new GltfExporter(settings).Export(doc, view);

        var pbr = Read(settings.OutputFilePath)["materials"].Single(m => (string)m["name"] == "Concrete")["pbrMetallicRoughness"];
        Assert.Equal(new[] { 0.2, 0.4, 0.6, 1 }, pbr["baseColorFactor"].Select(v => Math.Round((double)v, 5)));
        Assert.Null(pbr["roughnessFactor"]);
    }

    [Fact]
    public void Exports_ThrowOnANullView()
    {
        var doc = TestModel.WallsAndFloor(out _);
        var exporter = new GltfExporter(new GltfExportSettings(Path.Combine(TestModel.NewFolder(), "x.gltf")));

        // Export3, Export4 and Export5 are called without ids, so those arguments can be left out.
        Assert.Throws<ArgumentNullException>(() => exporter.Export(doc, null));
        Assert.Throws<ArgumentNullException>(() => exporter.Export3(doc, null));
        Assert.Throws<ArgumentNullException>(() => exporter.Export4(doc, null));
        Assert.Throws<ArgumentNullException>(() => exporter.Export5(doc, null));
    }

    [Fact]
    public void Settings_RejectAnExtensionOtherThanGltfOrGlb()
    {
        Assert.Throws<ArgumentException>(() => new GltfExportSettings(Path.Combine(TestModel.NewFolder(), "house.obj")));
    }

    [Fact]
    public void Lod_SwitchesTheOutputToGlb()
    {
        var settings = new GltfExportSettings(Path.Combine(TestModel.NewFolder(), "house.gltf")) { ApplyMicrosoftLodExtension = true };

        // Turning LOD on changes OutputFilePath to .glb right away, before any export.
        Assert.Equal(".glb", Path.GetExtension(settings.OutputFilePath));
    }
}
