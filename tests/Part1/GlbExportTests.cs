using System;
using System.IO;
using System.Linq;
using System.Text;
using GltfPluginsData.GltfExporterAPI;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>.glb output: packed directly, or built by the converter stand-in with MSFT_lod (Draco: TestCommandTests).</summary>
public class GlbExportTests
{
    static GlbExportTests() { TestModel.UseConverterStandIn(); }

    /// <summary>Exports the test house, checks the GLB header and that the temporary folder is gone, and returns the JSON chunk.</summary>
    static JObject Export(GltfExportSettings settings, out byte[] glb)
    {
        var doc = TestModel.WallsAndFloor(out var view);
        new GltfExporter(settings).Export(doc, view);
        // The temporary folder must be gone once Export returns, .glb included.
        Assert.False(Directory.Exists(settings.TemporaryFolder));
        glb = File.ReadAllBytes(settings.OutputFilePath);
        Assert.Equal(0x46546C67u, BitConverter.ToUInt32(glb, 0)); // "glTF"
        Assert.Equal(2, BitConverter.ToInt32(glb, 4));
        // The total length at byte 8 must equal the file's length.
        Assert.Equal(glb.Length, BitConverter.ToInt32(glb, 8));
        Assert.Equal(0x4E4F534Au, BitConverter.ToUInt32(glb, 16)); // "JSON"
        return JObject.Parse(Encoding.UTF8.GetString(glb, 20, BitConverter.ToInt32(glb, 12)));
    }

    /// <summary>
    /// extensionsUsed is absent when no extension is used, so that gives an empty array.
    /// </summary>
    static string[] Used(JObject gltf) => gltf["extensionsUsed"]?.Select(e => (string)e).ToArray() ?? new string[0];

    [Fact]
    public void Glb_EmbedsTheBinaryChunk_SoNoBinIsNeeded()
    {
        var folder = TestModel.NewFolder();
        var gltf = Export(new GltfExportSettings(Path.Combine(folder, "house.glb")), out var glb);

        // No .bin and no leftover file beside the .glb.
        Assert.Equal(new[] { "house.glb" }, Directory.GetFiles(folder).Select(Path.GetFileName));
        Assert.Equal(3, gltf["meshes"].Count());
        Assert.Contains("Walls", gltf["nodes"].Select(n => (string)n["name"]));
        var buffer = Assert.Single(gltf["buffers"]);
        Assert.Null(buffer["uri"]);
        // The BIN chunk follows the JSON chunk: 12 + 8 + JSON length bytes in.
        int binStart = 20 + BitConverter.ToInt32(glb, 12);
        Assert.Equal(0x004E4942u, BitConverter.ToUInt32(glb, binStart + 4)); // "BIN"
        // A chunk is padded to a multiple of 4 bytes, so its length may exceed byteLength.
        Assert.True(BitConverter.ToInt32(glb, binStart) >= (int)buffer["byteLength"]);
    }

    [Fact]
    public void Lod_AddsTwoLowerLevelsUnderMsftLod_AndLeavesNoLodFiles()
    {
        var folder = TestModel.NewFolder();
        var settings = new GltfExportSettings(Path.Combine(folder, "house.glb")) { ApplyMicrosoftLodExtension = true };
        var tempBefore = Directory.GetDirectories(Path.GetTempPath());

        var gltf = Export(settings, out _);

        Assert.True(settings.ApplyMicrosoftLodExtension);
        Assert.Contains("MSFT_lod", Used(gltf));
        // 9 meshes are 3 elements times 3 levels: the main one, LOD1 and LOD2.
        Assert.Equal(9, gltf["meshes"].Count());
        var nodes = (JArray)gltf["nodes"];
        foreach (var node in nodes.Where(n => n["mesh"] != null && n["extensions"] != null))
        {
            var ids = node["extensions"]["MSFT_lod"]["ids"].Select(i => (int)i).ToArray();
            Assert.Equal(2, ids.Length);
            Assert.All(ids, i => Assert.Equal((string)node["name"], (string)nodes[i]["name"]));
            // The main node and its two lower levels each point at a different mesh.
            Assert.Equal(3, ids.Select(i => (int)nodes[i]["mesh"]).Append((int)node["mesh"]).Distinct().Count());
        }
        // Only the three main nodes carry MSFT_lod; the lower-level nodes do not.
        Assert.Equal(3, nodes.Count(n => n["extensions"] != null && n["mesh"] != null));
        Assert.Equal(new[] { "house.glb" }, Directory.GetFileSystemEntries(folder).Select(Path.GetFileName));
        // LOD1.gltf and LOD2.gltf written under new temp folders must be removed again.
        Assert.DoesNotContain(Directory.GetDirectories(Path.GetTempPath()).Except(tempBefore),
            d => File.Exists(Path.Combine(d, "LOD1.gltf")) || File.Exists(Path.Combine(d, "LOD2.gltf")));
    }

    /// <summary>A file named LOD1 fails the first LOD pass; a file named LOD2 fails only the second.</summary>
    [Theory]
    [InlineData("LOD1")]
    [InlineData("LOD2")]
    public void LodPassFailing_TurnsTheExtensionOff_AndStillWritesTheMainFile(string blockingFile)
    {
        var folder = TestModel.NewFolder();
        var settings = new GltfExportSettings(Path.Combine(folder, "house.glb")) { ApplyMicrosoftLodExtension = true };
        File.WriteAllText(Path.Combine(folder, blockingFile), "");

        var gltf = Export(settings, out _);

        // A failed pass turns the setting off on the settings object itself, and the main file
        // keeps its 3 meshes.
        Assert.False(settings.ApplyMicrosoftLodExtension);
        Assert.DoesNotContain("MSFT_lod", Used(gltf));
        Assert.Equal(3, gltf["meshes"].Count());
    }
}
