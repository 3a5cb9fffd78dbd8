using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Newtonsoft.Json.Linq;
using RalmeMex;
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
        desk.AddParameter("宽度", BuiltInParameterGroup.PG_GEOMETRY, 1200 / 304.8, DisplayUnitType.DUT_MILLIMETERS);
        desk.AddParameter("型号", BuiltInParameterGroup.PG_IDENTITY_DATA, "D-1");
        var d1 = doc.Add(new FamilyInstance(desk, Transform.CreateTranslation(new XYZ(1, 2, 0))) { Name = "D1", Category = Furniture });
        d1.AddParameter("型号", BuiltInParameterGroup.PG_IDENTITY_DATA, "D-1a");
        d1.AddParameter("注释", BuiltInParameterGroup.PG_IDENTITY_DATA, "");
        var drawer = doc.Add(new FamilyInstance(desk, null) { Name = "Drawer", Category = Furniture });
        d1.SubComponentIds.Add(drawer.Id);
        RevitHelper.hostIds.Clear();

        var jc = RevitHelper.Convert2GLTFProperties(d1, true, view);
        Assert.Equal(("D1", "Desk", desk.Id.IntegerValue, "FamilyInstance", "OST_Furniture", "0"), (jc.name, jc.familyName, jc.typeId, jc.type, jc.category, jc.hostId));
        Assert.Equal(new[] { "Category", "Name", "ElementPoint", "ElementRotation", "Mirrored", "BoundingBox", "型号", "宽度" }, jc.properties.Keys);
        Assert.Equal("D-1a", jc.properties["型号"]);
        Assert.Equal("1200", jc.properties["宽度"]);
        Assert.Equal(new XYZ(1, 2, 0).ToString(), jc.properties["ElementPoint"]);
        Assert.Equal(d1.Id.IntegerValue.ToString(), RevitHelper.Convert2GLTFProperties(drawer, true, view).hostId);

        var gltf = Path.Combine(TestModel.NewFolder(), "model.gltf");
        RevitHelper.ExportElemPropertiesJson(gltf, new List<JsonComponents> { jc });
        RevitHelper.ExportElemPropertiesJson(gltf, new List<JsonComponents> { jc }, "-SymbolProperties");
        var written = ReadJson(Path.ChangeExtension(gltf, null) + "-Properties.json")["objects"]["components"].Single();
        Assert.Equal("Desk", (string)written["familyName"]);
        Assert.Null(written["typec"]);
        Assert.Null(written["level"]);
        Assert.Equal(written.ToString(), ReadJson(Path.ChangeExtension(gltf, null) + "-SymbolProperties.json")["objects"]["components"][0].ToString());
    }

    [Fact]
    public void PropertiesJsonV3_WrapsTheComponentsAsObjectsComponents()
    {
        var gltf = Path.Combine(TestModel.NewFolder(), "model.gltf");
        var components = new List<JsonComponentsV3> { new JsonComponentsV3 { name = "Wall 1", revitId = "7", properties = { ["材质"] = "混凝土" } } };
        RevitHelper.ExportElemPropertiesJsonV3(gltf, components);
        RevitHelper.ExportElemPropertiesJsonV3(gltf, components, "-RestProperties");
        foreach (var suffix in new[] { "-Properties", "-RestProperties" })
        {
            var c = ReadJson(Path.ChangeExtension(gltf, null) + suffix + ".json")["objects"]["components"].Single();
            Assert.Equal(("Wall 1", "7", "混凝土"), ((string)c["name"], (string)c["revitId"], (string)c["properties"]["材质"]));
        }
    }

    private static Room AddRoom(Document doc, string name, double x0, double y0)
    {
        var room = doc.Add(new Room { Name = name, Category = new Category(BuiltInCategory.OST_Rooms, "房间"), UnboundedHeight = 9 });
        var corners = new[] { new XYZ(x0, y0, 0), new XYZ(x0 + 10, y0, 0), new XYZ(x0 + 10, y0 + 8, 0), new XYZ(x0, y0 + 8, 0) };
        room.BoundaryLoops.Add(corners.Select((c, i) => new BoundarySegment(Line.CreateBound(c, corners[(i + 1) % 4]), ElementId.InvalidElementId)).ToList());
        return room;
    }

    [Fact]
    public void Rooms_InsideTheActiveSectionBox_AreWrittenWithTheirBoundary()
    {
        var doc = TestModel.WallsAndFloor(out var view);
        var hall = AddRoom(doc, "Hall", 0, 0);
        AddRoom(doc, "Far", 100, 0);
        doc.Add(new Room { Name = "Unplaced", Category = hall.Category });
        var gltf = Path.Combine(TestModel.NewFolder(), "model.gltf");
        string rooms = Path.ChangeExtension(gltf, null) + "-Rooms.json";

        RevitHelper.ExportRoomJson(doc, gltf, view);
        Assert.Equal(new[] { "Hall", "Far" }, ReadJson(rooms).Select(r => (string)r["objects"]["components"][0]["name"]));

        using (var t = new Transaction(doc, "box"))
        {
            t.Start();
            view.IsSectionBoxActive = true;
            view.SetSectionBox(new BoundingBoxXYZ { Min = new XYZ(-1, -1, -1), Max = new XYZ(20, 20, 20) });
            t.Commit();
        }
        RevitHelper.ExportRoomJson(doc, gltf, view);
        var room = ReadJson(rooms).Single()["objects"]["components"][0];
        Assert.Equal(hall.Id.ToString(), (string)room["revitId"]);
        Assert.Equal("房间", (string)room["properties"]["Category"]);
        Assert.Equal(new double[] { 0, 0, 0, 10, 0, 0, 10, 0, 0, 10, 8, 0 }, room["Boundary"].Take(12).Select(v => (double)v));
        Assert.Equal(24, room["Boundary"].Count());
    }

    [Fact]
    public void Reader_ReadsTheLocationInMetres_AndSlicesTheModelByLevel()
    {
        var doc = TestModel.WallsAndFloor(out var view);
        var basePoint = doc.Add(new BasePoint { Category = new Category(BuiltInCategory.OST_ProjectBasePoint, "项目基点") });
        basePoint.AddParameter("东/西", BuiltInParameterGroup.PG_CONSTRAINTS, 10 / 0.3048, DisplayUnitType.DUT_MILLIMETERS, BuiltInParameter.BASEPOINT_EASTWEST_PARAM);
        basePoint.AddParameter("北/南", BuiltInParameterGroup.PG_CONSTRAINTS, 20 / 0.3048, DisplayUnitType.DUT_MILLIMETERS, BuiltInParameter.BASEPOINT_NORTHSOUTH_PARAM);
        basePoint.AddParameter("高程", BuiltInParameterGroup.PG_CONSTRAINTS, 0.0, DisplayUnitType.DUT_MILLIMETERS, BuiltInParameter.BASEPOINT_ELEVATION_PARAM);
        basePoint.AddParameter("到正北的角度", BuiltInParameterGroup.PG_CONSTRAINTS, Math.PI / 6, DisplayUnitType.DUT_DECIMAL_DEGREES, BuiltInParameter.BASEPOINT_ANGLETON_PARAM);
        doc.Add(new ViewFamilyType { Name = "三维视图", ViewFamily = ViewFamily.ThreeDimensional });
        var old = doc.Add(new View3D { Name = "旧迅维视图" });
        var levels = new[] { 0.0, 1, 2 }.Select(z => doc.Add(new Level { Name = "L" + z, Elevation = z })).ToList();
        // (OpenFile can't run under Mono: its body names UMsgBox, a WPF window.)
        var reader = new RevitToSbmx.RvtReader();
        Assert.Equal(new[] { "10.0000", "20.0000", "0.0000", "30.00°" }, reader.GetProjectLocation(doc));

        var savePath = Path.Combine(TestModel.NewFolder(), "Sliced.rvt");
        var chosen = new[] { levels[0], levels[2] }.Select(l => new RevitToSbmx.LevelDatum { RvtLevel = l }).ToList();
        Assert.True(reader.LevelBox(doc, savePath, chosen));
        var boxes = new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>().Where(v => v.Name.Contains("迅维视图"))
            .ToDictionary(v => v.Name, v => v.GetSectionBox().Min + "-" + v.GetSectionBox().Max);
        Assert.Null(doc.GetElement(old.Id));
        string Box(double z0, double z1) => new XYZ(-1, -1, z0) + "-" + new XYZ(11, 7, z1);
        Assert.Equal(new Dictionary<string, string> { ["L0以下迅维视图"] = Box(-2, 1), ["L0迅维视图"] = Box(-1, 3), ["L2迅维视图"] = Box(1, 4) }, boxes);
        Assert.Equal(savePath, doc.PathName);
        Assert.False(doc.IsModifiable);
    }

    [Fact]
    public async Task RendarenModelTool_OptimizesAwaitsProgressAndGetsThePreview_OverLoopbackLines()
    {
        // Start launches ../rendaren-model-tool.exe with "--mode server --port N". A script stands in for it
        // and writes its arguments down; the test then connects to that port as the tool would.
        var exe = Path.Combine(Path.GetDirectoryName(typeof(RendarenModelTool).Assembly.Location), "..", "rendaren-model-tool.exe");
        var argsFile = Path.Combine(TestModel.NewFolder(), "args.txt");
        File.WriteAllText(exe, "#!/bin/sh\necho \"$@\" > '" + argsFile + "'\n");
        Process.Start("chmod", "+x \"" + exe + "\"").WaitForExit();

        var tool = new RendarenModelTool();
        var started = tool.Start();
        var watch = Stopwatch.StartNew();
        while (!File.Exists(argsFile) || File.ReadAllText(argsFile).Length == 0) { Assert.True(watch.Elapsed.TotalSeconds < 20); await Task.Delay(50); }
        var args = File.ReadAllText(argsFile).Trim();
        Assert.Matches(@"^--mode server --port \d+$", args);
        using (var client = new TcpClient())
        {
            client.Connect(IPAddress.Loopback, int.Parse(args.Split(' ').Last()));
            await started;
            var reader = new StreamReader(client.GetStream());
            var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
            async Task<JObject> Next(string op)
            {
                while (true)
                {
                    var line = reader.ReadLineAsync();
                    Assert.Same(line, await Task.WhenAny(line, Task.Delay(20000)));
                    var m = JObject.Parse(line.Result);
                    if ((string)m["op"] == op) { return m; }
                }
            }
            void Answer(JObject request, object payload) =>
                writer.WriteLine(new JObject { ["type"] = 1, ["op"] = request["op"], ["seq"] = request["seq"], ["payload"] = JToken.FromObject(payload).ToString() }.ToString(Newtonsoft.Json.Formatting.None));

            var optimizing = tool.Optimize(new[] { new RendarenModelTool.OptimizeParam { Input = "a.zip", Options = new RendarenModelTool.OptimizeOptions(false, false) } });
            var optimize = await Next("optimize");
            Assert.Equal((0, 1), ((int)optimize["type"], (int)optimize["seq"]));
            var input = JArray.Parse((string)optimize["payload"]).Single();
            Assert.Equal(("a.zip", false, false), ((string)input["input"], (bool)input["options"]["join"], (bool)input["options"]["instance"]));
            writer.WriteLine("not a message");
            writer.WriteLine("{\"type\":1,\"seq\":99}");
            Answer(optimize, new[] { new { uid = "u1", status = "queued", done = false } });
            Assert.Equal("u1", (await optimizing).Single().Uid);

            var awaiting = tool.Await();
            Answer(await Next("progress"), new { done = false, items = new object[0] });
            Assert.False(awaiting.IsCompleted);
            Answer(await Next("progress"), new { done = true, items = new object[0] });
            Assert.True(await awaiting);

            var previewing = tool.GetPreview();
            Answer(await Next("getPreview"), new { url = "http://127.0.0.1:5173/preview" });
            Assert.Equal("http://127.0.0.1:5173/preview", await previewing);
        }
        tool.Dispose();
        File.Delete(exe);
    }
}
