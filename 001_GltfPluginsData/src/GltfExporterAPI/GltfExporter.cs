/*
 * Runs a Revit CustomExporter over a 3D view to produce a glTF or GLB file according to the
 * settings it holds. For per-element grouping, a first pass with a counting context collects the
 * element ids that the main context needs; material grouping skips that pass. The main pass writes
 * a .gltf, its binaries and its textures into the settings' temporary folder. Afterwards the
 * result is packed into a GLB or copied to the output folder, or, when Draco or the LOD extension
 * is on, converted by the Microsoft toolkit together with extra lower-detail passes. The temporary
 * folder is deleted at the end.
 */
using Autodesk.Revit.DB;
using GltfPluginsData.GltfExporterAPI.MsToolkit;
using GltfPluginsData.Shared;
using glTFLoader;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace GltfPluginsData.GltfExporterAPI
{
    public sealed class GltfExporter
    {
        #region Properties
        public GltfExportSettings Settings { get; }
        #endregion

        #region Constructors

        public GltfExporter(GltfExportSettings settings)
        {
            if (settings == null)
            { throw new ArgumentNullException(nameof(settings), "Parameter can't be null."); }
            Settings = settings;
        }
        #endregion

        #region Methods
        public void Export(Document doc, View3D view)
        {
            // Null arguments return without writing anything and without throwing.
            if (view == null || doc == null) { return; }

            List<string> elementGuids = null;
            IExportContext exportContext;
            if (Settings.MeshGrouping == GroupMeshes.ByMaterial)
            { exportContext = new ExportContextGltf(doc, Settings); }

            else
            {
                // The counting pass has ShouldStopOnError off, so an element failing there doesn't
                // stop the export. Its ids are also handed to CreateLod for the LOD passes.
                var tempExportContext = new ExportContextElementsCounter(doc);
                CustomExporter tempExporter = new CustomExporter(doc, tempExportContext)
                {
                    IncludeGeometricObjects = false,
                    ShouldStopOnError = false
                };
                tempExporter.Export(view);
                elementGuids = tempExportContext.Elements;

                exportContext = new ExportContextGltf2(doc, elementGuids, Settings);
            }

            CustomExporter exporter = new CustomExporter(doc, exportContext)
            {
                IncludeGeometricObjects = false,
                ShouldStopOnError = true
            };
            exporter.Export(view);

            if (!Settings.ApplyMicrosoftLodExtension && !Settings.ApplyDracoCompression)
            {
                // Packing reads the .gltf from the temporary folder; those files are removed along
                // with that folder at the end.
                if (Settings.ExportAsGlb)
                { Interface.Pack(Settings.TemporaryGltfFilePath, Settings.OutputFilePath); }
                else
                {
                    // Copies everything in the temporary folder, including the .gltf, its binaries
                    // and subfolders such as Textures, into the output folder, overwriting files
                    // with the same names.
                    DirectoryInfo mySourceDirectory = new DirectoryInfo(Settings.TemporaryFolder);
                    DirectoryInfo myTargetDirectory = new DirectoryInfo(Settings.OutputDirectoryPath);
                    CopyAll(mySourceDirectory, myTargetDirectory);
                }
            }
            else
            {
                using (MicrosoftGltfToolkit toolkit = new MicrosoftGltfToolkit())
                {
                    string medQualityFile = string.Empty;
                    string lowQualityFile = string.Empty;

                    if (Settings.ApplyMicrosoftLodExtension)
                    {
                        // If either LOD pass throws, the extension is switched off on the shared
                        // Settings object, so it stays off for the caller after Export returns,
                        // and ConvertToGlb receives no LOD files.
                        try
                        {
                            medQualityFile = CreateLod(Settings.GetMiddleQualitySettings(), doc, view, elementGuids);

                            lowQualityFile = CreateLod(Settings.GetLowQualitySettings(), doc, view, elementGuids);
                        }
                        catch (Exception)
                        {
                            // definitely shouldn't swallow this, but also shouldn't fail to export altogether.
                            Settings.ApplyMicrosoftLodExtension = false;
                            // Only the middle pass can have finished when this runs, so its
                            // temporary folder is removed. lowQualityFile is still empty, because
                            // its assignment never completed.
                            if (medQualityFile.Length > 0) { Directory.Delete(Path.GetDirectoryName(medQualityFile), true); }
                            medQualityFile = string.Empty;
                        }
                    }

                    // Empty LOD paths are passed when the extension is off or its passes failed.
                    toolkit.ConvertToGlb(
                        Settings.TemporaryGltfFilePath,
                        Settings.OutputFilePath,
                        Settings.ApplyDracoCompression,
                        medQualityFile,
                        lowQualityFile);

                    // Each LOD pass keeps its .gltf and .bin files in its own temporary folder until now.
                    foreach (string lodFile in new[] { medQualityFile, lowQualityFile }.Where(f => f.Length > 0))
                    { Directory.Delete(Path.GetDirectoryName(lodFile), true); }
                }
            }

            // Removes the main pass's temporary folder, with its textures, after any of the three
            // output routes above.
            if (Directory.Exists(Settings.TemporaryFolder))
            { Directory.Delete(Settings.TemporaryFolder, true); }
        }

        /// <returns>The path to the temporary glTF json file.</returns>
        private string CreateLod(GltfExportSettings settings, Document doc, View3D view, List<string> elementGuids)
        {
            // Runs the same kind of pass as Export's main pass, but with the lowered settings. It
            // writes into the copy's own temporary folder, which holds the returned path; Export
            // deletes that folder after conversion.
            IExportContext exportContext;
            if (settings.MeshGrouping == GroupMeshes.ByMaterial)
            { exportContext = new ExportContextGltf(doc, settings); }
            else 
            { exportContext = new ExportContextGltf2(doc, elementGuids, settings); }

            CustomExporter exporter = new CustomExporter(doc, exportContext)
            {
                IncludeGeometricObjects = false,
                ShouldStopOnError = true
            };
            exporter.Export(view);

            // We don't need these binaries since within GLB.
            Directory.Delete(settings.OutputDirectoryPath);

            return settings.TemporaryGltfFilePath;
        }

        /// <summary>
        /// Copies files from the source folder to the target folder recursively, including subfolders.
        /// </summary>
        private void CopyAll(DirectoryInfo source, DirectoryInfo target)
        {
            // ToLower on both sides makes the comparison case-insensitive, so copying a folder
            // onto itself returns at once.
            if (source.FullName.ToLower() == target.FullName.ToLower())
            { return; } // I didn't test this. I'm just afraid of an endless loop

            if (!Directory.Exists(target.FullName))
            { Directory.CreateDirectory(target.FullName); }

            foreach (FileInfo fi in source.GetFiles())
            { fi.CopyTo(Path.Combine(target.ToString(), fi.Name), true); }

            foreach (DirectoryInfo diSourceSubDir in source.GetDirectories())
            {
                // CreateSubdirectory leaves an existing folder as it is, so a repeated copy merges
                // into the existing tree.
                DirectoryInfo nextTargetSubDir = target.CreateSubdirectory(diSourceSubDir.Name);
                CopyAll(diSourceSubDir, nextTargetSubDir);
            }
        }

        /// <summary>
        /// Because of Conditional("DEBUG"), calls to this method are left out of builds that don't
        /// define DEBUG. It runs a pass with ExportContextTest and writes that context's
        /// GetExecutionOrder text to Export Order.log on the desktop.
        /// </summary>
        [Conditional("DEBUG")]
        private void ExportContextMethodsCallOrder(Document doc, View3D view)
        {
            var exportContext = new ExportContextTest(doc);
            CustomExporter exporter = new CustomExporter(doc, exportContext)
            {
                IncludeGeometricObjects = false,
                ShouldStopOnError = true
            };
            exporter.Export(view);
            File.WriteAllText(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "Export Order.log"),
                exportContext.GetExecutionOrder());
        }
        #endregion
    }
}
