/*
 * Hosts the WPF options window that turns Revit .rvt or .rfa models into glTF exports packed as
 * .sbmz files, driven either by the user or by a StartupParam run. A model is opened into
 * RvtMains, and its views and element tree fill the controls. StartConvert then exports each
 * chosen 3D view through ConvertorMain into its own temp folder, zips it, and can pass the zip to
 * cmd.bat. After an interactive single-file export, the zips can be optimized and shown in a
 * WebView2 preview. Many actions read RvtMains[0], so a model must be loaded first. Cancel, close
 * and the headless run end the whole process through KillProc unless CloseFormNormal is set.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;


using Autodesk.Revit.DB;

using CommomHelper;

using RalmeMex;

using ICSharpCode.SharpZipLib.Zip;

using Microsoft.WindowsAPICodePack.Dialogs;

using Newtonsoft.Json;

using RevitExportV3.ExportGLTF;
using RevitExportV3.Export3Dtiles.Tileset;

using RevitToGLTF;
using RevitToGLTF.glTFUtil;

using RevitToSbmx;

using RevitToSbmx.UView;

using RvtToObj.RevitUtil;

namespace RevitToGLTF
{
    /// <summary>
    /// OptWindow.xaml 的交互逻辑
    /// </summary>
    public partial class OptWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// When true, the constructor hides the cmd.bat and texture checkboxes and checks both.
        /// StartConvert then zips each view into the system temp folder and runs cmd.bat, and the
        /// flag is also passed to the exporter as UserMode. When false, zips are written next to
        /// the output and the title carries the internal-test marker.
        /// </summary>
        public bool ReleaseMode = true;
        #region 字段及其属性
        /// <summary>
        /// Folder of the executing assembly, set by the static constructor. runLog.txt, cmd.bat and
        /// the temp export root (appDirectory\temp) are all found under it.
        /// </summary>
        private static string appDirectory;
        /// <summary>
        /// Shared by every window. The static constructor fills it, revitPath_Click replaces it,
        /// and each instance constructor inserts a placeholder entry at index 0, so the real
        /// install paths start at index 1 after construction.
        /// </summary>
        private static List<string> RevitInstallLocations = null;//安装revit的路径。
        /// <summary>
        /// Install path that ReadRvt2 chose for the model's version, either an exact year match or
        /// a newer install.
        /// </summary>
        private static string SelectVersion;
        /// <summary>
        /// Created on demand by RVTflie_Click and ReadRvt2, and replaced by PluginMode. Level
        /// boxes, view lookups and base-point changes all go through it, so those actions need a
        /// model to have been read first.
        /// </summary>
        internal RvtReader rvtReader;
        /// <summary>
        /// The preview optimizer from the latest StartModelView call. A new call disposes it and
        /// kills its process before creating another.
        /// </summary>
        private RendarenModelTool rendarenModelTool;
        /// <summary>
        /// Slot that ShowModelView puts at index 1 of ModelViewGrid. SetPreview loads the WebView2
        /// into it once the preview URI arrives.
        /// </summary>
        private ContentControl cc;

        private bool _singleMode = true;
        /// <summary>
        /// Switches between single-file and batch mode. False hides the family tree, splitter,
        /// location inputs and level box button, locks the Revit path controls, shows the batch
        /// view list and sizes the window to its content. True changes only the level box button
        /// and the view list. Both branches clear tb_rvtFilePath, and the setter touches named
        /// controls, so it only works after InitializeComponent.
        /// </summary>
        public bool SingleMode
        {
            get
            {
                return _singleMode;
            }
            set
            {
                _singleMode = value;
                if (_singleMode)
                {
                    btnLevelbox.Visibility = Visibility.Visible;
                    lv_selectView.Visibility = Visibility.Hidden;
                }
                else
                {
                    FamilyTreeGrid.Visibility = Visibility.Hidden;
                    SplitterGrid.Visibility = Visibility.Hidden;
                    btnLevelbox.Visibility = Visibility.Hidden;
                    LocationGrid.Visibility = Visibility.Hidden;
                    tb_location.Visibility = Visibility.Hidden;
                    tb_revitPath.IsEnabled = false;
                    btn_revitPath.IsEnabled = false;
                    lv_selectView.Visibility = Visibility.Visible;
                    this.SizeToContent = SizeToContent.WidthAndHeight;
                    this.RowDef_FmlSeperate.Height = new GridLength(1, GridUnitType.Auto);
                }
                this.tb_rvtFilePath.Text = "";
            }
        }

        private bool _modelReviewCheck = true;
        /// <summary>
        /// Bound through DataContext. btnOK_Click opens the model preview after an export only when
        /// this is true and the window is in single mode.
        /// </summary>
        public bool ModelReviewCheck
        {
            get
            {
                return _modelReviewCheck;
            }
            set
            {
                _modelReviewCheck = value;
                OnPropertyChanged("ModelReviewCheck");
            }
        }

        private ObservableCollection<RvtMain> _rvtMain = new ObservableCollection<RvtMain>();
        /// <summary>
        /// Loaded models. Single mode holds at most one, and most handlers work on RvtMains[0]. The
        /// setter raises PropertyChanged so that bindings follow a replaced collection.
        /// </summary>
        public ObservableCollection<RvtMain> RvtMains
        {
            get
            {
                return _rvtMain;
            }
            set
            {
                _rvtMain = value;
                OnPropertyChanged("RvtMains");
            }
        }

        private ObservableCollection<RvtView> _rvtViews = new ObservableCollection<RvtView>();

        /// <summary>
        /// Rows of (model file name without extension, view name), one per view to export across
        /// all models. UpdateViewList rebuilds them in batch mode, and DeleteViewButton_Click reads
        /// the selected row.
        /// </summary>
        public ObservableCollection<RvtView> RvtViews
        {
            get
            {
                return _rvtViews;
            }
            set
            {
                _rvtViews = value;
                OnPropertyChanged("RvtViews");
            }
        }

        /// <summary>
        /// Revit year the tool runs against, parsed from App.AppRvtVersion. Batch loading skips
        /// files newer than this, and ReadRvt2 may overwrite it with an explicit version before
        /// choosing an install.
        /// </summary>
        private int _rvtVersion = 0;
        /// <summary>
        /// Performs the actual glTF export for a document and view; this window is passed in as the
        /// progress target.
        /// </summary>
        public ConvertorMain m_convertMain = new ConvertorMain();

        private List<string> _lodList = new List<string>();
        /// <summary>
        /// 如果新的Rvt文件选择，而选择的视图不止一个，则需要输出视图选择列表
        /// </summary>
        private bool newRvt = false;

        /// <summary>
        /// StartConvert records each view's zip path here and its temp folder in tmpFolders.
        /// ClearTmp deletes both lists' entries on cancel or close.
        /// </summary>
        private List<string> tmpFiles = new List<string>();
        private List<string> tmpFolders = new List<string>();
        /// <summary>
        /// Zip path of each view exported by the latest OK click. It is reset before the export,
        /// and StartModelView sends the ones that exist on disk to the optimizer.
        /// </summary>
        private List<string> previewPaths = new List<string>();

        /// <summary>
        /// Set by the instance constructor to the newest window. ReadRvt2, ReadRvtForLevelBox and
        /// UpdateTextboxAndTree report progress through it.
        /// </summary>
        static OptWindow _thisView = null;
        public int ViewTypeInt = 0;
        /// <summary>
        /// When false, cancel and close end the whole process through KillProc, and closing asks
        /// for confirmation first. When true, the window simply closes.
        /// </summary>
        public bool CloseFormNormal = false;
        #endregion

        /// <summary>
        /// Runs once, before the first window is built. Install paths come from the saved paths
        /// file and, failing that, from RevitEngine. With neither, it logs an error and ends the
        /// process with exit code 0, so no window can be created.
        /// </summary>
        static OptWindow()
        {
            RevitInstallLocations = WriteHelper.ReadRevitPaths();
            if (RevitInstallLocations == null || RevitInstallLocations.Count == 0)
            {
                RevitInstallLocations = RevitEngine.GetAllIntallPath();
                if (RevitInstallLocations == null || RevitInstallLocations.Count == 0)
                {
                    WriteHelper.Log("本机无安装Revit软件，或找不到正确路径。请手动在RevitPaths.txt文件里配置Revit安装的路径。", "error");
                    System.Environment.Exit(0);
                }
            }

            // Path.GetDirectoryName of the assembly location, e.g. a dll in a tools folder gives
            // that folder.
            appDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            _thisView = null;
        }

        //用于使用exe
        public OptWindow()
        {
            // Must run first, because every line below uses named XAML controls.
            InitializeComponent();

            // int.Parse throws if the app's Revit version text is not a plain integer, so the
            // window cannot be built without a numeric version.
            _rvtVersion = int.Parse(App.AppRvtVersion);
            if (ReleaseMode)
            {
                RunCmdBat.Visibility = Visibility.Hidden;
                RunCmdBat.IsChecked = true;
                Txeture.Visibility = Visibility.Hidden;
                
                Txeture.IsChecked = true;
            }
            cb_basePointSet.Visibility = Visibility.Visible;
            string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(2);
            var rmtxt = ReleaseMode ? "" : "【内测版】";
            Title = $"Revit{App.AppRvtVersion}选项设置-工具版本：{rmtxt}{version}";


            // Matches the text m_slider_Lod_ValueChanged shows for the default value 8.
            m_textbox_Lod.Text = "8(默认)";
            // Shows every saved install path, one per line.
            tb_revitPath.Text = string.Join("\r\n", WriteHelper.ReadRevitPaths());

            // Checking or unchecking views in the multi-select box rebuilds the element tree of
            // RvtMains[0] through UComboBoxSelectionChanged.
            mtcbb_rvtViews2.ListBoxSelectionChanged +=
                UComboBoxSelectionChanged;

            // Each install path contributes its last folder name, e.g. a path ending in Revit 2020
            // gives Revit 2020, and the auto-detect placeholder is added in front.
            List<string> revitVersions = new List<string>();
            foreach (var revitInstallPath in RevitInstallLocations)
            {
                DirectoryInfo di = new DirectoryInfo(revitInstallPath);
                string versionName = di.Name;
                revitVersions.Add(versionName);
            }
            revitVersions.Insert(0, "自动识别Revit版本");
            // The placeholder shifts the shared path list. Version lookups still skip it:
            // RVTflie_Click and InitRevtiEnv match paths by year with Contains, and the year
            // pattern in ReadRvt2 finds no year in it.
            RevitInstallLocations.Insert(0, "自动识别Revit版本");
            _thisView = this;
            // Lets XAML bindings to RvtMains, RvtViews and ModelReviewCheck resolve against this
            // window.
            this.DataContext = this;

            // Starts a background STA thread whose only work is to signal newWindowEvent. The
            // event is created before Start, and WaitOne blocks the constructor until the thread
            // has run.
            Thread threadRunningWindow = new Thread(_thisView.threadRunningWindow);
            threadRunningWindow.SetApartmentState(ApartmentState.STA);
            _thisView.newWindowEvent = new ManualResetEvent(false);
            threadRunningWindow.IsBackground = true;
            threadRunningWindow.Start();
            _thisView.newWindowEvent.WaitOne();
        }

        #region 点击控件事件
        /// <summary>
        /// Checks, in order, the output path, the texture scale, at least one checked view, the
        /// four location numbers, the LOD and, in separated mode, at least one selected category.
        /// The first failure shows a message and stops. On success it exports through StartConvert,
        /// restores the window size, may open the preview, and reports whether every view
        /// succeeded.
        /// </summary>
        public void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Stays null when the texture-scale box is empty. StartConvert then exports with the
            // box's default scale, 1.
            Nullable<double> imgScale = null;
            if (string.IsNullOrEmpty(tb_OutFilePath.Text.Trim()))
            {
                new UMsgBox().Show("请选择导出路径。");
                return;
            }

            // An empty box keeps imgScale null. Text that does not parse as a double, e.g. "1,5x",
            // stops the export.
            if (!string.IsNullOrEmpty(TxetureSale.Text.Trim()))
            {
                double scale;
                if (double.TryParse(TxetureSale.Text, out scale))
                {
                    imgScale = scale;
                }
                else
                {
                    new UMsgBox().Show("请输入正确的贴图比例。");
                    return;
                }
            }

            if (!mtcbb_rvtViews2.CheckedItems.Any(x => x.IsChecked))
            {
                new UMsgBox().Show("请选择要导出的视图！");
                return;
            }

            double longtitute;
            double latitute;
            double gaocheng;
            double fangxiang;
            // All four must parse here, because StartConvert parses the same boxes again with
            // double.Parse, which would throw on bad text.
            if (!double.TryParse(tb_fangxiang.Text, out fangxiang) ||
                !double.TryParse(tb_gaocheng.Text, out gaocheng) ||
                !double.TryParse(tb_latitute.Text, out latitute) ||
                !double.TryParse(tb_longtitute.Text, out longtitute)
                )
            {
                new UMsgBox().Show("请输入正确的位置数据，且须为数字！");
                return;
            }
            if (LODListBox.Value < 0)
            {
                new UMsgBox().Show("请选择转换精度。");
                return;
            }

            //判断是否有选择导出的构件
            if (this.SeperateModel.IsChecked.Value == true)
            {
                // A null IsChecked is a partly checked tri-state node and counts as selected. Only
                // the top-level nodes of the first model are counted.
                var elemChilds = this.RvtMains[0].ViewElementTreeNodes.Where(d => d.IsChecked == null || d.IsChecked.Value == true).Count();
                if(elemChilds==0)
                {
                    new UMsgBox().Show("请选择要导出的类别。");
                    return;
                }
            }

            Stopwatch watch0 = new Stopwatch();
            watch0.Start();
            // The size is captured before the export and put back right after it, before any
            // preview widens the window to 1200.
            Double rawHeight = Height;
            Double rawWidth = Width;

            // Deleting runLog.txt leaves the log holding only this run, which is the file the
            // failure message points to.
            string logpath = Path.Combine(appDirectory, "runLog.txt");
            if (File.Exists(logpath))
            {
                File.Delete(logpath);
            }
            previewPaths = new List<string>();
            // Each click exports under a new GUID folder inside appDirectory\temp, so runs never
            // share a folder. btn_DeleteCache removes the whole temp tree.
            bool converted = StartConvert(
                Path.Combine(appDirectory + @"\temp", Guid.NewGuid().ToString())
                );
            Height = rawHeight;
            Width = rawWidth;

            if (SingleMode)
            {
                if (this.ModelReviewCheck == true)
                {
                    ShowModelView(this.ModelReviewCheck);
                }
            }
            else
            {
                // Reassigning false runs the batch setter again, which re-hides the single-mode
                // controls and clears the file path box.
                SingleMode = false;
            }

            watch0.Stop();
            var dr = watch0.Elapsed;
            this.UpdataUI("导出完成!!", null, 0, 1);
            WriteHelper.Log($"总用时: {dr.TotalMinutes}分钟", "info");
            // Shows success when StartConvert returned true, otherwise says some views failed and
            // points to runLog.txt.
            new UMsgBox().Show(converted ? "成功！" : "有视图导出失败，详见runLog.txt。");
        }

        public void RVTflie_Click(object sender, RoutedEventArgs e)
        {
            // Registers the install for the app's own Revit version before the dialog, so that the
            // file-version check can run.
            InitRevtiEnv();
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.Title = "请选择Rvt文件";
            dialog.Filter = "rvt、rfa文件|*.rvt;*.rfa";
            // Several files can be picked only in batch mode.
            dialog.Multiselect = !_singleMode;
            if ((bool)dialog.ShowDialog())
            {
                if (rvtReader == null)
                {
                    rvtReader = new RvtReader();
                }

                // Previously loaded models are dropped as soon as a file is picked, even when the
                // new file then fails to open.
                this.RvtMains.Clear();

                if (_singleMode)
                {
                    try
                    {
                        var oneVersion = FileHelper.GetRvtVersion(dialog.FileName);
                        // Registers the first install path that contains the file's version year,
                        // e.g. version 2020 matches a path containing Revit 2020.
                        RevitEngine.AddEnv(RevitInstallLocations.FirstOrDefault(s => s.Contains(oneVersion.ToString())));
                        var oneRvtMain = new RvtMain(rvtReader, dialog.FileName, oneVersion);
                        if (oneRvtMain.CanOpenRvt)
                        {
                            // Marks a freshly loaded model and clears RevitHelper.hostIds before
                            // the new model is used.
                            newRvt = true;
                            this.RvtMains.Add(oneRvtMain);
                            this.UpdateTextboxAndTree(RvtMains[0], true);

                            this.SetFilecountText("已选择文件数：" + RvtMains.Count, true);
                            RevitHelper.hostIds.Clear();
                            btnLevelbox.IsEnabled = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        new UMsgBox().Show(ex.Message);
                    }
                }
                else
                {
                    foreach (string rvtFileName in dialog.FileNames)
                    {
                        var oneVersion = FileHelper.GetRvtVersion(rvtFileName);
                        // Files whose version cannot be read, or that are newer than the tool's
                        // Revit version, are skipped without a message.
                        if (oneVersion <= 0)
                        {
                            continue;
                        }
                        if (oneVersion > _rvtVersion)
                        {
                            continue;
                        }
                        RevitEngine.AddEnv(RevitInstallLocations.FirstOrDefault(s => s.Contains(oneVersion.ToString())));
                        var oneRvtMain = new RvtMain(rvtReader, rvtFileName, oneVersion);
                        if (oneRvtMain.CanOpenRvt)
                        {
                            this.RvtMains.Add(oneRvtMain);
                            // Always passes the first model, so in batch mode the path boxes and
                            // tree show the first file's folder and elements.
                            this.UpdateTextboxAndTree(RvtMains[0], true);
                        }
                    }                    
                    btnLevelbox.IsEnabled = false;
                    this.SetFilecountText("已选择文件数：" + RvtMains.Count, true);
                }
                // Refills the view box, and the batch view list, from the new models. Any open
                // preview is removed because it belongs to the old file.
                this.UpdateViewList();

                RemoveModelViewGrid();
            }
        }

        /// <summary>
        /// Builds one item per view in each model's AllViewElements. The text is the view name plus
        /// its element count, e.g. 3D[120], and batch mode adds the file name, e.g. a.rvt-3D[120].
        /// Value is the view's integer Id, File links the item back to its model, and the item
        /// starts checked when the view is already in ViewsToExport.
        /// </summary>
        private void FillComboBox()
        {
            List<MultiComboBoxItem> list = new List<MultiComboBoxItem>();

            foreach (var oneRvtMain in this.RvtMains)
            {
                int i = 0;
                foreach (var viewELems in oneRvtMain.AllViewElements)
                {
                    i++;
                    if (SingleMode)
                    {
                        MultiComboBoxItem item = new MultiComboBoxItem()
                        {
                            File = oneRvtMain.Rvtfile,
                            Text = viewELems.Key.Name + "[" + viewELems.Value.Count + "]",
                            Value = viewELems.Key.Id.IntegerValue,
                            IsChecked = oneRvtMain.ViewsToExport.Any(v => v.Id.IntegerValue == viewELems.Key.Id.IntegerValue)
                        };
                        list.Add(item);
                    }
                    else
                    {
                        MultiComboBoxItem item = new MultiComboBoxItem()
                        {
                            File = oneRvtMain.Rvtfile,
                            Text = Path.GetFileName(oneRvtMain.Rvtfile) + "-" + viewELems.Key.Name + "[" + viewELems.Value.Count + "]",
                            Value = viewELems.Key.Id.IntegerValue,
                            IsChecked = oneRvtMain.ViewsToExport.Any(v => v.Id.IntegerValue == viewELems.Key.Id.IntegerValue)
                        };
                        list.Add(item);
                    }
                }
            }
            // Replaces every item in the box with the new list.
            this.mtcbb_rvtViews2.SetSource(list);
        }

        /// <summary>
        /// Saves the chosen folder, with a trailing backslash, as the only install path and reloads
        /// the shared list from the file. The ReadRvt2 year pattern needs a character after the
        /// year, which the trailing backslash supplies.
        /// </summary>
        public void revitPath_Click(object sender, RoutedEventArgs e)
        {
            CommonOpenFileDialog dialog = new CommonOpenFileDialog();
            dialog.IsFolderPicker = true;
            dialog.Title = "选择Revit所在目录";
            dialog.Multiselect = false;
            CommonFileDialogResult result = dialog.ShowDialog();

            if (result == CommonFileDialogResult.Ok)
            {
                tb_revitPath.Text = dialog.FileName.EndsWith("\\") ? dialog.FileName : dialog.FileName + "\\";
                try
                {
                    WriteHelper.WriteRevitPaths(new List<string>() { this.tb_revitPath.Text });
                    RevitInstallLocations = WriteHelper.ReadRevitPaths();
                }
                catch (Exception ex)
                {
                    // A write or read failure is only logged; the text box already shows the new
                    // path.
                    WriteHelper.Log("设置出错:" + ex.Message, "error");
                }
            }
        }

        public void outFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_singleMode)
                {
                    Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog();
                    dialog.Title = "请选择sbmz文件";
                    dialog.Filter = "sbmz文件|*.sbmz";
                    if ((bool)dialog.ShowDialog())
                        tb_OutFilePath.Text = dialog.FileName;
                }

                else
                {
                    CommonOpenFileDialog dialog = new CommonOpenFileDialog();
                    dialog.IsFolderPicker = true;
                    dialog.Title = "选择保存目录";
                    dialog.Multiselect = false;
                    CommonFileDialogResult result = dialog.ShowDialog();

                    if (result == CommonFileDialogResult.Ok)
                    {
                        tb_OutFilePath.Text = dialog.FileName.EndsWith("\\") ? dialog.FileName : dialog.FileName + "\\";
                    }
                }
            }
            catch (Exception ex)
            {

            }

        }

        private void cb_modelReview_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Needs a loaded, open model. The level dialog returns the chosen levels and a path for a
        /// new .rvt. LevelBox writes that file from the levels sorted by ascending elevation, and
        /// the new file is then loaded in place of the current model. The elapsed time is shown in
        /// seconds to one decimal, e.g. 12345 ms shows as 12.3.
        /// </summary>
        public void btnLevelbox_Click(object sender, RoutedEventArgs e)
        {
            if (RvtMains == null || RvtMains.Count == 0)
            {
                new UMsgBox().Show("请重新选择rvt文件。");
                return;
            }
            if (RvtMains[0].RvtDoc == null)
            {
                new UMsgBox().Show("读取rvt数据失败，请重新选择rvt文件。");
                return;
            }

            var levelDatums = rvtReader.InitLevelDatums(RvtMains[0].RvtDoc);
            LevelBoxExportView mainWindow = new LevelBoxExportView(levelDatums);
            mainWindow.ShowDialog();

            if (mainWindow.DiaResult && mainWindow.RvtSaveFilePath != null)
            {
                try
                {
                    var watch0 = new Stopwatch();
                    watch0.Start();
                    rvtReader.LevelBox(RvtMains[0].RvtDoc,  mainWindow.RvtSaveFilePath, 
                        mainWindow.SelectedLevelDatums.OrderBy(l => l.RvtLevel.Elevation).ToList());
                    watch0.Stop();

                    // Must be set before ReadRvtForLevelBox, which opens whatever path this box
                    // holds.
                    this.tb_rvtFilePath.Text =  mainWindow.RvtSaveFilePath;
                    ReadRvtForLevelBox();
                    new UMsgBox().Show($"剖切完成，用时：{ Math.Round(watch0.ElapsedMilliseconds / 1000d, 1)}秒。");
                }
                catch (Exception ex)
                {
                    new UMsgBox().Show("剖切出错:" + ex.Message, "error");
                }
            }
        }

        /// <summary>
        /// Turns the checked items' Values into view ids and asks the reader for the matching 3D
        /// views of the first model. Those views become its export list, and its element tree is
        /// rebuilt for them. This needs rvtReader and RvtMains[0] to exist.
        /// </summary>
        private void UComboBoxSelectionChanged(ObservableCollection<MultiComboBoxItem> CheckedItems)
        {
            //得到选中项目的viewId
            var ids = CheckedItems.Where(x => x.IsChecked).Select(s => int.Parse(s.Value.ToString()));
            var views3d = rvtReader.GetViewsToExport(RvtMains[0].RvtDoc, ids.ToList());
            RvtMains[0].ViewsToExport = views3d;
            //得到构件树
            RvtMains[0].InitElementTreeByView();

            //展现构件树
            this.tv_elemeTree.ItemsSource = RvtMains[0].ViewElementTreeNodes;
        }

        /// <summary>
        /// After confirmation, each model drops the first export view whose model name and view
        /// name match the selected row, and the list is rebuilt.
        /// </summary>
        private void DeleteViewButton_Click(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            if (lv_selectView.SelectedItem != null)
            {
                var view = lv_selectView.SelectedItem as RvtView;
                UMsgBox box = new UMsgBox();
                box.Show($"确定删除{view.ModelName}-{view.ViewName}？", "提示", true);
                if (box.DialogResult.Value)
                {
                    foreach (var rvtmain in this.RvtMains)
                    {
                        var viewsToDelete = new List<View3D>();
                        foreach (var view3d in rvtmain.ViewsToExport)
                        {
                            if (view.ModelName == Path.GetFileNameWithoutExtension(rvtmain.Rvtfile) && view.ViewName == view3d.Name)
                            {
                                // The break right after Remove ends the foreach before it moves on
                                // over the changed list, which List enumeration would reject.
                                rvtmain.ViewsToExport.Remove(view3d);
                                break;
                            }
                        }
                    }
                    UpdateViewList();
                }
            }
        }

        /// <summary>
        /// Restores a category selection from a previously exported .sbmz, and needs a model with a
        /// non-empty element tree. The file is decoded into a zip in a new temp folder. The view
        /// named in the file name becomes the only view to export, and every family type named in
        /// the package's SymbolProperties JSON is checked in the tree.
        /// </summary>
        public void btnReadSbmzbox_Click(object sender, RoutedEventArgs e)
        {
            if (RvtMains.Count == 0 || RvtMains[0].ViewElementTreeNodes.Count == 0)
            {
                new UMsgBox().Show("无构件树，请先加载带构件实例的rvt文件。");
                return;
            }
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.Title = "请选择sbmz文件";
            dialog.Filter = "sbmz文件|*.sbmz";
            if ((bool)dialog.ShowDialog())
                try
                {
                    var fileName = dialog.FileName;
                    byte[] apbytes = File.ReadAllBytes(fileName);
                    byte[] antiBytes = new byte[apbytes.Length];

                    for (int i = 0; i < apbytes.Length; i++)
                    {
                        byte btmp = apbytes[i];
                        // Swaps the high and low four bits of each byte, e.g. 0xAB becomes 0xBA.
                        // Applying the swap twice gives back the original byte.
                        btmp = (byte)(((btmp >> 4) & 0x0F) + ((btmp << 4) & 0xF0));
                        antiBytes[i] = btmp;
                    }
                    var tmp0 = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                    var tmp = Directory.CreateDirectory(tmp0).FullName;
                    string pPath = Path.Combine(tmp, Path.GetFileName(dialog.FileName));
                    using (FileStream stream = File.Create(pPath))
                    {
                        stream.Write(antiBytes, 0, antiBytes.Length);//写入文件
                    }
                    using (ZipFile zipFile = new ZipFile(pPath))
                    {
                        string entryName = "";
                        // Uses the first zip entry whose name contains SymbolProperties.
                        for (int j = 0; j < zipFile.Count; j++)
                            if (zipFile[j].Name.Contains("SymbolProperties"))
                            {
                                entryName = zipFile[j].Name;
                                break;
                            }
                        ZipEntry entry = zipFile.GetEntry(entryName);
                        Stream data = zipFile.GetInputStream(entry);
                        string strContent;

                        using (StreamReader reader = new StreamReader(data))
                        {
                            // The view name is taken from after the first '-' in the file's name
                            // (the whole name when it has none), extension included. That matches
                            // the "<output>-<view>" names StartConvert gives each package. A
                            // matching view becomes the only one to export.
                            var sbViewName = Path.GetFileName(fileName).Substring(Path.GetFileName(fileName).IndexOf('-') + 1);
                            // Picks the first view whose name appears anywhere in the parsed name,
                            // e.g. model-Level 1.sbmz gives Level 1.sbmz, which matches a view
                            // named Level 1. A shorter view name that is contained in a longer one
                            // can match first.
                            var sbView = RvtMains[0].AllViewElements.Keys.FirstOrDefault(v => sbViewName.Contains(v.Name));
                            if (sbView != null)
                            {
                                RvtMains[0].ViewsToExport = new List<View3D>() { sbView as View3D };
                            }
                            else
                            {
                                new UMsgBox().Show($"此模型无以下视图：{Path.GetFileNameWithoutExtension(sbViewName)}");
                                return;
                            }
                            // The tree is rebuilt for the single view and every selection is
                            // cleared before the JSON checks are applied, so only families listed
                            // in the package end up checked.
                            RvtMains[0].InitElementTreeByView();
                            this.UpdateViewList();
                            RvtMains[0].ClearNodesSelected();
                            List<string> strList = new List<string>();
                            // The body runs once: ReadToEnd takes the whole entry, and the break
                            // at the end of the body leaves the loop.
                            while ((strContent = reader.ReadToEnd()) != null)
                            {
                                try
                                {
                                    var obj = JsonConvert.DeserializeObject<MainJson>(strContent);
                                    foreach (var viewcom in obj.objects.components)
                                    {
                                        // strList skips families that have already been matched.
                                        if (strList.Contains(viewcom.familyName))
                                            continue;
                                        foreach (ITreeNodeModel child in RvtMains[0].ViewElementTreeNodes.Where(d => d.DataType == ECosTreeNodeType.FamilySymbol))
                                        {
                                            foreach (ITreeNodeModel ssChild in child.Children)
                                            {
                                                // Compares the display text up to the first '[',
                                                // e.g. Door[5] is compared as Door, with the JSON
                                                // familyName.
                                                if (ssChild.DisplayText.Split('[')[0] == viewcom.familyName)
                                                {
                                                    ssChild.IsChecked = true;
                                                    strList.Add(viewcom.familyName);
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A JSON that does not fit MainJson shows this message, and
                                    // the view selection made above stays in place.
                                    new UMsgBox().Show("文件解析错误，请选择正确的单体化sbmz文件。");                                    
                                }
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    new UMsgBox().Show(ex.Message);
                }
        }

        /// <summary>
        /// 删除缓存
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btn_DeleteCache(object sender, MouseButtonEventArgs e)
        {
            // After confirmation, deletes appDirectory\temp and everything in it, which holds the
            // per-run export folders made by btnOK_Click.
            UMsgBox box = new UMsgBox();
            box.Show("确定删除缓存", "提示", true);
            if (box.DialogResult.Value)
            {
                if (Directory.Exists(appDirectory + @"\temp"))
                    Directory.Delete(appDirectory + @"\temp", true);
            }
        }

        public void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Temp files go first, because KillProc ends the process without returning.
            ClearTmp();
            if (CloseFormNormal)
                this.Close();
            else
                KillProc();
        }

        /// <summary>
        /// Skipped when CloseFormNormal is set. Otherwise declining the confirmation cancels the
        /// close.
        /// </summary>
        public void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (CloseFormNormal)
                return;
            UMsgBox box = new UMsgBox();
            box.Show("确定退出程序？", "提示", true);
            if (!box.DialogResult.Value)
            {
                e.Cancel = true;
            }
        }

        public void Window_Closed(object sender, EventArgs e)
        {
            // With CloseFormNormal false, the process is ended here through KillProc once temp
            // files are gone.
            ClearTmp();
            if (CloseFormNormal)
                this.Close();
            else
                KillProc();
        }
        #endregion
        #region  三个按钮
        private void btnWinMin_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = System.Windows.WindowState.Minimized;
        }

        /// <summary>
        /// 0 means normal and 1 means filling the work area. The window is never put into
        /// WindowState.Maximized; it stays Normal with its size set by hand.
        /// </summary>
        private int myWindowState = 0;
        private void btnWinMax_Click(object sender, RoutedEventArgs e)
        {
            // Restoring puts back the stored width and height. The position stays at the top-left
            // corner.
            if (myWindowState == 1)
            {
                myWindowState = 0;
                this.WindowState = System.Windows.WindowState.Normal;
                this.Width = oldWidth;
                this.Height = oldHeight;
            }
            else
            {
                myWindowState = 1;
                oldWidth = this.Width;
                oldHeight = this.Height;
                //把窗口先切换到初始状态，以保证已经最小化的窗口也能最大化
                this.WindowState = System.Windows.WindowState.Normal;
                this.Left = 0;
                this.Top = 0;
                // SystemParameters.WorkArea leaves out the taskbar, so the window fills the screen
                // without covering it.
                this.Width = System.Windows.SystemParameters.WorkArea.Width;
                this.Height = System.Windows.SystemParameters.WorkArea.Height;
                this.WindowState = System.Windows.WindowState.Normal;
            }
        }

        /// <summary>
        /// Each delete has its own try, so one locked file or folder does not stop the rest, and
        /// failures are dropped.
        /// </summary>
        private void ClearTmp()
        {
            foreach (string tmpFile in tmpFiles)
            {
                try
                {
                    if (File.Exists(tmpFile))
                        File.Delete(tmpFile);
                }
                catch (Exception ex)
                {

                }
            }

            foreach (string tmpFolder in tmpFolders)
            {
                try
                {
                    if (Directory.Exists(tmpFolder))
                        Directory.Delete(tmpFolder, true);
                }
                catch (Exception ex)
                {

                }
            }
        }
        #endregion
        /// <summary>
        /// Size saved by btnWinMax_Click before filling the work area, and used to restore it.
        /// </summary>
        private double oldWidth, oldHeight;

        public void RvtVersions_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Labels 0, 8 and 15 with their names, and shows any other value as a plain number, e.g.
        /// 3.5. StartConvert rounds up with Math.Ceiling, so 3.5 exports as LOD 4.
        /// </summary>
        public void m_slider_Lod_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // ValueChanged can fire while the XAML loads, before the text box field is set.
            if (m_textbox_Lod == null) return;
            if (LODListBox.Value == 0)
            {
                m_textbox_Lod.Text = "0(最粗略)";
            }
            else if (LODListBox.Value == 15)
            {
                m_textbox_Lod.Text = "15(最精细)";
            }
            else if (LODListBox.Value == 8)
            {
                m_textbox_Lod.Text = "8(默认)";
            }
            else
                m_textbox_Lod.Text = LODListBox.Value.ToString();
        }

        #region  private method

        /// <summary>
        /// Exports every checked view of every loaded file to its own temp folder. Each result is
        /// zipped, optionally run through cmd.bat, and its temp paths are recorded for ClearTmp.
        /// Any failure is logged, and the loop moves on to the next view; false is returned when a
        /// view failed.
        /// </summary>
        private bool StartConvert(string appTmpFolder0)
        {
            bool converted = true;
            // Copies the checked view items into each model's ViewsToExport before the loop reads
            // them. Models with no checked item keep their earlier list.
            updateViewToExport();
            // Single mode uses the chosen .sbmz as is. Batch mode keeps the folder in oldPath and
            // builds one path per model, e.g. out\ plus a.rvt gives out\a.sbmz.
            var gltfPath = tb_OutFilePath.Text;
            var oldPath = tb_OutFilePath.Text;

            foreach (var oneRvtMain in this.RvtMains)
            {
                // Moves the document's base point to zero before any of its views export, when the
                // box is checked.
                if (cb_basePointSet.IsChecked ?? false)
                    rvtReader.SetBasePointToZero(oneRvtMain.RvtDoc);
                    if (!_singleMode)
                        gltfPath = Path.Combine(oldPath, Path.GetFileNameWithoutExtension(oneRvtMain.Rvtfile) + ".sbmz");
                foreach (var OneViewToExport in oneRvtMain.ViewsToExport)
                {
                    try
                    {
                        ExportGLTFSettingV3 aSet;
                        // Output stem plus view name, e.g. a.sbmz with view 3D gives a-3D. The
                        // view's temp folder is emptied and recreated, and the glTF is written
                        // inside it as a-3D.gltf.
                        var filename = Path.GetFileNameWithoutExtension(gltfPath) + "-" + OneViewToExport.Name;
                        var tmpFolder = Path.Combine(appTmpFolder0, filename);
                        if (Directory.Exists(tmpFolder))
                            Directory.Delete(tmpFolder, true);
                        tmpFolder = Directory.CreateDirectory(tmpFolder).FullName;
                        string aPath = Path.Combine(tmpFolder, filename + ".gltf");
                        // OutputPath lands beside the chosen output with its extension, e.g.
                        // out\a-3D.sbmz. ZipTmpPath is xwconvertor\a-3D.zip under the system temp
                        // folder. Draco stays off here because compression is requested from
                        // cmd.bat instead. An empty texture scale means 1.
                        aSet = new ExportGLTFSettingV3()
                        {
                            OutputPath = Path.Combine(Path.GetDirectoryName(gltfPath), filename+Path.GetExtension(gltfPath)),
                            ZipTmpPath = Path.Combine(Path.Combine(Path.GetTempPath(), "xwconvertor"), filename + ".zip"),
                            SaveExtensions = true,
                            DracoCompression = false,
                            ExportImage = this.Txeture.IsChecked.Value,
                            ExportRoom = cb_exportRoomJson.IsChecked.Value,
                            ExportExtras = cb_exportExtras.IsChecked.Value,
                            ModelLevelOfDetail = (int)Math.Ceiling(LODListBox.Value),
                            ImageScale = string.IsNullOrEmpty(this.TxetureSale.Text.Trim()) ? 1 : double.Parse(this.TxetureSale.Text),
                            Longitude = double.Parse(tb_longtitute.Text),
                            Latitude = double.Parse(tb_latitute.Text),
                            Altitude = double.Parse(tb_gaocheng.Text),
                            Rotate = double.Parse(tb_fangxiang.Text),
                            UserMode = ReleaseMode,
                            SeperateByData = cb_seperateByData.IsChecked.Value
                        };
                        // In batch mode a model's stored location replaces the text box values.
                        // Items 1 and 2 are taken as x and y and converted by XY2BL with the WGS84
                        // ellipsoid and CenterL 105. Item 3 becomes the altitude, and item 4,
                        // minus its degree sign, the rotation, e.g. 30° gives 30. A parse failure
                        // is logged and any value not yet replaced keeps the box's value.
                        if (!_singleMode)
                        {
                            if (oneRvtMain.RvtLocation != null)
                            {
                                try
                                {
                                    string xemStr = double.Parse(oneRvtMain.RvtLocation[1].ToString()).ToString();
                                    string yemStr = double.Parse(oneRvtMain.RvtLocation[2].ToString()).ToString();
                                    var x = System.Convert.ToDouble(xemStr);
                                    var y = System.Convert.ToDouble(yemStr);
                                    ellip_WGS84 ellip = new ellip_WGS84();

                                    NEWProject d = new NEWProject();
                                    d.CenterL = 105;

                                    var LandL = TransformCoord.XY2BL(x, y, ellip, d);
                                    aSet.Longitude = LandL.longitude;
                                    aSet.Latitude = LandL.latitude;
                                    aSet.Altitude = double.Parse(oneRvtMain.RvtLocation[3].ToString());
                                    aSet.Rotate = double.Parse(oneRvtMain.RvtLocation[4].ToString().Replace("°", ""));
                                }
                                catch (Exception ex)
                                {
                                    WriteHelper.Log(ex.Message + ex.StackTrace, "error");
                                }
                            }
                        }

                        if(this.SeperateModel.IsChecked.Value)
                        {
                            List<int> elementToExport = new List<int>();
                            // Single-mode exports, and files App.IsModelToSeperated does not flag,
                            // use only the checked tree nodes. Flagged files in batch mode export
                            // every node.
                            if (_singleMode || !App.IsModelToSeperated(oneRvtMain.Rvtfile))
                                elementToExport = oneRvtMain.GetSelectedNodeElements();
                            else
                                elementToExport = oneRvtMain.GetAllNodeElements(); 
                            m_convertMain.ConvertForSymbolsV3(oneRvtMain.RvtDoc, aPath, aSet, OneViewToExport,
                            elementToExport,
                           this);
                        }
                        else
                        {
                            m_convertMain.ConvertForWholeV3(oneRvtMain.RvtDoc, aPath, aSet, OneViewToExport, null, this);
                        }

                        UpdataUI("正在进行数据压缩，请勿关闭软件。", null, 0, 1);

                        // Both branches zip the view's temp folder: release mode to ZipTmpPath,
                        // otherwise next to the output with a .zip extension, e.g. out\a-3D.zip.
                        // That zip path is what the preview later reads.
                        if (ReleaseMode)
                        {
                            previewPaths.Add(aSet.ZipTmpPath);
                            ZipFloClass.ZipGltFloder(tmpFolder, aSet.ZipTmpPath);
                        }
                        else
                        {
                            previewPaths.Add(Path.ChangeExtension(aSet.OutputPath, "zip"));
                            ZipFloClass.ZipGltFloder(tmpFolder, Path.ChangeExtension(aSet.OutputPath, "zip"));
                        }

                        if (ReleaseMode&& RunCmdBat.IsChecked.Value)
                        {
                            var batFile = Path.Combine(appDirectory, "cmd.bat");
                            // Both fields take the Draco box's value. The quotes are escaped for
                            // the command line, so {"A":true,"B":true} is passed as
                            // {\"A\":true,\"B\":true}.
                            var dracoOptions = new { A = cb_Draco.IsChecked.Value, B = cb_Draco.IsChecked.Value };
                            string dracoJson = JsonConvert.SerializeObject(dracoOptions).Replace("\"", "\\\"");
                            // cmd.bat receives three quoted arguments: the zip, the target .sbmz
                            // path and the Draco options. RunBat waits for it to finish.
                            var param = string.Format("\"{0}\" \"{1}\" \"{2}\"", aSet.ZipTmpPath, Path.ChangeExtension(aSet.OutputPath,"sbmz"), dracoJson);


                            UpdataUI("正在轻量化，请勿关闭软件。", null, 0, 1);
                            RunBat(batFile, param);
                            WriteHelper.Log($"导出位置: {aSet.OutputPath}", "info");
                        }
                        // Recorded for ClearTmp, so these temp paths stay on disk until cancel or
                        // close.
                        this.tmpFiles.Add(aSet.ZipTmpPath);
                        this.tmpFolders.Add(tmpFolder);

                    }
                    catch (Exception ex)
                    {
                        WriteHelper.Log(ex.Message + ex.StackTrace, "error");
                        // A failing view is logged and marks the run as failed, and the loop goes
                        // on to the next view.
                        converted = false;
                    }
                }
            }
            return converted;
        }

        /// <summary>
        /// 预览模型，使用CPS模型优化工具
        /// </summary>
        /// <param name="showModelView">是否显示预览</param>
        private void ShowModelView(bool showModelView)
        {
            try
            {
                // Needs the model file in tb_rvtFilePath to exist and at least one model to be
                // loaded; otherwise it only logs.
                if (!File.Exists(tb_rvtFilePath.Text) || this.RvtMains.Count == 0)
                {
                    WriteHelper.Log("tb_rvtFilePath文件不存在或this.RvtMains数量为0：" + tb_rvtFilePath.Text, "error");
                    return;
                }

                if (showModelView)
                {
                    this.tb_modelViewTip.Visibility = Visibility.Visible;
                    this.SetPreviewStatus("正在生成模型");
                    cc = new ContentControl
                    {
                        Name = "Browser",
                        HorizontalAlignment = HorizontalAlignment.Stretch
                    };

                    // Index 0 of ModelViewGrid is left in place. Slot 1 is filled with the new
                    // ContentControl, replacing the one from an earlier preview.
                    if (this.ModelViewGrid.Children.Count == 1)
                        this.ModelViewGrid.Children.Add(cc);
                    else
                    {
                        this.ModelViewGrid.Children.RemoveAt(1);
                        this.ModelViewGrid.Children.Add(cc);
                    }
                    // Returns at once; the optimizing and loading run on a background task that
                    // reports through SetPreviewStatus.
                    StartModelView();

                    this.newRvt = false;

                    ModelViewGrid.Visibility = Visibility.Visible;
                    // Gives the preview the wider column with at least 500 pixels and widens the
                    // window to 1200. RemoveModelViewGrid undoes this with a zero column and a
                    // width of 550.
                    settingViewColumnDef.Width = new GridLength(0.3, GridUnitType.Star);
                    modelViewColumnDef.Width = new GridLength(0.8, GridUnitType.Star);
                    modelViewColumnDef.MinWidth = 500;
                    this.Width = 1200;
                }
                else
                {
                    RemoveModelViewGrid();
                }
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// 一般获取所有选择的视图.
        /// </summary>
        private void updateViewToExport()
        {
            // Checked items are grouped by file, and each group's view ids go to the model with
            // that file path. Groups with no matching model are ignored.
            foreach (var item in mtcbb_rvtViews2.CheckedItems.GroupBy(s => s.File))
            {
                var rm = RvtMains.FirstOrDefault(f => f.Rvtfile == item.Key);
                if (rm != null) rm.UpdateViewToExport(item.Select(v => (int)v.Value));
            }
        }

        /// <summary>
        /// Headless run: copies the StartupParam values into the controls, reads the model with
        /// ReadRvt2 and may cut a level box. Unless level-box or family-tree mode is set, it
        /// exports each view as StartConvert does and cleans each view's temp data at once. The
        /// finally block always calls KillProc, so the process ends after the run whether or not it
        /// succeeded.
        /// </summary>
        public void GetRunFun(StartupParam startupParam)
        {
            Stopwatch watch0 = new Stopwatch();
            watch0.Start();
            RunCmdBat.IsChecked = startupParam.StartBat;
            tb_rvtFilePath.Text = startupParam.InputRvtPath;
            tb_OutFilePath.Text = startupParam.OutputGltfPath;

            // An output given as a folder gets the model's name with .sbmz, e.g. out\ with a.rvt
            // becomes out\a.sbmz.
            if (string.IsNullOrEmpty(Path.GetFileName(tb_OutFilePath.Text)))
                tb_OutFilePath.Text = Path.Combine(tb_OutFilePath.Text, Path.GetFileName(Path.ChangeExtension(tb_rvtFilePath.Text, ".sbmz")));
            int avi = startupParam.RevitVersion;
            SeperateModel.IsChecked = startupParam.SeperatedByType;
            ViewTypeInt = 0;
            bool emg = startupParam.Exportmerge;
            LODListBox.Value = startupParam.LOD;


            cb_Draco.IsChecked = startupParam.IsDraco;
            Txeture.IsChecked = startupParam.ExportIamge;
            TxetureSale.Text = startupParam.ImageScale.ToString() ;
            bool exLink = startupParam.ExportLink;

            #region 老代码
            try
            {
                string outputPath = tb_OutFilePath.Text;
                // ReadRvt2 returns without adding a model when no fitting Revit install is found.
                // The later RvtMains[0] access then throws, and the catch below logs it.
                ReadRvt2(startupParam.InputRvtPath, startupParam.ExportFamilyTreeInfo, avi);
                // ReadRvt2 fills the boxes from the model; the output argument stays the export's path.
                tb_OutFilePath.Text = outputPath;

                string logpath = Path.Combine(appDirectory, "runLog.txt");
                if (File.Exists(logpath))
                {
                    File.Delete(logpath);
                }

                // Level-box mode writes the box file for the given level ids, sorted by elevation,
                // and skips the view export below.
                if (startupParam.LevelboxMode)
                {
                    var levels = new List<LevelDatum>();
                    var revitLevels = rvtReader.GetLevels(RvtMains[0].RvtDoc, startupParam.LevelboxIds);
                    foreach (var oneLevel in revitLevels)
                    {
                        levels.Add(new LevelDatum() { RvtLevel = oneLevel });
                    }
                    rvtReader.LevelBox(RvtMains[0].RvtDoc, startupParam.OutputLevelboxPath,
                        levels.OrderBy(l => l.RvtLevel.Elevation).ToList());
                }

                // Exports go under a new GUID folder in the system temp folder, not under
                // appDirectory\temp as in the interactive path.
                var appTmpFolder0 = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                var gltfPath = tb_OutFilePath.Text;
                if (!startupParam.LevelboxMode && !startupParam.ExportFamilyTreeInfo)
                {
                    var viewsToExport = RvtMains[0].ViewsToExport;
                    // Explicit view ids replace the model's default views to export.
                    if (startupParam.ViewIdsToExport != null && startupParam.ViewIdsToExport.Count > 0)
                        viewsToExport = rvtReader.GetViewsToExport(RvtMains[0].RvtDoc, startupParam.ViewIdsToExport);
                    foreach (var OneViewToExport in viewsToExport)
                    {
                        var filename = Path.GetFileNameWithoutExtension(gltfPath) + "-" + OneViewToExport.Name;

                        var appTmpFolder = Path.Combine(appTmpFolder0, filename);
                        if (Directory.Exists(appTmpFolder))
                            Directory.Delete(appTmpFolder, true);
                        var tmpFolder = Directory.CreateDirectory(appTmpFolder).FullName;
                        string aPath = Path.Combine(tmpFolder, filename + ".gltf");
                        // The zip goes straight into the system temp folder, and Draco is passed
                        // to the exporter itself. cmd.bat then gets only two arguments.
                        ExportGLTFSettingV3 aSet = new ExportGLTFSettingV3()
                        {
                            OutputPath = Path.Combine(Path.GetDirectoryName(gltfPath), filename + Path.GetExtension(gltfPath)),
                            ZipTmpPath = Path.Combine(Path.GetTempPath(), filename + ".zip"),
                            SaveExtensions = true,
                            DracoCompression = startupParam.IsDraco,
                            ExportImage = startupParam.ExportIamge,
                            ExportRoom = startupParam.ExportRoomInfo,
                            ModelLevelOfDetail = startupParam.LOD,
                            ImageScale = startupParam.ImageScale,
                            Longitude = double.Parse(tb_longtitute.Text),
                            Latitude = double.Parse(tb_latitute.Text),
                            Altitude = double.Parse(tb_gaocheng.Text),
                            Rotate = double.Parse(tb_fangxiang.Text),
                        };

                        if (startupParam.SeperatedByType)
                        {
                            // Separated exports use the element ids from the parameters and no
                            // progress window.
                            m_convertMain.ConvertForSymbolsV3(RvtMains[0].RvtDoc, aPath, aSet, OneViewToExport, startupParam.ElementsToExport, null);
                        }
                        else
                        {
                            m_convertMain.ConvertForWholeV3(RvtMains[0].RvtDoc, aPath, aSet, OneViewToExport, null, this);
                        }

                        UpdataUI("正在进行数据压缩，请勿关闭软件。", null, 0, 1);
                        if (ReleaseMode)
                            ZipFloClass.ZipGltFloder(tmpFolder, aSet.ZipTmpPath);
                        else
                            ZipFloClass.ZipGltFloder(tmpFolder, Path.ChangeExtension(aSet.OutputPath, "zip"));

                        if (ReleaseMode && RunCmdBat.IsChecked.Value)
                        {
                            var _appDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                            var batFile = Path.Combine(_appDirectory, "cmd.bat");                            
                            var param = string.Format("\"{0}\" \"{1}\"", aSet.ZipTmpPath, Path.ChangeExtension(aSet.OutputPath, "sbmz"));
                            UpdataUI("正在轻量化，请勿关闭软件。", null, 0, 1);
                            RunBat(batFile, param);
                        }
                        // Each view's temp folder and zip are deleted right after its export, so
                        // nothing is left for ClearTmp.
                        if (Directory.Exists(tmpFolder))
                            Directory.Delete(tmpFolder, true);
                        if (File.Exists(aSet.ZipTmpPath))
                            File.Delete(aSet.ZipTmpPath);
                    }
                }

                watch0.Stop();
                var dr = watch0.Elapsed;

                WriteHelper.Log($"运行完成！总用时: {Math.Round(dr.TotalMinutes,2)}分钟", "info");
            }
            catch (Exception ex)
            {
                WriteHelper.Log(ex.StackTrace + ex.Message, "error");
            }
            finally
            {
                // Runs even after an exception, so a headless run never leaves the process
                // running.
                KillProc();
            }
            #endregion

        }

        internal void ReadRvt2(string rvtFile, bool outputfamilyTree = false, int? version = null)
        {
            // An explicit version replaces the tool's version before an install is chosen.
            if (version != null)
            {
                _rvtVersion = version.Value;
            }
            //找到Revit安装路径并添加Assembly查找路径
            bool isExist = false;
            string closeVersion = null;
            for (int i = 0; i < RevitInstallLocations.Count; i++)
            {
                string path1 = RevitInstallLocations[i];
                // Takes the four digits after Revit and a space, and needs one more character
                // after them, e.g. a path ending in Revit 2021\ gives 2021, while one ending
                // exactly in Revit 2021 gives no year.
                Regex reg = new Regex("Revit (?<Year>\\d{4}).");
                string yearStr = reg.Match(path1).Groups["Year"].Value;
                bool result = int.TryParse(yearStr, out var year);
                if (result)
                {
                    // An exact year match is registered at once and ends the search. Otherwise
                    // closeVersion keeps the last newer install in list order, e.g. model 2019
                    // with installs 2020 then 2022 ends with 2022.
                    if (year == _rvtVersion)
                    {
                        isExist = true;
                        SelectVersion = path1;
                        RevitEngine.AddEnv(path1);
                        break;
                    }
                    else if (year > _rvtVersion)
                    {
                        closeVersion = path1;
                    }
                }
            }
            if (!isExist)
            {
                if (closeVersion != null)
                {
                    SelectVersion = closeVersion;
                    RevitEngine.AddEnv(closeVersion);
                }
                else
                {
                    // With no equal or newer install, it logs the missing version and returns
                    // without loading anything.
                    WriteHelper.Log($"此rvt版本为{_rvtVersion}，本机未安装Revit{_rvtVersion}", "error");
                    return;
                }
            }

            // Disabled while the model loads. UpdateTextboxAndTree re-enables the window when it
            // finishes.
            this.IsEnabled = false;

            _thisView.UpdataUI("读取Revit中......", null, 0, 1);

            if (rvtReader == null)
            {
                rvtReader = new RvtReader();
            }
            var oneRvtMain = new RvtMain(rvtReader, rvtFile, _rvtVersion);
            if (oneRvtMain.CanOpenRvt)
            {
                this.RvtMains.Add(oneRvtMain);
                this.UpdateTextboxAndTree(RvtMains[0], outputfamilyTree);
            }
        }

        /// <summary>
        /// Opens the file named in tb_rvtFilePath with the app's Revit version. When it opens, it
        /// takes the place of the first model and the tree and view list are refreshed. The window
        /// is re-enabled either way.
        /// </summary>
        private void ReadRvtForLevelBox()
        {
            int version = int.Parse(App.AppRvtVersion);
            this.IsEnabled = false;

            _thisView.UpdataUI("读取Revit中......", null, 0, 1);

            var oneRvtMain = new RvtMain(rvtReader, tb_rvtFilePath.Text, version);
            if (oneRvtMain.CanOpenRvt)
            {
                // RemoveAt(0) then Add puts the new model at index 0 when it is the only one.
                this.RvtMains.RemoveAt(0);
                this.RvtMains.Add(oneRvtMain);
                this.UpdateTextboxAndTree(RvtMains[0], false);
                this.UpdateViewList();
            }
            this.IsEnabled = true;
        }
        /// <summary>
        /// 更新文本框的文件输出路径，和树形视图的构件树
        /// </summary>
        /// <param name="rvtMain"></param>
        /// <param name="outputfamilyTree"></param>
        internal void UpdateTextboxAndTree(RvtMain rvtMain, bool outputfamilyTree, bool showElementTree = true)
        {
            // Single mode shows the model file and an output beside it, e.g. a.rvt gives a.sbmz. A
            // stored location fills the location boxes with the same conversion StartConvert uses,
            // keeping the rotation text before the degree sign. Batch mode puts the model's folder
            // in both boxes.
            if (_singleMode)
            {
                //将文本框路径修改
                this.tb_rvtFilePath.Text = rvtMain.Rvtfile;
                this.tb_OutFilePath.Text = Path.ChangeExtension(rvtMain.Rvtfile, "sbmz");
                //经纬度信息
                if (rvtMain.RvtLocation != null)
                {
                    string xemStr = double.Parse(rvtMain.RvtLocation[1].ToString()).ToString();
                    string yemStr = double.Parse(rvtMain.RvtLocation[2].ToString()).ToString();
                    var x = System.Convert.ToDouble(xemStr);
                    var y = System.Convert.ToDouble(yemStr);
                    ellip_WGS84 ellip = new ellip_WGS84();

                    NEWProject d = new NEWProject();
                    d.CenterL = 105;
                    var LandL = TransformCoord.XY2BL(x, y, ellip, d);
                    tb_longtitute.Text = LandL.longitude.ToString();
                    tb_latitute.Text = LandL.latitude.ToString();
                    tb_gaocheng.Text = double.Parse(rvtMain.RvtLocation[3].ToString()).ToString();
                    tb_fangxiang.Text = double.Parse(rvtMain.RvtLocation[4].ToString().Split('°')[0]).ToString();
                }
            }
            else
            {
                this.tb_rvtFilePath.Text = Path.GetDirectoryName(rvtMain.Rvtfile);
                this.tb_OutFilePath.Text = Path.GetDirectoryName(rvtMain.Rvtfile);
            }

            // Every caller here leaves showElementTree true, so the tree is always rebuilt for the
            // current views.
            if(showElementTree) rvtMain.InitElementTreeByView();
            this.tv_elemeTree.ItemsSource = rvtMain.ViewElementTreeNodes;

            // Writes the model's family tree as JSON beside the model, e.g. a.rvt gives
            // a-familyTree.json, replacing any older file. Each level and each 3D view is added as
            // an extra entry holding its single element id, and null values are left out.
            if (outputfamilyTree)
            {
                //获得族树
                var treeModels = rvtMain.ConverToJsonModels();
                var levels = rvtReader.InitLevelDatums(rvtMain.RvtDoc).Keys;
                foreach (var level in levels)
                {
                    treeModels.Add(new FamilyTreeJson()
                    {
                        DataType = ECosTreeNodeType.Other,
                        Title = "标高类：" + level.Name,
                        ElementIds = new List<int>() { level.Id.IntegerValue }
                    });
                }
                var views3d = rvtReader.Get3DViews(rvtMain.RvtDoc);
                foreach (var view3d in views3d)
                {
                    treeModels.Add(new FamilyTreeJson()
                    {
                        DataType = ECosTreeNodeType.Other,
                        Title = "视图类：" + view3d.Name,
                        ElementIds = new List<int>() { view3d.Id.IntegerValue }
                    });
                }
                var s = JsonConvert.SerializeObject(treeModels,
                new JsonSerializerSettings
                {
                    Formatting = Formatting.Indented,
                    NullValueHandling = NullValueHandling.Ignore,
                });
                var fPath = Path.Combine(Path.GetDirectoryName(rvtMain.Rvtfile), Path.GetFileNameWithoutExtension(rvtMain.Rvtfile) + "-familyTree.json");
                if (File.Exists(fPath))
                    File.Delete(fPath);
                File.WriteAllText(fPath, s);
            }
            this.IsEnabled = true;
            _thisView.UpdataUI("完成读取", null, 0, 1);
        }

        private void RemoveModelViewGrid()
        {
            // Removes the preview slot if present, collapses its column and sets the window back
            // to 550 wide.
            ModelViewGrid.Visibility = Visibility.Hidden;
            if (ModelViewGrid.Children.Count > 1)
                ModelViewGrid.Children.RemoveAt(1);
            modelViewColumnDef.Width = new GridLength(0);
            modelViewColumnDef.MinWidth = 0;
            this.Width = 550;
        }

        public void InitRevtiEnv()
        {
            // Registers the first install whose path contains Revit plus the app's year. Nothing
            // happens when none matches.
            if (RevitInstallLocations.Any(s => s.Contains("Revit " + App.AppRvtVersion)))
                RevitEngine.AddEnv(RevitInstallLocations.FirstOrDefault(s => s.Contains("Revit " + App.AppRvtVersion)));
        }

        /// <summary>
        /// Runs the batch file hidden, in its own folder, and blocks the calling thread until it
        /// exits. The process id and the time in minutes, rounded to two decimals, are logged.
        /// Nothing happens when the file does not exist, and launch errors are only logged.
        /// </summary>
        public void RunBat(string batPath, string args)
        {
            if (File.Exists(batPath))
            {
                Stopwatch watch0 = new Stopwatch();
                watch0.Start();
                try
                {
                    using Process m_Process = new Process();
                    m_Process.StartInfo.WorkingDirectory = Path.GetDirectoryName(batPath);
                    m_Process.StartInfo.FileName = batPath;
                    m_Process.StartInfo.Arguments = args;
                    m_Process.StartInfo.CreateNoWindow = true;
                    m_Process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    m_Process.Start();
                    WriteHelper.Log("bat进程ID为：" + m_Process.Id, "info");
                    m_Process.WaitForExit();
                    watch0.Stop();
                    var dr = watch0.Elapsed;
                    WriteHelper.Log($"bat执行结束，时间为：{Math.Round(dr.TotalMinutes,2)}分钟", "info");
                }
                catch (Exception e)
                {
                    WriteHelper.Log($"Exception Occurred :{e.Message},{e.StackTrace.ToString()}", "error");
                }
            }
        }
        /// <summary>
        /// 以插件形式运行
        /// </summary>
        /// <param name="document"></param>
        public void PluginMode(Autodesk.Revit.DB.Document document)
        {
            // Wraps the document Revit already has open instead of reading a file. The Revit path
            // row is collapsed to zero height.
            rvtReader = new RvtReader();
            var oneRvtMain = new RvtMain(rvtReader, document);
            this.RvtMains.Add(oneRvtMain);
            this.UpdateTextboxAndTree(oneRvtMain, false);
            this.UpdateViewList();
            SetFilecountText("已选择文件数：1个。", true);
            btnLevelbox.IsEnabled = true;
            revitPathRowDef.Height = new GridLength(0);
        }

        /// <summary>
        /// Signalled by threadRunningWindow. The constructor waits on it before returning.
        /// </summary>
        public ManualResetEvent newWindowEvent;
        public void threadRunningWindow()
        {
            newWindowEvent.Set();
        }

        /// <summary>
        /// Only the message is used; it goes to the log at info level.
        /// </summary>
        public void UpdataUI(string message, string Pro, double? proValve, double? proMax)
        {
            WriteHelper.Log(message,"info");
        }

        /// <summary>
        /// Collapsed rather than hidden when not visible, so the text takes no space.
        /// </summary>
        public void SetFilecountText(string text, bool visible)
        {
            this.tb_batch_filecount.Text = text;
            this.tb_batch_filecount.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        internal void UpdateViewList()
        {
            //加入所有的View
            FillComboBox();
            // In batch mode the view list is rebuilt from every model's ViewsToExport, one row per
            // view.
            if (!_singleMode)
            {
                RvtViews.Clear();
                foreach (var rm in RvtMains)
                {
                    foreach (var view in rm.ViewsToExport)
                    {
                        RvtViews.Add(new RvtView(Path.GetFileNameWithoutExtension(rm.Rvtfile), view.Name));
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// 实现杀死进程的方法
        /// </summary>
        /// <param name="killRevit">是否同时结束Revit进程</param>      
        public static void KillProc(bool killRevit = false)
        {
            // With killRevit set, every process whose name contains Autodesk Revit is killed
            // first. The current process is then killed, so on success the call never returns, and
            // any error is swallowed.
            try
            {
                Process[] ps = Process.GetProcesses();
                foreach (Process proc in ps)
                {
                    if (killRevit)
                        if (proc.ProcessName.Contains("Autodesk Revit"))
                            proc.Kill();
                }
                Process p = Process.GetCurrentProcess();
                p.Kill();
            }
            catch
            {
            }
        }

        /// <summary>
        /// A right click focuses the TreeViewItem under the pointer and marks the event handled.
        /// </summary>
        public void TreeViewItem_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Select tree view item on right click.
            // 1.Walk up the tree, to find parent TreeViewItem.
            TreeViewItem treeViewItem = VisualUpwardSearch<TreeViewItem>(e.OriginalSource as DependencyObject) as TreeViewItem;
            // 2.If found, focus on it.
            if (treeViewItem != null)
            {
                treeViewItem.Focus();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Walks up the visual tree until it finds an element of exactly type T, so subclasses are
        /// passed over. It returns null once it goes past the root.
        /// </summary>
        private static DependencyObject VisualUpwardSearch<T>(DependencyObject source)
        {
            while (source != null && source.GetType() != typeof(T))
                source = VisualTreeHelper.GetParent(source);

            return source;
        }

        //预览模型
        private void StartModelView()
        {
            // An earlier tool is disposed and its optimizer process killed before a new one
            // starts.
            if (rendarenModelTool != null)
            {
                rendarenModelTool.Dispose();
                KillRendaren();
            }
            rendarenModelTool = new RendarenModelTool();

            // The background task uses this local, so a later call that replaces the field does
            // not affect a task that is already running.
            var tool = rendarenModelTool;
            this.SetPreviewStatus("准备预览");

            // Starts the tool, queues every preview zip that exists with instancing and joining
            // off, waits for optimization and fetches a preview URI. Status text is sent to the UI
            // thread through SetPreviewStatus, and any exception is shown there and logged.
            Task.Run(async () =>
            {
                try
                {
                    await tool.Start();
                    List<RendarenModelTool.OptimizeParam> paramArr = new List<RendarenModelTool.OptimizeParam>();
                    foreach (var previewPath in this.previewPaths)
                    {
                        if (File.Exists(previewPath))
                        {
                            RendarenModelTool.OptimizeParam param = new RendarenModelTool.OptimizeParam()
                            {
                                Input = previewPath,
                                Options = new RendarenModelTool.OptimizeOptions(true, true)
                                {
                                    Instance = false,
                                    Join = false,
                                },
                            };
                            paramArr.Add(param);
                        }
                    }
                    await tool.Optimize(paramArr.ToArray());

                    this.SetPreviewStatus("优化中，请稍等...");
                    var awaitRes = await tool.Await();

                    this.SetPreviewStatus("优化完成");

                    var preview = await tool.GetPreview();

                    if (preview != null)
                    {
                        this.SetPreviewStatus("预览模型");
                        this.SetPreview(preview);
                        this.SetPreviewStatus($"地址：{preview}");
                    }
                    else this.SetPreviewStatus("预览失败");
                }
                catch (Exception ex)
                {
                    this.SetPreviewStatus("出错了:" + ex.Message);
                    WriteHelper.Log("无法预览：" + ex.Message, "error");
                }
            });
        }

        private void SetPreview(string uri)
        {
            // Dispatcher.Invoke builds the WebView2 on the UI thread, because it is called from
            // the background preview task. The browser is attached only when the slot from
            // ShowModelView exists.
            this.Dispatcher.Invoke(() =>
            {
                var browser = new Microsoft.Web.WebView2.Wpf.WebView2()
                {
                    Source = new Uri(uri),
                };
                if (this.cc != null)
                {
                    this.cc.Content = browser;

                    browser.Margin = new Thickness(0, 0, 10, 0);
                    this.cc.Visibility = Visibility.Visible;
                    this.tb_modelViewTip.Visibility = Visibility.Hidden;
                    this.SetPreviewStatus("完成！");
                }
            });
        }

        /// <summary>
        /// Marshals to the UI thread so that the background preview task can update the tip text.
        /// </summary>
        private void SetPreviewStatus(string text)
        {
            this.Dispatcher.Invoke(() =>
            {
                tb_modelViewTip.Text = text;
            });
        }
        /// <summary>
        /// Kills only the first process whose name contains rendaren-model-tool, and swallows any
        /// error.
        /// </summary>
        public static void KillRendaren()
        {
            try
            {
                Process[] ps = Process.GetProcesses();
                foreach (Process proc in ps)
                {
                    if (proc.ProcessName.Contains("rendaren-model-tool"))
                    {
                        proc.Kill();
                        break;
                    }
                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// 属性发生变化事件
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Position of the last left press. A move with the button down and a changed position
        /// starts a window drag.
        /// </summary>
        private System.Windows.Point _pressedPosition;
        private bool _isDragMoved = false;
        private void Window_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _pressedPosition = e.GetPosition(this);
        }

        private void Window_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed &&
                _pressedPosition != e.GetPosition(this))
            {
                _isDragMoved = true; //拖动标识

                // DragMove blocks until the button is released. _isDragMoved then lets the release
                // handler mark the button-up as handled.
                this.DragMove();
            }
        }

        private void Window_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_isDragMoved)
            {
                _isDragMoved = false;

                // Marking the release handled keeps the end of a drag from reaching the control
                // under the pointer.
                e.Handled = true;
            }
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // A left press that reaches the window itself also drags it.
            if (e.LeftButton == MouseButtonState.Pressed)
                this.DragMove();
        }
    }
}
