using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitToGLTF
{
    /// <summary>
    /// Revit's command for the plug-in window (registered in RevitToGLTF.addin): opens OptWindowPlugin2 on
    /// the active document. The window is modal: its exports and level boxes call Revit's API, which
    /// answers only while the command runs.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class PluginCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var window = new OptWindowPlugin2 { CloseFormNormal = true };
            window.PluginMode(commandData.Application.ActiveUIDocument.Document);
            window.ShowDialog();
            return Result.Succeeded;
        }
    }
}
