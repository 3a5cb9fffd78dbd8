// Stand-in for the Windows API Code Pack's CommonOpenFileDialog (package Microsoft.WindowsAPICodePack-Shell,
// not served here): only the members part 3's windows call, done with the framework's own dialogs
// (System.Windows.Forms' FolderBrowserDialog and OpenFileDialog).
using System.Linq;
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult { None = 0, Ok = 1, Cancel = 2 }

    public class CommonOpenFileDialog
    {
        public string Title { get; set; }
        /// <summary>Picks a folder rather than files.</summary>
        public bool IsFolderPicker { get; set; }
        public bool Multiselect { get; set; }
        /// <summary>The picked folder or (first) file.</summary>
        public string FileName => FileNames.FirstOrDefault();
        public string[] FileNames { get; private set; } = new string[0];

        /// <summary>Shows the dialog modally; Ok when the user picked something.</summary>
        public CommonFileDialogResult ShowDialog()
        {
            if (IsFolderPicker)
            {
                using (var dialog = new FolderBrowserDialog { Description = Title, ShowNewFolderButton = true })
                {
                    if (dialog.ShowDialog() != DialogResult.OK) { return CommonFileDialogResult.Cancel; }
                    FileNames = new[] { dialog.SelectedPath };
                }
            }
            else
            {
                using (var dialog = new OpenFileDialog { Title = Title, Multiselect = Multiselect })
                {
                    if (dialog.ShowDialog() != DialogResult.OK) { return CommonFileDialogResult.Cancel; }
                    FileNames = dialog.FileNames;
                }
            }
            return CommonFileDialogResult.Ok;
        }
    }
}
