/*
 * A borderless WPF dialog that lists levels with their element counts, lets the user tick levels,
 * and lets them pick an .rvt or .rfa save path. The constructor turns the level-to-elements
 * dictionary into LevelDatum rows and binds the window to itself. OK checks that there is a path
 * and at least one ticked level, then copies the ticked rows into SelectedLevelDatums, sets
 * DiaResult and closes. Callers read DiaResult, SelectedLevelDatums and RvtSaveFilePath after the
 * window closes. Pressing and moving anywhere drags the window, and the mouse-up that ends a drag
 * is consumed.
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
    /// LevelBoxExportView.xaml 的交互逻辑
    /// </summary>
    public partial class LevelBoxExportView : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Set only by the save dialog and cleared to null when that dialog is cancelled, even
        /// though the text box keeps its old text.
        /// </summary>
        public string RvtSaveFilePath;
        /// <summary>
        /// The setter raises PropertyChanged, so bindings refresh when the whole list is replaced;
        /// adding to or removing from the list raises nothing.
        /// </summary>
        public List<LevelDatum> LevelDatums { get => levelDatums; set { levelDatums = value; OnPropertyChanged("LevelDatums"); } }
        List<LevelDatum> levelDatums = new List<LevelDatum>();
        /// <summary>
        /// Null until OK succeeds; it then holds the ticked rows in their LevelDatums order.
        /// </summary>
        public List<LevelDatum> SelectedLevelDatums;
        /// <summary>
        /// Stays false if the window is closed any way other than a successful OK.
        /// </summary>
        public bool DiaResult;//当用户点击确定按钮的时候为true
        #region 无框体窗口移动设置
        /// <summary>
        /// The press point is kept so that a move can be told apart from a plain click.
        /// </summary>
        private System.Windows.Point _pressedPosition;
        private bool _isDragMoved = false;


        #endregion

        /// <summary>
        /// No DataContext is set here, so the XAML bindings to this window's properties have no
        /// source unless a caller sets one.
        /// </summary>
        public LevelBoxExportView()
        {
            InitializeComponent();
        }
        /// <summary>
        /// 导出构件，启动参数
        /// </summary>
        /// <param name="levels"></param>
        public LevelBoxExportView(Dictionary<Element, List<Element>> levels)
        {
            InitializeComponent();
            // Assigning through the property raises the change notification; the row order follows
            // the dictionary's enumeration order.
            LevelDatums = new List<LevelDatum>();
            foreach (KeyValuePair<Element, List<Element>> pair in levels)
            {
                // Each key is cast to Level, so a key of any other element type throws
                // InvalidCastException. ElementCount is fixed at the list's size at this moment.
                LevelDatums.Add(new LevelDatum
                {
                    RvtLevel = (Level)pair.Key,
                    Elements = pair.Value,
                    ElementCount = pair.Value.Count,
                });
            }



            // DataContext is set after the rows exist, so the grid binds to the filled list.
            this.DataContext = this;
        }
        private void dataGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The checkbox cells ignore hit tests, so a click anywhere on the row toggles it here
            // instead. Clicks off a row (blank space, a header) hit no row's data and do nothing.
            LevelDatum datum = (e.OriginalSource as FrameworkElement)?.DataContext as LevelDatum;
            if (datum != null) datum.IsChecked = !datum.IsChecked;
        }

        private void CtgListBox_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            // GetIndex is zero-based, so the first row's header shows 1.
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
            // Both checks matter. After a cancelled dialog, RvtSaveFilePath is null while the box
            // may still show an earlier path, and OK refuses in that case.
            if (string.IsNullOrEmpty(levelFilePath.Text.Trim()) || RvtSaveFilePath == null)
            {
                new UMsgBox().Show("请选择保存rvt的位置。");
                return;
            }
            // OK is refused when no level is ticked, so SelectedLevelDatums is never left empty
            // after a successful OK.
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
            // DiaResult is set before Close, so code that runs after the window closes sees true.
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
                // Cancelling discards any earlier choice, which blocks OK until a path is chosen
                // again.
                RvtSaveFilePath = null;
            }

        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
            // This runs after Close within the same handler; false is also the field's default.
            DiaResult = false;
        }
        /// <summary>
        /// 设置某列全部选中或者取消选中
        /// </summary>
        /// <param name="isCheck"></param>
        void SetAllLevelDatumCheck(bool isCheck)
        {
            // The LevelDatums setter accepts null, so this guard avoids a NullReferenceException.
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
            // DragMove starts only once the pointer has left the press point, so a plain click on
            // a row or button is not swallowed. DragMove returns when the button is released.
            if (Mouse.LeftButton == MouseButtonState.Pressed && _pressedPosition != e.GetPosition(this))
            {
                _isDragMoved = true;
                DragMove();
            }
        }
        private void Window_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Marking the mouse-up handled stops it from reaching the grid, so ending a drag over
            // a row does not toggle that row.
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
    /// <summary>
    /// One selectable level row. Every setter raises PropertyChanged, so check boxes bound to
    /// IsChecked follow row clicks and check-all.
    /// </summary>
    public class LevelDatum : INotifyPropertyChanged
    {
        private bool _isCheck = false;

        private Level rvtLevel;
        private List<Element> elements;
        private int elementCount;

        /// <summary>
        /// 是否选中
        /// </summary>
        public bool IsChecked { get => _isCheck; set { _isCheck = value; OnPropertyChanged("IsChecked"); } }
        public Level RvtLevel { get => rvtLevel; set { rvtLevel = value; OnPropertyChanged("RvtLevel"); } }
        public List<Element> Elements { get => elements; set { elements = value; OnPropertyChanged("Elements"); } }
        /// <summary>
        /// ElementCount is not recomputed when Elements changes; the constructors set both
        /// together.
        /// </summary>
        public int ElementCount { get => elementCount; set { elementCount = value; OnPropertyChanged("ElementCount"); } }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
