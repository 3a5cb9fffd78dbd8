// The program cmd.bat runs, with its arguments, as the export runs cmd.bat:
//   SbmzWriter "<model.zip>" "<out.sbmz>" ["{\"A\":draco,\"B\":draco}"]
// It writes the .sbmz: the zip's bytes with each byte's two 4-bit halves swapped, which the program's
// reader swaps back. When the options ask for Draco (A or B true), each .gltf in the zip is first
// replaced by a Draco-compressed .glb of the same name, made by the glTF Toolkit converter as the
// program's own Draco export makes it, and the .bin and images it referred to are left out.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GltfPluginsData.GltfExporterAPI.MsToolkit;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json.Linq;

static class Program
{
    static int Main(string[] args)
    {
        bool draco = args.Length > 2 && JObject.Parse(args[2]).Properties().Any(p => (bool)p.Value);
        string zip = draco ? CompressMeshes(args[0]) : args[0];
        byte[] bytes = File.ReadAllBytes(zip);
        if (draco) { File.Delete(zip); }
        for (int i = 0; i < bytes.Length; i++)
        {
            bytes[i] = (byte)(((bytes[i] >> 4) & 0x0F) + ((bytes[i] << 4) & 0xF0));
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(args[1])));
        File.WriteAllBytes(args[1], bytes);
        return 0;
    }

    /// <summary>A temporary copy of the zip whose .gltf files are Draco .glb files.</summary>
    static string CompressMeshes(string zip)
    {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        new FastZip().ExtractZip(zip, folder, null);
        var replaced = new List<string>();
        using (var toolkit = new MicrosoftGltfToolkit())
        {
            foreach (string gltf in Directory.GetFiles(folder, "*.gltf", SearchOption.AllDirectories))
            {
                toolkit.ConvertToGlb(gltf, Path.ChangeExtension(gltf, "glb"), true, null, null);
                var json = JObject.Parse(File.ReadAllText(gltf));
                replaced.Add(gltf);
                replaced.AddRange(json.SelectTokens("$.buffers[*].uri").Concat(json.SelectTokens("$.images[*].uri")).Select(u => (string)u)
                    .Where(u => !u.StartsWith("data:")).Select(u => Path.Combine(Path.GetDirectoryName(gltf), Uri.UnescapeDataString(u))));
            }
        }
        replaced.ForEach(File.Delete);
        new FastZip().CreateZip(folder + ".zip", folder, true, null);
        Directory.Delete(folder, true);
        return folder + ".zip";
    }
}
