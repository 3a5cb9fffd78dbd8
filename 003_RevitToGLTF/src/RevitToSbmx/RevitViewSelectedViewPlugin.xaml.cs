/*
 * A borderless WPF dialog that lists Revit views with their element counts so the user can tick
 * which views to export. The constructor wraps each view-to-elements pair in a ViewDatum row and
 * binds the window to itself. OK requires at least one ticked view, copies the ticked rows into
 * SelectedewDatums, sets DiaResult to true and closes. Unlike the level dialogs, there is no save
 * path. Dragging anywhere moves the window, and a drag's mouse-up is consumed so that it does not
 * toggle a row.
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

namespace RevitToSbmx
{
    /// <summary>
    /// RevitViewSelectedViewPlugin.xaml 的交互逻辑
    /// </summary>
    public partial class RevitViewSelectedViewPlugin : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Raises PropertyChanged only when the list itself is replaced.
        /// </summary>
        public List<ViewDatum> ViewDatums { get => viewDatums; set { viewDatums = value; OnPropertyChanged("ViewDatums"); } }
        List<ViewDatum> viewDatums = new List<ViewDatum>();
        /// <summary>
        /// Null until OK succeeds; it then holds the ticked rows in display order.
        /// </summary>
        public List<ViewDatum> SelectedewDatums;
        /// <summary>
        /// Stays false unless OK passes its check.
        /// </summary>
        public bool DiaResult;//当用户点击确定按钮的时候为true
        #region 无框体窗口移动设置
        private System.Windows.Point _pressedPosition;
        private bool _isDragMoved = false;


        #endregion

        /// <summary>
        /// DataContext is not set, so bindings here have no source unless a caller provides one.
        /// </summary>
        public RevitViewSelectedViewPlugin()
        {
            InitializeComponent();
        }
        /// <summary>
        /// 导出构件，启动参数
        /// </summary>
        /// <param name="levels"></param>
        public RevitViewSelectedViewPlugin(Dictionary<Autodesk.Revit.DB.View, List<Element>> levels)
        {
            InitializeComponent();
            ViewDatums = new List<ViewDatum>();
            foreach (var pair in levels)
            {
                // ElementCount records the list size at construction and does not track later
                // changes to the list.
                ViewDatums.Add(new ViewDatum
                {
                    RvtView = pair.Key,
                    Elements = pair.Value,
                    ElementCount = pair.Value.Count,
                });
            }



            // Set after the rows are built, so the grid binds to the full list.
            this.DataContext = this;
        }
        private void dataGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The checkbox cells ignore hit tests, so a row click toggles it here. Clicks off a
            // row (blank space, a header) hit no row's data and do nothing.
            ViewDatum datum = (e.OriginalSource as FrameworkElement)?.DataContext as ViewDatum;
            if (datum != null) datum.IsChecked = !datum.IsChecked;
        }

        private void CtgListBox_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            // Zero-based GetIndex plus one gives row headers starting at 1.
            e.Row.Header = e.Row.GetIndex() + 1;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Refuses OK when nothing is ticked, so a successful OK never yields an empty
            // selection.
            if (!ViewDatums.Any(l => l.IsChecked))
            {
                new UMsgBox().Show("请选择要导出的视图。");
                return;
            }
            SelectedewDatums = new List<ViewDatum>();
            foreach (ViewDatum a in ViewDatums)
            {
                if (a.IsChecked)
                    SelectedewDatums.Add(a);
            }
            // Assigned before Close, so the caller sees true once the window is closed.
            DiaResult = true;
            this.Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
            // Executes after Close in the same handler; false is also the default.
            DiaResult = false;
        }
        private void LevelsCheckAll_Unchecked(object sender, RoutedEventArgs e)
        {
            SetAllLevelDatumCheck(false);
        }

        private void LevelsCheckAll_Checked(object sender, RoutedEventArgs e)
        {
            SetAllLevelDatumCheck(true);
        }
        /// <summary>
        /// 设置某列全部选中或者取消选中
        /// </summary>
        /// <param name="isCheck"></param>
        void SetAllLevelDatumCheck(bool isCheck)
        {
            // Guards against a null list assigned through the ViewDatums setter.
            if (ViewDatums == null) return;
            foreach (ViewDatum s in ViewDatums)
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
            // DragMove is called only after the pointer leaves the press point, so clicks on rows
            // and buttons still get through.
            if (Mouse.LeftButton == MouseButtonState.Pressed && _pressedPosition != e.GetPosition(this))
            {
                _isDragMoved = true;
                DragMove();
            }
        }
        private void Window_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The drag's mouse-up is marked handled, so the grid's row-toggle handler does not
            // fire.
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
