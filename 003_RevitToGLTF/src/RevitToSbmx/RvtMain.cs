/*
 * Loads a Revit document through RvtReader and groups its elements by 3D view. It turns them into
 * tree nodes for display, checkbox selection and JSON export. Either constructor fills
 * AllViewElements, picks default views into ViewsToExport, and builds the full tree plus a flat
 * set of element nodes. InitElementTreeByView rebuilds the displayed tree from ViewsToExport only,
 * so a new view choice shows only after UpdateViewToExport is followed by it. Selection queries
 * read checkboxes from the displayed tree but resolve element ids from the flat set, matching
 * nodes by display text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Autodesk.Revit.DB;
using RvtToObj;
using RvtToObj.RevitUtil;
using RevitToGLTF;
using System.Collections.ObjectModel;

namespace RevitToSbmx
{
    public class RvtMain : INotifyPropertyChanged
    {
        private RvtReader _rvtReader;
        /// <summary>
        /// rvtView 3D 视图
        /// </summary>
        internal Dictionary<Autodesk.Revit.DB.View, List<Autodesk.Revit.DB.Element>> AllViewElements;
        internal string Rvtfile;
        internal int Rvtversion;
        internal Document RvtDoc;
        internal bool CanOpenRvt;
        internal List<object> RvtLocation;

        /// <summary>
        /// Nodes whose trimmed text contains any of these, or starts with the prefix tested in
        /// AbandonNode, are dropped from the filtered trees.
        /// </summary>
        private List<string> _abandonNodeStrs = new List<string>() { "结构框架", "结构梁系统", "结构柱", "幕墙嵌板", "幕墙竖梃", "栏杆", "电缆桥架配件", "风管管件", "管件", "线管配件" };
        /// <summary>
        /// Full tree over all 3D views, read by ConverToJsonModels.
        /// </summary>
        private List<ITreeNodeModel> _allElementTreeNodes = new List<ITreeNodeModel>();
        /// <summary>
        /// Flat set of nodes from the reader's second output; id lookups search it for Element-type
        /// nodes by their parent's display text.
        /// </summary>
        private HashSet<ITreeNodeModel> _allElementNodes = new HashSet<ITreeNodeModel>();
        /// <summary>
        /// Displayed, filtered tree built from ViewsToExport; checkbox state is read from here.
        /// </summary>
        private ObservableCollection<ITreeNodeModel> _elementTreeNodes = new ObservableCollection<ITreeNodeModel>();
        public ObservableCollection<ITreeNodeModel> ViewElementTreeNodes
        {
            get { return _elementTreeNodes; }
            set
            {
                _elementTreeNodes = value;
                OnPropertyChanged("ViewElementTreeNodes");
            }
        }
        internal List<Autodesk.Revit.DB.View3D> ViewsToExport = new List<View3D>();
        public RvtMain(RvtReader rvtReader, string rvtfile, int rvtversion)
        {
            _rvtReader = rvtReader;
            Rvtfile = rvtfile;
            Rvtversion = rvtversion;
            // Opens with the app-wide version setting; the rvtversion argument is only stored. On
            // failure the document is closed and AllViewElements stays null.
            CanOpenRvt = rvtReader.OpenFile(rvtfile, int.Parse(App.AppRvtVersion), out RvtDoc, out RvtLocation);
            if (!CanOpenRvt)
            {
                rvtReader.Close(RvtDoc);
                return;
            }

            AllViewElements = rvtReader.Init3DViewDatums(RvtDoc, null);
            if (AllViewElements.Count > 0)
            {
                if(!App.CmdMode)
                {
                    // Outside command mode every view whose name contains the marker text is
                    // exported. If none matches, the view with the most elements is used, e.g. A
                    // with 120 elements beats B with 40. Command mode always takes that largest
                    // view alone.
                    var cosdviews = AllViewElements.Where(s => s.Key.Name.Contains("迅维视图"));
                    if (cosdviews.Count() > 0)
                        ViewsToExport.AddRange(cosdviews.Select(s => s.Key as View3D));
                    if (cosdviews.Count() == 0) ViewsToExport.Add(AllViewElements.OrderByDescending(s => s.Value.Count).FirstOrDefault().Key as View3D);
                }
                else ViewsToExport.Add(AllViewElements.OrderByDescending(s => s.Value.Count).FirstOrDefault().Key as View3D);


                // Built over all views, not just ViewsToExport, and appended unfiltered, so this
                // tree keeps abandoned categories and every depth until InitElementTree rebuilds
                // it.
                var models = _rvtReader.InitElemetData2(RvtDoc, AllViewElements,out var elemodels);

                foreach (var v in models) _allElementTreeNodes.Add(v);
                _allElementNodes.Clear();
                foreach (var elemodel in elemodels) _allElementNodes.Add(elemodel);
            }
        }

        /// <summary>
        /// Wraps an already open document, so there is no open step or failure path; Rvtfile comes
        /// from the document's own path.
        /// </summary>
        public RvtMain(RvtReader rvtReader, Autodesk.Revit.DB.Document rvtDoc)
        {
            _rvtReader = rvtReader;
            RvtDoc = rvtDoc;
            Rvtfile = rvtDoc.PathName;
            Rvtversion = int.Parse(App.AppRvtVersion);
            CanOpenRvt = true;

            AllViewElements = _rvtReader.Init3DViewDatums(rvtDoc, null);
            if (AllViewElements.Count > 0)
            {
                if (!App.CmdMode)
                {
                    var cosdviews = AllViewElements.Where(s => s.Key.Name.Contains("迅维视图"));
                    if (cosdviews.Count() > 0)
                        ViewsToExport.AddRange(cosdviews.Select(s => s.Key as View3D));
                    if (cosdviews.Count() == 0) ViewsToExport.Add(AllViewElements.OrderByDescending(s => s.Value.Count).FirstOrDefault().Key as View3D);
                }
                else ViewsToExport.Add(AllViewElements.OrderByDescending(s => s.Value.Count).FirstOrDefault().Key as View3D);


                var models = _rvtReader.InitElemetData2(RvtDoc, AllViewElements, out var elemodels);

                foreach (var v in models) _allElementTreeNodes.Add(v);
                _allElementNodes.Clear();
                foreach (var elemodel in elemodels) _allElementNodes.Add(elemodel);
            }
        }

        /// <summary>
        /// Rebuilds the displayed tree from the views in ViewsToExport, dropping abandoned
        /// top-level nodes and emptying the third level.
        /// </summary>
        internal void InitElementTreeByView()
        {
            if (AllViewElements == null) return;
            var currentViewElements = new Dictionary<Autodesk.Revit.DB.View, List<Autodesk.Revit.DB.Element>>();
            foreach (var viewElem in AllViewElements)
            {
                // Views are matched by integer id, so a View3D fetched separately by
                // UpdateViewToExport still matches its dictionary key.
                if (ViewsToExport.Any(v => v.Id.IntegerValue == viewElem.Key.Id.IntegerValue)) currentViewElements.Add(viewElem.Key, viewElem.Value);
            }
            var models = _rvtReader.InitElemetData2(RvtDoc, currentViewElements,out var elemodels);
            // Clears the collection in place rather than assigning a new one, so the collection
            // raises change notices but the property's PropertyChanged does not fire.
            ViewElementTreeNodes.Clear();
            foreach (var child1 in models)
            {
                if (AbandonNode(child1)) continue;
                ViewElementTreeNodes.Add(child1);
            }
            // Emptying each third-level list leaves the displayed tree two levels deep, so
            // getSelectedNodes finds nothing at its third level afterwards.
            foreach (var view in ViewElementTreeNodes)
            {
                foreach (var level in view.Children) level.Children.Clear();
            }
        }

        /// <summary>
        /// Rebuilds the full tree over all views with the same filtering and truncation as the
        /// displayed tree, then refills the flat set from the reader's second output.
        /// </summary>
        private void InitElementTree()
        {
            _allElementTreeNodes = new List<ITreeNodeModel>();
            if (AllViewElements == null) return;
            List<ITreeNodeModel> modeledModels = new List<ITreeNodeModel>();
            var models = _rvtReader.InitElemetData2(RvtDoc, AllViewElements, out modeledModels);
            foreach (var child1 in models)
            {
                if (AbandonNode(child1)) continue;
                _allElementTreeNodes.Add(child1);
            }
            foreach (var view in _allElementTreeNodes)
            {
                foreach (var level in view.Children) level.Children.Clear();
            }

            _allElementNodes.Clear();
            foreach (var mmodel in modeledModels) _allElementNodes.Add(mmodel);
        }

        /// <summary>
        /// Collects ids under display-name nodes whose box is explicitly unchecked; nodes in the
        /// null, indeterminate state are left out. Example: an unchecked node "Door A" with Element
        /// nodes 11 and 12 under parents titled "Door A" yields [11, 12].
        /// </summary>
        public List<int> GetAllNodeElements()
        {
            var selectedItems = getSelectedNodes(false);
            List<int> ids = new List<int>();
            foreach (var item in selectedItems.Where(s => s.DataType == ECosTreeNodeType.DisplayName))
            {
                // Matching is by text, so two selected nodes with the same text add the same ids
                // twice.
                ids.AddRange(_allElementNodes.Where(x => x.DataType == ECosTreeNodeType.Element && x.Parent.DisplayText == item.DisplayText).Select(c => c.ElementId));
            }
            return ids;
        }

        /// <summary>
        /// Same lookup as GetAllNodeElements, but over nodes whose box is checked.
        /// </summary>
        public List<int> GetSelectedNodeElements()
        {
            var selectedItems = getSelectedNodes(true);
            List<int> ids = new List<int>();
            foreach (var item in selectedItems.Where(s => s.DataType == ECosTreeNodeType.DisplayName))
            {
                ids.AddRange(_allElementNodes.Where(x => x.DataType == ECosTreeNodeType.Element && x.Parent.DisplayText == item.DisplayText).Select(c => c.ElementId));
            }
            return ids;
        }

        /// <summary>
        /// Only the trimmed text is compared; the node itself is unchanged.
        /// </summary>
        public bool AbandonNode(ITreeNodeModel node)
        {
            if (node.DisplayText.Trim().StartsWith("结构")) return true;
            else if (_abandonNodeStrs.Any(s => node.DisplayText.Trim().Contains(s))) return true;
            else return false;
        }

        /// <summary>
        /// Walks up to three levels of the full tree. Only display-name nodes get element ids,
        /// found by parent text in the flat set; other nodes get an empty list. Once
        /// InitElementTree has run, the third level is empty.
        /// </summary>
        public List<FamilyTreeJson> ConverToJsonModels()
        {
            List<FamilyTreeJson> jsons = new List<FamilyTreeJson>();
            foreach (var child1 in _allElementTreeNodes)
            {
                // An exception at the first or second level skips the rest of that top node, but
                // json1 stays in the result with whatever children were added.
                try
                {
                    var eleids = new List<int>();
                    if (child1.DataType == ECosTreeNodeType.DisplayName) eleids.AddRange(_allElementNodes.Where(x => x.DataType == ECosTreeNodeType.Element && x.Parent.DisplayText == child1.DisplayText).Select(c => c.ElementId));
                    var json1 = new FamilyTreeJson
                    {
                        DataType = child1.DataType,
                        Title = child1.DisplayText,
                        ElementIds = eleids
                    };
                    jsons.Add(json1);
                    if (child1.Children != null && child1.Children.Count > 0)
                    {
                        foreach (var child2 in child1.Children)
                        {
                            var eleids2 = new List<int>();
                            if (child2.DataType == ECosTreeNodeType.DisplayName) eleids2.AddRange(_allElementNodes.Where(x => x.DataType == ECosTreeNodeType.Element && x.Parent.DisplayText == child2.DisplayText).Select(c => c.ElementId));
                            var json2 = new FamilyTreeJson
                            {
                                DataType = child2.DataType,
                                Title = child2.DisplayText,
                                ElementIds = eleids2
                            };
                            json1.Childrens.Add(json2);
                            if (child2.Children != null && child2.Children.Count > 0)
                            {
                                foreach (var child3 in child2.Children)
                                {
                                    // An exception here drops only this third-level node.
                                    try
                                    {
                                        var eleids3 = new List<int>();
                                        if (child3.DataType == ECosTreeNodeType.DisplayName) eleids3.AddRange(_allElementNodes.Where(x => x.DataType == ECosTreeNodeType.Element && x.Parent.DisplayText == child3.DisplayText).Select(c => c.ElementId));
                                        var json3 = new FamilyTreeJson
                                        {
                                            DataType = child3.DataType,
                                            Title = child3.DisplayText,
                                            ElementIds = eleids3
                                        };
                                        json2.Childrens.Add(json3);
                                    }
                                    catch (Exception)
                                    {
                                        continue;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    continue;
                }
            }
            return jsons;
        }

        /// <summary>
        /// Scans top nodes, then for each top node its children and grandchildren. Nodes whose
        /// IsChecked is null match neither flag.
        /// </summary>
        public List<ITreeNodeModel> getSelectedNodes(bool isChecked)
        {
            List<ITreeNodeModel> selectedItems = new List<ITreeNodeModel>();
            selectedItems.AddRange(_elementTreeNodes.Where(t => t.IsChecked.HasValue && t.IsChecked.Value==isChecked));
            foreach (var child in _elementTreeNodes)
            {
                selectedItems.AddRange(child.Children.Where(t => t.IsChecked.HasValue && t.IsChecked.Value==isChecked));
                foreach (var child1 in child.Children)
                    selectedItems.AddRange(child1.Children.Where(t => t.IsChecked.HasValue && t.IsChecked.Value==isChecked));
            }
            return selectedItems;
        }

        /// <summary>
        /// Resets only the top two levels to false rather than null; deeper nodes keep their state.
        /// </summary>
        public void ClearNodesSelected()
        {
            foreach (var child in _elementTreeNodes)
            {
                child.IsChecked = false;
                if (child.Children != null)
                {
                    foreach (var child1 in child.Children)
                        child1.IsChecked = false;
                }
            }
        }


        /// <summary>
        /// Replaces the selection outright. Ids that do not resolve to a View3D are skipped, and a
        /// repeated id adds the view twice. An empty input leaves no views, so
        /// InitElementTreeByView then builds an empty tree.
        /// </summary>
        public void UpdateViewToExport(IEnumerable<int> viewIds)
        {
            ViewsToExport.Clear();
            foreach(var id in viewIds)
            {
                var view = RvtDoc.GetElement(new ElementId(id)) as View3D;
                if (view != null) ViewsToExport.Add(view);
            }
        }

        /// <summary>
        /// Raised only by the ViewElementTreeNodes setter.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
