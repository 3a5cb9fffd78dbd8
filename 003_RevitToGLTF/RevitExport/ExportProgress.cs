using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace RevitExportV3
{
    /// <summary>
    /// The page ConvertorMain shows in its window while exporting: a message over a bar that counts
    /// up to the total.
    /// </summary>
    public class ExportProgress
    {
        /// <summary>
        /// The page, with no parent, so a window can take it as its Content. It is typed object, as
        /// Window.Content is, so that no field needs WPF to load this class where no page is shown.
        /// </summary>
        public object Content { get; }

        public ExportProgress(int total)
        {
            Content = new StackPanel
            {
                Children =
                {
                    new TextBlock { Margin = new Thickness(20, 40, 20, 10) },
                    new ProgressBar { Maximum = total, Height = 20, Margin = new Thickness(20, 0, 20, 0) }
                }
            };
        }

        /// <summary>
        /// Shows the message and moves the bar to current, then lets the window repaint: the export
        /// runs on the window's thread.
        /// </summary>
        public void UpdataUI2(string message, int current)
        {
            var page = (StackPanel)Content;
            ((TextBlock)page.Children[0]).Text = message;
            ((ProgressBar)page.Children[1]).Value = current;
            page.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { }));
        }
    }
}
