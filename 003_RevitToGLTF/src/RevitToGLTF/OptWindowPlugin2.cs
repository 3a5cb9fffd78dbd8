/*
 * Drives a WPF options window that loads Revit .rvt/.rfa files, lets the user pick 3D views,
 * element categories, detail level, location and texture options, and exports each chosen view to
 * glTF, zips it and can run cmd.bat to turn the zip into an .sbmz file. Loaded files are kept in
 * RvtMains as RvtMain objects that share one RvtReader. UpdateTextboxAndTree and UpdateViewList
 * rebuild the view combo box and element tree from them, and when btnOK_Click runs, StartConvert
 * reads the combo box and text boxes back. GetRunFun follows the same load-and-export path from a
 * StartupParam with no user input, and PluginMode loads a document that is already open in Revit.
 * Temporary zips and folders are collected in tmpFiles and tmpFolders and removed by ClearTmp when
 * the window is cancelled or closed, and after a single-file export the zips in previewPaths can
 * be shown in an embedded WebView2 through a background preview tool.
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
using System.Windows.Media;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.WindowsAPICodePack.Dialogs;
using Newtonsoft.Json;
using RevitExportV3.ExportGLTF;
using RevitToGLTF.glTFUtil;
using RevitToSbmx;
using RevitToSbmx.UView;
using static CommomHelper.WriteHelper;
using Application = Autodesk.Revit.ApplicationServices.Application;
using ComboBox = System.Windows.Controls.ComboBox;
using ContentControl = System.Windows.Controls.ContentControl;
using Document = Autodesk.Revit.DB.Document;
using FileHelper = CommomHelper.FileHelper;
using View = Autodesk.Revit.DB.View;
using View3D = Autodesk.Revit.DB.View3D;
using WriteHelper = CommomHelper.WriteHelper;

namespace RevitToGLTF
{
    /// <summary>
    /// 选项面板和导出按钮响应事件
    /// </summary>
    public partial class OptWindowPlugin2 : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Folder of the executing assembly; runLog.txt, cmd.bat and the temp export folder are all
        /// resolved against it.
        /// </summary>
        private static string appDirectory;
        /// <summary>
        /// Revit install folders shared by every window. The static constructor fills it, each
        /// instance constructor inserts a "自动识别Revit版本" entry at index 0, and revitPath_Click
        /// replaces it with whatever WriteRevitPaths stored.
        /// </summary>
        private static List<string> RevitInstallLocations;

        /// <summary>
        /// Install path chosen by ReadRvt2 for the file's Revit version.
        /// </summary>
        private static string SelectVersion;
        /// <summary>
        /// Last constructed window; ReadRvt2 and ReadRvtForLevelBox route status messages through
        /// it.
        /// </summary>
        private static OptWindowPlugin2 _thisView = null;
        /// <summary>
        /// Reader shared by every loaded RvtMain; it is created lazily when a file is first picked,
        /// or fresh in PluginMode.
        /// </summary>
        internal RvtReader rvtReader = null;
        /// <summary>
        /// Preview tool started by StartModelView; it is disposed before a new one is created so
        /// only one runs at a time.
        /// </summary>
        private RalmeMex.RendarenModelToolPlugins rendarenModelTool = null;
        /// <summary>
        /// Host control that StartModelView places in ModelViewGrid and SetPreview later fills with
        /// the browser.
        /// </summary>
        private ContentControl cc;
        /// <summary>
        /// Window size saved by btnWinMax_Click before it fills the work area, so the restore click
        /// can return to it.
        /// </summary>
        private double oldWidth = 0;
        private double oldHeight = 0;

        /// <summary>
        /// Runs once before the first window is built. When no Revit path is stored and none can be
        /// detected, it logs an error and ends the whole process, so no window can exist without at
        /// least one install path.
        /// </summary>
        static OptWindowPlugin2()
        {
            _thisView = null;
            // Paths stored in the settings file take priority over the installs detected on the
            // machine.
            RevitInstallLocations = WriteHelper.ReadRevitPaths();
            if (RevitInstallLocations == null || RevitInstallLocations.Count == 0)
            {
                RevitInstallLocations = RevitEngine.GetAllIntallPath();
                if (RevitInstallLocations == null || RevitInstallLocations.Count == 0)
                {
                    Log("本机无安装Revit软件，或找不到正确路径。请手动在RevitPaths.txt文件里配置Revit安装的路径。", "error");
                    Environment.Exit(0);
                }
            }

            // Resolved here so that every window uses the same base folder for logs, temp files
            // and cmd.bat.
            appDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }
        /// <summary>
        /// Signalled by threadRunningWindow; the constructor blocks on it until the helper thread
        /// has started.
        /// </summary>
        public ManualResetEvent newWindowEvent;

        //用户模式true为发布版，false为内部修改版
        public bool ReleaseMode = true;
        /// <summary>
        /// 是否是单模型导出
        /// </summary>
        private bool _singleMode = true;
        /// <summary>
        /// The setter rearranges controls, so it must only run after InitializeComponent; the field
        /// initializer sets single mode without going through it. Single mode shows the level-box
        /// button and hides the view list, while batch mode hides location and Revit path inputs,
        /// shows the view list and resizes to content. Both branches clear the selected file path
        /// text.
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
                    SplitterGrid.Visibility = Visibility.Hidden;
                    btnLevelbox.Visibility = Visibility.Hidden;
                    LocationGrid.Visibility = Visibility.Hidden;
                    tb_location.Visibility = Visibility.Hidden;
                    tb_revitPath.IsEnabled = false;
                    btn_revitPath.IsEnabled = false;
                    lv_selectView.Visibility = Visibility.Visible;
                    this.SizeToContent = SizeToContent.WidthAndHeight;
                }
                tb_rvtFilePath.Text = "";
            }
        }
        private bool _modelReviewCheck = true;
        /// <summary>
        /// Raises PropertyChanged so a binding in the window's markup follows the value;
        /// btnOK_Click reads it to decide whether to open the preview.
        /// </summary>
        public bool ModelReviewCheck {
            get { return _modelReviewCheck; }
            set
            {
                _modelReviewCheck = value;
                OnPropertyChanged("ModelReviewCheck");
            }
        }
        /// <summary>
        /// Revit version this window targets, parsed from App.AppRvtVersion; ReadRvt2 can override
        /// it with the version passed in.
        /// </summary>
        private int _rvtVersion = 0;

        private List<string> _lodList = new List<string>();
        /// <summary>
        /// Loaded models; in single mode only index 0 is used, and many handlers assume it exists.
        /// </summary>
        internal ObservableCollection<RvtMain> _rvtMain = new ObservableCollection<RvtMain>();

        /// <summary>
        /// Replacing the whole collection raises PropertyChanged so bound controls pick up the new
        /// instance.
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

        /// <summary>
        /// Set when a single file loads and cleared when its preview is shown.
        /// </summary>
        private bool newRvt = false;

        /// <summary>
        /// Model and view name pairs listed in batch mode; UpdateViewList rebuilds it from each
        /// file's ViewsToExport.
        /// </summary>
        private ObservableCollection<RvtView> _rvtViews = new ObservableCollection<RvtView>();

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
        /// Converter that writes the glTF for one view, either whole or split by selected elements.
        /// </summary>
        public ConvertorMain m_convertMain = new ConvertorMain();

        /// <summary>
        /// Temp zips and folders from exports, deleted by ClearTmp when the window is cancelled or
        /// closed.
        /// </summary>
        internal List<string> tmpFiles = new List<string>();
        internal List<string> tmpFolders = new List<string>();

        /// <summary>
        /// Only written; GetRunFun resets it to 0.
        /// </summary>
        public int ViewTypeInt = 0;
        /// <summary>
        /// When true, closing skips the exit confirmation and the cancel button actually closes the
        /// window.
        /// </summary>
        public bool CloseFormNormal = false;
        /// <summary>
        /// Zip paths produced by the last export, read by the background preview task.
        /// </summary>
        List<string> previewPaths = new List<string>();
        /// <summary>
        /// Builds the window, applies release-mode defaults (texture export and cmd.bat always on,
        /// their check boxes hidden), sets the title from the assembly's two-part version and Revit
        /// version, and then makes itself the shared view and its own DataContext.
        /// </summary>
        public OptWindowPlugin2()
        {
            InitializeComponent();
            // Throws when App.AppRvtVersion is not an integer; this value limits which file
            // versions batch mode accepts.
            _rvtVersion = int.Parse(App.AppRvtVersion);
            if (ReleaseMode)
            {
                RunCmdBat.Visibility = Visibility.Hidden;
                RunCmdBat.IsChecked = true;
                Txeture.Visibility = Visibility.Hidden;
                Txeture.IsChecked = true;
            }
            cb_basePointSet.Visibility = Visibility.Visible;

            string versionName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(2);
            string bt = ReleaseMode ? "" : "【内测版】";
            this.Title = "Revit" + App.AppRvtVersion + "选项设置-工具版本：" + bt + versionName;

            m_textbox_Lod.Text = "8(默认)";

            // Each stored path appears on its own line in the Revit path box.
            tb_revitPath.Text = string.Join("\r\n", WriteHelper.ReadRevitPaths());

            // Every change to the checked views rebuilds the element tree for the first loaded
            // model.
            mtcbb_rvtViews2.ListBoxSelectionChanged += UComboBoxSelectionChanged;

            List<string> RevitVersion = new List<string>();
            foreach (string item in RevitInstallLocations)
            {
                DirectoryInfo folder = new DirectoryInfo(item);
                string version = folder.Name;
                RevitVersion.Add(version);
            }
            // The version list gets the same leading "auto" entry as the path list, so the two
            // stay aligned by index.
            RevitVersion.Insert(0, "自动识别Revit版本");
            RevitInstallLocations.Insert(0, "自动识别Revit版本");

            _thisView = this;
            DataContext = this;

            // The helper thread only sets newWindowEvent, so the constructor returns once that
            // thread has run; as a background thread it cannot keep the process alive.
            Thread thread = new Thread(_thisView.threadRunningWindow);
            thread.SetApartmentState(ApartmentState.STA);

            // Reset to non-signaled state.
            _thisView.newWindowEvent = new ManualResetEvent(false);

            thread.IsBackground = true;
            thread.Start();

            // Wait for the thread to signal.
            _thisView.newWindowEvent.WaitOne();
        }

        #region 点击事件

        /// <summary>
        /// 确定按钮，开始导出
        /// </summary>
        public void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Checks run in order: output path, texture scale, at least one checked view, the four
            // location numbers, detail level, and then the category tree when per-category export
            // is on. The first check that fails shows a message and stops. StartConvert later
            // parses the same text boxes again, so they must still hold valid numbers at that
            // point (an empty texture scale exports with the box's default, 1).
            double? ImageScale = null;
            if (string.IsNullOrEmpty(tb_OutFilePath.Text.Trim()))
            {
                new CommomHelper.UMsgBox().Show("请选择导出路径。");
                return;
            }
            if (!string.IsNullOrEmpty(TxetureSale.Text.Trim()))
            {
                if (double.TryParse(TxetureSale.Text, out double iamgesca))
                {
                    ImageScale = iamgesca;
                }
                else
                {
                    new CommomHelper.UMsgBox().Show("请输入正确的贴图比例。");
                    return;
                }
            }
            if (!mtcbb_rvtViews2.CheckedItems.Any(x => x.IsChecked))
            {
                new CommomHelper.UMsgBox().Show("请选择要导出的视图！");
                return;
            }
            // The parsed values are not used here; this step only checks that all four are
            // numbers.
            if (!double.TryParse(tb_fangxiang.Text, out double fangxiang) ||
                !double.TryParse(tb_gaocheng.Text, out double gaocheng) ||
                !double.TryParse(tb_latitute.Text, out double latitute)
                || !double.TryParse(tb_longtitute.Text, out double longtitute))
            {
                new CommomHelper.UMsgBox().Show("请输入正确的位置数据，且须为数字！");
                return;
            }
            if (LODListBox.Value < 0)
            {
                new CommomHelper.UMsgBox().Show("请选择转换精度。");
                return;
            }
            if (SeperateModel.IsChecked.Value && RvtMains[0].ViewElementTreeNodes.Where(d => !d.IsChecked.HasValue || d.IsChecked.Value).Count() == 0)
            {
                new CommomHelper.UMsgBox().Show("请选择要导出的类别。");
                return;
            }
            // Timing covers conversion, zipping, cmd.bat and the preview start, and is logged in
            // minutes.
            Stopwatch stopWatch = new Stopwatch();

            stopWatch.Start();

            double myheight = this.Height;
            double mywidth= this.Width;
            string logPath = Path.Combine(appDirectory, "runLog.txt");
            // The log is deleted first, so runLog.txt only holds entries from this export when the
            // failure message refers to it.
            if (File.Exists(logPath)) File.Delete(logPath);

            previewPaths = new List<string>();
            // Each export gets a fresh GUID folder under appDirectory\temp, so runs never share
            // intermediate files; btn_DeleteCache removes that whole folder.
            bool converted = StartConvert(Path.Combine(appDirectory + "\\temp", Guid.NewGuid().ToString()));

            // The size is put back because conversion and later UI updates can change the window
            // size.
            this.Height = myheight;
            this.Width = mywidth;

            if (SingleMode)
            {
                // The preview only runs in single mode, and only uses zips that StartConvert added
                // to previewPaths.
                if (ModelReviewCheck)
                    ShowModelView(ModelReviewCheck);
            }
            else
                SingleMode = false;
            stopWatch.Stop();
            TimeSpan ts2 = stopWatch.Elapsed;
            UpdataUI("导出完成!!", null, 0, 1);
            Log($@"总用时: {ts2.TotalMinutes}分钟", "info");
            new CommomHelper.UMsgBox().Show(converted ? "成功！" : "有视图导出失败，详见runLog.txt。");
        }

        /// <summary>
        /// 选择Rvt文件
        /// </summary>
        public void RVTflie_Click(object sender, RoutedEventArgs e)
        {
            // Multiple selection is only allowed in batch mode. A successful pick always clears
            // RvtMains first, so a new selection replaces the old files instead of adding to them.
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Title = "请选择Rvt文件";
            dlg.Filter = "rvt、rfa文件|*.rvt;*.rfa";
            dlg.Multiselect = !_singleMode;

            if ((bool)dlg.ShowDialog())
            {
                if (rvtReader == null)
                {
                    rvtReader = new RvtReader();
                }
                RvtMains.Clear();
                if (_singleMode)
                {
                    try
                    {
                        // The version is read from the file itself, and the first install path
                        // containing that number (for example "2020") is added to the environment
                        // before the file opens.
                        int version = FileHelper.GetRvtVersion(dlg.FileName);
                        RevitEngine.AddEnv(RevitInstallLocations.FirstOrDefault(s => s.Contains(version.ToString())));
                        RvtMain rvtMain = new RvtMain(rvtReader, dlg.FileName, version);
                        if (rvtMain.CanOpenRvt)
                        {
                            newRvt = true;
                            RvtMains.Add(rvtMain);

                            // Passing true also writes "<name>-familyTree.json" next to the file,
                            // because UpdateTextboxAndTree treats this flag as a request to export
                            // the family tree.
                            UpdateTextboxAndTree(RvtMains[0], true);
                            SetFilecountText("已选择文件数：" + RvtMains.Count, true);
                            //清空子模型过滤元素
                            RevitHelper.hostIds.Clear();
                            btnLevelbox.IsEnabled = true;
                        }
                    }
                    catch (Exception exception)
                    {
                        // A failure while loading one file shows its message and leaves RvtMains
                        // empty.
                        new CommomHelper.UMsgBox().Show(exception.Message);
                    }
                }
                else
                {
                    foreach (string dlgFileName in dlg.FileNames)
                    {
                        int version = FileHelper.GetRvtVersion(dlgFileName);

                        // Files whose version cannot be read (0 or less) are skipped without a
                        // message.
                        if (version <= 0)
                        {
                            continue;
                        }
                        // Files newer than this window's Revit version are skipped too; for
                        // example, a 2022 file is skipped when _rvtVersion is 2020.
                        if (version > _rvtVersion)
                        {
                            continue;
                        }

                        RevitEngine.AddEnv(RevitInstallLocations.FirstOrDefault(s => s.Contains(version.ToString())));
                        RvtMain rvtMain = new RvtMain(rvtReader, dlgFileName, version);
                        if (rvtMain.CanOpenRvt)
                        {
                            RvtMains.Add(rvtMain);

                            // The text boxes and tree always follow the first accepted file,
                            // whichever file was just added.
                            UpdateTextboxAndTree(RvtMains[0], true);
                        }
                    }
                    // Level boxing works on one document, so it is turned off once several files
                    // are loaded.
                    btnLevelbox.IsEnabled = false;
                    SetFilecountText("已选择文件数：" + RvtMains.Count, true);
                }
                // Rebuilds the combo box and view list, then closes any open preview because it
                // belongs to the earlier file.
                UpdateViewList();

                RemoveModelViewGrid();
            }
        }
        /// <summary>
        /// Builds one combo box entry per view of every loaded file and fills it from
        /// AllViewElements, where each key is a view and the value holds that view's elements. Text
        /// is "view[count]", for example "三维[12]" for a view with 12 elements; in batch mode the
        /// file name is added in front, as in "A.rvt-三维[12]". Value carries the view's integer
        /// element id, and an entry starts checked when that id is already in ViewsToExport.
        /// </summary>
        private void FillComboBox()
        {
            List<MultiComboBoxItem> list = new List<MultiComboBoxItem>();
            foreach (var item in RvtMains)
            {
                int index = 0;
                foreach (var viewELems in item.AllViewElements)
                {
                    index++;
                    if (SingleMode)
                    {
                        MultiComboBoxItem mitem = new MultiComboBoxItem()
                        {
                            File = item.Rvtfile,
                            Text = viewELems.Key.Name + "[" + viewELems.Value.Count + "]",
                            Value = viewELems.Key.Id.IntegerValue,
                            IsChecked = item.ViewsToExport.Any(v => v.Id.IntegerValue == viewELems.Key.Id.IntegerValue)
                        };
                        list.Add(mitem);
                    }
                    else
                    {
                        var mitem = new MultiComboBoxItem()
                        {
                            File = item.Rvtfile,
                            Text = Path.GetFileName(item.Rvtfile) + "-" + viewELems.Key.Name + "[" + viewELems.Value.Count + "]",
                            Value = viewELems.Key.Id.IntegerValue,
                            IsChecked = item.ViewsToExport.Any(v => v.Id.IntegerValue == viewELems.Key.Id.IntegerValue)
                        };
                        list.Add(mitem);
                    }
                }
            }
            // SetSource replaces the previous entries, so this method can be called again after
            // any change to the loaded files.
            this.mtcbb_rvtViews2.SetSource(list);
        }
        /// <summary>
        /// 选择Revit路径
        /// </summary>
        public void revitPath_Click(object sender, RoutedEventArgs e)
        {
            // A folder is chosen, and the saved path always ends with a backslash.
            CommonOpenFileDialog dlg = new CommonOpenFileDialog();
            dlg.IsFolderPicker = true;
            dlg.Title = "选择Revit所在目录";
            dlg.Multiselect = false;
            CommonFileDialogResult result = dlg.ShowDialog();
            if (result == CommonFileDialogResult.Ok)
            {
                tb_revitPath.Text = dlg.FileName.EndsWith(@"\") ? dlg.FileName : dlg.FileName + @"\";

                try
                {
                    // The chosen folder becomes the only stored path, and the shared list is
                    // reloaded from storage, so the "auto" entry added by the constructor is no
                    // longer in it.
                    WriteHelper.WriteRevitPaths(new List<string>() { tb_revitPath.Text });
                    RevitInstallLocations = WriteHelper.ReadRevitPaths();
                }
                catch (Exception exception)
                {
                    // A failure to store the path is only logged; the text box already shows the
                    // new folder.
                    Log("设置出错:" + exception.Message, "error");
                }
            }
        }

        /// <summary>
        /// 选择输出文件及路径
        /// </summary>
        public void outFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Single mode asks for one .sbmz file name; batch mode asks for a folder, and
                // StartConvert later adds "<rvt name>.sbmz" inside it.
                if (_singleMode)
                {
                    Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
                    dlg.Title = "请选择sbmz文件";
                    dlg.Filter = "sbmz文件|*.sbmz";
                    if ((bool)dlg.ShowDialog())
                        tb_OutFilePath.Text = dlg.FileName;
                }
                else
                {
                    CommonOpenFileDialog dlg = new CommonOpenFileDialog();
                    dlg.IsFolderPicker = true;
                    dlg.Title = "选择保存目录";
                    dlg.Multiselect = false;
                    CommonFileDialogResult result = dlg.ShowDialog();
                    if (result == CommonFileDialogResult.Ok)
                    {
                        tb_OutFilePath.Text = dlg.FileName.EndsWith(@"\") ? dlg.FileName : dlg.FileName + @"\";
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 导出时模型预览
        /// </summary>
        private void cb_modelReview_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// 剖切
        /// </summary>
        public void btnLevelbox_Click(object sender, RoutedEventArgs e)
        {
            // Level boxing needs a loaded file with an open document, and it always works on the
            // first loaded model.
            if (RvtMains == null || RvtMains.Count == 0)
            {
                new CommomHelper.UMsgBox().Show("请重新选择rvt文件。");
                return;
            }
            if ((RvtMains[0].RvtDoc) == null)
            {
                new CommomHelper.UMsgBox().Show("读取rvt数据失败，请重新选择rvt文件。");
                return;
            }

            // The dialog shows the document's levels and returns the ones chosen plus a path for
            // the new file.
            var levelDatums = rvtReader.InitLevelDatums(RvtMains[0].RvtDoc);
            LevelBoxExportViewPlugin selectLevelViewDatum = new LevelBoxExportViewPlugin(levelDatums);
            selectLevelViewDatum.ShowDialog();

            if (selectLevelViewDatum.DiaResult && selectLevelViewDatum.RvtSaveFilePath != null)
            {
                try
                {
                    Stopwatch stopwatch = new Stopwatch();
                    stopwatch.Start();
                    // Levels are passed in ascending elevation order. After cutting, the same
                    // document is read again so that the tree and views show the result.
                    rvtReader.LevelBox(RvtMains[0].RvtDoc, selectLevelViewDatum.RvtSaveFilePath, selectLevelViewDatum.SelectedLevelDatums.OrderBy(l => l.RvtLevel.Elevation).ToList());
                    stopwatch.Stop();
                    tb_rvtFilePath.Text = selectLevelViewDatum.RvtSaveFilePath;
                    ReadRvtForLevelBox(RvtMains[0].RvtDoc);
                    // Elapsed time is shown in seconds to one decimal; for example, 12345 ms gives
                    // 12.3.
                    new CommomHelper.UMsgBox().Show("剖切完成，用时：" + Math.Round(stopwatch.ElapsedMilliseconds / 1000d, 1) + "秒。");
                }
                catch (Exception e1)
                {
                    new CommomHelper.UMsgBox().Show("剖切出错:" + e1.Message, "error", false);
                }
            }
        }

        /// <summary>
        /// 视图选择改变时，产生视图。
        /// </summary>
        private void UComboBoxSelectionChanged(ObservableCollection<MultiComboBoxItem> CheckedItems)
        {
            // Combo box values are boxed integers, so they are converted through their text form.
            // Only the first loaded model is updated, which matches single mode.
            var viewids = CheckedItems
                    .Where(x => x.IsChecked)
                    .Select(s =>int.Parse(s.Value.ToString()));
            var t = rvtReader.GetViewsToExport(RvtMains[0].RvtDoc, viewids.ToList());

            // The tree is rebuilt from the new set of views and rebound, because
            // InitElementTreeByView fills ViewElementTreeNodes again.
            RvtMains[0].ViewsToExport = t;
            RvtMains[0].InitElementTreeByView();
            tv_elemeTree.ItemsSource = RvtMains[0].ViewElementTreeNodes;
        }

        private void DeleteViewButton_Click(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;

            // Removes the view selected in the batch list from the file whose name matches, after
            // the user confirms.
            if (lv_selectView.SelectedItem != null)
            {
                RvtView rvtView = lv_selectView.SelectedItem as RvtView;
                CommomHelper.UMsgBox msgBox = new CommomHelper.UMsgBox();
                msgBox.Show("确定删除" + rvtView.ModelName + "-" + rvtView.ViewName + "？", "提示", true);
                if ((bool)msgBox.DialogResult)
                {
                    foreach (var file in RvtMains)
                    {
                        List<View3D> selectView = new List<View3D>();
                        foreach (View3D item in file.ViewsToExport)
                        {
                            if (rvtView.ModelName == Path.GetFileNameWithoutExtension(file.Rvtfile) && rvtView.ViewName == item.Name)
                            {
                                file.ViewsToExport.Remove(item);
                                // Leaving the loop right after Remove is required, because
                                // continuing a foreach over a List that was just changed throws
                                // InvalidOperationException.
                                break;
                            }
                        }
                    }
                    // The list and combo box are rebuilt from the reduced ViewsToExport
                    // collections.
                    UpdateViewList();
                }
            }
        }

        /// <summary>
        /// 解析sbmz文件。
        /// </summary>
        public void btnReadSbmzbox_Click(object sender, RoutedEventArgs e)
        {
            // Reads the component list from a previously exported .sbmz file and checks the
            // matching family types in the tree; a tree must already exist to receive the checks.
            if (RvtMains.Count == 0 || RvtMains[0].ViewElementTreeNodes.Count==0)
            {
                new CommomHelper.UMsgBox().Show("无构件树，请先加载带构件实例的rvt文件。");
                return;
            }
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Title = "请选择sbmz文件";
            dlg.Filter = "sbmz文件|*.sbmz";
            if ((bool)dlg.ShowDialog())
            {
                try
                {
                    string path = dlg.FileName;
                    byte[] bytes = File.ReadAllBytes(path);
                    byte[] bytes2 = new byte[bytes.Length];
                    // Each byte has its high and low 4 bits swapped, so 0x3A becomes 0xA3;
                    // applying the swap twice gives back the original byte. The result is read as
                    // a zip archive.
                    for (int i = 0; i < bytes.Length; i++)
                    {
                        var iitem = bytes[i];
                        iitem = (byte)(((iitem >> 4) & 0x0f) + ((iitem << 4) & 0xf0));
                        bytes2[i] = iitem;
                    }

                    // The swapped copy is written to a new GUID folder under the system temp path
                    // so that SharpZipLib can open it as a file.
                    string tmpFolderPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                    var folder = Directory.CreateDirectory(tmpFolderPath);
                    string tmpFilePath = Path.Combine(folder.FullName, Path.GetFileName(dlg.FileName));
                    using (System.IO.FileStream fs1 = System.IO.File.Create(tmpFilePath))
                    {
                        fs1.Write(bytes2, 0, bytes2.Length);
                    }
                    using (ICSharpCode.SharpZipLib.Zip.ZipFile zip = new ICSharpCode.SharpZipLib.Zip.ZipFile(tmpFilePath))
                    {
                        // The last entry is the default, and the first entry whose name contains
                        // "SymbolProperties" replaces it.
                        var filename = zip[(int)(zip.Count - 1)].Name;
                        for (int index = 0; index < zip.Count; index++)
                        {
                            if (zip[index].Name.Contains("SymbolProperties"))
                            {
                                filename = zip[index].Name;
                                break;
                            }
                        }
                        var entry = zip.GetEntry(filename);
                        System.IO.Stream stream = zip.GetInputStream(entry);
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            //按照SBMZ里视图名查找。
                            // It is the text after the file name's first '-' (all of it when it has none).
                            string sbViewName = Path.GetFileName(path).Substring(Path.GetFileName(path).IndexOf('-') + 1);
                            var selectView = RvtMains[0].AllViewElements.Keys.FirstOrDefault(v => sbViewName.Contains(v.Name));
                            if (selectView != null)
                            {
                                // Export is narrowed to the one matched view before the tree is
                                // rebuilt, so the checks below apply to that view's elements.
                                RvtMains[0].ViewsToExport = new List<View3D>() { selectView as View3D };
                            }
                            else
                            {
                                new CommomHelper.UMsgBox().Show("此模型无以下视图：" + Path.GetFileNameWithoutExtension(sbViewName));
                                return;
                            }

                            //按照第一个选择视图炒作。
                            RvtMains[0].InitElementTreeByView();
                            UpdateViewList();
                            // Existing checks are cleared, so afterwards only families listed in
                            // the file are selected.
                            RvtMains[0].ClearNodesSelected();

                            List<string> famliyNames = new List<string>();
                            MainJson sbmzJson;
                            try
                            {
                                sbmzJson = JsonConvert.DeserializeObject<MainJson>(reader.ReadToEnd());
                                foreach (var item in sbmzJson.objects.components)
                                {
                                    // A family name that already matched is skipped, so repeated
                                    // components do not scan the tree again.
                                    if (famliyNames.Contains(item.familyName))
                                        continue;

                                    foreach (var node in
                                        RvtMains[0].ViewElementTreeNodes.Where(d => d.DataType == RvtToObj.RevitUtil.ECosTreeNodeType.FamilySymbol))
                                    {
                                        foreach (var cItem in node.Children)
                                        {
                                            // Tree labels look like "name[count]"; the text before
                                            // the first '[' is compared with the component's
                                            // familyName.
                                            if (cItem.DisplayText.Split('[')[0] == item.familyName)
                                            {
                                                cItem.IsChecked = true;
                                                famliyNames.Add(item.familyName);
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                // A JSON that cannot be parsed or lacks the expected structure
                                // shows this message; the view narrowing done above stays in
                                // effect.
                                new CommomHelper.UMsgBox().Show("文件解析错误，请选择正确的单体化sbmz文件。");
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    new CommomHelper.UMsgBox().Show(exception.Message);
                }
            }
        }

        //更新解析缓存，删除文件
        private void btn_DeleteCache(object sender, MouseButtonEventArgs e)
        {
            CommomHelper.UMsgBox msgBox = new CommomHelper.UMsgBox();
            msgBox.Show("确定删除缓存", "提示", true);
            if ((bool)msgBox.DialogResult)
            {
                // Removes the whole export cache under appDirectory\temp, including exports from
                // earlier sessions.
                if (Directory.Exists(appDirectory + "\\temp"))
                    Directory.Delete(appDirectory + "\\temp", true);
            }
        }

        /// <summary>
        /// Temp files are always cleared, but the window only closes when CloseFormNormal is set.
        /// </summary>
        public void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            ClearTmp();
            if (CloseFormNormal)
                this.Close();
        }
        /// <summary>
        /// Asks before an ordinary close; answering no cancels it. When CloseFormNormal is set, the
        /// window closes with no prompt.
        /// </summary>
        public void Window_Closing(object sender, CancelEventArgs e)
        {
            if (CloseFormNormal)
                return;
            CommomHelper.UMsgBox msgBox = new CommomHelper.UMsgBox();
            msgBox.Show("确定退出程序？", "提示", true);
            if (!(bool)msgBox.DialogResult)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Runs ClearTmp again, so temp files are also removed when the window closes without the
        /// cancel button.
        /// </summary>
        public void Window_Closed(object sender, EventArgs e)
        {
            ClearTmp();
            if (CloseFormNormal)
                this.Close();
        }

        #endregion
        /// <summary>
        /// 1 while the window fills the work area through btnWinMax_Click, 0 otherwise.
        /// </summary>
        private int myWindowState = 0;
        private void btnWinMin_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }
        /// <summary>
        /// Acts as maximize and restore. It keeps WindowState at Normal and sizes the window to the
        /// desktop work area instead, which leaves the taskbar uncovered; restore brings back the
        /// saved width and height.
        /// </summary>
        private void btnWinMax_Click(object sender, RoutedEventArgs e)
        {
            if (myWindowState == 1)
            {   //普通化
                myWindowState = 0;
                this.WindowState = WindowState.Normal;
                this.Width = oldWidth;
                this.Height = oldHeight;
            }
            else
            {   //最大化
                myWindowState = 1;
                oldWidth = this.Width;
                oldHeight = this.Height;
                this.WindowState = WindowState.Normal;
                this.Left = 0;
                this.Top = 0;
                this.Width = System.Windows.SystemParameters.WorkArea.Width;
                this.Height = System.Windows.SystemParameters.WorkArea.Height;
                this.WindowState = WindowState.Normal;
            }
        }
        /// <summary>
        /// Each delete sits in its own try so that one locked or missing path does not stop the
        /// others. The lists are not emptied, so a later call tries the same paths again.
        /// </summary>
        private void ClearTmp()
        {
            foreach (string item in tmpFiles)
            {
                try
                {
                    if (File.Exists(item))
                        File.Delete(item);
                }
                catch (Exception)
                {
                }
            }
            foreach (string item in tmpFolders)
            {
                try
                {
                    if (Directory.Exists(item))
                        Directory.Delete(item, true);
                }
                catch (Exception)
                {
                }
            }
        }

        // 是否拖动完成
        private bool _isDragMoved = false;

        public void RvtVersions_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Shows the detail level in the text box, with labels for 0, 8 and 15; any other value
        /// appears as a bare number, such as "5". The null check covers calls made before the text
        /// box is created.
        /// </summary>
        public void m_slider_Lod_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (m_textbox_Lod == null)
                return;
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

        /// <summary>
        /// Converts every checked view of every loaded file. For each view, the steps are: build a
        /// clean temp folder, write glTF into it, zip the folder, optionally run cmd.bat to turn
        /// the zip into sbmz, and record the temp paths for ClearTmp. A failure in one view is
        /// logged and the loop moves on to the next view; false is returned when a view failed.
        /// </summary>
        private bool StartConvert(string appTmpFolder0)
        {
            // Starts true and is set to false by any view whose conversion throws, so one failure
            // makes btnOK_Click report partial failure.
            bool converted = true;
            //更新视图选择
            updateViewToExport();

            var exportFileName = tb_OutFilePath.Text;

            var outPutFilepath = tb_OutFilePath.Text;

            // In single mode exportFileName is the chosen .sbmz path. In batch mode it becomes
            // "<folder>\<rvt name>.sbmz" for each file.
            foreach (var file in RvtMains)
            {
                // When the check box is set, the base point of each document is moved to zero
                // before any view is exported.
                if ((bool)cb_basePointSet.IsChecked)
                    rvtReader.SetBasePointToZero(file.RvtDoc);

                if (!_singleMode)
                    exportFileName = Path.Combine(outPutFilepath, Path.GetFileNameWithoutExtension(file.Rvtfile) + ".sbmz");

                foreach (View3D view in file.ViewsToExport)
                {
                    try
                    {
                        // For example, output "D:\out\A.sbmz" and view "三维" give "A-三维". That name
                        // is used for the temp folder, "A-三维.gltf", the final "D:\out\A-三维.sbmz"
                        // and the zip "%TEMP%\xwconvertor\A-三维.zip".
                        string tmpFileName = Path.GetFileNameWithoutExtension(exportFileName) + "-"
                        + view.Name;

                        string appTmpFolder = Path.Combine(appTmpFolder0, tmpFileName);
                        // Any existing folder is deleted first, so stale files from an earlier run
                        // are never zipped with the new glTF.
                        if (Directory.Exists(appTmpFolder))
                            Directory.Delete(appTmpFolder,true);
                        appTmpFolder = Directory.CreateDirectory(appTmpFolder).FullName;

                        string tmpFile = Path.Combine(appTmpFolder, tmpFileName + ".gltf");

                        // The text boxes are parsed again here; btnOK_Click has already checked
                        // them. A fractional detail level is rounded up, for example 7.2 becomes
                        // 8.
                        var exportGltfSetting = new ExportGLTFSettingV3()
                        {
                            OutputPath = Path.Combine(Path.GetDirectoryName(exportFileName), tmpFileName + Path.GetExtension(exportFileName)),
                            ZipTmpPath = Path.Combine(Path.Combine(Path.GetTempPath(), "xwconvertor"), tmpFileName + ".zip"),
                            SaveExtensions = true,
                            DracoCompression = false,
                            ExportImage = (bool)Txeture.IsChecked,
                            ExportRoom = (bool)cb_exportRoomJson.IsChecked,
                            ExportExtras = (bool)cb_exportExtras.IsChecked,
                            ModelLevelOfDetail = (int)Math.Ceiling(LODListBox.Value),
                            ImageScale = string.IsNullOrEmpty(TxetureSale.Text.Trim()) ? 1 : double.Parse(TxetureSale.Text),
                            Longitude = double.Parse(tb_longtitute.Text),
                            Latitude = double.Parse(tb_latitute.Text),
                            Altitude = double.Parse(tb_gaocheng.Text),
                            Rotate = double.Parse(tb_fangxiang.Text),
                            UserMode = ReleaseMode,
                            SeperateByData = (bool)cb_seperateByData.IsChecked,
                        };
                        if (!_singleMode)
                        {
                            // In batch mode each file's own stored location replaces the text-box
                            // values. Indices 1 and 2 are projected x and y, converted to
                            // longitude and latitude with a central meridian of 105, index 3 is
                            // elevation, and index 4 is rotation with its "°" removed.
                            if (file.RvtLocation != null)
                            {
                                try
                                {
                                    string tempX = double.Parse(file.RvtLocation[1].ToString()).ToString();
                                    string tempY = double.Parse(file.RvtLocation[2].ToString()).ToString();
                                    double x = Convert.ToDouble(tempX);
                                    double y = Convert.ToDouble(tempY);
                                    RevitExportV3.Export3Dtiles.Tileset.ellip_WGS84 ell = new RevitExportV3.Export3Dtiles.Tileset.ellip_WGS84();
                                    RevitExportV3.Export3Dtiles.Tileset.NEWProject np = new RevitExportV3.Export3Dtiles.Tileset.NEWProject();
                                    np.CenterL = 105;
                                    RevitExportV3.Export3Dtiles.Tileset.LongAndLat ll = RevitExportV3.Export3Dtiles.Tileset.TransformCoord.XY2BL(x, y, ell, np);
                                    exportGltfSetting.Longitude = ll.longitude;
                                    exportGltfSetting.Latitude = ll.latitude;
                                    exportGltfSetting.Altitude = double.Parse(file.RvtLocation[3].ToString());
                                    exportGltfSetting.Rotate = double.Parse(file.RvtLocation[4].ToString().Replace("°",""));
                                }
                                catch (Exception exception)
                                {
                                    // A location that cannot be parsed is logged, and the text-box
                                    // values are kept for this view.
                                    Log(exception.Message+ exception.StackTrace, "error");
                                }
                            }
                        }
                        if ((bool)SeperateModel.IsChecked)
                        {
                            List<int> elementIds = new List<int>();
                            // In single mode, or for a file App does not mark for separation, only
                            // the elements selected in the tree are exported; otherwise every
                            // node's elements are.
                            if (_singleMode || (!App.IsModelToSeperated(file.Rvtfile)))
                            {
                                elementIds = file.GetSelectedNodeElements();
                            }
                            else
                            {
                                elementIds = file.GetAllNodeElements();
                            }
                            m_convertMain.ConvertForSymbolsV3(file.RvtDoc, tmpFile, exportGltfSetting, view, elementIds);
                        }
                        else
                        {
                            m_convertMain.ConvertForWholeV3(file.RvtDoc, tmpFile, exportGltfSetting, view);
                        }

                        //文件压缩排除扩展属性文件。
                        UpdataUI("正在进行数据压缩，请勿关闭软件。", null, 0, 1);
                        // In release mode the zip goes to the temp path that cmd.bat reads.
                        // Otherwise it is written next to the output as a .zip file. In both cases
                        // its path is saved for the preview.
                        if (ReleaseMode)
                        {
                            previewPaths.Add(exportGltfSetting.ZipTmpPath);
                            ZipFloClass.ZipGltFloder(appTmpFolder, exportGltfSetting.ZipTmpPath);
                        }
                        else
                        {
                            previewPaths.Add(Path.ChangeExtension(exportGltfSetting.OutputPath, "zip"));
                            ZipFloClass.ZipGltFloder(appTmpFolder, Path.ChangeExtension(exportGltfSetting.OutputPath, "zip"));
                        }


                        //轻量化执行
                        if (ReleaseMode && (bool)RunCmdBat.IsChecked)
                        {
                            var isDraco = cb_Draco.IsChecked.Value;
                            string batPath = Path.Combine(appDirectory, "cmd.bat");
                            var dracoOptions = new { A = isDraco, B = isDraco };
                            // The JSON's quotes are escaped as \" so the whole object stays one
                            // quoted argument; for example, with Draco off it is passed as
                            // {\"A\":false,\"B\":false}.
                            var dracoJson = JsonConvert.SerializeObject(dracoOptions).Replace(@"""", @"\""");
                            // cmd.bat receives three quoted arguments: the zip, the target .sbmz
                            // path, and the options JSON.
                            string argsStr = $"\"{exportGltfSetting.ZipTmpPath}\" \"{Path.ChangeExtension(exportGltfSetting.OutputPath, "sbmz")}\" \"{dracoJson}\"";
                            UpdataUI("正在轻量化，请勿关闭软件。", null, 0, 1);
                            RunBat(batPath, argsStr);

                            Log("导出位置: " + exportGltfSetting.OutputPath, "info");
                        }

                        // Temp paths are recorded even when cmd.bat did not run, so ClearTmp
                        // removes them later.
                        tmpFiles.Add(exportGltfSetting.ZipTmpPath);
                        tmpFolders.Add(appTmpFolder);
                    }
                    catch (Exception e)
                    {
                        Log(e.Message+e.StackTrace, "error");
                        converted = false;
                    }
                }
            }
            return converted;
        }

        /// <summary>
        /// Shows the preview pane and starts the background preview, or hides the pane. It needs
        /// the path in tb_rvtFilePath to exist and at least one model loaded; any exception is
        /// swallowed.
        /// </summary>
        private void ShowModelView(bool showModelView)
        {
            try
            {
                if (!File.Exists(tb_rvtFilePath.Text)||RvtMains.Count==0)
                {
                    Log("tb_rvtFilePath文件不存在或this.RvtMains数量为0：" + tb_rvtFilePath.Text, "error");
                    return;
                }
                if (showModelView)
                {
                    tb_modelViewTip.Visibility = Visibility.Visible;
                    SetPreviewStatus("正在生成模型");
                    cc = new ContentControl
                    {
                        Name = "Browser",
                        HorizontalAlignment = HorizontalAlignment.Stretch
                    };
                    // Child 0 of ModelViewGrid is kept. Child 1, when present, is the old preview
                    // host and is replaced with the new one.
                    if (ModelViewGrid.Children.Count == 1)
                        ModelViewGrid.Children.Add(cc);
                    else
                    {
                        ModelViewGrid.Children.RemoveAt(1);
                        ModelViewGrid.Children.Add(cc);
                    }

                    StartModelView();


                    newRvt = false;
                    ModelViewGrid.Visibility = Visibility.Visible;
                    // The preview takes most of the width, never less than 400, and the window is
                    // widened to 1200 to fit it.
                    settingViewColumnDef.Width = new GridLength(0.3, GridUnitType.Star);
                    modelViewColumnDef.Width = new GridLength(0.8, GridUnitType.Star);
                    modelViewColumnDef.MinWidth = 400;
                    this.Width = 1200;
                }
                else
                {
                    RemoveModelViewGrid();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Groups the combo box's CheckedItems by file path and passes each group's view ids to the
        /// RvtMain with that path. Files that have no group are left unchanged.
        /// </summary>
        private void updateViewToExport()
        {
            using (var t = mtcbb_rvtViews2.CheckedItems
                .GroupBy(s => s.File)
                .GetEnumerator())
            {
                while (t.MoveNext())
                {
                    var item = t.Current;
                    var rvtfile = RvtMains.FirstOrDefault(f => f.Rvtfile == item.Key);
                    if (rvtfile != null)
                        rvtfile.UpdateViewToExport(item.Select(v => (int)v.Value));
                }
            }
        }

        /// <summary>
        /// Runs a whole load, optional level box and export from StartupParam with no dialogs. It
        /// shares the folder naming and zip steps of StartConvert, but deletes each view's temp
        /// files right away instead of leaving them for ClearTmp.
        /// </summary>
        public void GetRunFun(StartupParam startupParam)
        {
            Stopwatch stopWatch = new Stopwatch();

            stopWatch.Start();

            RunCmdBat.IsChecked = startupParam.StartBat;
            tb_rvtFilePath.Text = startupParam.InputRvtPath;
            tb_OutFilePath.Text = startupParam.OutputGltfPath;
            // An output given as a folder gets the model's name added; for example, "D:\out\" with
            // input "C:\m\A.rvt" becomes "D:\out\A.sbmz".
            if (string.IsNullOrEmpty(Path.GetFileName(tb_OutFilePath.Text)))
                tb_OutFilePath.Text = Path.Combine(tb_OutFilePath.Text, Path.GetFileName(Path.ChangeExtension(tb_rvtFilePath.Text, ".sbmz")));

            int revitVersion = startupParam.RevitVersion;

            SeperateModel.IsChecked = startupParam.SeperatedByType;

            ViewTypeInt = 0;
            bool mergeModels = startupParam.Exportmerge;



            LODListBox.Value = startupParam.LOD;
            cb_Draco.IsChecked = startupParam.IsDraco;
            Txeture.IsChecked = startupParam.ExportIamge;
            TxetureSale.Text = startupParam.ImageScale.ToString();

            bool exportLinks = startupParam.ExportLink;

            try
            {
                string outputPath = tb_OutFilePath.Text;
                // Loading also fills the location boxes from the model, and the export below reads
                // them.
                ReadRvt2(startupParam.InputRvtPath, startupParam.ExportFamilyTreeInfo, revitVersion);
                // ReadRvt2 fills the boxes from the model; the output argument stays the export's path.
                tb_OutFilePath.Text = outputPath;

                string logPath = Path.Combine(appDirectory, "runLog.txt");
                // runLog.txt is reset so the log only covers this run.
                if (File.Exists(logPath)) File.Delete(logPath);

                //剖切
                if (startupParam.LevelboxMode)
                {
                    var levelDatums = new List<LevelDatum>();
                    var selectedLevels = rvtReader.GetLevels(RvtMains[0].RvtDoc, startupParam.LevelboxIds);
                    foreach (var level in selectedLevels)
                    {
                        levelDatums.Add(new LevelDatum() { RvtLevel = level });
                    }
                    rvtReader.LevelBox(RvtMains[0].RvtDoc, startupParam.OutputLevelboxPath, levelDatums.OrderBy(l => l.RvtLevel.Elevation).ToList());
                }

                //导出
                string appTmpFolder0 = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                string exportFileName = tb_OutFilePath.Text;
                // Exporting the family tree also skips the view export; the JSON was already
                // written while loading.
                if (!startupParam.LevelboxMode && !startupParam.ExportFamilyTreeInfo)
                {
                    List<View3D> viewsToExport = RvtMains[0].ViewsToExport;
                    // Given view ids override the model's default views to export.
                    if (startupParam.ViewIdsToExport != null && startupParam.ViewIdsToExport.Count > 0)
                        viewsToExport = rvtReader.GetViewsToExport(RvtMains[0].RvtDoc, startupParam.ViewIdsToExport);
                    foreach (View3D view in viewsToExport)
                    {
                        string tmpFileName = Path.GetFileNameWithoutExtension(exportFileName) + "-"
                        + view.Name;
                        string appTmpFolder = Path.Combine(appTmpFolder0, tmpFileName);
                        if (Directory.Exists(appTmpFolder))
                            Directory.Delete(appTmpFolder, true);
                        appTmpFolder = Directory.CreateDirectory(appTmpFolder).FullName;

                        string tmpFile = Path.Combine(appTmpFolder, tmpFileName + ".gltf");

                        var exportGltfSetting = new ExportGLTFSettingV3()
                        {
                            OutputPath = Path.Combine(Path.GetDirectoryName(exportFileName), tmpFileName + Path.GetExtension(exportFileName)),
                            ZipTmpPath = Path.Combine(Path.GetTempPath(), tmpFileName + ".zip"),
                            SaveExtensions = true,
                            DracoCompression = startupParam.IsDraco,
                            ExportImage = startupParam.ExportIamge,
                            ExportRoom = startupParam.ExportRoomInfo,
                            ModelLevelOfDetail = startupParam.LOD,
                            ImageScale = startupParam.ImageScale,
                            Longitude = double.Parse(tb_longtitute.Text),
                            Latitude = double.Parse(tb_latitute.Text),
                            Altitude = double.Parse(tb_gaocheng.Text),
                            Rotate = double.Parse(tb_fangxiang.Text)
                        };

                        if (startupParam.SeperatedByType)
                        {

                            m_convertMain.ConvertForSymbolsV3(RvtMains[0].RvtDoc, tmpFile, exportGltfSetting, view, startupParam.ElementsToExport);
                        }
                        else
                        {
                            m_convertMain.ConvertForWholeV3(RvtMains[0].RvtDoc, tmpFile, exportGltfSetting, view);
                        }

                        //文件压缩排除扩展属性文件。
                        UpdataUI("正在进行数据压缩，请勿关闭软件。", null, 0, 1);

                        if (ReleaseMode)
                            ZipFloClass.ZipGltFloder(appTmpFolder, exportGltfSetting.ZipTmpPath);
                        else
                            ZipFloClass.ZipGltFloder(appTmpFolder, Path.ChangeExtension(exportGltfSetting.OutputPath, "zip"));


                        //轻量化执行
                        if (ReleaseMode && (bool)RunCmdBat.IsChecked)
                        {
                            string batPath = Path.Combine(appDirectory, "cmd.bat");
                            // No Draco options argument is passed here, unlike the interactive
                            // export.
                            string argsStr = $"\"{exportGltfSetting.ZipTmpPath}\" \"{Path.ChangeExtension(exportGltfSetting.OutputPath, "sbmz")}\"";
                            UpdataUI("正在轻量化，请勿关闭软件。", null, 0, 1);
                            RunBat(batPath, argsStr);
                        }

                        // Temp files are removed as soon as each view is finished.
                        if (Directory.Exists(appTmpFolder))
                            Directory.Delete(appTmpFolder, true);
                        if (File.Exists(exportGltfSetting.ZipTmpPath))
                            File.Delete(exportGltfSetting.ZipTmpPath);
                    }
                }
                stopWatch.Stop();
                TimeSpan ts2 = stopWatch.Elapsed;
                Log($@"运行完成！总用时: {Math.Round(ts2.TotalMinutes, 2)}分钟", "info");

            }
            catch (Exception e)
            {
                Log(e.StackTrace + e.Message, "error");
            }
        }

        /// <summary>
        /// Chooses a Revit install for the file's version, adds it to the environment, then loads
        /// the file into RvtMains and refreshes the UI. If no matching or newer install exists, it
        /// logs an error and returns without loading.
        /// </summary>
        internal void ReadRvt2(string rvtFile, bool outputfamilyTree = false, int? version = null)
        {
            if (version != null)
                _rvtVersion = (int)version;
            bool isExist = false;
            string topVersion = null;
            for (int i = 0; i < RevitInstallLocations.Count; i++)
            {
                string installPath = RevitInstallLocations[i];
                // Takes the four-digit year after "Revit " in the path; entries without one, such
                // as the "auto" entry, are skipped.
                Regex regex = new Regex(@"Revit (?<Year>\d{4}).");
                string year = regex.Match(installPath).Groups["Year"].Value;
                bool isNp = int.TryParse(year, out int numYear);


                if (isNp)
                {
                    // An exact year match is used at once.
                    if (numYear == _rvtVersion)
                    {
                        isExist = true;
                        SelectVersion = installPath;
                        RevitEngine.AddEnv(installPath);
                        break;
                    }
                    else if (numYear > _rvtVersion)
                    {
                        // Among newer installs, the last one in list order is kept; for example,
                        // with version 2019 and the list [Revit 2021, Revit 2020], Revit 2020 is
                        // chosen.
                        topVersion = installPath;
                    }
                }
            }

            if (!isExist)
            {
                if (topVersion != null)
                {
                    SelectVersion = topVersion;
                    RevitEngine.AddEnv(topVersion);
                }
                else
                {
                    Log($"此rvt版本为{_rvtVersion}，本机未安装Revit{_rvtVersion}", "error");

                    return;
                }
            }

            // The window stays disabled while reading; UpdateTextboxAndTree enables it again.
            IsEnabled = false;
            _thisView.UpdataUI("读取Revit中......", null, 0, 1);


            if (rvtReader == null)
            {
                rvtReader = new RvtReader();
            }
            RvtMain rvtMain = new RvtMain(rvtReader, rvtFile, _rvtVersion);
            if (rvtMain.CanOpenRvt)
            {
                RvtMains.Add(rvtMain);

                UpdateTextboxAndTree(RvtMains[0], outputfamilyTree);
            }
        }

        /// <summary>
        /// Reloads the first model from the open document after a level box cut, replacing
        /// RvtMains[0] and refreshing the tree and view list without writing the family tree.
        /// </summary>
        private void ReadRvtForLevelBox(Document doc)
        {
            int revitVersion = int.Parse(App.AppRvtVersion);

            IsEnabled = false;
            _thisView.UpdataUI("读取Revit中......", null, 0, 1);


            RvtMain rvtMain = new RvtMain(rvtReader, doc);
            if (rvtMain.CanOpenRvt)
            {
                RvtMains.RemoveAt(0);
                RvtMains.Add(rvtMain);

                UpdateTextboxAndTree(RvtMains[0], false);
                UpdateViewList();
            }
            IsEnabled = true;
        }

        /// <summary>
        /// Copies a model's paths and location into the text boxes, rebuilds its element tree
        /// unless told not to, and can write the family tree JSON. In batch mode both path boxes
        /// show the file's folder, and StartConvert treats the output box as a folder.
        /// </summary>
        internal void UpdateTextboxAndTree(RvtMain rvtMain, bool outputfamilyTree, bool showElementTree = true)
        {
            if (_singleMode)
            {
                tb_rvtFilePath.Text = rvtMain.Rvtfile;

                tb_OutFilePath.Text = Path.ChangeExtension(rvtMain.Rvtfile, "sbmz");

                // Location indices 1 and 2 are projected x and y, converted to longitude and
                // latitude with a central meridian of 105. Index 3 is elevation, and index 4 is
                // rotation with everything from '°' onward removed, so "30.5°" gives 30.5.
                if (rvtMain.RvtLocation != null)
                {
                    //rvt文件里的地理位置x,y是工程前端点实际坐标。
                    string tempX = double.Parse(rvtMain.RvtLocation[1].ToString()).ToString();
                    string tempY = double.Parse(rvtMain.RvtLocation[2].ToString()).ToString();
                    double x = Convert.ToDouble(tempX);
                    double y = Convert.ToDouble(tempY);
                    RevitExportV3.Export3Dtiles.Tileset.ellip_WGS84 ell = new RevitExportV3.Export3Dtiles.Tileset.ellip_WGS84();
                    RevitExportV3.Export3Dtiles.Tileset.NEWProject np = new RevitExportV3.Export3Dtiles.Tileset.NEWProject();
                    np.CenterL = 105;
                    RevitExportV3.Export3Dtiles.Tileset.LongAndLat ll = RevitExportV3.Export3Dtiles.Tileset.TransformCoord.XY2BL(x, y, ell, np);
                    tb_longtitute.Text = ll.longitude.ToString();
                    tb_latitute.Text = ll.latitude.ToString();
                    tb_gaocheng.Text = double.Parse(rvtMain.RvtLocation[3].ToString()).ToString();
                    tb_fangxiang.Text = double.Parse(rvtMain.RvtLocation[4].ToString().Split('°')[0]).ToString();
                }
            }
            else
            {
                tb_rvtFilePath.Text = Path.GetDirectoryName(rvtMain.Rvtfile);
                tb_OutFilePath.Text = Path.GetDirectoryName(rvtMain.Rvtfile);
            }

            if (showElementTree)
                rvtMain.InitElementTreeByView();

            tv_elemeTree.ItemsSource = rvtMain.ViewElementTreeNodes;
            // The JSON holds the model's tree nodes plus one entry for each level and one for each
            // 3D view, each carrying that element's id.
            if (outputfamilyTree)
            {
                //导出标高类和默认三维视图数据
                var lis = rvtMain.ConverToJsonModels();
                var levelsDataType = rvtReader.InitLevelDatums(rvtMain.RvtDoc);
                foreach (var data in levelsDataType.Keys)
                {
                    var fa = new FamilyTreeJson()
                    {
                        DataType = RvtToObj.RevitUtil.ECosTreeNodeType.TypeFamilyType,
                        Title = "标高类：" + data.Name,
                        ElementIds = new List<int>() { data.Id.IntegerValue }
                    };
                    lis.Add(fa);
                }
                var t = rvtReader.Get3DViews(rvtMain.RvtDoc);
                foreach (View3D v in t)
                {
                    var fa = new FamilyTreeJson()
                    {
                        DataType = RvtToObj.RevitUtil.ECosTreeNodeType.TypeFamilyType,
                        Title = "视图类：" + v.Name,
                        ElementIds = new List<int>() { v.Id.IntegerValue }
                    };
                    lis.Add(fa);
                }


                string familyTree = Newtonsoft.Json.JsonConvert.SerializeObject(lis,
                            new JsonSerializerSettings()
                            {
                                Formatting = Formatting.Indented,
                                NullValueHandling = NullValueHandling.Ignore
                            });
                // Written next to the model as "<name>-familyTree.json", replacing any earlier
                // file.
                var outPath = Path.Combine(Path.GetDirectoryName(rvtMain.Rvtfile), Path.GetFileNameWithoutExtension(rvtMain.Rvtfile) + "-familyTree.json");
                if (File.Exists(outPath)) File.Delete(outPath);
                File.WriteAllText(outPath, familyTree);

            }
            IsEnabled = true;
            _thisView.UpdataUI("完成读取", null, 0, 1);
        }


        /// <summary>
        /// Hides the preview, drops its host control (child 1), collapses the preview column and
        /// sets the window back to its narrow width of 550.
        /// </summary>
        private void RemoveModelViewGrid()
        {
            ModelViewGrid.Visibility = Visibility.Hidden;
            if (ModelViewGrid.Children.Count > 1)
                ModelViewGrid.Children.RemoveAt(1);
            this.modelViewColumnDef.Width = new GridLength(0);
            this.modelViewColumnDef.MinWidth = 0;
            this.Width = 550;
        }

        /// <summary>
        /// 启动bat文件
        /// </summary>
        public void RunBat(string batPath, string args)
        {
            // A missing batch file is skipped silently, so the export then ends with only the zip.
            if (!File.Exists(batPath))
            {
                return;
            }
            Stopwatch stopWatch = new Stopwatch();

            stopWatch.Start();
            try
            {
                using System.Diagnostics.Process proc = new System.Diagnostics.Process();
                // The batch file runs from its own folder with no window. WaitForExit blocks the
                // caller until the batch file finishes.
                proc.StartInfo.WorkingDirectory = Path.GetDirectoryName(batPath);
                proc.StartInfo.FileName = batPath;
                proc.StartInfo.Arguments = args;
                proc.StartInfo.CreateNoWindow = true;
                proc.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                proc.Start();
                Log("bat进程ID为：" + proc.Id, "info");
                proc.WaitForExit();

                stopWatch.Stop();

                TimeSpan ts = stopWatch.Elapsed;

                Log($@"bat执行结束，时间为：{Math.Round(ts.TotalMinutes, 2)}分钟", "info");
            }
            catch (Exception e)
            {
                // Start and wait failures are logged and not passed on, so the export loop carries
                // on.
                Log($"Exception Occurred :{e.Message},{e.StackTrace.ToString()}", "error");
            }
        }

        /// <summary>
        /// Loads a document already open in Revit as the only model. The Revit path row is hidden,
        /// since no external install has to be found.
        /// </summary>
        public void PluginMode(Document document)
        {
            rvtReader = new RvtReader();
            RvtMain rvtMain = new RvtMain(rvtReader, document);

            RvtMains.Add(rvtMain);

            UpdateTextboxAndTree(rvtMain, false);
            UpdateViewList();

            SetFilecountText("已选择文件数：1个。", true);
            btnLevelbox.IsEnabled = true;
            revitPathRowDef.Height = new GridLength(0);
        }

        /// <summary>
        /// Only signals the constructor, which waits for this thread before it returns.
        /// </summary>
        public void threadRunningWindow()
        {
            newWindowEvent.Set();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// 将状态信息写入日志
        /// </summary>
        /// <param name="message"></param>
        public void UpdataUI(string message, string Pro, double? proValve, double? proMax)
        {
            Log(message, "info");
        }

        public void SetFilecountText(string text, bool visible)
        {
            tb_batch_filecount.Text = text;
            // Collapsed when hidden, so the text takes no layout space.
            tb_batch_filecount.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Refreshes the combo box in every mode. In batch mode it also rebuilds RvtViews with one
        /// entry per file and view to export.
        /// </summary>
        internal void UpdateViewList()
        {
            FillComboBox();
            if (_singleMode)
            {
            }
            else
            {
                RvtViews.Clear();
                foreach (RvtMain rvtMain in RvtMains)
                {
                    foreach (View3D view in rvtMain.ViewsToExport)
                    {
                        RvtViews.Add(new RvtView(Path.GetFileNameWithoutExtension(rvtMain.Rvtfile), view.Name));
                    }
                }
            }
        }

        /// <summary>
        /// Moves focus to the tree item under a right-click and marks the event handled, so the
        /// item is focused without the usual mouse handling.
        /// </summary>
        public void TreeViewItem_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            //右键点击判断
            var item = VisualUpwardSearch<TreeViewItem>(e.OriginalSource as DependencyObject) as TreeViewItem;

            if (item != null)
            {
                item.Focus();
                e.Handled = true;
            }

        }

        /// <summary>
        /// Walks up the visual tree until it reaches an element whose exact type is T; a subclass
        /// of T does not match. Returns null when it reaches the root.
        /// </summary>
        static DependencyObject VisualUpwardSearch<T>(DependencyObject source)
        {
            while (source != null && source.GetType() != typeof(T))
            {
                source = VisualTreeHelper.GetParent(source);
            }
            return source;
        }

        /// <summary>
        /// Starts a new preview tool after disposing the old one and killing its process. The work
        /// then runs on a thread pool thread, which starts the tool, optimizes each existing zip in
        /// previewPaths and loads the preview address into the browser. Status updates go through
        /// the dispatcher, and errors are shown and logged.
        /// </summary>
        private void StartModelView()
        {
            if (rendarenModelTool != null)
            {
                rendarenModelTool.Dispose();
                KillRendaren();
            }


            rendarenModelTool = new RalmeMex.RendarenModelToolPlugins();
            // The local copy keeps the background task on the tool it started, even if a later
            // call replaces the field.
            var tool = rendarenModelTool;
            SetPreviewStatus("准备预览");

            Task.Run(async () =>
            {
                try
                {

                    await tool.Start();

                    var paramArr = new List<RalmeMex.RendarenModelToolPlugins.OptimizeParam>();
                    foreach (var previewPath in previewPaths)
                    {
                        if (File.Exists(previewPath))
                        {
                            // Only zips that exist on disk are sent; each one has Instance and
                            // Join turned off.
                            var param = new RalmeMex.RendarenModelToolPlugins.OptimizeParam() { Input = previewPath, Options = new RalmeMex.RendarenModelToolPlugins.OptimizeOptions(true, true) { Instance = false, Join = false } };
                            paramArr.Add(param);
                        }
                    }

                    await tool.Optimize(paramArr.ToArray());
                    SetPreviewStatus("优化中，请稍等...");
                    bool result = await tool.Await();
                    SetPreviewStatus("优化完成");
                    string uri = await tool.GetPreview();
                    if (uri != null)
                    {
                        SetPreviewStatus("预览模型");
                        SetPreview(uri);
                        SetPreviewStatus("地址：" + uri);
                    }
                    else
                        SetPreviewStatus("预览失败");
                }
                catch (Exception e)
                {
                    SetPreviewStatus("出错了:" + e.Message);
                    Log("无法预览：" + e.Message, "error");
                }
            });
        }
        /// <summary>
        /// Builds the WebView2 on the UI thread because it is a WPF control. It is only shown when
        /// a preview host exists.
        /// </summary>
        private void SetPreview(string uri)
        {
            this.Dispatcher.Invoke(() =>
            {
                var browser = new WebView2
                {
                    Source = new Uri(uri)
                };
                if (cc != null)
                {
                    cc.Content = browser;
                    browser.Margin = new Thickness(0, 0, 10, 0);
                    cc.Visibility = Visibility.Visible;
                    this.tb_modelViewTip.Visibility = Visibility.Hidden;
                    SetPreviewStatus("完成！");
                }
            });
        }
        /// <summary>
        /// Marshals to the UI thread, so it can be called from the background preview task.
        /// </summary>
        private void SetPreviewStatus(string text)
        {
            this.Dispatcher.Invoke(() =>
            {
                tb_modelViewTip.Text = text;
            });
        }
        /// <summary>
        /// Kills the first running process whose name contains "rendaren-model-tool" and stops
        /// there. Errors, such as access denied, are ignored.
        /// </summary>
        public static void KillRendaren()
        {
            try
            {
                Process[] allProcesses = Process.GetProcesses();//获取所有正在运行进程
                foreach (Process p in allProcesses)
                {
                    if (p.ProcessName.Contains("rendaren-model-tool"))//进程名
                    {
                        p.Kill();
                        break;
                    }
                }
            }
            catch
            {

            }
        }


        // 鼠标左键按下时的坐标
        Point _pressedPosition;
        /// <summary>
        /// Remembers where the left button went down, so a click without movement does not start a
        /// drag.
        /// </summary>
        private void Window_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 获取坐标
            this._pressedPosition = e.GetPosition(this);
        }
        /// <summary>
        /// Once the pointer moves with the left button held, the window is dragged and the drag
        /// flag is set.
        /// </summary>
        void Window_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // 如果鼠标左键按下，同时当前位置不等于最后位置时，执行拖动命令
            if ((Mouse.LeftButton == MouseButtonState.Pressed) && (this._pressedPosition != e.GetPosition(this)))
            {
                this._isDragMoved = true;
                DragMove();
            }
        }
        /// <summary>
        /// After a drag the release is marked handled, so controls under the pointer do not treat
        /// it as a click.
        /// </summary>
        private void Window_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (this._isDragMoved)
            {
                this._isDragMoved = false;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Lets a left press on any part of the window that reaches this handler drag it, since the
        /// window may have no standard title bar.
        /// </summary>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                this.DragMove();

        }
    }
}
