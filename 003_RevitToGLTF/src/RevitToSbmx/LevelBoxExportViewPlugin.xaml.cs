/*
 * A borderless WPF dialog for choosing levels to export and an .rvt or .rfa file to save to. Its
 * rows are LevelDatum objects built from a level-to-elements dictionary, and the window binds to
 * itself. OK requires both a chosen path and at least one ticked level; it then collects the
 * ticked rows into SelectedLevelDatums, sets DiaResult to true and closes. After closing, the
 * caller reads DiaResult, SelectedLevelDatums and RvtSaveFilePath. Dragging anywhere moves the
 * window, and a drag's mouse-up is consumed so that it does not toggle a row.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Autodesk.Revit.DB;
using CommomHelper;
using Microsoft.Win32;

namespace RevitToSbmx
{
    /// <summary>
    /// LevelBoxExportViewPlugin.xaml 的交互逻辑
    /// </summary>
    public partial class LevelBoxExportViewPlugin : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Null until a path is picked, and reset to null when the save dialog is cancelled; the
        /// text box is not cleared at that point.
        /// </summary>
        public string RvtSaveFilePath;
        /// <summary>
        /// Replacing the list raises PropertyChanged; changes inside the list do not.
        /// </summary>
        public List<LevelDatum> LevelDatums { get => levelDatums; set { levelDatums = value; OnPropertyChanged("LevelDatums"); } }
        List<LevelDatum> levelDatums = new List<LevelDatum>();
        /// <summary>
        /// Filled only by a successful OK, with the ticked rows in display order.
        /// </summary>
        public List<LevelDatum> SelectedLevelDatums;
        /// <summary>
        /// Remains false on cancel and when the window is closed without OK.
        /// </summary>
        public bool DiaResult;//当用户点击确定按钮的时候为true
        #region 无框体窗口移动设置
        private System.Windows.Point _pressedPosition;
        private bool _isDragMoved = false;


        #endregion

        /// <summary>
        /// Leaves DataContext unset, so bindings to this window's properties have no source unless
        /// a caller sets one.
        /// </summary>
        public LevelBoxExportViewPlugin()
        {
            InitializeComponent();
        }
        /// <summary>
        /// 导出构件，启动参数
        /// </summary>
        /// <param name="levels"></param>
        public LevelBoxExportViewPlugin(Dictionary<Element, List<Element>> levels)
        {
            InitializeComponent();
            LevelDatums = new List<LevelDatum>();
            foreach (KeyValuePair<Element, List<Element>> pair in levels)
            {
                // The cast assumes every key is a Level; any other element type throws
                // InvalidCastException here. The rows reuse LevelDatum from
                // LevelBoxExportView.xaml.cs.
                LevelDatums.Add(new LevelDatum
                {
                    RvtLevel = (Level)pair.Key,
                    Elements = pair.Value,
                    ElementCount = pair.Value.Count,
                });
            }



            // Bound after the rows are built, so the grid first sees the complete list.
            this.DataContext = this;
        }
        private void dataGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The checkbox cells ignore hit tests, so a click anywhere on the row toggles it.
            // Clicks off a row (blank space, a header) hit no row's data and do nothing.
            LevelDatum datum = (e.OriginalSource as FrameworkElement)?.DataContext as LevelDatum;
            if (datum != null) datum.IsChecked = !datum.IsChecked;
        }

        private void CtgListBox_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            // Headers count from 1 because GetIndex is zero-based.
            e.Row.Header = e.Row.GetIndex() + 1;
        }

        private void LevelsCheckAll_Unchecked(object sender, RoutedEventArgs e)
        {
            SetAllLevelDatumCheck(false);
        }

        private void LevelsCheckAll_Checked(object sender, RoutedEventArgs e)
        {
            SetAllLevelDatumCheck(true);
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // RvtSaveFilePath is checked as well as the text, because a cancelled dialog nulls the
            // path but leaves old text showing.
            if (string.IsNullOrEmpty(levelFilePath.Text.Trim()) || RvtSaveFilePath == null)
            {
                new UMsgBox().Show("请选择保存rvt的位置。");
                return;
            }
            // At least one level must be ticked, so a successful OK always yields a non-empty
            // selection.
            if (!LevelDatums.Any(l => l.IsChecked))
            {
                new UMsgBox().Show("请选择要剖切的楼层。");
                return;
            }
            SelectedLevelDatums = new List<LevelDatum>();
            foreach (LevelDatum a in LevelDatums)
            {
                if (a.IsChecked)
                    SelectedLevelDatums.Add(a);
            }
            // Set before Close, so it is already true when the window finishes closing.
            DiaResult = true;
            this.Close();
        }

        private void levelflie_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Title = "请选择Rvt文件保存位置";
            saveFileDialog.Filter = "rvt、rfa文件|*.rvt;*.rfa";
            if (saveFileDialog.ShowDialog().Value)
            {
                RvtSaveFilePath = saveFileDialog.FileName;
                levelFilePath.Text = RvtSaveFilePath;
            }
            else
            {
                // A cancel forgets any earlier choice, so OK stays blocked until a new path is
                // picked.
                RvtSaveFilePath = null;
            }

        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
            // Runs after Close in the same handler and repeats the default value.
            DiaResult = false;
        }
        /// <summary>
        /// 设置某列全部选中或者取消选中
        /// </summary>
        /// <param name="isCheck"></param>
        void SetAllLevelDatumCheck(bool isCheck)
        {
            // Guards against a null list assigned through the LevelDatums setter.
            if (LevelDatums == null) return;
            foreach (LevelDatum s in LevelDatums)
            {
                s.IsChecked = isCheck;
            }
        }
        #region 实现鼠标按下窗口移动      
        private void Window_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _pressedPosition = e.GetPosition(this);
        }
        private void Window_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Waits until the pointer moves off the press point before calling DragMove, so clicks
            // still reach the controls. DragMove blocks until the button is released.
            if (Mouse.LeftButton == MouseButtonState.Pressed && _pressedPosition != e.GetPosition(this))
            {
                _isDragMoved = true;
                DragMove();
            }
        }
        private void Window_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Handling the preview mouse-up keeps the grid's MouseLeftButtonUp from flipping a row
            // at the end of a drag.
            if (_isDragMoved)
            {
                _isDragMoved = false;
                e.Handled = true;
            }
        }
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
    
}
