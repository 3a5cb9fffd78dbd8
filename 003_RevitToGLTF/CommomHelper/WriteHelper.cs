using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CommomHelper
{
    /// <summary>
    /// The program's text files, all in its own folder (the one this assembly ships in, also inside
    /// Revit): runLog.txt (the log), args.txt (models handed over by a launcher) and RevitPaths.txt
    /// (Revit install folders).
    /// </summary>
    public static class WriteHelper
    {
        private static string InAppFolder(string fileName) => Path.Combine(Path.GetDirectoryName(typeof(WriteHelper).Assembly.Location), fileName);

        /// <summary>
        /// Appends "time [level] message" to runLog.txt, which callers delete before a run.
        /// </summary>
        public static void Log(string message, string level)
        {
            File.AppendAllText(InAppFolder("runLog.txt"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}{Environment.NewLine}");
        }

        public static bool ExistArgs() => File.Exists(InAppFolder("args.txt"));

        /// <summary>
        /// One entry per line, in pairs: a model path, then its version text.
        /// </summary>
        public static List<string> ReadArgs() => File.ReadAllLines(InAppFolder("args.txt")).ToList();

        public static void DeleteArgs() => File.Delete(InAppFolder("args.txt"));

        /// <summary>
        /// The install folders in RevitPaths.txt, one per non-blank line; empty when there is no file.
        /// </summary>
        public static List<string> ReadRevitPaths()
        {
            string path = InAppFolder("RevitPaths.txt");
            if (!File.Exists(path)) return new List<string>();
            return File.ReadAllLines(path).Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
        }

        /// <summary>
        /// Replaces the file's content. An entry may itself hold several lines.
        /// </summary>
        public static void WriteRevitPaths(List<string> paths) => File.WriteAllLines(InAppFolder("RevitPaths.txt"), paths);
    }
}
