/*
 * Drives a Revit CustomExporter over a 3D view to write a glTF model into the settings' temporary
 * folder, then turns that intermediate .gltf into the requested output. With ByElement grouping
 * one pass through ExportContextGltf is enough; other groupings first run an
 * ExportContextElementsCounter pass to collect element ids, which ExportContextGltf2 then
 * receives. When Draco or the Microsoft LOD extension is on, CreateLod reruns the export with
 * reduced-detail copies of the settings and the Microsoft toolkit merges the results into one
 * .glb. Otherwise glTFLoader packs a .glb, or the temporary folder is copied beside a .gltf
 * output. The public export methods differ in whether they take a selection and in how they
 * finish.
 */
using System;
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.IO;
using GltfPluginsData.GltfExporterAPI;
using GltfPluginsData.GltfExporterAPI.MsToolkit;

namespace TELSALIA.Revit.GltfExporterAPI
{
    public sealed class GltfExporter
    {
        public GltfExportSettings Settings { get; }

        /// <summary>
        /// The settings object is held by reference, so changes made during an export, such as the
        /// LOD flag turned off after a failure, show on the caller's object and carry into later
        /// exports.
        /// </summary>
        public GltfExporter(GltfExportSettings settings)
        {
            if (settings == null)
                throw new ArgumentNullException("settings","Parameter can't be null.");

            Settings = settings;
        }

        /// <summary>
        /// Runs one full export into Settings.OutputFilePath. Both doc and view must be non-null.
        /// The temporary folder is left on disk afterwards.
        /// </summary>
        public void Export(Document doc, View3D view)
        {
            if (view == null || doc == null)
                throw new ArgumentNullException("doc, view", "Neither of parameters can be null.");

            // Stays null under ByElement grouping, where CreateLod builds ExportContextGltf and
            // never reads it.
            List<string> elementIds = null;

            IExportContext context;
            if (Settings.MeshGrouping == GroupMeshes.ByElement)
            {
                context = new ExportContextGltf(doc, Settings);
            }
            else
            {
                var elementsCounter = new ExportContextElementsCounter(doc);
                // The counting pass does not stop on errors, so one failing element does not keep
                // the rest from being listed; the writing pass below stops on the first error.
                new CustomExporter(doc, elementsCounter ) { IncludeGeometricObjects = false, ShouldStopOnError = false }.Export(view);
                elementIds = elementsCounter.Elements;
                context = new ExportContextGltf2(doc, elementIds, Settings);
            }

            new CustomExporter(doc, context) { IncludeGeometricObjects = false, ShouldStopOnError = true }.Export(view);

            // The Draco and LOD setters switch OutputFilePath to .glb, so on this branch the
            // toolkit writes a .glb output.
            if (Settings.ApplyMicrosoftLodExtension || Settings.ApplyDracoCompression)
            {
                using (MicrosoftGltfToolkit tookit = new MicrosoftGltfToolkit())
                {
                    string middleLodFileName = string.Empty, lowLodFileName = string.Empty;
                    if (Settings.ApplyMicrosoftLodExtension)
                    {
                        try
                        {
                            // The copies take LevelOfDetail / 3 * 2 and LevelOfDetail / 3 with
                            // integer division, so the default of 6 gives 4 for the middle file
                            // and 2 for the low one. Each copy targets a LOD1 or LOD2 folder
                            // beside the output.
                            middleLodFileName = CreateLod(Settings.GetMiddleQualitySettings(), doc, view, elementIds);
                            lowLodFileName = CreateLod(Settings.GetLowQualitySettings(), doc, view, elementIds);
                        }
                        catch (Exception)
                        {

                            // A failure in either LOD pass turns LOD off; the setter only stores
                            // false. A middle path obtained before a low-pass failure is still
                            // handed to the toolkit, together with an empty low path.
                            Settings.ApplyMicrosoftLodExtension = false;
                        }
                    }                    

                    // Reads the main pass's intermediate .gltf from the temporary folder. Empty
                    // strings reach the toolkit when LOD is off or has failed.
                    tookit.ConvertToGlb(Settings.TemporaryGltfFilePath, Settings.OutputFilePath,
                        Settings.ApplyDracoCompression, middleLodFileName, lowLodFileName);
                }
            }

            // Packs only when the toolkit step did not run, so its output is not overwritten.
            else if (Settings.ExportAsGlb)
            {
                // Packs the intermediate .gltf into the single .glb at OutputFilePath; the return
                // skips the folder copy below.
                glTFLoader.Interface.Pack(Settings.TemporaryGltfFilePath, Settings.OutputFilePath);

                return;
            }

            // For a .gltf output the temporary folder, with its buffers and textures, is copied
            // next to OutputFilePath; the toolkit has already written its .glb there.
            DirectoryInfo sourceDirectory = new DirectoryInfo(Settings.TemporaryFolder);
            DirectoryInfo destinationDirectory = new DirectoryInfo(Settings.OutputDirectoryPath);
            if (!Settings.ExportAsGlb)
                CopyAll(sourceDirectory, destinationDirectory);
        }

        /// <summary>
        /// Repeats the export with a reduced-detail copy of the settings. It reuses the element ids
        /// from the main counting pass instead of counting again, and it returns the copy's
        /// intermediate .gltf path for the toolkit.
        /// </summary>
        private string CreateLod(GltfExportSettings settings, Document doc, View3D view, List<string> elementIds)
        {
            IExportContext context;
            if (settings.MeshGrouping == GroupMeshes.ByElement)
            {
                context = new ExportContextGltf(doc, settings);
            }
            else context = new ExportContextGltf2(doc, elementIds, settings);

            new CustomExporter(doc, context) { IncludeGeometricObjects = false, ShouldStopOnError = true }.Export(view);

            // Removes the copy's own output folder, LOD1 or LOD2 under the output directory.
            // Directory.Delete without the recursive flag throws for a folder that is not empty.
            // Any exception from here or from the pass reaches the caller's catch.
            Directory.Delete(settings.OutputDirectoryPath);

            return settings.TemporaryGltfFilePath;
        }

        /// <summary>
        /// Recursively copies every file and subfolder of source into target. It returns at once
        /// when both name the same folder, compared ignoring case as Windows paths are.
        /// </summary>
        private void CopyAll(DirectoryInfo source, DirectoryInfo target)
        {
            if (source.FullName.ToLower() == target.FullName.ToLower())
            {
                return;
            }

            // Check if the target directory exists, if not, create it.
            if (Directory.Exists(target.FullName) == false)
            {
                Directory.CreateDirectory(target.FullName);
            }

            // Copy each file into it's new directory.
            foreach (FileInfo fi in source.GetFiles())
            {
                // Overwrite is true, so a rerun into the same folder replaces earlier files of the
                // same name.
                fi.CopyTo(Path.Combine(target.ToString(), fi.Name), true);
            }

            // Copy each subdirectory using recursion.
            foreach (DirectoryInfo diSourceSubDir in source.GetDirectories())
            {
                // CreateSubdirectory also returns a folder that already exists, so nested copies
                // merge into existing trees.
                DirectoryInfo nextTargetSubDir =
                    target.CreateSubdirectory(diSourceSubDir.Name);
                CopyAll(diSourceSubDir, nextTargetSubDir);
            }
        }

        /// <summary>
        /// Runs a pass with ExportContextTest and writes its GetExecutionOrder text to "Export
        /// Order.log" on the desktop, replacing any earlier log. It writes no glTF output.
        /// </summary>
        private void ExportContextMethodsCallOrder(Document doc, View3D view)
        {
            var context = new ExportContextTest(doc);
            new CustomExporter(doc, context) { IncludeGeometricObjects = false, ShouldStopOnError = true }.Export(view);

            System.IO.File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "Export Order.log"), context.GetExecutionOrder());
        }

        /// <summary>
        /// Can pass a selection of element ids to ExportContextGltf2, and finishes through
        /// WriteOutput, which also deletes the temporary folder. The selection is ignored under
        /// ByElement grouping, where ExportContextGltf is used.
        /// </summary>
        public void Export3(Document doc, View3D view, List<ElementId> elementsToExport = null)
        {
            if (view == null || doc == null)
                throw new ArgumentNullException("doc, view", "Neither of parameters can be null.");

            List<string> elementIds = null;

            IExportContext context;
            if (Settings.MeshGrouping == GroupMeshes.ByElement)
            {
                context = new ExportContextGltf(doc, Settings);
            }
            else
            {
                if (elementIds == null)
                {
                    var elementsCounter = new ExportContextElementsCounter(doc);
                    new CustomExporter(doc, elementsCounter) { IncludeGeometricObjects = false, ShouldStopOnError = false }.Export(view);
                    elementIds = elementsCounter.Elements;
                }
                context = new ExportContextGltf2(doc, elementIds, Settings);
                (context as ExportContextGltf2).SelectedIdsToExport = elementsToExport;
            }


            new CustomExporter(doc, context) { IncludeGeometricObjects = false, ShouldStopOnError = true  }.Export(view);

            // Passes the counted ids on so that the LOD passes in WriteOutput use the same element
            // list.
            WriteOutput(doc, view, elementIds);
        }

        /// <summary>
        /// After a pass into the temporary folder: builds the .glb through the toolkit for Draco or LOD,
        /// else packs a .glb output, copies a .gltf result with its folder next to OutputFilePath, then
        /// removes the temporary folder.
        /// </summary>
        internal void WriteOutput(Document doc, View3D view, List<string> elementIds)
        {
            if (Settings.ApplyMicrosoftLodExtension || Settings.ApplyDracoCompression)
            {
                using (MicrosoftGltfToolkit tookit = new MicrosoftGltfToolkit())
                {
                    string middleLodFileName = string.Empty, lowLodFileName = string.Empty;
                    if (Settings.ApplyMicrosoftLodExtension)
                    {
                        try
                        {
                            middleLodFileName = CreateLod(Settings.GetMiddleQualitySettings(), doc, view, elementIds);
                            lowLodFileName = CreateLod(Settings.GetLowQualitySettings(), doc, view, elementIds);
                        }
                        catch (Exception)
                        {

                            Settings.ApplyMicrosoftLodExtension = false;
                        }
                    }

                    tookit.ConvertToGlb(Settings.TemporaryGltfFilePath, Settings.OutputFilePath,
                        Settings.ApplyDracoCompression, middleLodFileName, lowLodFileName);
                }
            }
            else if (Settings.ExportAsGlb)
                glTFLoader.Interface.Pack(Settings.TemporaryGltfFilePath, Settings.OutputFilePath);

            // Checked after the toolkit step, whose flag setters already made OutputFilePath a
            // .glb, so only a plain .gltf export is copied.
            if (!Settings.ExportAsGlb)
            {
                DirectoryInfo sourceDirectory = new DirectoryInfo(Settings.TemporaryFolder);
                DirectoryInfo destinationDirectory = new DirectoryInfo(Settings.OutputDirectoryPath);

                CopyAll(sourceDirectory, destinationDirectory);
            }

            // Deletes the whole temporary tree once the output is written. An exception thrown
            // earlier in this method skips this step.
            if (Directory.Exists(Settings.TemporaryFolder))
                Directory.Delete(Settings.TemporaryFolder, true);
        }

        /// <summary>
        /// Runs the same passes as Export3 but finishes inline: the toolkit output, a packed .glb,
        /// or, only when the toolkit did not run, a copy of the temporary folder for .gltf. The
        /// temporary folder is kept.
        /// </summary>
        public void Export4(Document doc, View3D view, List<ElementId> elementsToExport = null)
        {
            if (view == null || doc == null)
                throw new ArgumentNullException("doc, view", "Neither of parameters can be null.");

            List<string> elementIds = null;

            IExportContext context;
            if (Settings.MeshGrouping == GroupMeshes.ByElement)
            {
                context = new ExportContextGltf(doc, Settings);
            }
            else
            {
                var elementsCounter = new ExportContextElementsCounter(doc);
                new CustomExporter(doc, elementsCounter) { IncludeGeometricObjects = false, ShouldStopOnError = false }.Export(view);
                elementIds = elementsCounter.Elements;

                context = new ExportContextGltf2(doc, elementIds, Settings);
                (context as ExportContextGltf2).SelectedIdsToExport = elementsToExport;
            }

            new CustomExporter(doc, context) { IncludeGeometricObjects = false, ShouldStopOnError = true }.Export(view);

            if (Settings.ApplyMicrosoftLodExtension || Settings.ApplyDracoCompression)
            {
                using (MicrosoftGltfToolkit tookit = new MicrosoftGltfToolkit())
                {
                    string middleLodFileName = string.Empty, lowLodFileName = string.Empty;
                    if (Settings.ApplyMicrosoftLodExtension)
                    {
                        try
                        {
                            middleLodFileName = CreateLod(Settings.GetMiddleQualitySettings(), doc, view, elementIds);
                            lowLodFileName = CreateLod(Settings.GetLowQualitySettings(), doc, view, elementIds);
                        }
                        catch (Exception)
                        {

                            Settings.ApplyMicrosoftLodExtension = false;
                        }
                    }

                    tookit.ConvertToGlb(Settings.TemporaryGltfFilePath, Settings.OutputFilePath,
                        Settings.ApplyDracoCompression, middleLodFileName, lowLodFileName);
                }
            }
            else
            {
                if (Settings.ExportAsGlb)
                {
                    glTFLoader.Interface.Pack(Settings.TemporaryGltfFilePath, Settings.OutputFilePath);

                    return;
                }

                DirectoryInfo sourceDirectory = new DirectoryInfo(Settings.TemporaryFolder);
                DirectoryInfo destinationDirectory = new DirectoryInfo(Settings.OutputDirectoryPath);

                CopyAll(sourceDirectory, destinationDirectory);
            }
        }

        /// <summary>
        /// Works like Export4, except that a .gltf result is copied beside OutputFilePath only when
        /// copyFiles is true. With the default of false, the result stays only in
        /// Settings.TemporaryFolder, which is kept.
        /// </summary>
        public void Export5(Document doc, View3D view, List<ElementId> elementsToExport = null, bool copyFiles = false)
        {
            if (view == null || doc == null)
                throw new ArgumentNullException("doc, view", "Neither of parameters can be null.");

            List<string> elementIds = null;

            IExportContext context;
            if (Settings.MeshGrouping == GroupMeshes.ByElement)
            {
                context = new ExportContextGltf(doc, Settings);
            }
            else
            {
                var elementsCounter = new ExportContextElementsCounter(doc);
                new CustomExporter(doc, elementsCounter) { IncludeGeometricObjects = false, ShouldStopOnError = false }.Export(view);
                elementIds = elementsCounter.Elements;

                context = new ExportContextGltf2(doc, elementIds, Settings);
                (context as ExportContextGltf2).SelectedIdsToExport = elementsToExport;
            }

            new CustomExporter(doc, context) { IncludeGeometricObjects = false, ShouldStopOnError = true }.Export(view);

            if (Settings.ApplyMicrosoftLodExtension || Settings.ApplyDracoCompression)
            {
                using (MicrosoftGltfToolkit tookit = new MicrosoftGltfToolkit())
                {
                    string middleLodFileName = string.Empty, lowLodFileName = string.Empty;
                    if (Settings.ApplyMicrosoftLodExtension)
                    {
                        try
                        {
                            middleLodFileName = CreateLod(Settings.GetMiddleQualitySettings(), doc, view, elementIds);
                            lowLodFileName = CreateLod(Settings.GetLowQualitySettings(), doc, view, elementIds);
                        }
                        catch (Exception)
                        {

                            Settings.ApplyMicrosoftLodExtension = false;
                        }
                    }

                    tookit.ConvertToGlb(Settings.TemporaryGltfFilePath, Settings.OutputFilePath,
                        Settings.ApplyDracoCompression, middleLodFileName, lowLodFileName);
                }
            }
            else
            {
                if (Settings.ExportAsGlb)
                {
                    glTFLoader.Interface.Pack(Settings.TemporaryGltfFilePath, Settings.OutputFilePath);

                    return;
                }

                if (copyFiles)
                {
                    DirectoryInfo sourceDirectory = new DirectoryInfo(Settings.TemporaryFolder);
                    DirectoryInfo destinationDirectory = new DirectoryInfo(Settings.OutputDirectoryPath);

                    CopyAll(sourceDirectory, destinationDirectory);
                }  
            }
        }
    }
}
