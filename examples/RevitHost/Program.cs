// Does Revit's part for an add-in command and no more: reads the .addin manifest, loads the assembly
// it names, creates the command and runs it on a stand-in document whose active view is a 3D view.
// Then it exports the walls through part 2's library (Export5).
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

static class Program
{
    static int Main(string[] args)
    {
        // Without an argument, the manifest is looked for beside the executable, not in the
        // current directory.
        string manifest = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GltfPluginsData.addin"));
        // Only the first AddIn of Type Command is run; First throws if the manifest has none.
        XElement addIn = XDocument.Load(manifest).Descendants("AddIn").First(a => (string)a.Attribute("Type") == "Command");
        // The Assembly path is taken relative to the manifest's folder.
        Assembly assembly = Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(manifest), (string)addIn.Element("Assembly")));
        // With true, GetType throws when FullClassName is not in the assembly instead of returning
        // null.
        var command = (IExternalCommand)Activator.CreateInstance(assembly.GetType((string)addIn.Element("FullClassName"), true));

        var data = new ExternalCommandData { Application = new UIApplication(new Autodesk.Revit.ApplicationServices.Application()) };
        data.Application.ActiveUIDocument = new UIDocument(Model());

        // One second of slack, so a file whose write time is rounded down still counts as written
        // by this run.
        DateTime start = DateTime.Now.AddSeconds(-1);
        string message = string.Empty;
        Result result = command.Execute(data, ref message, new ElementSet());

        Console.WriteLine("Result: " + result);
        Console.WriteLine("Message: " + message);
        // Part 2's library: the walls alone, exported beside the command's output.
        Document doc = data.Application.ActiveUIDocument.Document;
        // Selects by name prefix, which gives "Wall 1" and "Wall 2" from Model() and leaves out
        // the floor and the table.
        var walls = new FilteredElementCollector(doc).WhereElementIsNotElementType().ToElements().Where(e => e.Name.StartsWith("Wall")).Select(e => e.Id).ToList();
        var settings = new TELSALIA.Revit.GltfExporterAPI.GltfExportSettings(Path.GetFullPath("walls.gltf")) { MeshGrouping = GltfPluginsData.GltfExporterAPI.GroupMeshes.ByMaterial };
        new TELSALIA.Revit.GltfExporterAPI.GltfExporter(settings).Export5(doc, (View3D)doc.ActiveView, walls, copyFiles: true);

        // Lists every file under the current directory written since start, from the command and
        // from Export5 alike.
        foreach (var file in Directory.EnumerateFiles(Environment.CurrentDirectory, "*", SearchOption.AllDirectories).Where(f => File.GetLastWriteTime(f) >= start))
        { Console.WriteLine("Written: " + file + " (" + new FileInfo(file).Length + " bytes)"); }
        return result == Result.Succeeded ? 0 : 1;
    }

    /// <summary>Two walls and a floor in two materials, and a table placed with a transform.</summary>
    static Document Model()
    {
        var doc = new Document("Example", "Example.rvt");
        var concrete = doc.Add(new Material { Name = "Concrete", Color = new Color(190, 190, 180) });
        var oak = doc.Add(new Material { Name = "Oak", Color = new Color(150, 100, 50) });
        Add(doc, new Element { Name = "Wall 1" }, BuiltInCategory.OST_Walls, "Walls", Box(0, 0, 0, 20, 1, 10, concrete.Id));
        Add(doc, new Element { Name = "Wall 2" }, BuiltInCategory.OST_Walls, "Walls", Box(0, 14, 0, 20, 15, 10, concrete.Id));
        Add(doc, new Element { Name = "Floor" }, BuiltInCategory.OST_Floors, "Floors", Box(0, 0, -1, 20, 15, 0, oak.Id));
        var table = doc.Add(new FamilySymbol { Name = "Table" });
        table.Geometry.Add(Box(0, 0, 0, 4, 2, 3, oak.Id));
        // 45° about Z, then shifted by the origin: the table corner (4, 0, 0) lands at about
        // (10.83, 8.83, 0).
        var placed = Transform.CreateRotation(XYZ.BasisZ, Math.PI / 4);
        placed.Origin = new XYZ(8, 6, 0);
        Add(doc, new FamilyInstance(table, placed) { Name = "Table" }, BuiltInCategory.OST_Furniture, "Furniture");
        doc.ActiveView = doc.Add(new View3D { Name = "{3D}" });
        return doc;
    }

    static void Add(Document doc, Element element, BuiltInCategory category, string categoryName, Mesh mesh = null)
    {
        element.Category = new Category(category, categoryName);
        if (mesh != null) { element.Geometry.Add(mesh); }
        doc.Add(element);
    }

    static Mesh Box(double x0, double y0, double z0, double x1, double y1, double z1, ElementId material)
    {
        // Bit 0 picks x, bit 1 picks y and bit 2 picks z; index 5 (binary 101) is (x1, y0, z1).
        var points = Enumerable.Range(0, 8).Select(i => new XYZ((i & 1) == 0 ? x0 : x1, (i & 2) == 0 ? y0 : y1, (i & 4) == 0 ? z0 : z1)).ToList();
        // Twelve triangles, two per side, wound so the normals point outward: 0, 2, 1 on the
        // bottom gives (0, 0, -1).
        var triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        return new Mesh(points, triangles, material);
    }
}
