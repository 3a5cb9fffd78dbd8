using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CommomHelper;
using OpenMcdf;
using Xunit;

public class CommomHelperTests
{
    /// <summary>
    /// Every file these tests touch sits beside the test assembly, because WriteHelper reads and
    /// writes its files there.
    /// </summary>
    private static string InAppFolder(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);

    [Fact]
    public void TextFiles_AppendTheLog_AndReadArgsAndRevitPaths_IncludingWhenMissing()
    {
        // The log appends, so it is deleted first to make the two calls below its only lines.
        File.Delete(InAppFolder("runLog.txt"));
        WriteHelper.Log("first", "info");
        WriteHelper.Log("second", "error");
        var log = File.ReadAllLines(InAppFolder("runLog.txt"));
        Assert.Equal(2, log.Length);
        // Each line is "yyyy-MM-dd HH:mm:ss [level] message"; the second line shows the level
        // passed in, not a fixed one.
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d \[error\] second$", log[1]);

        WriteHelper.DeleteArgs();
        Assert.False(WriteHelper.ExistArgs());
        // args.txt is written here rather than by WriteHelper, so ReadArgs has to return each line
        // as it stands, including the non-ASCII one.
        File.WriteAllLines(InAppFolder("args.txt"), new[] { "/m/a.rvt", "2020", "/m/b.rvt", "不能识别" });
        Assert.True(WriteHelper.ExistArgs());
        Assert.Equal(new[] { "/m/a.rvt", "2020", "/m/b.rvt", "不能识别" }, WriteHelper.ReadArgs());
        WriteHelper.DeleteArgs();
        Assert.False(WriteHelper.ExistArgs());

        File.Delete(InAppFolder("RevitPaths.txt"));
        Assert.Empty(WriteHelper.ReadRevitPaths());
        // One entry holding CRLF-separated paths reads back as separate paths, and the trailing
        // CRLF adds no empty one.
        WriteHelper.WriteRevitPaths(new List<string> { "C:/Revit 2019\r\nC:/Revit 2020\r\n" });
        Assert.Equal(new[] { "C:/Revit 2019", "C:/Revit 2020" }, WriteHelper.ReadRevitPaths());
        // A second write replaces the file rather than appending to it.
        WriteHelper.WriteRevitPaths(new List<string> { "C:/Revit 2021" });
        Assert.Equal(new[] { "C:/Revit 2021" }, WriteHelper.ReadRevitPaths());
        File.Delete(InAppFolder("RevitPaths.txt"));
        File.Delete(InAppFolder("runLog.txt"));
    }

    [Fact]
    public void GetRvtVersion_ReadsTheYearFromBasicFileInfo_OrGivesNoYear()
    {
        var folder = TestModel.NewFolder();
        string Compound(string name, string stream, string text)
        {
            var path = Path.Combine(folder, name);
            using (var root = RootStorage.Create(path))
            using (var s = root.CreateStream(stream))
            {
                // A 5-byte header puts the UTF-16 text at an odd offset, as in Revit's files.
                var bytes = new byte[] { 1, 0, 0, 0, 1 }.Concat(Encoding.Unicode.GetBytes(text)).ToArray();
                s.Write(bytes, 0, bytes.Length);
            }
            return path;
        }

        Assert.Equal(2020, FileHelper.GetRvtVersion(Compound("a.rvt", "BasicFileInfo", "Revit Build: Autodesk Revit 2020 (Build: 20190327_2315(x64))")));
        Assert.Equal(2022, FileHelper.GetRvtVersion(Compound("b.rfa", "BasicFileInfo", "Format: 2022\r\nBuild: 20210224_1500(x64)")));
        // Without a BasicFileInfo stream there is no year, and the test only requires a value of
        // zero or less.
        Assert.True(FileHelper.GetRvtVersion(Compound("c.rvt", "Contents", "Autodesk Revit 2020")) <= 0);
    }
}
