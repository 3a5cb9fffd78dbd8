using System.Windows;

namespace CommomHelper
{
    /// <summary>
    /// A modal message box. Show blocks until it is closed and leaves DialogResult set: true for
    /// 确定, false for 取消 or the window's close button.
    /// </summary>
    public partial class UMsgBox : Window
    {
        public UMsgBox(Window owner = null, string title = null)
        {
            InitializeComponent();
            if (owner != null)
            {
                Owner = owner;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            if (title != null) Title = title;
        }

        public void Show(string msg, string title = null, bool withCancel = false)
        {
            tb_message.Text = msg;
            if (title != null) Title = title;
            btnCancel.Visibility = withCancel ? Visibility.Visible : Visibility.Collapsed;
            ShowDialog();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
