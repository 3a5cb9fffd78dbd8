/*
 * Opens Revit project files through an engine that is created on first use, then reads the project
 * base point location and prepares documents for export. It builds level-sliced 3D views, groups
 * elements by level, selects 3D views and produces element trees. OpenFile must run before the
 * other calls, because it creates the engine that Close and the document methods depend on; Close
 * closes the document and then disposes that engine. LevelBox deletes earlier generated views,
 * creates section-boxed isometric views whose names carry a shared marker, and saves under a new
 * path; GetXWViews3d later finds those views by that marker. The tree builders gather model
 * elements, either from chosen views or from the whole document, and hand them to
 * CosAssignmentManager.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using CommomHelper;
using RevitToGLTF;
using RvtToObj.RevitUtil;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace RevitToSbmx
{
    /// <summary>
    /// 读取rvt中的数据结构
    /// </summary>
    public class RvtReader
    {
        /// <summary>
        /// revit应用程序
        /// </summary>
        internal RevitEngine REngine = null;
        /// <summary>
        /// 是否初始化程序
        /// </summary>
        private bool AppStart = true;

        #region Revit 

        /// <summary>
        /// 打开文件
        /// </summary>
        /// <param name="rvtFileName"></param>
        /// <param name="revitdoc"></param>
        /// <param name="revitLocationDatas"></param>
        /// <returns></returns>
        internal bool OpenFile(string rvtFileName, int RvtVersion, out Document revitdoc, out List<object> revitLocationDatas)
        {
            revitLocationDatas = null;
            revitdoc = null;
            // The engine is created only on the first call, or after a failed open has reset the
            // flag. If construction throws, the flag stays set and the exception propagates after
            // the message box, so a later call tries again.
            if (AppStart)
            {
                try
                {
                    REngine = new RevitEngine("BIM", "RevitToGLTF", RvtVersion);
                    AppStart = false;
                }
                catch (Exception ex)
                {
                    new UMsgBox(null, null).Show(ex.Message, null, false);
                    throw;
                }
            }
            // If the engine reports that initialisation failed, no file is opened and the method
            // returns false with both outputs null.
            if (REngine.SucceedInit)
            {
                Autodesk.Revit.ApplicationServices.Application revitProgram = REngine.RevitProgram;
                try
                {
                    revitdoc = revitProgram.OpenDocumentFile(rvtFileName);
                    List<string> locationDatas = GetProjectLocation(revitdoc);
                    // The location output holds a leading true, then east-west, north-south and
                    // elevation in metres, then the angle text. With no active project location it
                    // stays null, yet the method still returns true.
                    if (locationDatas != null)
                    {
                        revitLocationDatas = new List<object>() { true };
                        revitLocationDatas.Add(locationDatas[0]);
                        revitLocationDatas.Add(locationDatas[1]);
                        revitLocationDatas.Add(locationDatas[2]);
                        revitLocationDatas.Add(locationDatas[3]);
 
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    // After an open failure the method falls through to return false.
                    CommomHelper.WriteHelper.Log(revitProgram.VersionNumber + "版本不能打开这个文件：" + ex.Message, "error");
                    // A failed open closes the engine, so the next call creates a new one.
                    REngine.Close();
                    AppStart = true;
                }
            }
            return false;
        }

        /// <summary>
        /// 释放对象
        /// </summary>
        /// <param name="revitdoc"></param>
        internal void Close(Document revitdoc)
        {
            // The document is closed before the application is disposed and the engine shut down.
            // Nothing runs if the engine never initialised.
            if (REngine.SucceedInit)
            {
                if (revitdoc != null)
                {
                    revitdoc.Close();
                }
                var revitProgram = REngine.RevitProgram;
                revitProgram.Dispose();
                REngine.Close();
            }
        }
        /// <summary>
        /// 获取位置信息 横坐标 纵坐标 海拔 方向
        /// </summary>
        /// <param name="revitdoc"></param>
        /// <returns></returns>
        public List<string> GetProjectLocation(Document revitdoc)
        {

            // Reads the first project base point. Values come in internal units (feet) and are
            // converted to metres with four decimals: an east-west value of 32.8084 feet becomes
            // "10.0000".
            if (revitdoc.ActiveProjectLocation != null)
            {
                BasePoint pBasePoint = new FilteredElementCollector(revitdoc)
                    .OfCategory(BuiltInCategory.OST_ProjectBasePoint).ToList().First() as BasePoint;

                double ns = pBasePoint.get_Parameter(BuiltInParameter.BASEPOINT_NORTHSOUTH_PARAM).AsDouble();
                double ew = pBasePoint.get_Parameter(BuiltInParameter.BASEPOINT_EASTWEST_PARAM).AsDouble();

                double elevation = pBasePoint.get_Parameter(BuiltInParameter.BASEPOINT_ELEVATION_PARAM).AsDouble();

                // The angle keeps Revit's formatted display string and is not converted, so it
                // carries the document's own unit formatting.
                string angle = pBasePoint.get_Parameter(BuiltInParameter.BASEPOINT_ANGLETON_PARAM).AsValueString();

                string eastWest = UnitUtils.ConvertFromInternalUnits(ew, DisplayUnitType.DUT_METERS).ToString("F4");
                string northSouth = UnitUtils.ConvertFromInternalUnits(ns, DisplayUnitType.DUT_METERS).ToString("F4");
                string high = UnitUtils.ConvertFromInternalUnits(elevation, DisplayUnitType.DUT_METERS).ToString("F4");
                return new List<string>() { eastWest, northSouth, high, angle };

            }
            // Null signals that the document has no active project location; the callers in this
            // class test for it.
            return null;
        }

        /// <summary>
        /// Moves the base point whose category name contains the survey-point text to the origin by
        /// translating it by its own negated position: a position of (5, -2, 0) is moved by (-5, 2,
        /// 0). The document is then saved in place. Exceptions are logged, not rethrown, and
        /// nothing changes when no such point exists.
        /// </summary>
        public void SetBasePointToZero(Document doc2)
        {
            try
            {
                BasePoint pBasePoint = RvtToObj.RevitUtil.FilterUtil.FilterType(doc2, typeof(BasePoint))
                    .FirstOrDefault(s => s.Category.Name.Contains("测量点")) as BasePoint;
                if (pBasePoint != null)
                {
                    // The move runs inside a transaction because Revit rejects model changes made
                    // outside one. The save follows the commit so the moved point is written.
                    using (Transaction transaction = new Transaction(doc2))
                    {
                        transaction.Start("测量点归零");

                        pBasePoint.Location.Move(
                            pBasePoint.Position.Negate());
                        transaction.Commit();
                    }
                    doc2.Save();
                }
            }
            catch (Exception ex)
            {
                CommomHelper.WriteHelper.Log(ex.Message + ex.StackTrace, "error");
            }
        }

        /// <summary>
        /// 剖切楼层
        /// </summary>
        /// <param name="revitdoc"></param>
        /// <param name="savePath"></param>
        /// <param name="levelGroups"></param>
        /// <returns></returns>
        internal bool LevelBox(Document revitdoc, string savePath, List<LevelDatum> levelGroups)
        {
            // Works in Revit internal feet throughout. The project elevation is reported in metres
            // and scaled by 3.281 to feet, so "10.0000" adds an offset of about 32.81 to every
            // level elevation.
            if (revitdoc == null) return false;
            string baseName = Path.GetFileNameWithoutExtension(revitdoc.PathName);
            double bastElevation = 0;
            var listLocation = GetProjectLocation(revitdoc);
            if (listLocation != null && listLocation.Count > 2 && double.TryParse(listLocation[2], out double high))
                bastElevation = high * 3.281;
            // Model elements are collected once and reused to size the section box of every
            // level's view.
            IEnumerable<Element> elementList = RevitHelper.GetModelElementInDocument(revitdoc, null);
            Transaction t = new Transaction(revitdoc, "楼层剖切");
            t.Start();
            // Views from an earlier run are found by the marker in their names and deleted inside
            // the same transaction, so the new views can take the same names without clashing.
            var oldViews = RevitHelper.FilterType(revitdoc, typeof(View3D)).Where(s => s.Name.Contains("迅维视图"));
            revitdoc.Delete(oldViews.Select(v => v.Id).ToList());
            //第一个存储为楼层分解
            for (int i = 0; i < levelGroups.Count(); i++)
            {
                // Levels are processed in list order and a null level is skipped. A failure on one
                // level is logged, so the remaining levels and the commit still run.
                Level cl = levelGroups[i].RvtLevel;
                try
                {
                    if (cl == null) continue;
                    // Each level gets a fresh isometric view from the first three-dimensional view
                    // family type. The element extents are measured in that view.
                    var viewfamilytype = new FilteredElementCollector(revitdoc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                        .FirstOrDefault(x => ViewFamily.ThreeDimensional == x.ViewFamily);
                    //第一个存储为楼层分解
                    var v3d1 = View3D.CreateIsometric(revitdoc, viewfamilytype.Id);

                    var box = GetBoundingBoxByElements(revitdoc, elementList, v3d1);

                    BoundingBoxXYZ bounding = new BoundingBoxXYZ();

                    // Only the first list entry, not necessarily the lowest level, also gets an
                    // extra view. It spans from the bottom of the model to one foot above that
                    // level plus the offset.
                    if (i == 0)
                    {


                        bounding = new BoundingBoxXYZ()
                        {
                            Min = box.Min,
                            Max = new XYZ(box.Max.X, box.Max.Y, cl.Elevation + 1 + bastElevation)
                        };
                        //第一个存储为楼层分解
                        var v3d3 = View3D.CreateIsometric(revitdoc, viewfamilytype.Id);
                        v3d3.Name = cl.Name + "以下迅维视图";
                        v3d3.DetailLevel = ViewDetailLevel.Fine;
                        v3d3.DisplayStyle = DisplayStyle.Shading;
                        //裁剪未激活的话，就激活它
                        v3d3.IsSectionBoxActive = true;
                        //赋值给裁剪视图
                        v3d3.SetSectionBox(bounding);
                        SetCtgVisible(revitdoc, v3d3);
                    }
                    // The level's own view starts one foot below the level and, when a higher
                    // level exists, ends one foot above that higher level; for the top level it
                    // runs to the model top. With levels at 0 and 12 and no offset, the lower view
                    // spans Z -1 to 13 and the upper view 11 to the top.
                    bounding = new BoundingBoxXYZ()
                    {
                        Min = new XYZ(box.Min.X, box.Min.Y, cl.Elevation - 1 + bastElevation),
                        Max = box.Max
                    };
                    v3d1.Name = cl.Name + "迅维视图";
                    v3d1.DetailLevel = ViewDetailLevel.Fine;
                    v3d1.DisplayStyle = DisplayStyle.Shading;
                    //裁剪未激活的话，就激活它
                    v3d1.IsSectionBoxActive = true;
                    // The next level is searched across the whole list, so list order does not
                    // change which level bounds the box.
                    var upper = FindUpLevel(levelGroups.Select(l => l.RvtLevel), cl);

                    if (upper != null) bounding.Max = new XYZ(box.Max.X, box.Max.Y, upper.Elevation + 1 + bastElevation);

                    //赋值给裁剪视图
                    v3d1.SetSectionBox(bounding);
                    // Category visibility is reset while the transaction is still open, so every
                    // hideable category shows in the new view.
                    SetCtgVisible(revitdoc, v3d1);
                }
                catch (Exception ex)
                {
                    CommomHelper.WriteHelper.Log("剖切" + cl.Name + "出错:" + ex.Message, "error");
                }
            }
            // The commit runs even when some levels failed, keeping whatever views the loop
            // created. The method returns true whenever a document was given.
            t.Commit();
            //保存文件
            // The document is saved under the new path, so later work in this session refers to
            // that copy.
            revitdoc.SaveAs(savePath);
            return true;
        }

 

        /// <summary>
        /// 构件楼层树
        /// </summary>
        /// <param name="revitdoc"></param>
        /// <returns></returns>
        internal Dictionary<Element, List<Element>> InitLevelDatums(Document revitdoc)
        {
            //获取项目中的所有构件
            var elementList = ElementJudgment.GetModelElementInDocument(revitdoc, null);
            // Maps each level element to the elements placed on it. Elements whose level cannot be
            // found are left out.
            return GroupELementsByLevel(revitdoc, elementList.ToList());
        }

        /// <summary>
        /// 获取构件列表的空间范围
        /// </summary>
        /// <param name="revitdoc"></param>
        /// <param name="elementList"></param>
        /// <param name="view"></param>
        /// <param name="lavelName"></param>
        /// <returns></returns>
        private BoundingBoxXYZ GetBoundingBoxByElements(Document revitdoc, IEnumerable<Element> elementList, View view, string lavelName = null)
        {
            // An empty list gives null. Otherwise the box is the union of the element boxes in the
            // view, widened by one foot on each side: elements spanning X 0 to 10 give X from -1
            // to 11. Elements no longer in the document, or with no box in the view, are ignored.
            if (elementList.Count() > 0)
            {
                try
                {

                    // Each of the six extremes filters the list again and requests each element's
                    // box again, so the work is six full passes over the elements.
                    var maxX = elementList.Where(m => revitdoc.GetElement(m.Id) != null && m.get_BoundingBox(view) != null).Max(m => m.get_BoundingBox(view).Max.X) + 1;
                    var maxY = elementList.Where(m => revitdoc.GetElement(m.Id) != null && m.get_BoundingBox(view) != null).Max(m => m.get_BoundingBox(view).Max.Y) + 1;
                    var maxZ = elementList.Where(m => revitdoc.GetElement(m.Id) != null && m.get_BoundingBox(view) != null).Max(m => m.get_BoundingBox(view).Max.Z) + 1;

                    var minX = elementList.Where(m => revitdoc.GetElement(m.Id) != null && m.get_BoundingBox(view) != null).Min(m => m.get_BoundingBox(view).Min.X) - 1;
                    var minY = elementList.Where(m => revitdoc.GetElement(m.Id) != null && m.get_BoundingBox(view) != null).Min(m => m.get_BoundingBox(view).Min.Y) - 1;
                    var minZ = elementList.Where(m => revitdoc.GetElement(m.Id) != null && m.get_BoundingBox(view) != null).Min(m => m.get_BoundingBox(view).Min.Z) - 1;
                    BoundingBoxXYZ box = new BoundingBoxXYZ()
                    {
                        Max = new XYZ(maxX, maxY, maxZ),
                        Min = new XYZ(minX, minY, minZ)
                    };
                    return box;
                }
                catch (Exception)
                {
                    // If the view-based pass throws, for example because Max fails when no element
                    // has a box in that view, the measurement is repeated with model boxes taken
                    // without a view. An exception in this pass propagates to the caller.
                    var maxX = elementList.Where(m => revitdoc.GetElement(m.Id) != null && m.get_BoundingBox(null) != null).Max(m => m.get_BoundingBox(null).Max.X) + 1;
                    var maxY = elementList.Where(m => revitdoc.GetElement(m.Id) != null && m.get_BoundingBox(null) != null).Max(m => m.get_BoundingBox(null).Max.Y) + 1;
                    var maxZ = elementList.Where(m => revitdoc.GetElement(m.Id) != null && m.get_BoundingBox(null) != null).Max(m => m.get_BoundingBox(null).Max.Z) + 1;

                    var minX = elementList.Where(m => revitdoc.GetElement(m.Id) != null && m.get_BoundingBox(null) != null).Min(m => m.get_BoundingBox(null).Min.X) - 1;
                    var minY = elementList.Where(m => revitdoc.GetElement(m.Id) != null && m.get_BoundingBox(null) != null).Min(m => m.get_BoundingBox(null).Min.Y) - 1;
                    var minZ = elementList.Where(m => revitdoc.GetElement(m.Id) != null && m.get_BoundingBox(null) != null).Min(m => m.get_BoundingBox(null).Min.Z) - 1;
                    BoundingBoxXYZ box = new BoundingBoxXYZ()
                    {
                        Max = new XYZ(maxX, maxY, maxZ),
                        Min = new XYZ(minX, minY, minZ)
                    };
                    return box;
                }


            }
            return null;
        }

        /// <summary>
        /// 获取当前标高的上一个标高
        /// </summary>
        /// <param name="levels"></param>
        /// <param name="level"></param>
        /// <returns></returns>
        private Level FindUpLevel(IEnumerable<Level> levels, Level level)
        {
            // Returns the nearest level strictly above the given one, ignoring nulls. A level at
            // the same elevation does not count, and null means the given level is the highest.
            return levels.Where(l => l != null && l.Elevation > level.Elevation).OrderBy(l => l.Elevation).FirstOrDefault();
        }


        /// <summary>
        /// 组装楼层与构件的关系
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="elems"></param>
        /// <returns></returns>
        private Dictionary<Element, List<Element>> GroupELementsByLevel(Document doc, List<Element> elems)
        {
            Dictionary<Element, List<Element>> LevelElementsRelation = new Dictionary<Element, List<Element>>();

            foreach (var elem in elems)
            {
                ElementId levelId = null;
                // An element's own positive LevelId wins; otherwise its parameters are searched.
                // Elements with neither are skipped.
                if (elem.LevelId != null && elem.LevelId.IntegerValue > 0) levelId = elem.LevelId;
                else
                    levelId = FindLevel(doc, elem);
                if (levelId == null) continue;
                Level level = doc.GetElement(levelId) as Level;
                // Existing keys are matched by integer id, so an element joins the entry whose
                // level has the same id; otherwise a new entry starts with that element.
                if (!LevelElementsRelation.Keys.Any(s => s.Id.IntegerValue == levelId.IntegerValue))
                    LevelElementsRelation.Add(level, new List<Element>() { elem });
                else
                    LevelElementsRelation.FirstOrDefault(d => d.Key.Id == level.Id).Value.Add(elem);
            }
            return LevelElementsRelation;

        }

        /// <summary>
        /// 通过参数找到标高
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="elem"></param>
        /// <returns></returns>
        private ElementId FindLevel(Document doc, Element elem)
        {
            ElementId levelid = null;
            foreach (Parameter p in elem.GetOrderedParameters())
            {
                // Takes the first parameter, in Revit's ordered list, whose name contains the
                // level text and holds a positive element id. Ids of zero or below, such as the
                // invalid id -1, are passed over, and null means no parameter matched.
                if (p.Definition.Name.Contains("标高") && p.AsElementId() != null && p.AsElementId().IntegerValue > 0)
                {
                    return levelid = p.AsElementId();
                }
            }
            return levelid;
        }


        /// <summary>
        /// 通过Id集合获取标高
        /// </summary>
        /// <param name="revitdoc"></param>
        /// <param name="levelIds"></param>
        /// <returns></returns>
        public List<Level> GetLevels(Document revitdoc, List<int> levelIds)
        {
            List<Level> levels = new List<Level>();
            foreach (var levelid in levelIds)
            {
                // Skips non-positive ids, ids that are not levels and repeated ids. The result
                // keeps first-seen order with each level once.
                if (levelid <= 0) continue;
                var level = revitdoc.GetElement(new ElementId(levelid)) as Level;
                if (level != null && !levels.Any(g => g.Id.IntegerValue == levelid)) levels.Add(level);
            }
            return levels;
        }

        /// <summary>
        /// 参考mff中的代码
        /// </summary>
        /// <param name="revitdoc"></param>
        /// <param name="revitView"></param>
        private void SetCtgVisible(Document revitdoc, View revitView)
        {
            if (revitdoc == null) return;
            var categories = revitdoc.Settings.Categories;
            // Makes each hideable category visible. An exception for one category is swallowed so
            // the rest are still processed. The caller needs an open transaction, as LevelBox has.
            foreach (Category category in categories)
            {
                try
                {
                    if (revitView.CanCategoryBeHidden(category.Id))
                        revitView.SetCategoryHidden(category.Id, false);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// 初始化视图
        /// </summary>
        /// <param name="revitdoc"></param>
        /// <param name="allView3ds"></param>
        /// <returns></returns>
        internal Dictionary<View, List<Element>> Init3DViewDatums(Document revitdoc, IEnumerable<View3D> allView3ds = null)
        {
            Dictionary<View, List<Element>> dicView = new Dictionary<View, List<Element>>();
            // Without an explicit view list, every non-template 3D view is used except the one
            // named as the analysis view.
            var view3dList = allView3ds ?? Get3DViews(revitdoc);

            foreach (var view3d in view3dList)
            {
                var elementList = ElementJudgment.GetModelElementInDocument(revitdoc, view3d);
                // When a view appears twice in the input, its elements are appended to the
                // existing entry, matched by id.
                if (!dicView.Keys.Any(s => s.Id.IntegerValue == view3d.Id.IntegerValue))
                    dicView.Add(view3d, elementList.ToList());
                else
                    dicView.FirstOrDefault(d => d.Key.Id == view3d.Id).Value.AddRange(elementList);
            }
            // Entries are copied into a new dictionary in descending order of element count, so
            // the view with the most elements is inserted first.
            var dic = from s in dicView orderby s.Value.Count descending select s;
            Dictionary<View, List<Element>> dicN = new Dictionary<View, List<Element>>();
            foreach (var item in dic)
            {
                dicN.Add(item.Key, item.Value);
            }
            return dicN;
        }

        /// <summary>
        /// 获取三维视图
        /// </summary>
        /// <param name="revitdoc"></param>
        /// <returns></returns>
        internal IEnumerable<View3D> Get3DViews(Document revitdoc)
        {
            if (revitdoc == null) return new List<View3D>();
            IEnumerable<View3D> view3dList = new FilteredElementCollector(revitdoc)
                 .OfClass(typeof(View3D)).Cast<View3D>();
            // The filter is deferred, so the collector is evaluated each time the result is
            // enumerated. Templates and the view named exactly as the analysis view are excluded.
            return view3dList.Where(view =>
            {
                bool valid = (!view.IsTemplate);
                valid = valid && (view.Name != "分析视图");
                return valid;
            });
        }

        /// <summary>
        /// 获取需要导出的视图列表
        /// </summary>
        /// <param name="revitdoc"></param>
        /// <param name="viewIds"></param>
        /// <returns></returns>
        public List<View3D> GetViewsToExport(Document revitdoc, List<int> viewIds)
        {
            List<View3D> view3ds = new List<View3D>();
            foreach (var viewid in viewIds)
            {
                // Skips ids that do not resolve to a 3D view, as well as templates and the
                // analysis view. Repeated ids are not removed.
                View3D view = revitdoc.GetElement(new ElementId(viewid)) as View3D;
                if (view != null && !view.IsTemplate && view.Name != "分析视图") view3ds.Add(view);
            }
            return view3ds;

        }

        /// <summary>
        /// 只导出迅维视图
        /// </summary>
        /// <param name="revitdoc"></param>
        /// <returns></returns>
        public List<View3D> GetXWViews3d(Document revitdoc)
        {
            List<View3D> view3ds = new List<View3D>();
            var coll = new FilteredElementCollector(revitdoc).OfClass(typeof(View3D));
            foreach (View3D view in coll)
            {
                // Picks the views that LevelBox named with the marker. When none exist, a single
                // default 3D view from RevitHelper is used instead.
                if (view.Name.Contains("迅维视图")) view3ds.Add(view);
            }
            if (view3ds.Count == 0)
            {
                view3ds.Add(RevitHelper.GetView3d(revitdoc));
            }
            return view3ds;
        }

        #endregion
        #region 模型树结构
        /// <summary>
        /// 初始化元素的相关数据【普通3D模型树结构】
        /// </summary>
        /// <param name="revitdoc"></param>
        /// <param name="viewDatums"></param>
        /// <returns></returns>
        internal List<ITreeNodeModel> InitElemetData2(Document revitdoc, Dictionary<View, List<Element>> viewDatums, out List<ITreeNodeModel> unassignedElements)
        {
            CosAssignmentManager cosAssignment = new CosAssignmentManager();
            unassignedElements = null;
            List<Element> lstTemp = new List<Element>();
            // Elements from all views are filtered and merged, then reduced to one per element id,
            // keeping the first occurrence, before the tree is built. GenerateElementTree fills
            // the unassigned list through its ref parameter.
            foreach (var item in viewDatums)
            {
                var eleList = ElementJudgment.GetModelElementInList(item.Value.ToList());
                lstTemp.AddRange(eleList);
            }
            IEnumerable<Element> elementListNoRepeat = lstTemp
              .GroupBy(i => i.Id)
              .Select(g => g.First());
            return cosAssignment.GenerateElementTree(revitdoc, elementListNoRepeat.ToList(), ref unassignedElements);
        }
        /// <summary>
        /// 初始化元素的相关数据[按楼层的族实例模型树结构]
        /// </summary>
        /// <param name="revitdoc"></param>
        /// <returns></returns>
        internal List<ITreeNodeModel> InitElemetData(Document revitdoc, out List<ITreeNodeModel> unassignedElements)
        {
            CosAssignmentManager cosAssignment = new CosAssignmentManager();
            unassignedElements = null;
            // Only family instances located by a single point are included, so instances placed
            // along a curve are left out of this tree.
            var elementList = ElementJudgment.GetModelElementInDocument(revitdoc, null).Where(s => s is FamilyInstance fs && fs.Location is LocationPoint);
            return cosAssignment.GenerateElementTree(revitdoc, elementList.ToList(), ref unassignedElements);
        }
        #endregion
    }
}
