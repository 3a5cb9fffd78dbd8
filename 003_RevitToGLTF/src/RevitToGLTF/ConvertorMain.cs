/*
 * Exports a Revit 3D view to glTF plus JSON files written next to the output path. A whole-view
 * export runs Revit's CustomExporter with glTFExportContextV3 and then writes room,
 * element-property and project-property JSON. A per-type export first collects the requested
 * family instances and groups those of one family symbol whose listed parameters and materials
 * match. It writes one glTF and one preview JPEG per group from the group's first instance. It
 * then runs the whole-view export again with the grouped instances excluded, so everything else
 * lands in the main file. When an OptWindow is given, its content is swapped for a progress view
 * during export and put back afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using System.IO;
using System.Windows.Data;
using System.Globalization;
using System.Collections;
using System.Windows.Media;
using System.Windows.Controls;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Architecture;
using System.Diagnostics;
using RevitExportV3;
using RevitExportV3.ExportGLTF;
using RevitExportV3.ExportUtils;
using System.Windows;
using Newtonsoft.Json;
using CommomHelper;


namespace RevitToGLTF
{
    /// <summary>
    /// Tree node for family data; Childrens starts as an empty list so child nodes can be appended
    /// without a null check.
    /// </summary>
    public class FamilyTreeJson
    {
        public string Title;
        public RvtToObj.RevitUtil.ECosTreeNodeType DataType;
        public List<int> ElementIds;
        public List<FamilyTreeJson> Childrens = new List<FamilyTreeJson>();
    }

    public class IDisplayTextConverter : IValueConverter
    {
        #region IValueConverter 成员

        /// <summary>
        /// Ignores its input and returns the same fixed text for every value.
        /// </summary>
        object IValueConverter.Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return "未知";
        }
        /// <summary>
        /// One-way converter: converting back always yields an empty string.
        /// </summary>
        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return "";
        }
        #endregion
    }


    public class IModelViewTextConverter : IValueConverter
    {
        #region IValueConverter 成员

        /// <summary>
        /// Shows an RvtView as model name and view name joined by a hyphen, e.g. model "A" and view
        /// "3D" give "A-3D"; any other value, including null, gets the same fixed text the other
        /// converter returns.
        /// </summary>
        object IValueConverter.Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            //获取外部传递过来的参并进行详细构造
            RevitToSbmx.RvtView temp = value as RevitToSbmx.RvtView;

            if (temp != null)
            {
                return temp.ModelName + "-" + temp.ViewName;
            }
            return "未知";
        }
        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return "";
        }
        #endregion
    }

    public class ConvertorMain
    {
        #region 整族导出
        /// <summary>
        /// 基于view进行导出
        /// </summary>
        /// <param name="outputGltfFilePath"></param>
        /// <param name="setting"></param>
        /// <param name="view3D"></param>
        internal void ConvertForWholeV3(Document doc2, string outputGltfFilePath, ExportGLTFSettingV3 setting, View3D view3D, List<ElementId> idsNotToExport = null, OptWindow mainWindow = null)
        {
            // Whole-view export: when idsNotToExport is null it is a standalone run that also
            // writes room, extras and project JSON; a list means it is the remaining-model pass of
            // the per-type export.
            WriteHelper.Log("主进程ID为：" + System.Diagnostics.Process.GetCurrentProcess().Id, "info");
            if (doc2 == null)
            {
                WriteHelper.Log("document为空", "error");
                return;
            }
            //创建gltf文件
            #region 显示进度条
            ExportProgress ep = null;
            object tempContent = mainWindow?.Content;
            // The number of non-type elements visible in the view is the progress total.
            int modelCount = new FilteredElementCollector(doc2, view3D.Id).WhereElementIsNotElementType().Count();
            // The window's current content is kept in tempContent and put back after the JSON is
            // written, so callers see their own view again.
            if (mainWindow != null)
            {
                ep = new ExportProgress(modelCount);
                mainWindow.Content = ep.Content;
                mainWindow.Height = 240;
                mainWindow.Width = 550;
            }
            #endregion
            // The context receives idsNotToExport so instances already written as separate
            // per-type glTF files are not exported twice.
            glTFExportContextV3 glTFExportContext = new glTFExportContextV3(doc2, view3D, outputGltfFilePath, ep, setting, idsNotToExport);
            try
            {
                CustomExporter customExporter = new CustomExporter(doc2, glTFExportContext);
                customExporter.IncludeGeometricObjects = false;
                // An exporter error stops the export; the catch below only logs it, and the JSON
                // steps still run with whatever properties the context gathered.
                customExporter.ShouldStopOnError = true;
                customExporter.Export(view3D);
            }
            catch (Exception e)
            {
                WriteHelper.Log(e.Message + e.StackTrace, "error");
            }
            // Per-element property records gathered by the context during Export, so they are read
            // only after Export returns.
            List<JsonComponentsV3> elementJsonInfo = glTFExportContext.BimPropertiesJsons;//基于FileName产生的gltf文件列表，具体见JsonComponents类
                                                                                          //导出json(房间)
                                                                                          //输出自定义构件json
            if (idsNotToExport == null)
            {
                if (setting.ExportRoom)
                    RevitHelper.ExportRoomJson(doc2, outputGltfFilePath, view3D);
                if (setting.ExportExtras)
                    RevitHelper.ExportElemPropertiesJsonV3(outputGltfFilePath, elementJsonInfo);//导出扩展属性（材质颜色）的json
                                                                                                //导出项目属性json
                JsonComponents jc = RevitHelper.Convert2GLTFProperties(RevitHelper.GetBasePointDocument(doc2), true, view3D);
                List<JsonComponents> jsonComponents = new List<JsonComponents>() {
            jc
        };
                jsonComponents.FirstOrDefault().properties.Add("经度", setting.Longitude.ToString());
                jsonComponents.FirstOrDefault().properties.Add("纬度", setting.Latitude.ToString());
                jsonComponents.FirstOrDefault().properties.Add("高程2", setting.Altitude.ToString());
                jsonComponents.FirstOrDefault().properties.Add("方向", setting.Rotate.ToString());
                RevitHelper.ExportElemPropertiesJson(outputGltfFilePath, jsonComponents, "-ProjectProperties");
            }
            else{
                // Remaining-model pass: only the properties of elements left in the main file are
                // written, under "-RestProperties"; room and project JSON are left to the caller.
                RevitHelper.ExportElemPropertiesJsonV3(outputGltfFilePath, elementJsonInfo, "-RestProperties");
            }
            if (mainWindow != null) mainWindow.Content = tempContent;
        }
        #endregion
        #region 按族类型导出
        /// <summary>
        /// （仅限gltf格式）
        /// 按照族类型进行导出
        /// </summary>
        /// <param name="setting"></param>
        /// <param name="view3D"></param>
        internal void ConvertForSymbolsV3(Document doc2, string gltfFilePath, ExportGLTFSettingV3 setting, View3D view3D, List<int> idsToExport, OptWindow mainWindow = null)
        {
            // Per-type export: the steps below run in this order: collect instances, build the
            // per-type parameter lists, group, export one glTF per group, export the rest of the
            // model, then write the JSON.
            WriteHelper.Log("主进程ID为：" + System.Diagnostics.Process.GetCurrentProcess().Id, "info");
            List<JsonComponents> jcs = new List<JsonComponents>();
            List<ExportedElement> instancesToExport = new List<ExportedElement>();
            // Only instances whose ids are in idsToExport and that are model elements of the view
            // are kept; TypeId starts as the family symbol id.
            List<Element> modelElementInDocument = RvtToObj.RevitUtil.ElementJudgment.GetModelElementInDocument(doc2, view3D).ToList();
            //筛选出FamilySymbol和modelElementInDocument的交集
            RevitHelper.GetFamilyInstances(doc2, modelElementInDocument, idsToExport).ForEach(e =>
            {
                instancesToExport.Add(new ExportedElement()
                {
                    Instance = e,
                    TypeId = e.Symbol.Id.IntegerValue.ToString(),
                    IsMirrored = e.Mirrored,
                });
            });
            //修改生成所有属性的字典，剔除包含"材质贴图"的参数
            List<Element> allElements = RevitHelper.GetModelElementInDocument(doc2, view3D, false).ToList();
            // Maps a type id to the parameter names that decide whether two instances of that type
            // share geometry; it is built from the first instance of each type met.
            Dictionary<string, List<string>> typePamraNamesDic = new Dictionary<string, List<string>>();
            foreach (Element elem in allElements)
            {
                // Elements that are not instances chosen for export are skipped, so jcs holds
                // properties only for the chosen instances.
                if (!instancesToExport.Any(a => a.Instance.Id.IntegerValue == elem.Id.IntegerValue))
                {
                    continue;
                }
                jcs.Add(RevitHelper.Convert2GLTFProperties(elem, true, view3D));
                if (!typePamraNamesDic.Keys.Any(s => s == elem.GetTypeId().IntegerValue.ToString()))
                {
                    // The first name is a marker that IsGeoParamAllSame reads as "compare material
                    // ids" rather than as a parameter name.
                    List<string> typePamraNames = new List<string>() { "材质贴图" };
                    foreach (Parameter param in elem.GetOrderedParameters().ToList())
                    {
                        // Parameters are picked by their group's display label: the dimensions
                        // group always, and the two data groups only when SeperateByData is off,
                        // so turning it on compares fewer parameters and merges more instances.
                        string label = LabelUtils.GetLabelFor(param.Definition.ParameterGroup);
                        if (label == "尺寸标注" && !typePamraNames.Contains(param.Definition.Name))
                            typePamraNames.Add(param.Definition.Name);
                        else if (!setting.SeperateByData && label == "标识数据" && !typePamraNames.Contains(param.Definition.Name))
                            typePamraNames.Add(param.Definition.Name);
                        else if (!setting.SeperateByData && label == "数据" && !typePamraNames.Contains(param.Definition.Name))
                            typePamraNames.Add(param.Definition.Name);
                    }
                    typePamraNamesDic.Add(elem.GetTypeId().IntegerValue.ToString(), typePamraNames);
                }
            }
            int cnt = 0;
            #region 显示进度条
            ExportProgress ep = null;
            object tempContent = mainWindow?.Content;
            // After grouping, each entry is one exported geometry: either the first instance of a
            // symbol or a variant keyed by its own element id, so grouping by TypeId gives one
            // group per entry.
            List<ExportedElement> SymbolsData = GroupByChicunBiaozhu2(doc2, instancesToExport, typePamraNamesDic);
            var SymbolsGro = SymbolsData.GroupBy(s => s.TypeId);
            if (mainWindow != null)
            {
                // Progress counts groups (one glTF each), not elements.
                ep = new ExportProgress(SymbolsGro.Count());
                mainWindow.Content = ep.Content;
                mainWindow.Height = 240;
                mainWindow.Width = 550;
            }
            #endregion
            // The grouping is buffered by LINQ when the loop starts, so removing entries from
            // SymbolsData inside the loop does not disturb it.
            foreach (var group in SymbolsGro)
            {
                cnt++;
                // File name is the group key plus an optional mirrored suffix, e.g. key "12345"
                // with a mirrored first instance gives "12345_Mirrored.gltf" in the output folder.
                string gltfName = group.FirstOrDefault().IsMirrored ? group.Key + "_Mirrored.gltf" : group.Key + ".gltf";
                string gltfPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(gltfFilePath), gltfName);
                // The preview JPEG goes to a "PreviewImage" subfolder named by the key alone; it
                // is written before the try, so only a failed glTF export leads to the fallback
                // below.
                ExportPreview(doc2, group.FirstOrDefault().Instance, Path.Combine(Path.GetDirectoryName(gltfFilePath) + "\\PreviewImage", group.Key + ".jpeg"));
                List<JsonComponents> jcs2 = new List<JsonComponents>();

                try
                {
                    // Only the group's first instance is exported; the other instances reuse this
                    // file through the SameGeoIds list.
                    CreatGLTFForInstanceSymbolV3(doc2, gltfPath, view3D, setting, new List<FamilyInstance>() { group.FirstOrDefault().Instance }, ep, cnt);
                }
                catch (Exception e)
                {
                    WriteHelper.Log(e.Message, "error");
                    // The group's instances go to the remaining-model export instead, and out of
                    // the symbol JSON.
                    var failedIds = group.SelectMany(s => s.SameGeoIds).ToList();
                    // SameGeoIds hold instance ids as strings, so ids are compared as strings.
                    instancesToExport.RemoveAll(s => failedIds.Contains(s.Instance.Id.IntegerValue.ToString()));
                    jcs.RemoveAll(j => failedIds.Contains(j.revitId));
                    SymbolsData.RemoveAll(s => group.Contains(s));
                    continue;
                }
            }
            //导出剩余模型
            ConvertForWholeV3(doc2, gltfFilePath, setting, view3D, idsNotToExport:instancesToExport.Select(s=>s.Instance.Id).ToList(), mainWindow);
            //导出房间json
            if (setting.ExportRoom)
                RevitHelper.ExportRoomJson(doc2, gltfFilePath, view3D);
            //导出未单体化构件参数
            RevitHelper.ExportElemPropertiesJson(gltfFilePath, jcs, "-SymbolProperties");
            // The remaining-model pass has run by now, with only successfully grouped instances
            // excluded. Because it got a non-null list, it wrote only "-RestProperties" and put
            // back this method's progress view, so room and project JSON are written here.
            // SymbolsData is serialized without Instance and IsMirrored, leaving each key with its
            // SameGeoIds.
            RevitHelper.ExportJson(gltfFilePath, SymbolsData, "-SameGeoIds");
            //导出项目属性json
            JsonComponents jc = RevitHelper.Convert2GLTFProperties(RevitHelper.GetBasePointDocument(doc2), true, view3D);
            List<JsonComponents> jsonComponents = new List<JsonComponents>() {
                jc
            };
            jsonComponents.FirstOrDefault().properties.Add("经度", setting.Longitude.ToString());
            jsonComponents.FirstOrDefault().properties.Add("纬度", setting.Latitude.ToString());
            jsonComponents.FirstOrDefault().properties.Add("高程2", setting.Altitude.ToString());
            jsonComponents.FirstOrDefault().properties.Add("方向", setting.Rotate.ToString());
            RevitHelper.ExportElemPropertiesJson(gltfFilePath, jsonComponents, "-ProjectProperties");
            //效果指向原页面
            if (mainWindow != null) mainWindow.Content = tempContent;
        }
        /// <summary>
        /// 基于view创建gltf文件，并输出相应json文件的类族实例
        /// </summary>
        /// <param name="filepath"></param>
        /// <param name="view3D"></param>
        /// <param name="setting"></param>
        private void CreatGLTFForInstanceSymbolV3(Document doc2, string filepath, View3D view3D, ExportGLTFSettingV3 setting, List<FamilyInstance> elems, ExportProgress progressFrm, int currentCount)
        {
            if (doc2 == null)
            {
                WriteHelper.Log("document为空", "error");
                return;
            }
            //创建gltf文件
            List<JsonComponentsV3> elementJsonInfos = new List<JsonComponentsV3>();
            // The label shows the file name without extension, which is the group key with any
            // mirrored suffix, and currentCount moves the progress bar.
            if (progressFrm != null)
                progressFrm.UpdataUI2("正在单体化，ID："+ Path.GetFileNameWithoutExtension(filepath)+"，请勿关闭软件。",currentCount);
            // The symbol context is given only the listed instances, so the glTF holds just that
            // geometry; errors are not caught here and reach the caller's fallback.
            glTFExportContextForSymbolV3 glTFExportContext = new glTFExportContextForSymbolV3(doc2, view3D, filepath, progressFrm, setting, elems);
            CustomExporter customExporter = new CustomExporter(doc2, glTFExportContext);
            customExporter.IncludeGeometricObjects = false;
            customExporter.ShouldStopOnError = true;
            customExporter.Export(view3D);
            elementJsonInfos = glTFExportContext.BimPropertiesJsons;//基于FileName产生的gltf文件列表，具体见JsonComponents类
        }
        #region 几何参数相同的构建仅导出一个gltf
        internal void ExportPreview(Document doc, FamilyInstance fi, string savePath)
        {
            FamilySymbol FamilyToExport = fi.Symbol;
            if (FamilyToExport != null)
            {
                #region 输出预览图片
                // Asks the family symbol for a 500 by 500 preview; it may return null, which is
                // only logged.
                System.Drawing.Image img = FamilyToExport.GetPreviewImage(new System.Drawing.Size(500, 500));
                if (img != null)
                {
                    System.Drawing.Bitmap b = new System.Drawing.Bitmap(img);
                    // itempImg is a separate Bitmap built from the preview, so the preview and the
                    // other copy can be disposed before the save.
                    var itempImg = new System.Drawing.Bitmap(img);
                    System.Drawing.Graphics g1 = System.Drawing.Graphics.FromImage(itempImg);
                    g1.DrawImage(b,
                                0,
                                0,
                                b.Width,
                                b.Height
                                );
                    b.Dispose();
                    g1.Dispose();
                    img.Dispose();
                    string saveDir = Path.GetDirectoryName(savePath);
                    // The PreviewImage folder is created on first use.
                    if (!Directory.Exists(saveDir))
                        Directory.CreateDirectory(saveDir);
                    itempImg.Save(savePath, System.Drawing.Imaging.ImageFormat.Jpeg);
                    itempImg.Dispose();
                }
                else
                {
                    WriteHelper.Log("无预览图:" + FamilyToExport.Name + "[" + FamilyToExport.Id + "]", "info");
                }
                #endregion
            }
        }
        /// <summary>
        /// 拆分相同构建,内存优化
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="instancesToExport"></param>
        /// <param name="typePamraNamesDic"></param>
        /// <returns></returns>
        private List<ExportedElement> GroupByChicunBiaozhu2(Document doc, List<ExportedElement> instancesToExport, Dictionary<string, List<string>> typePamraNamesDic)
        {
            // Each instance is compared only with the entries already in retList, so the result
            // depends on input order.
            List<ExportedElement> retList = new List<ExportedElement>();
            //先将构件按照类型族分组
            foreach (ExportedElement instance in instancesToExport)
            {
                // The first instance of a symbol becomes its representative as is, with its own id
                // as the first SameGeoIds entry; it is the same object held in instancesToExport.
                if (!retList.Any(s => s.TypeId == instance.TypeId))
                {
                    instance.SameGeoIds.Add(instance.Instance.Id.IntegerValue.ToString());
                    retList.Add(instance);
                    continue;
                }
                IList<Parameter> parameters = instance.Instance.GetOrderedParameters();

                // An instance whose type has no parameter list is left out of the result, so it
                // gets no glTF and no SameGeoIds entry.
                if (typePamraNamesDic.Any(s => s.Key == instance.TypeId))
                {
                    List<string> typePamraNames = typePamraNamesDic.FirstOrDefault(s => s.Key == instance.TypeId).Value;
                    // IsGeoParamAllSame rejects other symbols, so only entries of this symbol, the
                    // representative or earlier variants, can match.
                    ExportedElement foundSimilarGeometry = retList.FirstOrDefault(r => IsGeoParamAllSame(doc, r.Instance, instance.Instance, typePamraNames));
                    if (foundSimilarGeometry != null)
                        foundSimilarGeometry.SameGeoIds.Add(instance.Instance.Id.IntegerValue.ToString());
                    else
                    {
                        // A variant gets its own element id as TypeId, so it becomes its own group
                        // and file. Example: A and B of symbol 10 at width 900 give one entry "10"
                        // with [A, B]; C at width 1200 gets an entry keyed by C's id.
                        ExportedElement exportedElement = new ExportedElement()
                        {
                            Instance = instance.Instance,
                            TypeId = instance.Instance.Id.IntegerValue.ToString(),
                            IsMirrored = instance.Instance.Mirrored
                        };
                        exportedElement.SameGeoIds.Add(instance.Instance.Id.IntegerValue.ToString());
                        retList.Add(exportedElement);
                    }
                }
            }
            return retList;
        }
        private bool IsGeoParamAllSame(Document doc,
            FamilyInstance fi1, FamilyInstance fi2, List<string> geoParamNames)
        {
            // Different family symbols are never treated as the same geometry.
            if (fi1.Symbol.Id.IntegerValue != fi2.Symbol.Id.IntegerValue)
            {
                return false;
            }
            // The result is true unless a compared parameter or the material list differs; names
            // missing on either instance and names that throw are skipped.
            foreach (var paramName in geoParamNames)
            {
                try
                {
                    if (paramName == "材质贴图")
                    {
                        List<Material> Materials1 = new List<Material>();
                        // Non-paint material ids are taken first, falling back to paint materials
                        // when there are none.
                        List<ElementId> MaterialIds1 = fi1.GetMaterialIds(false).ToList();
                        if (MaterialIds1.Count == 0)
                            MaterialIds1 = fi1.GetMaterialIds(true).ToList();

                        List<ElementId> MaterialIds2 = fi2.GetMaterialIds(false).ToList();
                        if (MaterialIds2.Count == 0)
                            MaterialIds2 = fi2.GetMaterialIds(true).ToList();
                        // Material lists are compared in order, and only when both are non-empty;
                        // an empty list on either side counts as a match.
                        if (MaterialIds1.Count > 0 && MaterialIds2.Count > 0)
                        {
                            if (!MaterialIds1.SequenceEqual(MaterialIds2))
                                return false;
                        }
                        continue;
                    }
                    if (fi1.LookupParameter(paramName) != null && fi2.LookupParameter(paramName) != null)
                    {
                        // Both the formatted value and the raw string are compared after trimming,
                        // so "900 mm" and "900 mm " match; two nulls also match.
                        if (fi1.LookupParameter(paramName).AsValueString()?.Trim() != fi2.LookupParameter(paramName).AsValueString()?.Trim())
                            return false;
                        if (fi1.LookupParameter(paramName).AsString()?.Trim() != fi2.LookupParameter(paramName).AsString()?.Trim())
                            return false;
                    }
                }
                catch (Exception)
                {
                    continue;
                }
            }
            return true;
        }

        /// <summary>
        /// Like IsGeoParamAllSame but compares only the trimmed formatted values and has no
        /// material-marker handling.
        /// </summary>
        private bool IsMaterialAllSame(FamilyInstance fi1,
           FamilyInstance fi2, List<string> geoParamNames)
        {
            if (fi1.Symbol.Id.IntegerValue != fi2.Symbol.Id.IntegerValue)
            {
                return false;
            }
            foreach (var paramName in geoParamNames)
            {
                try
                {
                    if (fi1.LookupParameter(paramName) != null && fi2.LookupParameter(paramName) != null)
                        if (fi1.LookupParameter(paramName).AsValueString()?.Trim() != fi2.LookupParameter(paramName).AsValueString()?.Trim())
                            return false;
                }
                catch (Exception)
                {

                    continue;
                }
            }
            return true;
        }

        /// <summary>
        /// 根据和重要参数是否相同将构件划分为不同的族类型
        /// 仅标准族
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="instancesToExport"></param>
        /// <returns></returns>
        private List<ExportedElement> GroupByChicunBiaozhu(Document doc, List<ExportedElement> instancesToExport)
        {
            // Older grouping: names come from the current instance's dimension-group parameters, a
            // match is just not added, and no SameGeoIds are recorded.
            List<ExportedElement> retList = new List<ExportedElement>();
            //先将构件按照类型进行分组
            foreach (ExportedElement instance in instancesToExport)
            {
                if (!retList.Any(s => s.TypeId == instance.TypeId))
                {
                    retList.Add(instance);
                    continue;
                }
                IList<Parameter> parameters = instance.Instance.GetOrderedParameters();
                List<string> typePamraNames = new List<string>();
                foreach (var param in parameters)
                {
                    string label = LabelUtils.GetLabelFor(param.Definition.ParameterGroup);
                    if (label == "尺寸标注" && !typePamraNames.Contains(label))
                        typePamraNames.Add(param.Definition.Name);
                }
                ExportedElement foundSimilarGeometry = retList.FirstOrDefault(r => IsGeoParamAllSame(doc, r.Instance, instance.Instance, typePamraNames));
                // Unmatched instances become new entries keyed by their own element id.
                if (foundSimilarGeometry == null)
                    retList.Add(new ExportedElement()
                    {
                        Instance = instance.Instance,
                        TypeId = instance.Instance.Id.IntegerValue.ToString(),
                        IsMirrored = instance.Instance.Mirrored
                    });
            }
            return retList;
        }
        #endregion
        #endregion

        /// <summary>
        /// One exported geometry and the instances that share it; only TypeId and SameGeoIds reach
        /// the "-SameGeoIds" JSON.
        /// </summary>
        private class ExportedElement
        {
            [JsonIgnore]
            public FamilyInstance Instance;
            /// <summary>
            /// Family symbol id for a symbol's first instance, or the instance's own id for a
            /// variant; it is also the glTF and preview file name.
            /// </summary>
            public string TypeId;
            [JsonIgnore]
            public bool IsMirrored = false;
            /// <summary>
            /// Element ids as strings, the representative's own id first when built by
            /// GroupByChicunBiaozhu2.
            /// </summary>
            public List<string> SameGeoIds = new List<string>();
        }
    }
}
