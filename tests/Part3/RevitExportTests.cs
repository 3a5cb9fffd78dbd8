using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json.Linq;
using RevitExportV3.Export3Dtiles.Tileset;
using RevitExportV3.ExportGLTF;
using Xunit;

public class RevitExportTests
{
    /// <summary>
    /// WGS84 semi-major axis and flattening; E2 = f(2 − f) is the first eccentricity squared, and
    /// Ep2 = E2 / (1 − E2) the second.
    /// </summary>
    const double A = 6378137, F = 1 / 298.257223563, E2 = F * (2 - F), Ep2 = E2 / (1 - E2);

    /// <summary>The WGS84 meridian arc from the equator to latitude p (radians).</summary>
    static double Arc(double p) => A * ((1 - E2 / 4 - 3 * E2 * E2 / 64 - 5 * Math.Pow(E2, 3) / 256) * p
        - (3 * E2 / 8 + 3 * E2 * E2 / 32 + 45 * Math.Pow(E2, 3) / 1024) * Math.Sin(2 * p)
        + (15 * E2 * E2 / 256 + 45 * Math.Pow(E2, 3) / 1024) * Math.Sin(4 * p) - 35 * Math.Pow(E2, 3) / 3072 * Math.Sin(6 * p));

    /// <summary>The forward Gauss–Krüger projection (false easting 500 km): (easting, northing).</summary>
    static (double, double) BL2XY(double lon, double lat, double centerL)
    {
        // a is the longitude offset from the central meridian, in radians, scaled by
        // cos(latitude).
        double p = lat * Math.PI / 180, a = (lon - centerL) * Math.PI / 180 * Math.Cos(p);
        double t = Math.Pow(Math.Tan(p), 2), c = Ep2 * Math.Pow(Math.Cos(p), 2), n = A / Math.Sqrt(1 - E2 * Math.Pow(Math.Sin(p), 2));
        return (500000 + n * (a + (1 - t + c) * Math.Pow(a, 3) / 6 + (5 - 18 * t + t * t + 72 * c - 58 * Ep2) * Math.Pow(a, 5) / 120),
            Arc(p) + n * Math.Tan(p) * (a * a / 2 + (5 - t + 9 * c + 4 * c * c) * Math.Pow(a, 4) / 24 + (61 - 58 * t + t * t + 600 * c - 330 * Ep2) * Math.Pow(a, 6) / 720));
    }

    [Fact]
    public void XY2BL_InvertsTheForwardProjection_AndGivesThePublishedArcsLatitude()
    {
        // A point 1.2° east of the 105° central meridian.
        var (x, y) = BL2XY(106.2, 30.5, 105);
        var ll = TransformCoord.XY2BL(x, y, new ellip_WGS84(), new NEWProject { CenterL = 105 });
        // 1e-6° is about 0.1 m on the ground.
        Assert.InRange(ll.longitude - 106.2, -1e-6, 1e-6);
        Assert.InRange(ll.latitude - 30.5, -1e-6, 1e-6);

        // 4 984 944.378 m: the published WGS84 meridian arc from the equator to 45°.
        Assert.Equal(45, TransformCoord.XY2BL(500000, 4984944.378, new ellip_WGS84(), new NEWProject { CenterL = 105 }).latitude, 8);
    }

    static List<string> MeshNodeNames(string gltfPath) =>
        JObject.Parse(File.ReadAllText(gltfPath))["nodes"].Where(n => n["mesh"] != null).Select(n => (string)n["name"]).ToList();

    static ExportGLTFSettingV3 Setting(bool draco = false) => new ExportGLTFSettingV3 { ModelLevelOfDetail = 8, ExportImage = true, DracoCompression = draco };

    [Fact]
    public void WholeViewExport_WritesEveryElementButTheExcludedOnes()
    {
        var doc = TestModel.WallsAndFloor(out var view);
        var ids = new FilteredElementCollector(doc, view.Id).ToElements().Select(e => e.Id).ToList();
        var gltfPath = Path.Combine(TestModel.NewFolder(), "house.gltf");
        // The last argument lists elements to leave out; here that is the first element the view
        // collects.
        var context = new glTFExportContextV3(doc, view, gltfPath, null, Setting(), new List<ElementId> { ids[0] });

        new CustomExporter(doc, context).Export(view);

        var written = ids.Skip(1).Select(i => i.IntegerValue.ToString()).ToList();
        // Mesh nodes are named by element id, in the order the view collects the elements.
        Assert.Equal(written, MeshNodeNames(gltfPath));
        Assert.True(File.Exists(Path.ChangeExtension(gltfPath, "bin")));
        Assert.Equal(written, context.BimPropertiesJsons.Select(j => j.revitId));
        // Material colours are written as uppercase "#RRGGBB", keyed by material name.
        Assert.Equal("#C81E1E", context.BimPropertiesJsons[0].materialColors["Concrete"]);
    }

    [Fact]
    public void WholeViewExport_WithDraco_WritesAGlbInPlaceOfTheGltf()
    {
        // Draco compression runs an external converter, which has to be set up before exporting.
        TestModel.UseConverterStandIn();
        var doc = TestModel.WallsAndFloor(out var view);
        var gltfPath = Path.Combine(TestModel.NewFolder(), "house.gltf");

        new CustomExporter(doc, new glTFExportContextV3(doc, view, gltfPath, null, Setting(draco: true), null)).Export(view);

        // Only the glb is left: the .gltf and its .bin are gone.
        Assert.Equal(new[] { "house.glb" }, Directory.GetFiles(Path.GetDirectoryName(gltfPath)).Select(Path.GetFileName));
    }

    [Fact]
    public void SymbolExport_WritesOnlyTheGivenInstance()
    {
        var doc = TestModel.WallsAndFloor(out var view);
        var table = doc.Add(new FamilySymbol { Name = "Table", FamilyName = "Tables" });
        table.Geometry.Add(TestModel.Box(new XYZ(0, 0, 0), new XYZ(2, 1, 1), ElementId.InvalidElementId));
        var placed = doc.Add(new FamilyInstance(table, Transform.CreateTranslation(new XYZ(3, 3, 0))) { Category = new Category(BuiltInCategory.OST_Furniture, "Furniture") });
        var gltfPath = Path.Combine(TestModel.NewFolder(), "table.gltf");
        var context = new glTFExportContextForSymbolV3(doc, view, gltfPath, null, Setting(), new List<FamilyInstance> { placed });

        new CustomExporter(doc, context).Export(view);

        // Only the listed instance is written, one mesh node named by its id.
        Assert.Equal(new[] { placed.Id.IntegerValue.ToString() }, MeshNodeNames(gltfPath));
        var json = context.BimPropertiesJsons.Single();
        Assert.Equal(("Tables", "Table", "OST_Furniture"), (json.familyName, json.typeName, json.category));
    }

    [Fact]
    public void ZipGltFloder_ZipsTheFolderIntoANewFolder()
    {
        var folder = TestModel.NewFolder();
        Directory.CreateDirectory(Path.Combine(folder, "Textures"));
        File.WriteAllText(Path.Combine(folder, "a.gltf"), "{}");
        File.WriteAllText(Path.Combine(folder, "Textures", "t.png"), "png");
        // The "new" folder does not exist yet; ZipGltFloder creates it.
        var zipPath = Path.Combine(TestModel.NewFolder(), "new", "a.zip");

        ZipFloClass.ZipGltFloder(folder, zipPath);

        using (var zip = new ZipFile(zipPath))
            Assert.Equal(new[] { "Textures/t.png", "a.gltf" }, zip.Cast<ZipEntry>().Where(e => e.IsFile).Select(e => e.Name).OrderBy(n => n, StringComparer.Ordinal));
    }
}
