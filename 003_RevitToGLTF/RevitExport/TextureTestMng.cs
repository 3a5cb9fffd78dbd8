using System.IO;

namespace RevitExportV3
{
    public static class TextureTestMng
    {
        /// <summary>
        /// The path of one of Revit's material-library textures (e.g. "Furnishings.Fabrics.Leather.Pebble.Brown.bump.jpg")
        /// in Autodesk's shared texture folder, the default folder where part 2 looks for them too.
        /// </summary>
        public static string GetTexturePath2(string name)
        {
            return Path.Combine(@"C:\Program Files (x86)\Common Files\Autodesk Shared\Materials\Textures\1\Mats", name);
        }
    }
}
