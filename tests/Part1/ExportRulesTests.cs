using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using GltfPluginsData.GltfExporterAPI;
using Newtonsoft.Json.Linq;
using Xunit;

public class ExportRulesTests
{
    [Theory]
    [InlineData("model.obj")]
    [InlineData("model.GLB")]
    [InlineData("model")]
    public void Settings_RejectOtherExtensions(string name)
    {
        Assert.Throws<ArgumentException>(() => new GltfExportSettings(Path.Combine(TestModel.NewFolder(), name)));
    }

    [Fact]
    public void Settings_ClampLevelOfDetailAndVertexLimit()
    {
        var settings = new GltfExportSettings(Path.Combine(TestModel.NewFolder(), "a.gltf"));
        settings.LevelOfDetail = -2;
        Assert.Equal(0, settings.LevelOfDetail);
        settings.LevelOfDetail = 16;
        Assert.Equal(15, settings.LevelOfDetail);
        settings.LevelOfDetail = 1;
        settings.ApplyMicrosoftLodExtension = true;
        Assert.Equal(3, settings.LevelOfDetail);
        settings.LevelOfDetail = 2;
        Assert.Equal(3, settings.LevelOfDetail);

        settings.MeshVerticesCountLimit = -1;
        Assert.Equal(ushort.MaxValue - 1, settings.MeshVerticesCountLimit);
        settings.MeshVerticesCountLimit = 2;
        Assert.Equal(3, settings.MeshVerticesCountLimit);
    }

    [Fact]
    public void ByMaterial_GroupsMeshesByMaterial_AndKeepsTheLogOfUnsupportedAppearances()
    {
        var doc = TestModel.WallsAndFloor(out var view);
        var asset = doc.Add(new AppearanceAssetElement(new Asset("SomeOtherSchema")));
        ((Material)doc.GetElement(new ElementId(100000))).AppearanceAssetId = asset.Id; // Concrete
        var path = Path.Combine(TestModel.NewFolder(), "flat.gltf");

        new GltfExporter(new GltfExportSettings(path) { MeshGrouping = GroupMeshes.ByMaterial }).Export(doc, view);

        var gltf = JObject.Parse(File.ReadAllText(path));
        Assert.Equal(2, gltf["meshes"].Count());
        var root = gltf["nodes"][0];
        Assert.Equal(new[] { "Concrete", "Wood" }, root["children"].Select(i => (string)gltf["nodes"][(int)i]["name"]).OrderBy(n => n));
        var concrete = gltf["nodes"].Single(n => (string)n["name"] == "Concrete");
        var indices = gltf["accessors"][(int)gltf["meshes"][(int)concrete["mesh"]]["primitives"][0]["indices"]];
        Assert.Equal(72, (int)indices["count"]);
        var log = File.ReadAllText(Path.Combine(Path.GetDirectoryName(path), "export.log"));
        Assert.Contains("Unsupported appearence asset schema", log);
    }
}
