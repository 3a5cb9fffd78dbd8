using Autodesk.Revit.DB;
using GltfPluginsData.GltfExporterAPI;
using GltfPluginsData.Shared;
using System;
using System.Collections.Generic;
using System.IO;

namespace TELSALIA.Revit.GltfExporterAPI
{
    /// <summary>
    /// Options for one export run. Constructing it resolves the output path, checks write access
    /// and the extension, and creates a fresh temporary folder under the system temp path.
    /// </summary>
    public sealed class GltfExportSettings
    {
        private bool applyDracoCompression = false;
        private bool applyMicrosoftLodExtension = false;
        internal bool IncludeRpc { get; set; }
        private int meshVerticesCountLimit = DefaultMeshVerticesCountLimit;
        public int MeshVerticesCountLimit
        {
            get { return meshVerticesCountLimit; }
            set
            {
                // -1 restores the default limit of 65534; values below 3 are raised to 3, so the
                // limit is always at least one triangle.
                if (value == -1)
                {
                    meshVerticesCountLimit = DefaultMeshVerticesCountLimit;
                    return;
                }
                if (value < 3) // can't have shape with less than 3 vertices
                {
                    meshVerticesCountLimit = 3; return;
                }

                meshVerticesCountLimit = value;
            }
        }
        private int levelOfDetail = DefaultLevelOfDetail;
        public int LevelOfDetail
        {
            get { return levelOfDetail; }
            set
            {
                // Clamped to 0..15. With the LOD extension on, the floor is 3, so the low variant
                // (value / 3) is at least 1.
                if (value < 0)
                {
                    levelOfDetail = 0;
                    return;
                }

                if (value > 15)
                {
                    levelOfDetail = 15;
                    return;
                }

                // Reads ApplyMicrosoftLodExtension at assignment time, so setting LevelOfDetail
                // before turning the extension on skips this floor; that setter re-applies it.
                if (ApplyMicrosoftLodExtension && value < 3)
                {
                    levelOfDetail = 3;
                    return;
                }

                levelOfDetail = value;
            }
        }
        public bool ExportMaterials { get; set; } = true;
        public bool ExportMaterialsAsDoublesided { get; set; } = true;
        public bool ExportNormals { get; set; } = true;
        private string defaultTexturesFolder = @"C:\Program Files (x86)\Common Files\Autodesk Shared\Materials\Textures\1\Mats";
        public string DefaultTexturesFolder
        {
            get { return defaultTexturesFolder; }
            set
            {
                // Throws for a folder that does not exist; ShallowCopy copies the field instead,
                // so a missing built-in folder does not stop the LOD copies.
                if (!Directory.Exists(value)) throw new ArgumentException("Folder does not exists.", nameof(DefaultTexturesFolder));
                defaultTexturesFolder = value;
            }
        }
        public Newtonsoft.Json.Formatting JsonFormatting { get; set; } = Newtonsoft.Json.Formatting.Indented;
        public GroupMeshes MeshGrouping { get; set; } = GroupMeshes.ByElement;
        public bool ApplyDracoCompression
        {
            get { return applyDracoCompression; }
            set
            {
                applyDracoCompression = value;
                // The toolkit writes GLB, so the output path takes the .glb extension.
                if (value && !string.IsNullOrEmpty(OutputFilePath))
                    OutputFilePath = Path.ChangeExtension(OutputFilePath, "glb");
            }
        }
        public bool ApplyMicrosoftLodExtension
        {
            get { return applyMicrosoftLodExtension; }
            set
            {
                applyMicrosoftLodExtension = value;
                if (value)
                {
                    if (!string.IsNullOrEmpty(OutputFilePath))
                        OutputFilePath = Path.ChangeExtension(OutputFilePath, "glb");

                    // Goes through the LevelOfDetail setter, which is already clamped to at least
                    // 3 at this point.
                    if (LevelOfDetail < 3) LevelOfDetail = 3;
                }
            }
        }

        private const int DefaultMeshVerticesCountLimit = 65534;
        private const int DefaultLevelOfDetail = 6;

        /// <summary>
        /// Legacy of little use. Top 16bits of signed int value are lost, 
        /// use vert counter for the limitation instead.
        /// </summary>
        [Obsolete]
        internal string MeshGroupSuffix { get; set; } = "_C";
        /// <summary>
        /// 0x100 is 256.
        /// </summary>
        internal int MaxBinaryFileSize { get; set; } = 0x100;
        internal bool SplitBinariesByProject { get; set; } = true;

        /// <summary>
        /// Physical i/o file.
        /// </summary>
        public string OutputFilePath { get; private set; }

        /// <summary>
        /// Output folder.
        /// </summary>
        public string OutputDirectoryPath => Path.GetDirectoryName(OutputFilePath);

        /// <summary>
        /// Current execution root.
        /// </summary>
        public string TemporaryFolder { get; }

        /// <summary>
        /// Folder for imported textures.
        /// </summary>
        internal string TemporaryTexturesFolder
        {
            get
            {
                var texturesFolder = Path.Combine(TemporaryFolder, @"Textures\");
                if (!(Directory.Exists(texturesFolder)))
                    Directory.CreateDirectory(texturesFolder);

                return texturesFolder;
            }
        }
        /// <summary>
        /// Intermediary temp file.
        /// </summary>
        internal string TemporaryGltfFilePath => Path.Combine(TemporaryFolder, 
            Path.GetFileNameWithoutExtension(OutputFilePath) + ".gltf");
        /// <summary>
        /// Draco log.
        /// </summary>
        internal string TemporaryLogFilePath => Path.Combine(TemporaryFolder, "export.log");

        /// <summary>
        /// Options validation.
        /// </summary>
        /// <param name="outputFilePath">Desired output file name.</param>
        public GltfExportSettings(string outputFilePath)
        {
            // Resolves a relative path against the current directory, so later Path.Combine calls
            // and the directory check work on an absolute path.
            OutputFilePath = Path.GetFullPath(outputFilePath);
            if (!FolderUtils.HasWritePermission(OutputDirectoryPath))
                throw new ArgumentException("Can't write to " + OutputFilePath + " directory.");

            // Compared ignoring case, so ".GLTF" or ".Glb" are accepted. This check runs before
            // the temp folder is created, so a rejected extension leaves no folder behind.
            var outputFileExtension = Path.GetExtension(OutputFilePath);
            if (!outputFileExtension.Equals(".gltf", StringComparison.OrdinalIgnoreCase) && !outputFileExtension.Equals(".glb", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException(outputFileExtension + " extension is not allowed. Use .gltf or .glb.");

            // A new GUID per instance gives each export, including each LOD copy, its own
            // temporary folder.
            var tempFolderPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            if (Directory.Exists(tempFolderPath))
                Directory.Delete(tempFolderPath, true);
            TemporaryFolder = Directory.CreateDirectory(tempFolderPath).FullName;
        }

        /// <summary>
        /// Middle LOD uses integer division: LevelOfDetail 6 gives 6 / 3 * 2 = 4, and 7 also gives
        /// 4. It is written to LOD1\LOD1.gltf beside the output.
        /// </summary>
        internal GltfExportSettings GetMiddleQualitySettings()
        {
            string middlePath = Path.Combine(OutputDirectoryPath, "LOD1\\LOD1.gltf");
            var lod = this.LevelOfDetail / 3 * 2;

            return ShallowCopy(lod, middlePath);
        }

        /// <summary>
        /// Low LOD is LevelOfDetail / 3, e.g. 6 gives 2, and 3 gives 1. It is written to
        /// LOD2\LOD2.gltf.
        /// </summary>
        internal GltfExportSettings GetLowQualitySettings()
        {
            string lowPath = Path.Combine(OutputDirectoryPath, "LOD2\\LOD2.gltf");
            var lod = this.LevelOfDetail / 3;

            return ShallowCopy(lod, lowPath);
        }

        /// <summary>
        /// The constructor runs first with the LOD path, so the LOD1 or LOD2 folder must be
        /// writable and each copy gets its own temporary folder. IncludeRpc, IdsToExport and the
        /// internal size and split options are not copied and keep their defaults.
        /// </summary>
        GltfExportSettings ShallowCopy(int lod, string path)
        {
            // The level and the textures folder go to their fields: the LevelOfDetail setter would
            // raise a lower level to the LOD floor of 3, and the DefaultTexturesFolder setter throws
            // for the built-in folder where it is missing.
            return new GltfExportSettings(path)
            {
                ApplyDracoCompression = this.ApplyDracoCompression,
                ApplyMicrosoftLodExtension = this.ApplyMicrosoftLodExtension,
                defaultTexturesFolder = this.DefaultTexturesFolder,
                ExportMaterials = this.ExportMaterials,
                ExportMaterialsAsDoublesided = this.ExportMaterialsAsDoublesided,
                ExportNormals = this.ExportNormals,
                JsonFormatting = this.JsonFormatting,
                levelOfDetail = lod,
                MeshGrouping = this.MeshGrouping,
                MeshVerticesCountLimit = this.MeshVerticesCountLimit
            };
        }

        internal bool ExportAsGlb
        {
            // Ignores case like the constructor check, so ".GLB" also selects GLB packing.
            get { return (Path.GetExtension(OutputFilePath).Equals(".glb", StringComparison.OrdinalIgnoreCase)); }
        }

        /// <summary>
        /// Revit built-in category ids held as raw integers.
        /// </summary>
        internal HashSet<int> IgnoredCategories { get; } = new HashSet<int>
            {
                (int)BuiltInCategory.OST_Levels,
                -2006020
            };

        public List<ElementId> IdsToExport { get; set; }
    }
}
