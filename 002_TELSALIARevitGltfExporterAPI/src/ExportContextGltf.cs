/*
 * Converts the geometry and materials of a view into a glTF JSON file and a binary buffer file,
 * driven by render-context callbacks. Start creates an empty Gltf model, a mesh helper and a
 * transform stack. View, link, instance and element callbacks push and pop transforms, so each
 * polymesh is placed in the view's coordinates. OnMaterial sets the material and group name that
 * later OnPolymesh calls attach geometry to. OnViewEnd assembles meshes, buffer, nodes and scene,
 * and Finish writes files only after that step completed. Warnings go to an NLog file that is kept
 * only when an error was recorded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Newtonsoft.Json;
using GltfPluginsData.GltfExporterAPI;
using GltfPluginsData.GltfExporterAPI.Schema;
using GltfPluginsData.GltfExporterAPI.Utilities;
using NLog;
using NLog.Config;
using NLog.Targets;
using Material = GltfPluginsData.GltfExporterAPI.Schema.Material;
using Asset = Autodesk.Revit.DB.Visual.Asset;

namespace TELSALIA.Revit.GltfExporterAPI
{
    /// <summary>
    /// IsCanceled returns Cancel, so setting Cancel from outside asks the export to stop. Settings
    /// is fixed at construction.
    /// </summary>
    class ExportContextGltf : IPhotoRenderContext, ICancelable
    {
        #region Fields
        public GltfExportSettings Settings { get; private set; }
        public bool Cancel { get; set; }

        /// <summary>
        /// Points to the linked document between OnLinkBegin and OnLinkEnd, so element and material
        /// lookups resolve there. _docOrig is the host document to go back to.
        /// </summary>
        private Document _doc;
        private readonly Document _docOrig;

        /// <summary>
        /// Key under which OnPolymesh stores geometry in the helper. It is set per element or per
        /// material depending on MeshGrouping, and it can grow by suffixes when a group is full.
        /// </summary>
        private string _currentGroupName;
        private string _currentMaterialName;
        /// <summary>
        /// Non-null only inside a link. It is appended to log lines and material names, so
        /// same-named materials from different documents stay apart.
        /// </summary>
        private string _currentLinkTitle;

        /// <summary>
        /// _exportedSuccessfully decides whether Finish writes any files. _errorsEncountered
        /// decides whether the log file is kept.
        /// </summary>
        private bool _exportedSuccessfully;
        private bool _errorsEncountered;

        private Gltf _gltfJson;
        private GltfHelper _helper;

        /// <summary>
        /// The top entry is the transform for the node being visited. Every push in a Begin
        /// callback is paired with a pop in the matching End callback.
        /// </summary>
        private Stack<Transform> _transformations;

        static Logger _logger;
        #endregion

        public ExportContextGltf(Document doc, GltfExportSettings settings)
        {
            _docOrig = doc;
            _doc = _docOrig;

            // Replaces the global NLog configuration with one file target that receives every
            // level from every logger. DeleteOldFileOnStartup gives each export a fresh log.
            LoggingConfiguration nlogConfig = new LoggingConfiguration();
            FileTarget fileTarget = new FileTarget("logfile")
            {
                FileName = settings.TemporaryLogFilePath,
                Layout = "${longdate}\t${uppercase:${level}}\t${message}",
                DeleteOldFileOnStartup = true,
                Encoding = Encoding.UTF8
            };
            Settings = settings;

            nlogConfig.AddTarget(fileTarget);
            nlogConfig.AddRuleForAllLevels(fileTarget, "*");

            LogManager.Configuration = nlogConfig;
            _logger = LogManager.GetCurrentClassLogger();
        }

        public bool Start()
        {
            _logger?.Info("Export start.");

            // State is created here rather than in the constructor, so each Start begins with an
            // empty model, mesh helper and transform stack.
            _gltfJson = new Gltf();
            _helper = new GltfHelper();

            _transformations = new Stack<Transform>();

            return true;
        }
        public void Finish()
        {
            // Set only at the end of OnViewEnd, so no files are written unless that step
            // completed.
            if (_exportedSuccessfully)
            {
                _transformations.Clear();

                _logger?.Info("Saving files...");

                //Save gltf-file
                if (File.Exists(Settings.TemporaryGltfFilePath))
                    File.Delete(Settings.TemporaryGltfFilePath);
                using (var sw = File.CreateText(Settings.TemporaryGltfFilePath))
                {
                    // Null properties are left out, so optional glTF fields the model never set
                    // are absent from the JSON.
                    var ser = new JsonSerializer()
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        Formatting = Settings.JsonFormatting
                    };
                    ser.Serialize(sw, _gltfJson);
                }

                //Save bin-file
                foreach (var buffer in _gltfJson.Buffers)
                {
                    string file = Path.Combine(Settings.TemporaryFolder, buffer.uri);
                    if (File.Exists(file))
                        File.Delete(file);
                    File.WriteAllBytes(file, _helper.BinaryBlobBytes.ToArray());
                }

                _logger?.Info("Export finish.");

                // After a clean run no log is left behind. Every warning path sets
                // _errorsEncountered, which keeps the log.
                if(_errorsEncountered == false)
                    File.Delete(Settings.TemporaryLogFilePath);
            }
        }

        public bool IsCanceled() => Cancel;

        public RenderNodeAction OnViewBegin(ViewNode node)
        {
            // Reset here and set again at the end of OnViewEnd, so Finish writes files only after
            // a view is complete.
            _exportedSuccessfully = false;

            // Sets how finely the geometry passed to OnPolymesh is tessellated for this view.
            node.LevelOfDetail = Settings.LevelOfDetail;
            // Base of the transform stack. Link, instance and element transforms are multiplied
            // onto it.
            _transformations.Push(Transform.Identity);

            return RenderNodeAction.Proceed;
        }

        public void OnViewEnd(ElementId elementId)
        {
            _logger?.Info("Preparing data...");

            // Add everything to glTF structure
            GltfExt.AddMeshes(_gltfJson, _helper, Settings);

            // Named after the output file plus the number of buffers before this one is added,
            // e.g. output "house.gltf" with no buffers yet gives "house_0.bin".
            GltfExt.AddBuffer(_gltfJson, Path.GetFileNameWithoutExtension(Settings.OutputFilePath) + "_" + _gltfJson.Buffers.Count.ToString() + ".bin");
            GltfExt.AddNodes(_gltfJson, scaleToMeters: true);
            GltfExt.AddScene(_gltfJson);

            // Removes the identity pushed in OnViewBegin.
            _transformations.Pop();

            _exportedSuccessfully = true;
        }

        public RenderNodeAction OnElementBegin(ElementId elementId)
        {
            // Inside a link the log line also names the link, e.g. "123 from Site".
            var elementString = string.IsNullOrEmpty(_currentLinkTitle) ? elementId + "" : elementId + " from " + _currentLinkTitle;
            _logger?.Info("ELEMENT\t" + elementString);

            // Multiplying by identity pushes a copy of the parent transform, so the pop in
            // OnElementEnd has a matching entry.
            _transformations.Push(_transformations.Peek().Multiply(Transform.Identity));

            var elem = _doc.GetElement(elementId);
            // An element that can't be found or has no category is checked as category id 0. If
            // its category is in IgnoredCategories, the element's geometry is skipped.
            if (Settings.IgnoredCategories.Contains(elem?.Category?.Id.IntegerValue ?? default(int)))
                return RenderNodeAction.Skip;

            // Handle mode
            switch (Settings.MeshGrouping)
            {
                // ByMaterial also starts from the element's unique id, which OnMaterial then
                // overwrites. Other modes keep the group name from before.
                case GroupMeshes.ByMaterial:
                case GroupMeshes.ByElement:
                    // All unresolvable elements share one fallback group.
                    _currentGroupName = elem?.UniqueId ?? "INVALID_ELEMENTS";
                    break;
                default:
                    break;
            }

            return RenderNodeAction.Proceed;
        }
        public void OnElementEnd(ElementId elementId)
        {
            _transformations.Pop();
        }

        public RenderNodeAction OnLinkBegin(LinkNode node)
        {
            // Element and material ids met inside the link must be looked up in the linked
            // document.
            _doc = node.GetDocument();
            _currentLinkTitle = _doc.Title;
            // The link's transform is composed onto the current one, so linked geometry lands in
            // host coordinates. A null node falls back to identity.
            _transformations.Push(_transformations.Peek().Multiply(node?.GetTransform() ?? Transform.Identity));
            return RenderNodeAction.Proceed;
        }
        public void OnLinkEnd(LinkNode node)
        {
            // Clears the link title and returns lookups to the host document.
            _currentLinkTitle = null;
            _doc = _docOrig;
            _transformations.Pop();
        }

        public RenderNodeAction OnInstanceBegin(InstanceNode node)
        {
            // Instance geometry arrives in the instance's own coordinates, and composing its
            // transform places it in the parent's.
            _transformations.Push(_transformations.Peek().Multiply(node?.GetTransform() ?? Transform.Identity));
            return RenderNodeAction.Proceed;
        }

        public void OnInstanceEnd(InstanceNode node)
        {
            _transformations.Pop();
        }

        public void OnMaterial(MaterialNode node)
        {
            // Fetch material
            string materialName = (_doc.GetElement(node.MaterialId) as Autodesk.Revit.DB.Material)?.Name ?? "DEFAULT";
            // E.g. material "Glass" in link "Site" becomes "Glass from Site".
            _currentMaterialName = string.IsNullOrEmpty(_currentLinkTitle) ? materialName : materialName + " from " + _currentLinkTitle;

            // In ByMaterial mode, geometry from different elements with the same material goes
            // into one group.
            if (Settings.MeshGrouping == GroupMeshes.ByMaterial)
                _currentGroupName = _currentMaterialName;

            //Export material if settings allow
            if (!Settings.ExportMaterials) return;

            // Abort if the material is already loaded
            if (_gltfJson.Materials.Exists(m => m?.name == _currentMaterialName))
                return;

            // Define properties
            float[] baseColorFactor = new float[]
            {
                (float) node.Color.Red / 255,
                (float) node.Color.Green / 255,
                (float) node.Color.Blue / 255,
                (float) (1.0 - (node.Transparency * 0.75)) //Transparency is a decimal between 0 and 1, the glTF opacity property is a decimal, but is reversed.
            };

            // Fetch appearance asset
            Asset appearanceAsset = node.GetAppearance();

            // If an apparance is not present, don't set roughness or metalness as there is not corresponding data available
            if (appearanceAsset is null)
            {
                // Without an appearance asset, only the base color and the double-sided flag are
                // written.
                _logger.Info("MATERIAL\t" + _currentMaterialName);
                // Alpha example: Transparency 0.4 gives 1 - 0.3 = 0.7, and full transparency still
                // leaves 0.25. Color bytes are scaled to 0..1, e.g. 128 gives about 0.502.
                GltfExt.AddMaterial(_gltfJson, _currentMaterialName, baseColorFactor, Settings.ExportMaterialsAsDoublesided);
                return;
            }

            string appAssetIdNameString = appearanceAsset.Name;
            // These defaults and nulls reach AddMaterial unchanged, so only color and
            // double-sidedness carry data.
            float scaleX = 1f, scaleY = 1f, angle = 0f;
            int? baseColorTexture = null;
            float? metallicFactor = null, roughnessFactor = null;
            int? metallicRoughnessTexture = null;
            float normalmapScale = 1f;
            int? normalTexture = null;
            float[] emissiveFactor = null;
            int? emissiveTexture = null;

            _logger.Info("MATERIAL\t" + _currentMaterialName + "\t" + appAssetIdNameString);
            string assetType = appAssetIdNameString.Replace("Schema", "").Split('-')[0];

            // Every material with an appearance asset logs this warning and marks the export as
            // having errors, which keeps the log file.
            _errorsEncountered = true;
            _logger.Warn("Unsupported appearence asset schema. Exporting colors only.");

            GltfExt.AddMaterial(
                _gltfJson,
                _currentMaterialName,
                baseColorFactor,
                Settings.ExportMaterialsAsDoublesided,
                baseColorTexture,
                metallicFactor,
                roughnessFactor,
                metallicRoughnessTexture,
                normalTexture,
                emissiveFactor,
                emissiveTexture
                );

            // UvMatrix holds scale X, scale Y and rotation. OnPolymesh computes texture
            // coordinates only for materials that have one.
            if (_gltfJson.Materials.Last().HasAnyTexture)
                _gltfJson.Materials.Last().UvMatrix = new float[] {
                    scaleX, scaleY, angle
                };

            // The normal map scale is set only when a normal texture index exists.
            if (normalTexture.HasValue)
                _gltfJson.Materials.Last().normalTexture.scale = normalmapScale;
        }

        public RenderNodeAction OnFaceBegin(FaceNode node)
        {
            return RenderNodeAction.Proceed;
        }
        public void OnFaceEnd(FaceNode node) { }

        public void OnPolymesh(PolymeshTopology node)
        {
            //Transformation of geometry.
            IList<XYZ> transPoints = new List<XYZ>();
            // Points are moved by the top transform before anything is flattened, so every vertex
            // is already in view coordinates.
            foreach (var item in node.GetPoints())
            {
                transPoints.Add(_transformations.Peek().OfPoint(item));
            }

            // Vertices
            var vertices = new float[transPoints.Count * 3];
            // Flattened into x, y, z triples, narrowing doubles to float, e.g. 2 points give 6
            // floats.
            for (int i = 0; i < vertices.Length; i += 3)
            {
                vertices[i + 0] = (float)transPoints[i / 3].X;
                vertices[i + 1] = (float)transPoints[i / 3].Y;
                vertices[i + 2] = (float)transPoints[i / 3].Z;
            }
            // Kept whole, so the vertex limit check further down stops a polymesh that 16-bit
            // indices can't address.
            int verticesNumber = transPoints.Count;

            // Indices
            IList<PolymeshFacet> facets = node.GetFacets();
            // Each facet contributes its three vertex indices in order, stored as 16-bit values.
            var indices = new ushort[facets.Count * 3];
            for (int i = 0; i < indices.Length; i += 3)
            {
                indices[i + 0] = (ushort)facets[i / 3].V1;
                indices[i + 1] = (ushort)facets[i / 3].V2;
                indices[i + 2] = (ushort)facets[i / 3].V3;
            }

            // Normals
            float[] normals = null;

            if (Settings.ExportNormals)
            {
                //Recalculation of normals.
                IList<XYZ> transNormals = new List<XYZ>();

                // The way normals are supplied decides how they become the per-vertex normals glTF
                // uses.
                DistributionOfNormals distributionOfNormals = node.DistributionOfNormals;

                switch (distributionOfNormals)
                {
                    case DistributionOfNormals.AtEachPoint:
                        {
                            // Already one normal per point. OfVector applies the transform without
                            // translation, and Normalize restores unit length.
                            foreach (var item in node.GetNormals())
                            {
                                transNormals.Add(_transformations.Peek().OfVector(item).Normalize());
                            }
                            break;
                        }
                    case DistributionOfNormals.OnEachFacet:
                        {
                            try
                            {
                                // Per-facet normals are turned into per-vertex normals by
                                // NormalsCalculator. On any exception transNormals stays empty, so
                                // normals becomes a zero-length array.
                                NormalsCalculator nCalculator = new NormalsCalculator(verticesNumber);
                                foreach (var item in nCalculator.CalculateVertexNormals(indices, transPoints.ToArray(), node.GetNormals().ToArray()))
                                {
                                    transNormals.Add(_transformations.Peek().OfVector(item).Normalize());
                                }
                            }
                            catch (InvalidOperationException)
                            {
                                _errorsEncountered = true;
                                _logger?.Warn("Can not calculate normals for the element above. Mixed normals destribution.");
                            }
                            catch
                            {
                                _errorsEncountered = true;
                                _logger?.Warn("Can not calculate normals for the element above.");
                            }
                            
                            break;
                        }
                    case DistributionOfNormals.OnePerFace:
                        {
                            foreach (var item in node.GetNormals())
                            {
                                for (int i = 0; i < verticesNumber; i++)
                                {
                                    transNormals.Add(_transformations.Peek().OfVector(item).Normalize());
                                }
                            }
                            break;
                        }
                }

                // Flattened into triples the same way as the vertices.
                normals = new float[transNormals.Count * 3];
                for (int i = 0; i < normals.Length; i += 3)
                {
                    normals[i + 0] = (float)transNormals[i / 3].X;
                    normals[i + 1] = (float)transNormals[i / 3].Y;
                    normals[i + 2] = (float)transNormals[i / 3].Z;
                }
                _helper.NormalBuffer = new List<byte>(0);
            }

            // Texture coordinates
            float[] texcoords = null;

            if (Settings.ExportMaterials)
            {
                // The current material's UvMatrix is missing when the material has no texture, and
                // then no texture coordinates are written.
                float[] uvMatrix = _gltfJson.Materials.Find(m => m?.name == _currentMaterialName)?.UvMatrix;

                if ((node.NumberOfUVs > 0) && uvMatrix != null)
                {
                    IList<UV> foots = node.GetUVs();
                    texcoords = new float[foots.Count * 2];
                    for (int i = 0; i < texcoords.Length; i += 2)
                    {
                        // Example: U = 10 feet with scale X 0.5 gives 3.048 / 0.5 = 6.096. V is
                        // divided by the negated scale Y, which flips it, and the pair is then
                        // rotated by the negated angle.
                        double s = foots[i / 2].U * 0.3048; // feet to meters
                        double t = foots[i / 2].V * 0.3048; // feet to meters
                        s /= uvMatrix[0];
                        t /= -uvMatrix[1];
                        float angleRadians = -uvMatrix[2];
                        texcoords[i] = (float)(Math.Cos(angleRadians) * s - Math.Sin(angleRadians) * t);
                        texcoords[i + 1] = (float)(Math.Sin(angleRadians) * s + Math.Cos(angleRadians) * t);
                    }
                    

                    _helper.TexcoordBuffer = new List<byte>(0);
                }
            }

            //Limit of vertices in mesh.
            if (verticesNumber + 1 > Settings.MeshVerticesCountLimit)
            {
                _errorsEncountered = true;
                _logger?.Warn("Please, set the limit for mesh vertices more than " + verticesNumber.ToString() + ".");
                throw new Exception();
            }

            // While the group can't take this polymesh, the suffix is appended again, e.g. with
            // suffix S: G, GS, GSS. The longer name stays current, so later polymeshes start from
            // it.
            while (_helper.Meshes.ContainsKey(_currentGroupName) && _helper.Meshes[_currentGroupName].VerticesNumber + verticesNumber + 1 > Settings.MeshVerticesCountLimit)
            {
                _currentGroupName += Settings.MeshGroupSuffix;
            }

            // Adds the geometry to the chosen group under the current material. normals and
            // texcoords may be null.
            _helper.AddPolymesh(_currentGroupName, _currentMaterialName, indices, verticesNumber, vertices, normals, texcoords);
        }

        public void OnLight(LightNode node)
        {
        }

        public void OnRPC(RPCNode node)
        {
        }

        /// <summary>
        /// Tries the given path first, then a file of the same name in DefaultTexturesFolder,
        /// keeping only the text before the first '|'. Returns the copied file's name, or null with
        /// a warning.
        /// </summary>
        private string CopyTextureToExportFolder(string textureFilePath)
        {
            if (string.IsNullOrEmpty(textureFilePath)) return null;

            // Copy source file if it exists
            if (File.Exists(textureFilePath))
            {
                return CopyTextureFile(textureFilePath);
            }

            // Test to see if the texture file was previously copied to the texture folder
            textureFilePath = textureFilePath.Split('|')[0];
            textureFilePath = Path.GetFileName(textureFilePath);
            textureFilePath = Path.Combine(Settings.DefaultTexturesFolder, textureFilePath);
            if (File.Exists(textureFilePath))
            {
                return CopyTextureFile(textureFilePath);
            }

            // Texture not found, log it
            _errorsEncountered = true;
            _logger.Warn("Unable to locate texture file (" + Path.GetFileName(textureFilePath) + "). Try copying it to the Default Textures Folder (" + Settings.DefaultTexturesFolder + "\\).");
            return null;
        }
        private string CopyTextureFile(string source)
        {
            var fileName = Path.GetFileName(source);
            var destination = Path.Combine(Settings.TemporaryTexturesFolder, fileName);

            // A source already in the temporary textures folder is not copied onto itself.
            if (source == destination) return fileName;

            // Replace destination texture file
            try
            {
                // Replaces any older copy. A failure is logged and marked as an error, but the
                // file name is still returned.
                if (File.Exists(destination)) File.Delete(destination);
                File.Copy(source, destination);
            }
            catch(Exception ex)
            {
                _errorsEncountered = true;
                _logger.Error("Copying texture (" + fileName + ") of material above fails. " + ex.Message);
            }
            return fileName;
        }
}
}
