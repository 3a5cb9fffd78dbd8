using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using GltfPluginsData.GltfExporterAPI.MsToolkit;

/// <summary>Builds stand-in Revit documents for the tests.</summary>
static class TestModel
{
    /// <summary>The repository's root folder, found from the test assembly's own place.</summary>
    public static string RepoRoot()
    {
        // CodeBase is a URI, so LocalPath turns it into a file-system path before the folder is
        // taken.
        var dir = new DirectoryInfo(Path.GetDirectoryName(new Uri(typeof(TestModel).Assembly.CodeBase).LocalPath));
        // The solution file must exist in some folder above the test assembly, because the walk
        // upward has no other stop.
        while (!File.Exists(Path.Combine(dir.FullName, "RevitToGltf.sln"))) { dir = dir.Parent; }
        return dir.FullName;
    }

    /// <summary>Points the toolkit at the converter stand-in in stubs/.</summary>
    public static void UseConverterStandIn()
    {
        MicrosoftGltfToolkit.ConverterPath = Path.Combine(RepoRoot(), "stubs", "WindowsMRAssetConverter", "WindowsMRAssetConverter.exe");
    }

    public static string NewFolder()
    {
        // A random name per call keeps tests from sharing or overwriting each other's output.
        var path = Path.Combine(Path.GetTempPath(), "gltf-tests", Path.GetRandomFileName());
        Directory.CreateDirectory(path);
        return path;
    }

    public static Material AddMaterial(Document doc, string name, byte r, byte g, byte b)
    {
        return doc.Add(new Material { Name = name, Color = new Color(r, g, b) });
    }

    /// <summary>A closed box: 8 points, 12 triangles.</summary>
    public static Mesh Box(XYZ min, XYZ max, ElementId material)
    {
        var p = new List<XYZ>();
        // Bit 0 of i picks X, bit 1 picks Y and bit 2 picks Z. For example, i = 5 (binary 101)
        // gives (max.X, min.Y, max.Z).
        for (int i = 0; i < 8; i++)
        { p.Add(new XYZ((i & 1) == 0 ? min.X : max.X, (i & 2) == 0 ? min.Y : max.Y, (i & 4) == 0 ? min.Z : max.Z)); }
        // Thirty-six indices make 12 triangles, two per face. The first face uses corners 0 to 3,
        // whose bit 2 is clear, so it is the min.Z face.
        var t = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        return new Mesh(p, t, material);
    }

    public static Element AddElement(Document doc, BuiltInCategory category, string categoryName, string name, params Mesh[] meshes)
    {
        // Every call creates a new Category object, even for the same built-in category.
        var e = doc.Add(new Element { Name = name, Category = new Category(category, categoryName) });
        foreach (var m in meshes) { e.Geometry.Add(m); }
        return e;
    }

    /// <summary>Two walls (concrete, red) and a floor (wood, brown), plus a 3D view that is active.</summary>
    public static Document WallsAndFloor(out View3D view)
    {
        var doc = new Document("House", "/models/House.rvt");
        var concrete = AddMaterial(doc, "Concrete", 200, 30, 30);
        var wood = AddMaterial(doc, "Wood", 120, 80, 40);
        AddElement(doc, BuiltInCategory.OST_Walls, "Walls", "Wall 1", Box(new XYZ(0, 0, 0), new XYZ(10, 1, 3), concrete.Id));
        AddElement(doc, BuiltInCategory.OST_Walls, "Walls", "Wall 2", Box(new XYZ(0, 5, 0), new XYZ(10, 6, 3), concrete.Id));
        AddElement(doc, BuiltInCategory.OST_Floors, "Floors", "Floor", Box(new XYZ(0, 0, -1), new XYZ(10, 6, 0), wood.Id));
        view = doc.Add(new View3D { Name = "{3D}" });
        // The view is made active as well as added to the document.
        doc.ActiveView = view;
        return doc;
    }
}
