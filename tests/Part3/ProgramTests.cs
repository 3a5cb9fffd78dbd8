using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RalmeMex;
using RevitExportV3.ExportGLTF;
using RevitExportV3.ExportUtils;
using RevitToGLTF;
using Xunit;

public class ProgramTests
{
    private static readonly Category Furniture = new Category(BuiltInCategory.OST_Furniture, "家具");

    private static JToken ReadJson(string path) => JToken.Parse(File.ReadAllText(path));

    [Fact]
    public void ElementProperties_CarryInstanceThenTypeParameters_HostAndCategory()
    {
        var doc = TestModel.WallsAndFloor(out var view);
        var desk = doc.Add(new FamilySymbol { Name = "1200", FamilyName = "Desk", Category = Furniture });
        // Internal lengths are in feet: 1200 / 304.8 = 3.937 ft, which reads back as "1200" in the
        // millimetre display unit.
        desk.AddParameter("宽度", BuiltInParameterGroup.PG_GEOMETRY, 1200 / 304.8, DisplayUnitType.DUT_MILLIMETERS);
        desk.AddParameter("型号", BuiltInParameterGroup.PG_IDENTITY_DATA, "D-1");
        var d1 = doc.Add(new FamilyInstance(desk, Transform.CreateTranslation(new XYZ(1, 2, 0))) { Name = "D1", Category = Furniture });
        // The instance's value replaces the type's parameter of the same name, so "D-1a" is
        // expected, not "D-1".
        d1.AddParameter("型号", BuiltInParameterGroup.PG_IDENTITY_DATA, "D-1a");
        // This parameter has an empty value and is missing from the expected keys below.
        d1.AddParameter("注释", BuiltInParameterGroup.PG_IDENTITY_DATA, "");
        var drawer = doc.Add(new FamilyInstance(desk, null) { Name = "Drawer", Category = Furniture });
        d1.SubComponentIds.Add(drawer.Id);
        // hostIds is static and survives between calls, so it is cleared to keep earlier tests
        // from changing hostId.
        RevitHelper.hostIds.Clear();

        var jc = RevitHelper.Convert2GLTFProperties(d1, true, view);
        // An element with no host gets hostId "0".
        Assert.Equal(("D1", "Desk", desk.Id.IntegerValue, "FamilyInstance", "OST_Furniture", "0"), (jc.name, jc.familyName, jc.typeId, jc.type, jc.category, jc.hostId));
        // Fixed keys come first, then instance parameters, then type parameters; a name both
        // define appears once.
        Assert.Equal(new[] { "Category", "Name", "ElementPoint", "ElementRotation", "Mirrored", "BoundingBox", "型号", "宽度" }, jc.properties.Keys);
        Assert.Equal("D-1a", jc.properties["型号"]);
        Assert.Equal("1200", jc.properties["宽度"]);
        Assert.Equal(new XYZ(1, 2, 0).ToString(), jc.properties["ElementPoint"]);
        // The drawer is one of d1's subcomponents, so its hostId is d1's id.
        Assert.Equal(d1.Id.IntegerValue.ToString(), RevitHelper.Convert2GLTFProperties(drawer, true, view).hostId);
        // A room has no family, so familyName stays null.
        Assert.Null(RevitHelper.Convert2GLTFProperties(AddRoom(doc, "Hall", 0, 0), true, view).familyName);

        var gltf = Path.Combine(TestModel.NewFolder(), "model.gltf");
        RevitHelper.ExportElemPropertiesJson(gltf, new List<JsonComponents> { jc });
        // The file name is the glTF path without its extension, plus "-Properties.json".
        var written = ReadJson(Path.ChangeExtension(gltf, null) + "-Properties.json")["objects"]["components"].Single();
        Assert.Equal("Desk", (string)written["familyName"]);
        // Fields that were never set are left out of the JSON, not written as null.
        Assert.Null(written["typec"]);
        Assert.Null(written["level"]);
    }

    [Fact]
    public void PropertiesJsonV3_WrapsTheComponentsAsObjectsComponents()
    {
        var gltf = Path.Combine(TestModel.NewFolder(), "model.gltf");
        var components = new List<JsonComponentsV3> { new JsonComponentsV3 { name = "Wall 1", revitId = "7", properties = { ["材质"] = "混凝土" } } };
        RevitHelper.ExportElemPropertiesJsonV3(gltf, components, "-RestProperties");
        var c = ReadJson(Path.ChangeExtension(gltf, null) + "-RestProperties.json")["objects"]["components"].Single();
        Assert.Equal(("Wall 1", "7", "混凝土"), ((string)c["name"], (string)c["revitId"], (string)c["properties"]["材质"]));
    }

    private static Room AddRoom(Document doc, string name, double x0, double y0)
    {
        var room = doc.Add(new Room { Name = name, Category = new Category(BuiltInCategory.OST_Rooms, "房间"), UnboundedHeight = 9 });
        var corners = new[] { new XYZ(x0, y0, 0), new XYZ(x0 + 10, y0, 0), new XYZ(x0 + 10, y0 + 8, 0), new XYZ(x0, y0 + 8, 0) };
        // The "% 4" sends the last corner back to the first, which closes the loop.
        room.BoundaryLoops.Add(corners.Select((c, i) => new BoundarySegment(Line.CreateBound(c, corners[(i + 1) % 4]))).ToList());
        return room;
    }

    [Fact]
    public void Rooms_InsideTheActiveSectionBox_AreWrittenWithTheirBoundary()
    {
        var doc = TestModel.WallsAndFloor(out var view);
        var hall = AddRoom(doc, "Hall", 0, 0);
        AddRoom(doc, "Far", 100, 0);
        // A room without a boundary is never written.
        doc.Add(new Room { Name = "Unplaced", Category = hall.Category });
        var gltf = Path.Combine(TestModel.NewFolder(), "model.gltf");
        string rooms = Path.ChangeExtension(gltf, null) + "-Rooms.json";

        RevitHelper.ExportRoomJson(doc, gltf, view);
        // With no section box active, every bounded room is written, in the order it was added.
        Assert.Equal(new[] { "Hall", "Far" }, ReadJson(rooms).Select(r => (string)r["objects"]["components"][0]["name"]));

        using (var t = new Transaction(doc, "box"))
        {
            t.Start();
            view.IsSectionBoxActive = true;
            // The box reaches X 20, so it holds Hall (X 0..10) but not Far (X 100..110).
            view.SetSectionBox(new BoundingBoxXYZ { Min = new XYZ(-1, -1, -1), Max = new XYZ(20, 20, 20) });
            t.Commit();
        }
        RevitHelper.ExportRoomJson(doc, gltf, view);
        var room = ReadJson(rooms).Single()["objects"]["components"][0];
        Assert.Equal(hall.Id.ToString(), (string)room["revitId"]);
        Assert.Equal("房间", (string)room["properties"]["Category"]);
        // The boundary is flat x,y,z triples, two per segment: 4 segments × 2 points × 3 = 24
        // values. The first 12 are the first two segments.
        Assert.Equal(new double[] { 0, 0, 0, 10, 0, 0, 10, 0, 0, 10, 8, 0 }, room["Boundary"].Take(12).Select(v => (double)v));
        Assert.Equal(24, room["Boundary"].Count());

        // The same box moved 100 ft along X, as its transform places it: now "Far" is inside it.
        using (var t = new Transaction(doc, "box"))
        {
            t.Start();
            // Min and Max are in the box's own frame, and the transform moves the box to X
            // 99..120.
            view.SetSectionBox(new BoundingBoxXYZ { Min = new XYZ(-1, -1, -1), Max = new XYZ(20, 20, 20), Transform = Transform.CreateTranslation(new XYZ(100, 0, 0)) });
            t.Commit();
        }
        RevitHelper.ExportRoomJson(doc, gltf, view);
        Assert.Equal("Far", (string)ReadJson(rooms).Single()["objects"]["components"][0]["name"]);
    }

    [Fact]
    public void ModelElements_WithLinks_TakeTheLinkedDocumentsElements()
    {
        var doc = TestModel.WallsAndFloor(out var view);
        var linkDoc = new Document("Link", "/models/Link.rvt");
        var linked = TestModel.AddElement(linkDoc, BuiltInCategory.OST_Walls, "Walls", "Linked wall", TestModel.Box(new XYZ(0, 0, 0), new XYZ(1, 1, 1), ElementId.InvalidElementId));
        doc.Add(new RevitLinkInstance(linkDoc) { Category = new Category(BuiltInCategory.OST_RvtLinks, "RVT 链接") });
        // With the last argument true, elements of linked documents are included.
        Assert.Contains(linked, RevitHelper.GetModelElementInDocument(doc, view, true));
        Assert.Contains(linked, RevitHelper.FilterType(doc, typeof(Element), view, true));
    }

    [Fact]
    public void Reader_ReadsTheLocationInMetres_AndSlicesTheModelByLevel()
    {
        var doc = TestModel.WallsAndFloor(out var view);
        var basePoint = doc.Add(new BasePoint { Category = new Category(BuiltInCategory.OST_ProjectBasePoint, "项目基点") });
        // 10 / 0.3048 = 32.81 ft internally, which the reader gives back as 10 m, "10.0000".
        basePoint.AddParameter("东/西", BuiltInParameterGroup.PG_CONSTRAINTS, 10 / 0.3048, DisplayUnitType.DUT_MILLIMETERS, BuiltInParameter.BASEPOINT_EASTWEST_PARAM);
        basePoint.AddParameter("北/南", BuiltInParameterGroup.PG_CONSTRAINTS, 20 / 0.3048, DisplayUnitType.DUT_MILLIMETERS, BuiltInParameter.BASEPOINT_NORTHSOUTH_PARAM);
        basePoint.AddParameter("高程", BuiltInParameterGroup.PG_CONSTRAINTS, 0.0, DisplayUnitType.DUT_MILLIMETERS, BuiltInParameter.BASEPOINT_ELEVATION_PARAM);
        // π/6 radians is read back as "30.00°".
        basePoint.AddParameter("到正北的角度", BuiltInParameterGroup.PG_CONSTRAINTS, Math.PI / 6, DisplayUnitType.DUT_DECIMAL_DEGREES, BuiltInParameter.BASEPOINT_ANGLETON_PARAM);
        doc.Add(new ViewFamilyType { Name = "三维视图", ViewFamily = ViewFamily.ThreeDimensional });
        // A view whose name holds the reader's view suffix is deleted by LevelBox (see the
        // Assert.Null below).
        var old = doc.Add(new View3D { Name = "旧迅维视图" });
        var levels = new[] { 0.0, 1, 2 }.Select(z => doc.Add(new Level { Name = "L" + z, Elevation = z })).ToList();
        // (OpenFile can't run under Mono: its body names UMsgBox, a WPF window.)
        var reader = new RevitToSbmx.RvtReader();
        Assert.Equal(new[] { "10.0000", "20.0000", "0.0000", "30.00°" }, reader.GetProjectLocation(doc));

        var savePath = Path.Combine(TestModel.NewFolder(), "Sliced.rvt");
        // With elevations 0 and 2 and the null skipped, this gives three boxes: below L0 at z
        // -2..1, L0 at z -1..3 (up to 1 ft above the next chosen level), and L2 at z 1..4. X and Y
        // are the same for all three.
        var chosen = new[] { levels[0], null, levels[2] }.Select(l => new RevitToSbmx.LevelDatum { RvtLevel = l }).ToList();
        Assert.True(reader.LevelBox(doc, savePath, chosen));
        var boxes = new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>().Where(v => v.Name.Contains("迅维视图"))
            .ToDictionary(v => v.Name, v => v.GetSectionBox().Min + "-" + v.GetSectionBox().Max);
        Assert.Null(doc.GetElement(old.Id));
        string Box(double z0, double z1) => new XYZ(-1, -1, z0) + "-" + new XYZ(11, 7, z1);
        Assert.Equal(new Dictionary<string, string> { ["L0以下迅维视图"] = Box(-2, 1), ["L0迅维视图"] = Box(-1, 3), ["L2迅维视图"] = Box(1, 4) }, boxes);
        // LevelBox saves the document to savePath and leaves no transaction open.
        Assert.Equal(savePath, doc.PathName);
        Assert.False(doc.IsModifiable);
    }

    [Fact]
    public void Reader_ViewDatums_TakeTheGivenViewsOnly()
    {
        var doc = TestModel.WallsAndFloor(out var view);
        doc.Add(new View3D { Name = "Other" });
        // Only the views passed in become keys, so "Other" is ignored.
        Assert.Equal(new View[] { view }, new RevitToSbmx.RvtReader().Init3DViewDatums(doc, new[] { view }).Keys);
    }

    [Fact]
    public void ProjectProperties_OfTheBasePoint_NameItsFamily()
    {
        var doc = TestModel.WallsAndFloor(out var view);
        doc.Add(new BasePoint { Category = new Category(BuiltInCategory.OST_ProjectBasePoint, "项目基点") });
        var jc = RevitHelper.Convert2GLTFProperties(RevitHelper.GetBasePointDocument(doc), true, view);
        // For the base point, familyName comes from its category name.
        Assert.Equal(("项目基点", "BasePoint"), (jc.familyName, jc.type));
    }

    [Fact]
    public void ExportPreview_SavesTheTypesPreviewAsJpeg()
    {
        var doc = TestModel.WallsAndFloor(out _);
        var desk = doc.Add(new FamilySymbol { Name = "1200", FamilyName = "Desk", Category = Furniture });
        var d1 = doc.Add(new FamilyInstance(desk, null) { Name = "D1", Category = Furniture });
        var path = Path.Combine(TestModel.NewFolder(), "PreviewImage", "1200.jpeg");
        new ConvertorMain().ExportPreview(doc, d1, path);
        using (var image = System.Drawing.Image.FromFile(path))
            Assert.Equal((System.Drawing.Imaging.ImageFormat.Jpeg.Guid, 500, 500), (image.RawFormat.Guid, image.Width, image.Height));
    }

    /// <summary>The house's glTF (with its .bin) and a SymbolProperties file, zipped as the export zips its folder.</summary>
    private static string HouseZip()
    {
        var doc = TestModel.WallsAndFloor(out var view);
        var folder = TestModel.NewFolder();
        var setting = new ExportGLTFSettingV3 { ModelLevelOfDetail = 8 };
        new CustomExporter(doc, new glTFExportContextV3(doc, view, Path.Combine(folder, "house.gltf"), null, setting, null)).Export(view);
        // A SymbolProperties file with no components, so the zip holds the same three entries the
        // export produces.
        File.WriteAllText(Path.Combine(folder, "house-SymbolProperties.json"), "{\"objects\":{\"components\":[]}}");
        var zip = Path.Combine(TestModel.NewFolder(), "house.zip");
        ZipFloClass.ZipGltFloder(folder, zip);
        return zip;
    }

    private static async Task<T> Within<T>(Task<T> task)
    {
        // If the task is still running after 30 s, WhenAny returns the delay, and Assert.Same
        // fails instead of the test hanging.
        Assert.Same(task, await Task.WhenAny(task, Task.Delay(30000)));
        return await task;
    }

    [Fact]
    public async Task RendarenModelTool_StartsTheTool_OptimizesAZip_AndGetsAPreview()
    {
        // Start runs ../rendaren-model-tool.exe (the stand-in, placed there by the build), which connects back.
        var tool = await Within(new RendarenModelTool().Start());
        var input = new RendarenModelTool.OptimizeParam { Input = HouseZip(), Options = new RendarenModelTool.OptimizeOptions(false, false) };
        Assert.Single(await Within(tool.Optimize(new[] { input })));
        Assert.True(await Within(tool.Await()));
        Assert.Equal("done", (await Within(tool.Progress())).Items.Single().Status);
        Assert.NotNull(await Within(tool.GetPreview()));
        tool.Dispose();
        // Dispose has to end the tool's process; 10 s is allowed.
        Assert.True(tool._process.WaitForExit(10000));
    }

    [Fact]
    public async Task RendarenModelTool_RequestsSentAtOnceFromSeveralThreads_AllGetTheirReplies()
    {
        var tool = await Within(new RendarenModelTool().Start());
        string folder = TestModel.NewFolder();
        // None of the 100 input zips exists, yet each call still gets one result per input.
        var missing = Enumerable.Range(0, 100).Select(i => new RendarenModelTool.OptimizeParam { Input = Path.Combine(folder, i + ".zip"), Output = Path.Combine(folder, "out" + i) }).ToArray();
        for (int round = 0; round < 3; round++)
        {
            // The gate releases all 16 callers together, so their requests overlap on one
            // connection. LongRunning gives each caller its own thread, so the pool does not run
            // them one after another.
            var go = new System.Threading.ManualResetEventSlim();
            var calls = Enumerable.Range(0, 16).Select(_ => Task.Factory.StartNew(() => { go.Wait(); return tool.Optimize(missing); }, TaskCreationOptions.LongRunning).Unwrap()).ToList();
            go.Set();
            // A reply of exactly 100 items shows that replies were not mixed between callers.
            Assert.All(await Within(Task.WhenAll(calls)), r => Assert.Equal(100, r.Length));
        }
        tool.Dispose();
    }

    [Fact]
    public async Task RendarenModelToolPlugins_WhenTheToolFailsTheItem_AwaitEnds_AndThereIsNoPreview()
    {
        var tool = await Within(new RendarenModelToolPlugins().Start());
        var missing = new RendarenModelToolPlugins.OptimizeParam { Input = Path.Combine(TestModel.NewFolder(), "missing.zip"), Options = new RendarenModelToolPlugins.OptimizeOptions(false, false) };
        await Within(tool.Optimize(new[] { missing }));
        Assert.True(await Within(tool.Await()));
        // A missing input fails its item, yet Await still returns true.
        Assert.Equal("failed", (await Within(tool.Progress())).Items.Single().Status);
        Assert.Null(await Within(tool.GetPreview()));
        tool.Dispose();
    }

    /// <summary>Stops the tool's process (SIGSTOP), so that a request sent to it stays unanswered.</summary>
    private static void Pause(Process tool)
    {
        // This needs the Unix "kill" command; the paused process keeps its connection but never
        // answers.
        using (var kill = Process.Start("kill", "-STOP " + tool.Id)) { kill.WaitForExit(); }
    }

    [Fact]
    public async Task PreviewClients_WhenTheToolDiesWithARequestPending_ItAndAwaitFail_AndAwaitLogsItsErrorAtErrorLevel()
    {
        // Deleting the log means only this test's lines are searched below.
        File.Delete(RunLog);
        var tool = await Within(new RendarenModelTool().Start());
        // Pausing first makes sure Progress is still pending when the process is killed.
        Pause(tool._process);
        var pending = tool.Progress();
        tool._process.Kill();
        // The pending request fails with IOException instead of waiting forever.
        await Assert.ThrowsAsync<IOException>(() => Within(pending));
        // After the connection is lost, Await throws ObjectDisposedException and logs the error.
        await Assert.ThrowsAsync<ObjectDisposedException>(() => Within(tool.Await()));
        Assert.Contains(File.ReadLines(RunLog), l => l.Contains(" [error] Await(): "));

        var plugins = await Within(new RendarenModelToolPlugins().Start());
        Pause(plugins._process);
        var pluginsPending = plugins.Progress();
        plugins._process.Kill();
        await Assert.ThrowsAsync<IOException>(() => Within(pluginsPending));
        await Assert.ThrowsAsync<ObjectDisposedException>(() => Within(plugins.Await()));
    }

    private static string RunLog => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runLog.txt");

    /// <summary>Runs cmd.bat's program, beside the program, with the arguments the export gives cmd.bat.</summary>
    private static void RunCmdBat(string zip, string sbmz, bool draco)
    {
        // The JSON goes inside a quoted argument, so its quotes are escaped: {"A":false,"B":false}
        // becomes {\"A\":false,\"B\":false}.
        string options = JsonConvert.SerializeObject(new { A = draco, B = draco }).Replace("\"", "\\\"");
        var start = new ProcessStartInfo(Path.Combine(Path.GetDirectoryName(typeof(RevitHelper).Assembly.Location), "SbmzWriter.exe"),
            string.Format("\"{0}\" \"{1}\" \"{2}\"", zip, sbmz, options)) { UseShellExecute = false };
        // The converter is found through this environment variable, pointed at the repo's stubs
        // folder.
        start.EnvironmentVariables["GLTF_TOOLKIT_CONVERTER"] = Path.Combine(TestModel.RepoRoot(), "stubs", "WindowsMRAssetConverter", "WindowsMRAssetConverter.exe");
        using (var process = Process.Start(start))
        {
            // Allow 60 s for the run; a zero exit code is required.
            Assert.True(process.WaitForExit(60000));
            Assert.Equal(0, process.ExitCode);
        }
    }

    /// <summary>The windows' .sbmz decoding (inline in their click handlers, so repeated here): each byte's 4-bit halves swapped.</summary>
    private static byte[] ReadSbmz(string sbmz)
    {
        byte[] apbytes = File.ReadAllBytes(sbmz);
        byte[] antiBytes = new byte[apbytes.Length];
        for (int i = 0; i < apbytes.Length; i++)
        {
            byte btmp = apbytes[i];
            // Swapping the two halves is its own inverse: 0x1F becomes 0xF1, and swapping again
            // gives 0x1F back.
            btmp = (byte)(((btmp >> 4) & 0x0F) + ((btmp << 4) & 0xF0));
            antiBytes[i] = btmp;
        }
        return antiBytes;
    }

    /// <summary>
    /// Ordinal order, so the expected lists do not depend on the culture.
    /// </summary>
    private static List<string> EntryNames(ZipFile zip) => zip.Cast<ZipEntry>().Select(e => e.Name).OrderBy(n => n, StringComparer.Ordinal).ToList();

    [Fact]
    public void CmdBat_WritesTheZipAsAnSbmz_ThatTheWindowsReadBackIntoTheZipsEntries()
    {
        var zip = HouseZip();
        var sbmz = Path.Combine(TestModel.NewFolder(), "out", "house-3D.sbmz");
        RunCmdBat(zip, sbmz, false);

        var read = ReadSbmz(sbmz);
        // Without Draco, the .sbmz is the zip byte for byte with each byte's halves swapped.
        Assert.Equal(File.ReadAllBytes(zip), read);
        using (var zipFile = new ZipFile(new MemoryStream(read)))
            Assert.Equal(new[] { "house-SymbolProperties.json", "house.bin", "house.gltf" }, EntryNames(zipFile));
    }

    [Fact]
    public void CmdBat_WithDraco_PutsADracoGlbInPlaceOfTheGltfAndItsBin()
    {
        var sbmz = Path.Combine(TestModel.NewFolder(), "house.sbmz");
        RunCmdBat(HouseZip(), sbmz, true);

        using (var zipFile = new ZipFile(new MemoryStream(ReadSbmz(sbmz))))
        {
            Assert.Equal(new[] { "house-SymbolProperties.json", "house.glb" }, EntryNames(zipFile));
            // The extension name sits in the glb's JSON chunk, so it can be found by reading the
            // file as text.
            Assert.Contains("\"KHR_draco_mesh_compression\"", new StreamReader(zipFile.GetInputStream(zipFile.GetEntry("house.glb"))).ReadToEnd());
        }
    }
}
