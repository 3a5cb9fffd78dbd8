using System.IO;
using System.Linq;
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
        Assert.Equal(3, meshNodes.Count);
        foreach (var mesh in gltf["meshes"])
        {
            var indices = (int)mesh["primitives"][0]["indices"];
            Assert.Equal(36, (int)gltf["accessors"][indices]["count"]);
        }
        var colors = gltf["materials"].ToDictionary(m => (string)m["name"], m => m["pbrMetallicRoughness"]["baseColorFactor"].Select(v => (float)v).ToArray());
        Assert.Equal(200 / 255f, colors["Concrete"][0], 3);
        Assert.Equal(80 / 255f, colors["Wood"][1], 3);
        var buffer = gltf["buffers"][0];
        Assert.Equal((int)buffer["byteLength"], new FileInfo(Path.Combine(Path.GetDirectoryName(path), (string)buffer["uri"])).Length);
        Assert.False(Directory.Exists(settings.TemporaryFolder));
    }
}
