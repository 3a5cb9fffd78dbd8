using System.Collections.Generic;

namespace RevitExportV3.ExportUtils
{
    /// <summary>The V3 property file's root, shaped as glTFUtil's MainJson.</summary>
    public struct MainJsonV3
    {
        public JsonObjectsV3 objects;
    }

    public class JsonObjectsV3
    {
        public List<JsonComponentsV3> components;
    }

    /// <summary>An element's properties plus the extension the V3 file carries: its material colours.</summary>
    public class JsonComponentsV3 : JsonComponents
    {
        /// <summary>The colour of each material the element is drawn with, by material name, as "#RRGGBB".</summary>
        public Dictionary<string, string> materialColors { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>Imported statically by RevitHelper, which takes nothing from it.</summary>
    public static class Utils
    {
    }
}
