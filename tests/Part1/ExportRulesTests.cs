using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using GltfPluginsData.GltfExporterAPI;
using GltfPluginsData.Shared;
using Newtonsoft.Json.Linq;
using Xunit;

public class ExportRulesTests
{
    [Fact]
    public void Settings_RejectOtherExtensions()
    {
        // Only .gltf and .glb paths are accepted.
        Assert.Throws<ArgumentException>(() => new GltfExportSettings(Path.Combine(TestModel.NewFolder(), "model.obj")));
    }

    [Fact]
    public void HasWritePermission_TakesAFileInAWritableFolder()
    {
        var file = Path.Combine(TestModel.NewFolder(), "model.glb");
        // HasWritePermission is given a file path, so the file is made first.
        File.WriteAllText(file, "");
        Assert.True(FolderUtils.HasWritePermission(file));
    }

    [Fact]
    public void Settings_ClampLevelOfDetailAndVertexLimit()
    {
        var settings = new GltfExportSettings(Path.Combine(TestModel.NewFolder(), "a.gltf"));
        // The level of detail is clamped to 0..15.
        settings.LevelOfDetail = -2;
        Assert.Equal(0, settings.LevelOfDetail);
        settings.LevelOfDetail = 16;
        Assert.Equal(15, settings.LevelOfDetail);
        settings.LevelOfDetail = 1;
        // Turning MSFT_lod on raises the level already set (1) to its floor of 3, and later values
        // below 3 give 3 too.
        settings.ApplyMicrosoftLodExtension = true;
        Assert.Equal(3, settings.LevelOfDetail);
        settings.LevelOfDetail = 2;
        Assert.Equal(3, settings.LevelOfDetail);

        // A negative limit gives ushort.MaxValue - 1 = 65534, and values below 3 give 3.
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
        // ByMaterial gives one mesh per material, Concrete and Wood, in place of one per element.
        Assert.Equal(2, gltf["meshes"].Count());
        var root = gltf["nodes"][0];
        Assert.Equal(new[] { "Concrete", "Wood" }, root["children"].Select(i => (string)gltf["nodes"][(int)i]["name"]).OrderBy(n => n));
        var concrete = gltf["nodes"].Single(n => (string)n["name"] == "Concrete");
        var indices = gltf["accessors"][(int)gltf["meshes"][(int)concrete["mesh"]]["primitives"][0]["indices"]];
        // Concrete holds two of the 36-index boxes, so 72 indices.
        Assert.Equal(72, (int)indices["count"]);
        var log = File.ReadAllText(Path.Combine(Path.GetDirectoryName(path), "export.log"));
        // The text must match the logged message letter for letter; export.log is written beside
        // the output file.
        Assert.Contains("Unsupported appearence asset schema", log);
    }

    [Fact]
    public void PrismTransparentAppearance_GivesTheMaterialItsColourAlphaAndRoughness()
    {
        var doc = TestModel.WallsAndFloor(out var view);
        var asset = new Asset("PrismTransparentSchema");
        asset.Add(new AssetPropertyDoubleArray4d("transparent_color", 0.2, 0.4, 0.6, 0.4));
        asset.Add(new AssetPropertyDouble("surface_roughness", 0.3));
        ((Material)doc.GetElement(new ElementId(100000))).AppearanceAssetId = doc.Add(new AppearanceAssetElement(asset)).Id; // Concrete
        var path = Path.Combine(TestModel.NewFolder(), "glass.gltf");

        new GltfExporter(new GltfExportSettings(path)).Export(doc, view);

        var pbr = JObject.Parse(File.ReadAllText(path))["materials"].Single(m => (string)m["name"] == "Concrete")["pbrMetallicRoughness"];
        Assert.Equal(new[] { 0.2, 0.4, 0.6, 0.7 }, pbr["baseColorFactor"].Select(v => Math.Round((double)v, 5)));
        // The transparent schema writes a metallic factor of 0, and roughness comes from
        // surface_roughness.
        Assert.Equal((0.0, 0.3), ((double)pbr["metallicFactor"], Math.Round((double)pbr["roughnessFactor"], 5)));
    }

    [Theory]
    [InlineData("PrismTransparentSchema")]
    [InlineData("PrismLayeredSchema")]
    [InlineData("PrismMetalSchema")]
    [InlineData("PrismOpaqueSchema")]
    public void PrismAppearanceWithoutItsDoubles_LeavesTheirFactorsOut(string schema)
    {
        var doc = TestModel.WallsAndFloor(out var view);
        ((Material)doc.GetElement(new ElementId(100000))).AppearanceAssetId = doc.Add(new AppearanceAssetElement(new Asset(schema))).Id; // Concrete
        var path = Path.Combine(TestModel.NewFolder(), "prism.gltf");

        new GltfExporter(new GltfExportSettings(path)).Export(doc, view);

        var pbr = JObject.Parse(File.ReadAllText(path))["materials"].Single(m => (string)m["name"] == "Concrete")["pbrMetallicRoughness"];
        // With the property missing, roughnessFactor is left out rather than written as 0; glTF
        // reads a missing factor as 1.
        Assert.Null(pbr["roughnessFactor"]);
    }
}
