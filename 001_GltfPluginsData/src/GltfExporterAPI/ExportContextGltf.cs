/*
 * Turns a Revit view into a glTF document plus binary buffer files, as an export context that
 * Revit drives through callbacks. Revit calls Start, then OnViewBegin, nested begin/end pairs for
 * links, elements and instances with OnMaterial and OnPolymesh between them, then OnViewEnd and
 * Finish. A stack of transforms shared by all callbacks holds the combined placement of the
 * current nesting level, and each polymesh point and normal is mapped through its top. The current
 * group, material and link title fields carry state from the begin and material callbacks into
 * OnPolymesh. Finish writes files only once OnViewEnd has run, and keeps the log only when some
 * step flagged a problem.
 */
namespace GltfPluginsData.GltfExporterAPI
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;

    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Visual;
    using GltfPluginsData.GltfExporterAPI.Schema;
    using GltfPluginsData.GltfExporterAPI.Utilities;
    using Material = Autodesk.Revit.DB.Material;

    using Newtonsoft.Json;

    using NLog;
    using NLog.Config;
    using NLog.Targets;

    /// <summary>
    /// Defines Export context of a scene for Gltf
    /// </summary>
    internal class ExportContextGltf : IPhotoRenderContext, ICancelable
    {
        // Private members
        private Document _doc;
        /// <summary>
        /// Host document kept so that OnLinkEnd can restore _doc after OnLinkBegin has switched it
        /// to a linked document.
        /// </summary>
        private readonly Document _docOrig;
        /// <summary>
        /// Key under which OnPolymesh merges triangles into one mesh; it is set per element or per
        /// material by MeshGrouping, and grows a suffix whenever the vertex limit is reached.
        /// </summary>
        private string _currentGroupName;
        private string _currentMaterialName;
        private string _currentLinkTitle;
        /// <summary>
        /// Cleared in OnViewBegin and set as the last step of OnViewEnd; while it is false, Finish
        /// writes nothing.
        /// </summary>
        private bool _exportedSuccessfully;
        /// <summary>
        /// Set by any warning or error path; when it stays false, Finish deletes the log file.
        /// </summary>
        private bool _errorsEncountered;

        /// <summary>
        /// Accumulates materials, meshes, buffers, nodes and the scene that Finish serializes.
        /// </summary>
        private Gltf _gltfJson;
        private GltfHelper _helper;
        /// <summary>
        /// Created in Start and seeded with identity in OnViewBegin; every Begin callback pushes
        /// and its End pops, so Peek is valid only between OnViewBegin and OnViewEnd.
        /// </summary>
        private Stack<Transform> _transformations;
        /// <summary>
        /// Static, so each new instance's constructor replaces the logger used by all instances.
        /// </summary>
        private static Logger _logger;

        // Properties
        public GltfExportSettings Settings { get; private set; }

        /// <summary>
        /// Read by IsCanceled, which Revit polls to stop the traversal.
        /// </summary>
        public bool Cancel { get; set; }

        // Constructor
        public ExportContextGltf(
            Document doc,
            GltfExportSettings settings)
        {
            this._docOrig = doc;
            this._doc = this._docOrig;

            this.Settings = settings;

            // Configure a log file
            var config = new LoggingConfiguration();

            // The log file is recreated on each run and gets one tab-separated line per message:
            // timestamp, level in upper case, text.
            var fileTarget = new FileTarget("logfile")
                                 {
                                     FileName = settings.TemporaryLogFilePath,
                                     Layout = "${longdate}\t${uppercase:${level}}\t${message}",
                                     DeleteOldFileOnStartup = true,
                                     Encoding = Encoding.UTF8
                                 };

            config.AddTarget(fileTarget);
            config.AddRuleForAllLevels(fileTarget);

            // Assigning this replaces the process-wide NLog configuration, not just this class's
            // logging.
            LogManager.Configuration = config;
            _logger = LogManager.GetCurrentClassLogger();
        }

        // Overrides
        public bool Start()
        {
            _logger?.Info("Export start.");

            // Fresh document, helper and stack on each Start, so state from an earlier export is
            // not carried over.
            this._gltfJson = new Gltf();
            this._helper = new GltfHelper();

            this._transformations = new Stack<Transform>();

            return true;
        }

        public void Finish()
        {
            if (this._exportedSuccessfully)
            {
                this._transformations.Clear();
                _logger?.Info("Saving files...");

                // Create empty gltf file
                if (File.Exists(this.Settings.TemporaryGltfFilePath))
                {
                    File.Delete(this.Settings.TemporaryGltfFilePath);
                }
                using (StreamWriter file = File.CreateText(this.Settings.TemporaryGltfFilePath))
                {
                    // Ignoring nulls leaves optional glTF properties that were never set out of
                    // the JSON instead of writing them as null.
                    var serializer = new JsonSerializer
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        Formatting = this.Settings.JsonFormatting
                    };

                    serializer.Serialize(file, this._gltfJson);
                }

                // Create bin files
                foreach (var buffer in this._gltfJson.Buffers)
                {
                    // Each buffer entry's uri is resolved against the temporary folder and written
                    // with the helper's whole accumulated blob.
                    var path = Path.Combine(this.Settings.TemporaryFolder, buffer.uri);
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                    File.WriteAllBytes(path, this._helper.BinaryBlobBytes.ToArray());
                }

                _logger?.Info("Export finish.");

                // The log is kept only when a warning or error was recorded during the export.
                if (!this._errorsEncountered)
                {
                    File.Delete(this.Settings.TemporaryLogFilePath);
                }
            }
        }

        public bool IsCanceled() { return this.Cancel; }

        public RenderNodeAction OnViewBegin(ViewNode node)
        {
            this._exportedSuccessfully = false;

            // Set on the view node so Revit tessellates geometry at the configured detail before
            // sending polymeshes.
            node.LevelOfDetail = this.Settings.LevelOfDetail;

            // Root identity gives the first nested Begin callback a transform to Peek and
            // multiply.
            this._transformations.Push(Transform.Identity);

            return RenderNodeAction.Proceed;
        }

        public void OnViewEnd(ElementId elementId)
        {
            if (null != _logger)
            {
                _logger.Info("Preparing data...");
            }

            // Meshes are built first, then the buffer is named after the output file and the
            // current buffer count, e.g. "model.gltf" with no buffers gives "model_0.bin", then
            // nodes and the scene that refer to them.
            this._gltfJson.AddMeshes(this._helper, this.Settings);
            this._gltfJson.AddBuffer(Path.GetFileNameWithoutExtension(this.Settings.OutputFilePath) + "_" + this._gltfJson.Buffers.Count + ".bin");
            this._gltfJson.AddNodes(true);
            this._gltfJson.AddScene();

            // Removes the root identity pushed in OnViewBegin, leaving the stack empty.
            this._transformations.Pop();

            this._exportedSuccessfully = true;
        }

        public RenderNodeAction OnElementBegin(ElementId elementId)
        {
            // Log label is the element id alone, or e.g. "12345 from Site" while inside a link.
            var description =
                string.IsNullOrEmpty(this._currentLinkTitle)
                    ? elementId +
                      ""
                    : elementId + " from " +
                      this._currentLinkTitle;

            _logger?.Info("ELEMENT\t" + description);

            // A copy of the current transform is pushed before the category check, so there is an
            // entry for OnElementEnd to pop whichever action is returned.
            this._transformations.Push(this._transformations.Peek().Multiply(Transform.Identity));

            var element = this._doc.GetElement(elementId);
            // Elements with no category are tested as id 0.
            if (this.Settings.IgnoredCategories.Contains(element?.Category?.Id.IntegerValue ?? 0))
            {
                return RenderNodeAction.Skip;
            }

            // Relies on enum order: every grouping at or below ByElement names the group by the
            // element's UniqueId, with one fixed name for ids that resolve to no element.
            if (this.Settings.MeshGrouping <= GroupMeshes.ByElement)
            {
                this._currentGroupName =
                    element?.UniqueId ??
                    "INVALID_ELEMENTS";
            }

            return RenderNodeAction.Proceed;
        }

        public void OnElementEnd(ElementId elementId) { this._transformations.Pop(); }

        public RenderNodeAction OnLinkBegin(LinkNode node)
        {
            // From here until OnLinkEnd, element and material ids are looked up in the linked
            // document.
            this._doc = node.GetDocument();
            this._currentLinkTitle = this._doc.Title;

            // Link placement is combined with the parent transform, so linked geometry lands in
            // host coordinates.
            this._transformations.Push(this._transformations.Peek().Multiply(node?.GetTransform() ?? Transform.Identity));

            return RenderNodeAction.Proceed;
        }

        public void OnLinkEnd(LinkNode node)
        {
            this._currentLinkTitle = null;

            this._doc = this._docOrig;

            this._transformations.Pop();
        }

        public RenderNodeAction OnInstanceBegin(InstanceNode node)
        {
            this._transformations.Push(this._transformations.Peek().Multiply(node?.GetTransform() ?? Transform.Identity));

            return RenderNodeAction.Proceed;
        }

        public void OnInstanceEnd(InstanceNode node) { this._transformations.Pop(); }

        public void OnMaterial(MaterialNode node)
        {
            // Resolved in the current document, which is the linked one inside a link.
            var mat = this._doc.GetElement(node.MaterialId) as Material;

            // Name such as "Concrete from Site"; ids that are not a Material give "DEFAULT".
            this._currentMaterialName =
                string.IsNullOrEmpty(this._currentLinkTitle)
                    ? (mat?.Name ?? "DEFAULT")
                    : (mat?.Name ?? "DEFAULT") + " from " + this._currentLinkTitle;

            if (this.Settings.MeshGrouping == GroupMeshes.ByMaterial)
            {
                this._currentGroupName = this._currentMaterialName;
            }

            if (!this.Settings.ExportMaterials)
            {
                return;
            }

            // Only the first node with a given name creates a glTF material; later ones just set
            // the current names.
            if (this._gltfJson.Materials.Exists(m => m?.name == this._currentMaterialName))
            {
                return;
            }

            // Colour bytes map to 0..1; alpha is 1 - 0.75 × transparency, e.g. 0.4 gives 0.7 and
            // full transparency gives 0.25.
            var baseColorFactor =
                new[]
                {
                    node.Color.Red / 255f, node.Color.Green / 255f, node.Color.Blue / 255f,
                    (float)(1.0 - node.Transparency * 0.75)
                };

            var appearance = node.GetAppearance();

            // Without an appearance asset, a colour-only material is added.
            if (appearance == null)
            {
                _logger.Info("MATERIAL\t" + this._currentMaterialName);
                this._gltfJson.AddMaterial(this._currentMaterialName, baseColorFactor, this.Settings.ExportMaterialsAsDoublesided);

                return;
            }

            var uvScaleX = 1f;
            var uvScaleY = 1f;
            var uvRotate = 0f;
            int? baseColorTextureIndex = null;
            float? metallicFactor = null;
            float? roughnessFactor = null;
            int? metallicRoughnessTextureIndex = null;
            var normalTextureScale = 1f;
            int? normalTextureIndex = null;
            float[] emissiveColorFactor = null;
            int? emissiveTextureIndex = null;

            _logger.Info("MATERIAL\t" + this._currentMaterialName + "\t" + appearance.Name);

            var schemaName = appearance.Name.Replace("Schema", string.Empty).Split('-')[0];

            // Any material with an appearance marks the run as having warnings, which keeps the
            // log, and is added with the colour factor and the values initialised above.
            this._errorsEncountered = true;
            _logger.Warn("Unsupported appearence asset schema. Exporting colors only.");
            this._gltfJson.AddMaterial(
                this._currentMaterialName,
                baseColorFactor,
                this.Settings.ExportMaterialsAsDoublesided,
                baseColorTextureIndex,
                metallicFactor,
                roughnessFactor,
                metallicRoughnessTextureIndex,
                normalTextureIndex,
                emissiveColorFactor,
                emissiveTextureIndex);

            // UvMatrix is stored only on textured materials; OnPolymesh emits texture coordinates
            // only when it is present.
            if (this._gltfJson.Materials.Last().HasAnyTexture)
            {
                this._gltfJson.Materials.Last().UvMatrix = new[] { uvScaleX, uvScaleY, uvRotate };
            }

            if (normalTextureIndex != null)
            {
                this._gltfJson.Materials.Last().normalTexture.scale = normalTextureScale;
            }
        }

        public RenderNodeAction OnFaceBegin(FaceNode node) { return RenderNodeAction.Proceed; }

        public void OnFaceEnd(FaceNode node) { }

        public void OnPolymesh(PolymeshTopology node)
        {
            // Points
            var points = new List<XYZ>();
            // Points are taken to host coordinates through the top of the transform stack.
            foreach (var point in node.GetPoints())
            {
                points.Add(this._transformations.Peek().OfPoint(point));
            }
            // Flattened as XYZ triples, e.g. 4 points give 12 floats.
            var positionBuffer = new float[points.Count * 3];
            for (var i = 0; i < positionBuffer.Length; i += 3)
            {
                positionBuffer[i] = (float)points[i / 3].X;
                positionBuffer[i + 1] = (float)points[i / 3].Y;
                positionBuffer[i + 2] = (float)points[i / 3].Z;
            }
            // The vertex count is cast to ushort, matching the ushort index buffer below; a count
            // above 65535 throws, as the index buffer could not address it.
            var vertexCount = checked((ushort)points.Count);

            // Faces (triangles)
            var faces = node.GetFacets();
            // Each facet's V1..V3 index into the point list, so they fit in ushort once
            // vertexCount does.
            var indicesBuffer = new ushort[faces.Count * 3];
            for (var i = 0; i < indicesBuffer.Length; i += 3)
            {
                indicesBuffer[i] = (ushort)faces[i / 3].V1;
                indicesBuffer[i + 1] = (ushort)faces[i / 3].V2;
                indicesBuffer[i + 2] = (ushort)faces[i / 3].V3;
            }

            // Normals
            float[] normalsBuffer = null;
            if (this.Settings.ExportNormals)
            {
                var normals = new List<XYZ>();

                switch (node.DistributionOfNormals)
                {
                    // One normal per point; OfVector ignores translation, and Normalize restores
                    // unit length after any scaling.
                    case DistributionOfNormals.AtEachPoint:
                        foreach (var normal in node.GetNormals())
                        {
                            normals.Add(this._transformations.Peek().OfVector(normal)
                                .Normalize());
                        }
                        break;

                    // Each normal in the list is repeated once per vertex, e.g. one face normal
                    // and 4 points give 4 equal normals.
                    case DistributionOfNormals.OnePerFace:
                        foreach (var normal in node.GetNormals())
                        {
                            for (var i = 0; i < vertexCount; i++)
                            {
                                normals.Add(
                                    this._transformations.Peek().OfVector(normal)
                                        .Normalize());
                            }
                        }
                        break;

                    // Per-facet normals are turned into per-vertex normals from the indices and
                    // points; on failure a warning is logged and the list stays empty.
                    case DistributionOfNormals.OnEachFacet:
                        try
                        {
                            foreach (var normal in new NormalsCalculator(vertexCount).CalculateVertexNormals(
                                         indicesBuffer,
                                         points.ToArray(),
                                         node.GetNormals().ToArray()
                                         ))
                            {
                                normals.Add(this._transformations.Peek().OfVector(normal)
                                    .Normalize());
                            }
                        }
                        catch (InvalidOperationException)
                        {
                            this._errorsEncountered = true;

                            _logger?.Warn(
                                "Can not calculate normals for the element above. Mixed normals destribution.");
                        }
                        catch
                        {
                            this._errorsEncountered = true;

                            _logger?.Warn(
                                "Can not calculate normals for the element above.");
                        }
                        break;
                }

                // After a failed calculation this is a zero-length array, not null.
                normalsBuffer = new float[normals.Count * 3];
                for (var i = 0; i < normalsBuffer.Length; i += 3)
                {
                    normalsBuffer[i] = (float)normals[i / 3].X;
                    normalsBuffer[i + 1] = (float)normals[i / 3].Y;
                    normalsBuffer[i + 2] = (float)normals[i / 3].Z;
                }

                this._helper.NormalBuffer = new List<byte>(0);
            }

            // Texturing (TEXCOORD)
            float[] texcoordsBuffer = null;
            // Texture coordinates are emitted only when materials are exported and the current
            // material carries a UvMatrix.
            if (this.Settings.ExportMaterials)
            {
                var uvmaterial =
                    this._gltfJson.Materials.Find(m => m?.name == this._currentMaterialName)?.UvMatrix;
                if (node.NumberOfUVs > 0 && uvmaterial != null)
                {
                    var uvs = node.GetUVs();
                    texcoordsBuffer = new float[uvs.Count * 2];
                    for (var i = 0; i < texcoordsBuffer.Length; i += 2)
                    {
                        // Each UV is multiplied by a constant, divided by the material's scale (V
                        // with flipped sign) and rotated by minus its rotation; with scale 1 and
                        // rotation 0, (u, v) becomes (u·k, −v·k).
                        var u = uvs[i / 2].U * 3.048e-1;
                        var v = uvs[i / 2].V * 3.048e-1;
                        u /= uvmaterial[0];
                        v /= -uvmaterial[1];
                        var angle = -uvmaterial[2];

                        texcoordsBuffer[i] = (float)(Math.Cos(angle) * u - Math.Sin(angle) * v);
                        texcoordsBuffer[i + 1] = (float)(Math.Sin(angle) * u + Math.Cos(angle) * v);
                    }

                    this._helper.TexcoordBuffer = new List<byte>(0);
                }
            }

            // A single polymesh over the limit can fit in no group, so the export is aborted with
            // a plain exception.
            if (vertexCount + 1 > this.Settings.MeshVerticesCountLimit)
            {
                this._errorsEncountered = true;
                _logger?.Warn(
                    "Please, set the limit for mesh vertices more than " + vertexCount + ".");
                throw new Exception();
            }

            // While the existing group plus this polymesh would pass the limit, the suffix is
            // appended again; e.g. limit 1000, "A" holding 900 and 200 new vertices move them to
            // "A" plus suffix. The longer name stays for later polymeshes.
            while (this._helper.Meshes.ContainsKey(this._currentGroupName)
                   && this._helper.Meshes[this._currentGroupName].VerticesNumber + vertexCount + 1
                   > this.Settings.MeshVerticesCountLimit)
            {
                this._currentGroupName += this.Settings.MeshGroupSuffix;
            }

            // The helper merges this polymesh into the mesh for the chosen group name.
            this._helper.AddPolymesh(
                this._currentGroupName,
                this._currentMaterialName,
                indicesBuffer,
                vertexCount,
                positionBuffer,
                normalsBuffer,
                texcoordsBuffer);
        }

        /// <summary>
        /// Lights are not exported.
        /// </summary>
        public void OnLight(LightNode node) { }

        /// <summary>
        /// RPC content is not exported.
        /// </summary>
        public void OnRPC(RPCNode node) { }

        // Helpers
        private string CopyTextureToExportFolder(string textureFilePath)
        {
            // Empty paths give null without a warning.
            if (String.IsNullOrEmpty(textureFilePath))
            {
                return null;
            }

            // A path that exists as given is copied directly.
            if (File.Exists(textureFilePath))
            {
                return this.CopyTextureFile(textureFilePath);
            }

            // Otherwise only the file name of the first '|' segment is looked up in the default
            // textures folder, e.g. "C:\a\b.png|x" becomes DefaultTexturesFolder\b.png.
            textureFilePath = textureFilePath.Split('|')[0];
            textureFilePath = Path.GetFileName(textureFilePath);
            textureFilePath = Path.Combine(this.Settings.DefaultTexturesFolder, textureFilePath);
            if (File.Exists(textureFilePath))
            {
                return this.CopyTextureFile(textureFilePath);
            }

            // Neither location has the file: a warning is logged and null returned.
            this._errorsEncountered = true;
            _logger.Warn(
                "Unable to locate texture file (" + Path.GetFileName(textureFilePath)
                                                  +
                                                  "). Try copying it to the Default Textures Folder (" + this.Settings.DefaultTexturesFolder + "\\).");

            return null;
        }

        /// <summary>
        /// Returns just the file name, used as a path relative to the textures folder, even when
        /// the copy fails.
        /// </summary>
        private string CopyTextureFile(string source)
        {
            var textureFileName = Path.GetFileName(source);

            var dest =
                Path.Combine(
                    this.Settings.TemporaryTexturesFolder,
                    textureFileName);

            // No copy when the source already is the destination, so the file is not deleted
            // before being copied onto itself.
            if (source != dest)
            {
                try
                {
                    if (File.Exists(dest))
                    {
                        File.Delete(dest);
                    }

                    File.Copy(source, dest);
                }
                catch (Exception ex)
                {
                    // Copy failures are logged and not rethrown, so the export continues.
                    this._errorsEncountered = true;
                    _logger.Error(
                        "Copying texture (" + textureFileName + ") of material above fails. "
                        + ex.Message);
                }
            }

            return textureFileName;
        }
    }
}
