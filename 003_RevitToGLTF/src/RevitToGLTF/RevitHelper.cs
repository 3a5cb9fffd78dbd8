/*
 * Exports Revit data to JSON files placed next to a glTF output path, and gathers the element,
 * room and view data that the export needs. Room export collects room boundaries and parameter
 * dictionaries and writes one "-Rooms.json" file. The property exporters wrap a component list in
 * an objects wrapper, or serialize a plain list, and write it with a chosen or default suffix.
 * Convert2GLTFProperties shares the static hostIds map across calls, so the order in which
 * elements are converted decides whether subcomponents find their host. The remaining helpers pick
 * or create a 3D view, search linked documents, and test points against a section box.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using RevitExportV3.ExportUtils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static RevitExportV3.ExportUtils.Utils;
using CommomHelper;
using RvtToObj.RevitUtil;
using RevitToGLTF.glTFUtil;

namespace RevitToGLTF
{
    /// <summary>
    /// Holds only static helpers apart from GetRoomCurves, which is an instance method and so needs
    /// an instance of this class to be called.
    /// </summary>
    class RevitHelper
    {
        /// <summary>
        /// Writes nothing unless at least one room yields boundary points; each room that does is
        /// wrapped in its own MainJson holding a single component, so the file holds a JSON array
        /// with one wrapper per room.
        /// </summary>
        public static void ExportRoomJson(Document doc, string filepath,View view)
        {
            // The category filter can return elements that are not Room objects, and the type test
            // keeps only actual Room instances for the cast in CurvesToArray.
            var rooms = new FilteredElementCollector(doc)
                  .OfCategory(BuiltInCategory.OST_Rooms).Where(x => x is Room);
            if (rooms != null && rooms.Count() > 0)
            {
                var retList = new List<MainJson>();
                foreach (var room in rooms)
                {
                    try
                    {
                        // The view-specific box is tried first, and the model box is the fallback;
                        // a room with neither box is skipped.
                        var bbox=room.get_BoundingBox(view);
                        if (bbox == null) bbox = room.get_BoundingBox(null);
                        if (bbox == null) continue;
                        // When the view's section box is on, a room is kept only if the centre of
                        // its box lies inside that section box, so a room that is partly cut still
                        // counts when its midpoint is inside. Any exception for one room,
                        // including one raised here, is swallowed and only that room is lost.
                        if ((view as View3D).IsSectionBoxActive)
                        {
                            if (!IsPointInBox((bbox.Max + bbox.Min) / 2, (view as View3D)?.GetSectionBox())) continue;
                        }
                        // Boundary points come from the room's finish-face boundary as a flat x,
                        // y, z list; a room without boundary segments yields an empty array and is
                        // skipped.
                        var pts = CurvesToArray(room as Room);
                        if (pts != null && pts.Count() > 0)
                        {
                            var max = room.get_BoundingBox(view)?.Max;
                            var min = room.get_BoundingBox(view)?.Min;
                            var retData = new RoomJsonComponents();
                            retData.name = room.Name;
                            retData.uuid = room.UniqueId;
                            retData.revitId = room.Id.ToString();
                            // Passing true means the room type's parameters are merged in after
                            // the room's own parameters.
                            retData.properties = GetGLTFProperties(room, true, view);
                            retData.Boundary = pts;
                            MainJson mainJson = new MainJson();
                            JsonObjects jsonObjects = new JsonObjects();
                            jsonObjects.components = new List<JsonComponents>() { retData };
                            mainJson.objects = jsonObjects;
                            retList.Add(mainJson);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                if (retList.Count > 0)
                {
                    // With null values ignored, unset fields such as a missing name are left out
                    // of the JSON entirely instead of being written as null.
                    var json = Newtonsoft.Json.JsonConvert.SerializeObject(retList,
                    new JsonSerializerSettings() { Formatting = Newtonsoft.Json.Formatting.None, NullValueHandling = NullValueHandling.Ignore });
                    // The output sits beside the given file with the suffix added to its base
                    // name; for example, "C:\out\model.gltf" becomes "C:\out\model-Rooms.json". An
                    // existing file of that name is overwritten.
                    var RoomJsonPath = Path.Combine(Path.GetDirectoryName(filepath), Path.GetFileNameWithoutExtension(filepath) + "-Rooms.json");
                    File.WriteAllText(RoomJsonPath, json);
                }
            }
        }
        /// <summary>
        /// Wraps the given components in a MainJson under objects.components and writes them as one
        /// compact JSON line.
        /// </summary>
        public static void ExportElemPropertiesJson(string filepath, List<JsonComponents> bimProperties, string fileExtension="")
        {
            glTFUtil.MainJson mainJson = new glTFUtil.MainJson();
            glTFUtil.JsonObjects jsonObjects = new glTFUtil.JsonObjects();
            jsonObjects.components = bimProperties;
            mainJson.objects = jsonObjects;
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(mainJson,
        new JsonSerializerSettings() { Formatting = Newtonsoft.Json.Formatting.None, NullValueHandling = NullValueHandling.Ignore });
            // The suffix is added before ".json" and does not replace anything; for example,
            // "model.gltf" with "-Doors" becomes "model-Doors.json", and an empty or null suffix
            // falls back to "-Properties.json".
            if (!string.IsNullOrEmpty(fileExtension))
            {
                var jsonPath = Path.Combine(Path.GetDirectoryName(filepath), Path.GetFileNameWithoutExtension(filepath) + fileExtension + ".json");
                File.WriteAllText(jsonPath, json);
            }
            else
            {
                
                var propJsonPath = Path.Combine(Path.GetDirectoryName(filepath), Path.GetFileNameWithoutExtension(filepath) + "-Properties.json");
                File.WriteAllText(propJsonPath, json);
            }
        }
        /// <summary>
        /// Does the same job as ExportElemPropertiesJson, but uses the V3 wrapper and component
        /// types, so the output shape follows those classes.
        /// </summary>
        public static void ExportElemPropertiesJsonV3(string filepath, List<RevitExportV3.ExportUtils.JsonComponentsV3> bimProperties, string fileExtension = "")
        {
            RevitExportV3.ExportUtils.MainJsonV3 mainJson = new RevitExportV3.ExportUtils.MainJsonV3();
            RevitExportV3.ExportUtils.JsonObjectsV3 jsonObjects = new RevitExportV3.ExportUtils.JsonObjectsV3();
            jsonObjects.components = bimProperties;
            mainJson.objects = jsonObjects;
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(mainJson,
        new JsonSerializerSettings() { Formatting = Newtonsoft.Json.Formatting.None, NullValueHandling = NullValueHandling.Ignore });
            if (!string.IsNullOrEmpty(fileExtension))
            {
                var jsonPath = Path.Combine(Path.GetDirectoryName(filepath), Path.GetFileNameWithoutExtension(filepath) + fileExtension + ".json");
                File.WriteAllText(jsonPath, json);
            }
            else
            {
                var propJsonPath = Path.Combine(Path.GetDirectoryName(filepath), Path.GetFileNameWithoutExtension(filepath) + "-Properties.json");
                File.WriteAllText(propJsonPath, json);
            }
        }
        /// <summary>
        /// Unlike the two exporters above, this serializes the list itself as a top-level JSON
        /// array with no objects wrapper, using the same suffix rule.
        /// </summary>
        public static void ExportJson<T>(string gltfFilePath, List<T> datas, string fileExtension = "")
        {
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(datas,
       new JsonSerializerSettings() { Formatting = Newtonsoft.Json.Formatting.None, NullValueHandling = NullValueHandling.Ignore });
            if (!string.IsNullOrEmpty(fileExtension))
            {
                var jsonPath = Path.Combine(Path.GetDirectoryName(gltfFilePath), Path.GetFileNameWithoutExtension(gltfFilePath) + fileExtension + ".json");
                File.WriteAllText(jsonPath, json);
            }
            else
            {
                var propJsonPath = Path.Combine(Path.GetDirectoryName(gltfFilePath), Path.GetFileNameWithoutExtension(gltfFilePath) + "-Properties.json");
                File.WriteAllText(propJsonPath, json);
            }
        }
        
        //Json
        public static Dictionary<int, List<int>> hostIds = new Dictionary<int, List<int>>();
        /// <summary>
        /// Fills one component from an element and records host links in the static hostIds map,
        /// which maps a family instance's integer id to the ids of its subcomponents. Because the
        /// map is never cleared here, entries pile up across calls and documents. A null element
        /// returns an empty component rather than throwing.
        /// </summary>
        public static JsonComponents Convert2GLTFProperties(Element e, bool includeType, View view)
        {
            JsonComponents typeProperty = new JsonComponents();
            if (e == null) return typeProperty;
            var name = e.Name;
            var catName = e.Category?.Name;
            typeProperty.name = e.Name;
            typeProperty.uuid = e.UniqueId;
            // get_Parameter returns null when the element has no family parameter (a room, a
            // model line), which leaves familyName null.
            typeProperty.familyName = e.get_Parameter(BuiltInParameter.ELEM_FAMILY_PARAM)
                ?.AsValueString();
            // typeName is filled with the element's own name, the same value as the name field.
            typeProperty.typeName = name;
            typeProperty.typeId = e.GetTypeId().IntegerValue;
            typeProperty.revitId = e.Id.ToString();
            typeProperty.typec = catName;
            typeProperty.type = e.GetType().Name;

            // Only a family instance that has subcomponents registers itself; calling this again
            // for the same host appends the same ids again, so that host's list can hold
            // duplicates.
            if (e is FamilyInstance fi && fi.GetSubComponentIds().Count > 0)
            {
                if (hostIds.Keys.Contains(fi.Id.IntegerValue))
                    hostIds[fi.Id.IntegerValue].AddRange(fi.GetSubComponentIds().Select(s => s.IntegerValue));
                else
                    hostIds.Add(fi.Id.IntegerValue, fi.GetSubComponentIds().Select(s => s.IntegerValue).ToList());
            }
            // A subcomponent finds its host only if the host was converted earlier. When no entry
            // matches, FirstOrDefault returns a default pair whose key is 0, so hostId becomes
            // "0".
            var hostEntry = hostIds.FirstOrDefault(f => f.Value.Any(s => s == e.Id.IntegerValue));

            typeProperty.hostId = hostEntry.Key.ToString();

            if (e.Category != null)
            {
                // The category id is cast to the BuiltInCategory enum; an id with no matching enum
                // member makes ToString print the bare number instead of a name.
                typeProperty.category = ((BuiltInCategory)e.Category.Id.IntegerValue).ToString();
            }
            // The includeType argument is not passed on; type parameters are always included here.
            typeProperty.properties = GetGLTFProperties(e, true, view);
            return typeProperty;
        }

        /// <summary>
        /// Builds a name-to-text dictionary. Fixed keys are added first, then instance parameters,
        /// then type parameters when includeType is set. When names repeat, the first entry wins,
        /// so an instance value hides a type value and a parameter named "Name" or "Category" is
        /// dropped.
        /// </summary>
        public static Dictionary<string, string> GetGLTFProperties(Element e, bool includeType, View view)
        {
            IList<Parameter> orderedParams = e.GetOrderedParameters();
            Dictionary<string, string> ret = new Dictionary<string, string>(orderedParams.Count);
            if (e.Category != null)
            {
                ret.Add("Category", e.Category.Name);
            }
            ret.Add("Name", e.Name);
            // These fixed keys are added even when their value is null; only parameter values that
            // are empty are left out below.
            ret.Add("ElementPoint", GetElementPoint(e)?.ToString());
            ret.Add("ElementRotation", GetElementRotate(e)?.ToString());
            ret.Add("Mirrored", e is FamilyInstance ? (e as FamilyInstance).Mirrored.ToString() : null);
            XYZ[] bis = GetElementBoundingBox(e, view);
            // Max comes before Min. When the element has no box in that view, both parts are null
            // and the value is just ",".
            ret.Add("BoundingBox", string.Join(",", new string[] { bis[0]?.ToString(), bis[1]?.ToString() }));//bounding box

            string name;  //Properties
            string value;
            foreach (Parameter p in orderedParams)
            {
                name = p.Definition.Name;
                if (!ret.ContainsKey(name))
                {
                    // String parameters keep their raw text, while other storage types use the
                    // display string, which includes units as formatted by Revit.
                    if (StorageType.String == p.StorageType)
                    {
                        value = p.AsString();
                    }
                    else
                    {
                        value = p.AsValueString();
                    }
                    if (!string.IsNullOrEmpty(value))
                    {
                        ret.Add(name, value);
                    }
                }
            }

            if (includeType)
            {
                //TypeDdta
                ElementId id = e.GetTypeId();
                // Elements without a type, such as some system elements, return InvalidElementId
                // and contribute no type parameters.
                if (ElementId.InvalidElementId != id)
                {
                    Document doc = e.Document;
                    Element etype = doc.GetElement(id);
                    orderedParams = etype.GetOrderedParameters();

                    foreach (Parameter p in orderedParams)
                    {
                        name = p.Definition.Name;
                        if (!ret.ContainsKey(name))
                        {
                            if (StorageType.String == p.StorageType)
                            {
                                value = p.AsString();
                            }
                            else
                            {
                                value = p.AsValueString();
                            }
                            if (!string.IsNullOrEmpty(value))
                            {
                                ret.Add(name, value);
                            }
                        }
                    }
                }
            }
            return ret;
        }
        /// <summary>
        /// 位置
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        public static XYZ GetElementPoint(Element e)
        {
            XYZ point = null;
            // Only point-based elements have a point; line-based or unlocated elements return
            // null.
            if (e.Location is LocationPoint)
            {
                point = (e.Location as LocationPoint)?.Point;
            }
            return point;
        }
        /// <summary>
        /// Returns the family instance's hand orientation as text, and null for anything else. Any
        /// exception from reading it is logged and leads to a null result.
        /// </summary>
        public static string GetElementRotate(Element e)
        {
            string rotation = null;
            if (e is FamilyInstance)
            {
                try
                {
                    rotation = (e as FamilyInstance)?.HandOrientation?.ToString();
                }
                catch (Exception ex)
                {
                    WriteHelper.Log(ex.Message + ex.StackTrace,"error");
                }
            }
            return rotation;
        }
        /// <summary>
        /// Reads the element's box in the given view, taking Max first and Min second; an element
        /// with no box in that view gives two nulls rather than an empty array.
        /// </summary>
        public static XYZ[] GetElementBoundingBox(Element e,View view)
        {
            var max = e.get_BoundingBox(view)?.Max;
            var min = e.get_BoundingBox(view)?.Min;
            return new XYZ[] { max, min };
        }
        /// <summary>
        /// 获取一个三维视图
        /// </summary>
        /// <param name="doc"></param>
        /// <returns></returns>
        public static View3D GetView3d(Document doc)
        {
            // Tries up to three sources in order: the active view if it is 3D, then the existing
            // 3D view holding the most elements, then a newly created isometric view. It returns
            // null only when all three fail.
            View3D view3D = null;
            try
            {
                view3D = doc.ActiveView as View3D;
            }
            catch
            {

            }
            if (view3D == null)
            {
                List<View3D> view3Ds = new List<View3D>();
                FilteredElementCollector elementCollector = new FilteredElementCollector(doc).OfClass(typeof(View3D));
                foreach (View3D v3 in elementCollector)
                {
                    // Only printable, non-template 3D views are candidates, and one view with a
                    // specific name is excluded.
                    if (v3.CanBePrinted && !v3.IsTemplate && v3.Name != "分析视图")
                    {
                        view3Ds.Add(v3);
                    }
                }

                //查找有模型的3D视图
                int viewIndex = 0;
                int viewIndexMax = 0;
                int count = 0;
                // A later view replaces the current pick only when its count is strictly greater,
                // so ties keep the earliest view. For example, counts 5, 8 and 8 select index 1.
                foreach (View3D v3 in view3Ds)
                {
                    FilteredElementCollector modelCollector = new FilteredElementCollector(doc, v3.Id).WhereElementIsNotElementType();
                    int v3Count = modelCollector.Count();
                    if (v3Count > count)
                    {
                        count = v3Count;
                        viewIndexMax = viewIndex;
                    }
                    viewIndex++;
                }
                if (view3Ds.Count > 0)
                {
                    view3D = view3Ds[viewIndexMax];
                }
            }

            if (view3D == null)
            {
                // The first view family type with the three-dimensional family supplies the type
                // for the new isometric view; if none exists, the result stays null.
                FilteredElementCollector viewFamilyTypes = new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.ViewFamilyType));

                foreach (Element item in viewFamilyTypes)
                {
                    Autodesk.Revit.DB.ViewFamilyType vft = (Autodesk.Revit.DB.ViewFamilyType)item;
                    if (vft.ViewFamily == Autodesk.Revit.DB.ViewFamily.ThreeDimensional)
                    {
                        //新建三维视图
                        using (Transaction transaction = new Transaction(doc))
                        {
                            // This opens its own transaction, so it can only succeed when the
                            // document can be modified and the caller has no transaction open.
                            transaction.Start("新建3D视图");
                            view3D = View3D.CreateIsometric(doc, vft.Id);
                            transaction.Commit();
                        }
                        break;
                    }
                }
            }
            return view3D;
        }

        /// <summary>
        /// Tessellates every boundary curve and flattens the points into x, y, z triples. Loops and
        /// segments are joined with no separator, and each curve's tessellation includes its end
        /// points, so shared corners appear twice. For example, two straight segments give 4
        /// points, which is 12 doubles.
        /// </summary>
        internal static double[] CurvesToArray(Room room)
        {
            List<double> doubles = new List<double>();
            List<XYZ> xyzs = new List<XYZ>();
            List<Curve> allCurves = GetRoomCurves0(room);
            foreach (var cc in allCurves)
            {
                foreach (var xyz in cc.Tessellate())
                {
                    doubles.Add(xyz.X);
                    doubles.Add(xyz.Y);
                    doubles.Add(xyz.Z);
                }
            }
            return doubles.ToArray();
        }
        internal static List<Curve> GetRoomCurves0(Room room)
        {
            List<Curve> dicPolyGon=new List<Curve>();
            // Finish measures the boundary at the wall finish faces; an unbounded or unplaced room
            // returns no segments, which gives an empty list.
            IList<IList<BoundarySegment>> boundarySegments = room.GetBoundarySegments(new SpatialElementBoundaryOptions() { SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish });
            foreach (IList<BoundarySegment> list in boundarySegments)
            {
                foreach (BoundarySegment boundarySegment in list)
                {
                    dicPolyGon.Add(boundarySegment.GetCurve());
                }
            }
            return dicPolyGon;
        }
        /// <summary>
        /// Takes the edges of the room's closed-shell faces that point straight down, using only
        /// the first edge loop of each face; a failure on one face skips just that face.
        /// </summary>
        private List<Curve> GetRoomCurves(Room curRoom)
        {
            List<Curve> roomBoundaryCurve = new List<Curve>();
            GeometryElement geomElement = curRoom.ClosedShell;
            foreach (GeometryObject gEle in geomElement)
            {
                if (gEle is Solid)
                {
                    Solid geomSolid = gEle as Solid;
                    if (geomSolid != null)
                    {
                        foreach (Face geomFace in geomSolid.Faces)
                        {
                            try
                            {
                                PlanarFace roomPlanarFace = geomFace as PlanarFace;
                                if (roomPlanarFace != null)
                                {

                                    // The test is exact equality on the normal's Z value, so a
                                    // bottom face whose normal is only very nearly downward is not
                                    // matched.
                                    if (roomPlanarFace.FaceNormal.Z == -1)
                                    {
                                        EdgeArray edgeArray = roomPlanarFace.EdgeLoops[0];
                                        foreach (Edge cc in edgeArray)
                                            roomBoundaryCurve.Add(cc.AsCurve());
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
            }

            return roomBoundaryCurve;
        }
        public static IEnumerable<Element> GetModelElementInDocument(Document revitDocument, Autodesk.Revit.DB.View viewToExport = null, bool coordinateWithLink = false)
        {
            List<Element> docElements = new List<Element>();

            // The host document is filtered to the given view; the selection rule itself belongs
            // to ElementJudgment.
            docElements.AddRange(ElementJudgment.GetModelElementInDocument(revitDocument, viewToExport));

            // Linked documents are searched whole, as the host view is not theirs, and their own
            // links are not followed because coordinateWithLink is not passed on.
            if (coordinateWithLink)
            {
                //link
                IEnumerable<RevitLinkInstance> links = FilterType(revitDocument, typeof(RevitLinkInstance), viewToExport).Cast<RevitLinkInstance>();
                foreach (RevitLinkInstance link in links)
                {
                    try
                    {
                        Document linkdoc = link.GetLinkDocument();
                        if (linkdoc != null)
                        {
                            IEnumerable<Element> linkelements = GetModelElementInDocument(linkdoc);
                            docElements.AddRange(linkelements);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return docElements;
        }


        /// <summary>
        /// 过滤指定的元素
        /// </summary>
        /// <param name="revitDoc"></param>
        /// <param name="filterType"></param>
        /// <param name="viewToExport"></param>
        /// <returns></returns>
        public static List<Element> FilterType(Document revitDoc, System.Type filterType, Autodesk.Revit.DB.View viewToExport = null, bool coordinateWithLink = false)
        {
            // Host results come first, followed by the results from each readable link; a link
            // whose document is unloaded or throws is skipped.
            List<Element> retList = new List<Element>();
            retList.AddRange(FilterUtil.FilterType(revitDoc, filterType, viewToExport));

            if (coordinateWithLink)
            {
                //link
                IEnumerable<RevitLinkInstance> links = FilterType(revitDoc, typeof(RevitLinkInstance), viewToExport).Cast<RevitLinkInstance>();
                foreach (RevitLinkInstance link in links)
                {
                    try
                    {
                        Document linkdoc = link.GetLinkDocument();
                        if (linkdoc != null)
                        {
                            // Passes true, so links nested inside linked documents are searched as
                            // well, each whole: the host view is not theirs.
                            var linkeles = FilterType(linkdoc, filterType, null, true);
                            retList.AddRange(linkeles);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return retList;
        }


        /// <summary>
        /// Returns the family instances for the given ids that are also in viewElements, keeping
        /// the order of the ids and dropping duplicates. Ids that do not resolve to a family
        /// instance are skipped.
        /// </summary>
        public static List<FamilyInstance> GetFamilyInstances(Document doc, List<Element> viewElements, List<int> elementIds)
        {
            List<FamilyInstance> insts = new List<FamilyInstance>();
            //去除不在视图的族实例
            foreach (int elementId in elementIds)
            {
                FamilyInstance familyIns = doc.GetElement(new ElementId(elementId)) as FamilyInstance;
                // Both Any checks scan whole lists, so the cost grows with the number of ids times
                // the number of view elements.
                if (familyIns != null && !insts.Any(g => g.Id.IntegerValue == elementId)
                    && viewElements.Any(f => f.Id.IntegerValue == familyIns.Id.IntegerValue))
                    insts.Add(familyIns);
            }
            return insts;
        }






        /// <summary>
        /// A null box means no section box was available, and that counts as outside.
        /// </summary>
        private static bool IsPointInBox(XYZ xyz, BoundingBoxXYZ box)
        {
            if (box == null)
                return false;

            bool ret = true;
            // Bounds are inclusive, so a point on a box face counts as inside; the model point is
            // first taken into the box's own coordinates, those of Min and Max.
            xyz = box.Transform.Inverse.OfPoint(xyz);
            bool x = xyz.X <= box.Max.X && xyz.X >= box.Min.X;
            bool y = xyz.Y <= box.Max.Y && xyz.Y >= box.Min.Y;
            bool z = xyz.Z <= box.Max.Z && xyz.Z >= box.Min.Z;
            ret = x && y && z && ret;
            return ret;
        }


        /// <summary>
        /// Takes the first element in the project base point category and returns it as a
        /// BasePoint, or null when none is found.
        /// </summary>
        public static Element GetBasePointDocument(Document revitDocument)
        {
            var ProjectPoint = new FilteredElementCollector(revitDocument).OfCategory(BuiltInCategory.OST_ProjectBasePoint).ToList().FirstOrDefault();
            return ProjectPoint as BasePoint;
        }

        /// <summary>
        /// Only forwards the elements to ElementJudgment, which decides which ones are exported.
        /// </summary>
        public static IEnumerable<Element> GetExportElementInList(IEnumerable<Element> elements)
        {
            return ElementJudgment.GetModelElementInList(elements);
        }
    }
}
