using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace GltfPluginsData.GltfExporterAPI.MsToolkit
{
    /// <summary>
    /// Runs Microsoft's glTF Toolkit converter (WindowsMRAssetConverter) to turn a .gltf into a .glb,
    /// with Draco mesh compression and MSFT_lod levels when asked. Dispose removes its working folder.
    /// </summary>
    public sealed class MicrosoftGltfToolkit : IDisposable
    {
        /// <summary>
        /// The converter program: the GLTF_TOOLKIT_CONVERTER environment variable, else
        /// WindowsMRAssetConverter.exe beside this assembly.
        /// </summary>
        public static string ConverterPath { get; set; } =
            Environment.GetEnvironmentVariable("GLTF_TOOLKIT_CONVERTER") ??
            Path.Combine(Path.GetDirectoryName(typeof(MicrosoftGltfToolkit).Assembly.Location), "WindowsMRAssetConverter.exe");

        private readonly string _temporaryFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        /// <summary>Empty LOD paths mean no such level.</summary>
        public void ConvertToGlb(string gltfPath, string glbOutPath, bool applyDraco, string lod1GltfPath, string lod2GltfPath)
        {
            Directory.CreateDirectory(_temporaryFolder);
            string arguments = "\"" + gltfPath + "\" -o \"" + glbOutPath + "\" -temp-directory \"" + _temporaryFolder + "\"";
            string[] lods = new[] { lod1GltfPath, lod2GltfPath }.Where(p => !string.IsNullOrEmpty(p)).ToArray();
            if (lods.Length > 0)
            { arguments += " -lod \"" + string.Join(",", lods) + "\""; }
            if (applyDraco)
            { arguments += " -compress-meshes"; }

            var startInfo = new ProcessStartInfo(ConverterPath, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(startInfo))
            {
                var output = process.StandardOutput.ReadToEndAsync();
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0 || !File.Exists(glbOutPath))
                { throw new InvalidOperationException("glTF Toolkit conversion failed: " + output.Result + error); }
            }
        }

        public void Dispose()
        {
            if (Directory.Exists(_temporaryFolder))
            { Directory.Delete(_temporaryFolder, true); }
        }
    }
}
