namespace RevitExportV3.ExportGLTF
{
    /// <summary>
    /// The export options the windows fill. The command-line run leaves ExportExtras, SeperateByData
    /// and UserMode unset, so they start as the windows pass them by default: the two boxes
    /// unchecked and release mode on.
    /// </summary>
    public class ExportGLTFSettingV3
    {
        /// <summary>The file the user asked for (.sbmz); the windows zip beside it.</summary>
        public string OutputPath { get; set; }
        public string ZipTmpPath { get; set; }
        public bool SaveExtensions { get; set; }
        /// <summary>Writes a Draco-compressed .glb in place of the .gltf.</summary>
        public bool DracoCompression { get; set; }
        /// <summary>Exports the materials with their textures; off, the glTF has no materials.</summary>
        public bool ExportImage { get; set; }
        public bool ExportRoom { get; set; }
        public bool ExportExtras { get; set; }
        public bool UserMode { get; set; } = true;
        public bool SeperateByData { get; set; }
        /// <summary>Revit's tessellation level, 0 to 15.</summary>
        public int ModelLevelOfDetail { get; set; }
        public double ImageScale { get; set; }
        public double Longitude { get; set; }
        public double Latitude { get; set; }
        public double Altitude { get; set; }
        public double Rotate { get; set; }
    }
}
