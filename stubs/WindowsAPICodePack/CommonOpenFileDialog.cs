// Stand-in for the Windows API Code Pack's CommonOpenFileDialog (package Microsoft.WindowsAPICodePack-Shell,
// not served here): only the members part 3's windows call, done with the framework's own
// System.Windows.Forms.FolderBrowserDialog. Every caller picks one folder, so that is all it picks.
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult { None = 0, Ok = 1, Cancel = 2 }

    public class CommonOpenFileDialog
    {
        public string Title { get; set; }
        public bool IsFolderPicker { get; set; }
        public bool Multiselect { get; set; }
        /// <summary>The picked folder.</summary>
        public string FileName { get; private set; }

        /// <summary>Shows the dialog modally; Ok when the user picked a folder.</summary>
        public CommonFileDialogResult ShowDialog()
        {
            using (var dialog = new FolderBrowserDialog { Description = Title, ShowNewFolderButton = true })
            {
                if (dialog.ShowDialog() != DialogResult.OK) { return CommonFileDialogResult.Cancel; }
                FileName = dialog.SelectedPath;
            }
            return CommonFileDialogResult.Ok;
        }
    }
}
