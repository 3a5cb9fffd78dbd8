using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace RevitExportV3.ExportGLTF
{
    public static class ZipFloClass
    {
        /// <summary>Zips the folder's files and subfolders into zipPath, creating the zip's folder.</summary>
        public static void ZipGltFloder(string folder, string zipPath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(zipPath)));
            new FastZip().CreateZip(zipPath, folder, true, null);
        }
    }
}
