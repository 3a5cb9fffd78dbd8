namespace GltfPluginsData.Shared.Abstractions;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using GltfPluginsData.Shared.EntitlementAPI;

using MsgBox = Autodesk.Revit.UI.TaskDialog;

public abstract class GsExternalCommand : IExternalCommand
{
    public static Document Doc
    {
        get;
        private set;
    }

    public static UIDocument UiDoc
    {
        get;
        private set;
    }

    public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        UiDoc = commandData.Application?.ActiveUIDocument;
        Doc = UiDoc?.Document;
        if (Doc is null)
            return Result.Cancelled;

        return Execute();
    }

    public abstract Result Execute();
}
