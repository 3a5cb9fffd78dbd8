/*
 * Holds the options for one glTF or GLB export and the file locations derived from the output
 * path. The constructor resolves the output path and checks that its folder can be written. It
 * then creates a new temporary folder, named by a fresh GUID under the system temp path, where an
 * export writes before its results are moved. Several setters keep the options consistent: turning
 * on Draco compression or the LOD extension switches the output extension to .glb, and the LOD
 * extension raises the level of detail to at least 3. GetMiddleQualitySettings and
 * GetLowQualitySettings clone the options with a lower level, their own output path and their own
 * temporary folder.
 */
using GltfPluginsData.Shared;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace GltfPluginsData.GltfExporterAPI
{
    public sealed class GltfExportSettings
    {
        #region Non-public properties
        internal bool ExportAsGlb
        {
            // Case-insensitive, as in the constructor, so ".GLB" counts as GLB too.
            get { return Path.GetExtension(OutputFilePath).Equals(".glb", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Category ids stored as ints: the Levels category, cast from Revit's BuiltInCategory
        /// enum, and one more category given as a raw number.
        /// </summary>
        internal HashSet<int> IgnoredCategories { get; } = new HashSet<int>()
        {
            (int) Autodesk.Revit.DB.BuiltInCategory.OST_Levels,
            -2006020
        };
        internal bool IncludeRpc { get; set; }
        #endregion

        #region Properties
        public bool ExportNormals { get; set; } = true;

        public GroupMeshes MeshGrouping { get; set; } = GroupMeshes.ByElement;

        #region Obsolete
        [Obsolete]
        internal string MeshGroupSuffix { get; set; } = "_C";
        #endregion

        public int MeshVerticesCountLimit
        {
            get { return meshVerticesCountLimit; }
            set
            {
                // -1 selects the default cap of 65534 (ushort.MaxValue - 1). Any other value below
                // 3 is raised to 3, so 0 or -5 both give 3, and 3 or more is kept as given.
                if (value == -1)
                { meshVerticesCountLimit = ushort.MaxValue - 1; }

                else if (value < 3)
                { meshVerticesCountLimit = 3; }

                else
                { meshVerticesCountLimit = value; }
            }
        }

        /// <summary> Default: true. </summary>
        public bool ExportMaterials { get; set; } = true;

        public bool ExportMaterialsAsDoublesided { get; set; } = true;

        public int LevelOfDetail
        {
            get { return levelOfDetail; }
            set
            {
                // Clamped to 0..15, so 20 gives 15 and -2 gives 0. While the LOD extension is on,
                // 0..2 become 3. The floor is only checked when the value is set, which is why the
                // extension's own setter lifts an existing lower level.
                if (value < 0)
                { levelOfDetail = 0; }
                else if (value > 15)
                { levelOfDetail = 15; }
                else if (ApplyMicrosoftLodExtension && value < 3)
                { levelOfDetail = 3; }
                else
                { levelOfDetail = value; }
            }
        }

        public Formatting JsonFormatting { get; set; } = Formatting.Indented;

        public string DefaultTexturesFolder
        {
            get { return defaultTexturesFolder; }
            set
            {
                // Directory.Exists is false for a null or empty path, so those throw too. The
                // field's built-in default below is never checked.
                if (!Directory.Exists(value))
                { throw new ArgumentException("Folder does not exists.", nameof(DefaultTexturesFolder)); }
                defaultTexturesFolder = value;
            }
        }

        public bool ApplyDracoCompression
        {
            get { return applyDracoCompression; }
            set
            {
                applyDracoCompression = value;
                // OutputFilePath has a private setter, so only these setters and the constructor
                // change it. For example, out\model.gltf becomes out\model.glb. Turning
                // compression off leaves the extension as it is.
                if (value && !string.IsNullOrEmpty(OutputFilePath))
                { OutputFilePath = Path.ChangeExtension(OutputFilePath, "glb"); }
            }
        }

        public bool ApplyMicrosoftLodExtension
        {
            get { return applyMicrosoftLodExtension; }
            set { applyMicrosoftLodExtension = value;
                if (value) {
                    if (!string.IsNullOrEmpty(OutputFilePath)) { OutputFilePath = Path.ChangeExtension(OutputFilePath, "glb"); }
                    // Setting 3 here passes the LevelOfDetail setter unchanged, because 3 is not
                    // below the floor. Turning the extension off changes neither the path nor the
                    // level.
                    if (LevelOfDetail < 3) { LevelOfDetail = 3; }
                }
            }
        }

        /// <summary>
        /// Default: maximum limit.
        /// </summary>
        internal int MaxBinaryFileSize { get; set; } = 256;
        internal bool SplitBinariesByProject { get; set; } = true;
        #endregion

        #region Service properties
        /// <summary>
        /// The absolute path to the output file.
        /// </summary>
        public string OutputFilePath { get; private set; }

        /// <summary>
        /// The output directory's absolute path, without the output file path.
        /// </summary>
        public string OutputDirectoryPath => Path.GetDirectoryName(OutputFilePath);

        /// <summary>
        /// The absolute path to the directory where the exporter writes temporary files.
        /// </summary>
        internal string TemporaryFolder { get; }
        internal string TemporaryTexturesFolder
        {
            get
            {
                // Created on every read if it is missing, so callers always get an existing
                // folder. The returned path ends with a separator.
                var result = Path.Combine(TemporaryFolder, "Textures\\");
                if (!Directory.Exists(result))
                { Directory.CreateDirectory(result); }
                return result;
            }
        }
        internal string TemporaryGltfFilePath
        {
            // Always ends in .gltf, even for GLB output: model.glb gives model.gltf inside the
            // temporary folder.
            get { return Path.Combine(TemporaryFolder, Path.GetFileNameWithoutExtension(OutputFilePath) + ".gltf"); }
        }
        internal string TemporaryLogFilePath
        {
            get { return Path.Combine(TemporaryFolder, "export.log"); }
        }

        private bool applyDracoCompression, applyMicrosoftLodExtension;
        /// <summary>
        /// 65534, the same value the -1 setting selects.
        /// </summary>
        private int meshVerticesCountLimit = ushort.MaxValue - 1;
        private int levelOfDetail = 6;
        private string defaultTexturesFolder = "C:\\Program Files (x86)\\Common Files\\Autodesk Shared\\Materials\\Textures\\1\\Mats";
        #endregion

        #region Constructors
        public GltfExportSettings(string outputFilePath)
        {
            // GetFullPath resolves a relative path against the current directory, so every derived
            // path property sees an absolute path.
            OutputFilePath = Path.GetFullPath(outputFilePath);
            if (!FolderUtils.HasWritePermission(OutputDirectoryPath))
            { throw new ArgumentException("Can't write to " + OutputFilePath + " directory."); }

            // A new GUID per settings object keeps each object's temporary files in a folder of
            // its own. The delete below only runs if that folder already exists.
            var temporaryFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            if (Directory.Exists(temporaryFolder))
            { Directory.Delete(temporaryFolder, true); }

            TemporaryFolder = Directory.CreateDirectory(temporaryFolder).FullName;

            string extension = Path.GetExtension(OutputFilePath);
            // Checked after the temporary folder has been created, so a rejected extension removes
            // that empty folder again.
            if (!extension.Equals(".gltf", StringComparison.OrdinalIgnoreCase) && !extension.Equals(".glb", StringComparison.OrdinalIgnoreCase))
            {
                Directory.Delete(TemporaryFolder);
                throw new ArgumentException(extension +
                    " extension is not allowed. Use .gltf or .glb.");
            }
        }
        #endregion
        #region Methods

        internal GltfExportSettings GetMiddleQualitySettings()
        {
            // Integer division: a level of 6 gives 6 / 3 * 2 = 4 here and 6 / 3 = 2 for the low
            // copy, 15 gives 10 and 5, and 4 gives 2 and 1. Each copy writes to LOD1\LOD1.gltf or
            // LOD2\LOD2.gltf under the output folder.
            return ShallowCopy(LevelOfDetail / 3 * 2, Path.Combine(OutputDirectoryPath, "LOD1", "LOD1.gltf"));
        }

        internal GltfExportSettings GetLowQualitySettings()
        {
            return ShallowCopy(LevelOfDetail / 3, Path.Combine(OutputDirectoryPath, "LOD2", "LOD2.gltf"));
        }

        /// <summary>
        /// Each copy goes through the constructor, so it gets its own temporary folder and is
        /// checked for write access to its LOD folder. IgnoredCategories, IncludeRpc,
        /// MaxBinaryFileSize and SplitBinariesByProject are not copied and keep their defaults.
        /// </summary>
        private GltfExportSettings ShallowCopy(int lod, string path)
        {
            // The level and the textures folder go to their fields: the LevelOfDetail setter would
            // lift a lower level such as 1 or 2 back to the LOD floor of 3, and the textures
            // folder's check would throw for a built-in default that is missing here.
            return new GltfExportSettings(path)
            {
                ApplyDracoCompression = ApplyDracoCompression,
                ApplyMicrosoftLodExtension = ApplyMicrosoftLodExtension,
                defaultTexturesFolder = DefaultTexturesFolder,
                ExportMaterials = ExportMaterials,
                ExportMaterialsAsDoublesided = ExportMaterialsAsDoublesided,
                ExportNormals = ExportNormals,
                JsonFormatting = JsonFormatting,
                levelOfDetail = lod,
                MeshGrouping = MeshGrouping,
                MeshVerticesCountLimit = MeshVerticesCountLimit
            };
        }
        #endregion
    }
}
