using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using GltfPluginsData.Shared.Abstractions;
using Xunit;

public class CommandTests
{
    class CallerCommand : GsExternalCommand
    {
        public Document SeenDoc;
        public UIDocument SeenUiDoc;
        public override Result Execute() { SeenDoc = Doc; SeenUiDoc = UiDoc; return Result.Succeeded; }
    }

    static ExternalCommandData Data(Document doc) => new ExternalCommandData
    {
        Application = new UIApplication(new Autodesk.Revit.ApplicationServices.Application())
        { ActiveUIDocument = doc == null ? null : new UIDocument(doc) }
    };

    [Fact]
    public void GsExternalCommand_SetsDocAndUiDoc_OrCancelsWithoutADocument()
    {
        var doc = TestModel.WallsAndFloor(out _);
        var command = new CallerCommand();
        string message = "";

        Assert.Equal(Result.Succeeded, command.Execute(Data(doc), ref message, new ElementSet()));
        Assert.Same(doc, command.SeenDoc);
        Assert.Same(doc, command.SeenUiDoc.Document);

        var other = new CallerCommand();
        Assert.Equal(Result.Cancelled, other.Execute(Data(null), ref message, new ElementSet()));
        Assert.Null(other.SeenDoc);
    }
}
