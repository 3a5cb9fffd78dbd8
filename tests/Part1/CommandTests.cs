using System;
using System.IO;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using GltfPluginsData.Shared.Abstractions;
using Xunit;

public class CommandTests
{
    /// <summary>
    /// Records the Doc and UiDoc that GsExternalCommand fills in before it calls the parameterless
    /// Execute.
    /// </summary>
    class CallerCommand : GsExternalCommand
    {
        public Document SeenDoc;
        public UIDocument SeenUiDoc;
        public override Result Execute() { SeenDoc = Doc; SeenUiDoc = UiDoc; return Result.Succeeded; }
    }

    /// <summary>
    /// A null doc leaves ActiveUIDocument null, which is the case with no document open.
    /// </summary>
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
        // With no active document the base returns Cancelled without calling the override, so
        // SeenDoc stays null.
        Assert.Equal(Result.Cancelled, other.Execute(Data(null), ref message, new ElementSet()));
        Assert.Null(other.SeenDoc);
    }
}

public class TestCommandTests
{
    /// <summary>
    /// Runs once before any test in the class, because the command builds its Draco .glb through
    /// the converter.
    /// </summary>
    static TestCommandTests() { TestModel.UseConverterStandIn(); }

    static Result Run(Document doc, string folder)
    {
        Environment.CurrentDirectory = folder; // the command's fixed path is relative here
        var data = new ExternalCommandData { Application = new UIApplication(new Autodesk.Revit.ApplicationServices.Application()) { ActiveUIDocument = new UIDocument(doc) } };
        string message = "";
        return new GltfPluginsData.GltfExporterAPI.TestCommand().Execute(data, ref message, new ElementSet());
    }

    const string Glb = "C:/Users/Administrator/Desktop/a/asd2/GSExport.glb";

    [Fact]
    public void Execute_ExportsTheActive3DViewAsDracoGlb()
    {
        var folder = TestModel.NewFolder();
        Assert.Equal(Result.Succeeded, Run(TestModel.WallsAndFloor(out _), folder));
        var glb = File.ReadAllBytes(Path.Combine(folder, Glb));
        // A GLB keeps the JSON chunk's length at byte 12 and its text from byte 20, after the
        // 12-byte header and the 8-byte chunk header.
        Assert.Contains("KHR_draco_mesh_compression", Encoding.UTF8.GetString(glb, 20, BitConverter.ToInt32(glb, 12)));
    }

    [Fact]
    public void Execute_WithANon3DActiveView_WritesNothingButReportsSuccess()
    {
        var folder = TestModel.NewFolder();
        var doc = TestModel.WallsAndFloor(out _);
        doc.ActiveView = doc.Add(new View { Name = "Level 1" });
        // A non-3D active view still gives Succeeded; the only sign of it is the missing file.
        Assert.Equal(Result.Succeeded, Run(doc, folder));
        Assert.False(File.Exists(Path.Combine(folder, Glb)));
    }
}
