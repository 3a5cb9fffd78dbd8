using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using OpenMcdf;

namespace CommomHelper
{
    public static class FileHelper
    {
        /// <summary>
        /// The Revit year an .rvt/.rfa was saved in, from the UTF-16 text of its BasicFileInfo
        /// stream ("Format: 2021" from Revit 2021 on, "Autodesk Revit 2020 (Build: …)" before);
        /// 0 when the file is not a compound file, has no such stream or names no year.
        /// </summary>
        public static int GetRvtVersion(string path)
        {
            try
            {
                byte[] data;
                using (RootStorage root = RootStorage.OpenRead(path))
                using (CfbStream stream = root.OpenStream("BasicFileInfo"))
                using (var bytes = new MemoryStream())
                {
                    stream.CopyTo(bytes);
                    data = bytes.ToArray();
                }
                // The strings may start at an odd offset, so the bytes are read from both.
                string text = Encoding.Unicode.GetString(data) + "\n" + Encoding.Unicode.GetString(data, 1, data.Length - 1);
                Match match = Regex.Match(text, @"Format: (\d{4})");
                if (!match.Success) match = Regex.Match(text, @"Autodesk Revit \D*?(\d{4})");
                return match.Success ? int.Parse(match.Groups[1].Value) : 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }
    }
}
