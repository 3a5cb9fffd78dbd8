using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using CommomHelper;
using Microsoft.Win32;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit;

namespace RevitToGLTF
{
    public class RevitEngine
    {

        private static bool isLoadEnv = false;

        public Product installedProduct;
        public ClientApplicationId val;
        public Autodesk.Revit.ApplicationServices.Application RevitProgram;

        public bool SucceedInit;
        public Action<Autodesk.Revit.ApplicationServices.Application> HasRevitInstalledAction { get; set; }

        public static string RevitPath;

        private int Version;

        /// <summary>
        /// 添加系统环境变量
        /// </summary>
        /// <param name="revitPath"></param>
        public static void AddEnv(string revitPath = null)
        {
            // Runs at most once per process; later calls keep the first install path even if a
            // different one is passed.
            if (isLoadEnv) return;
            if (revitPath != null)
            {
                RevitPath = revitPath;
            }
            // RevitPath must already be set when no argument is given, otherwise this line throws
            // on null.
            if (!RevitPath.EndsWith("\\")) RevitPath += "\\";
            AddEnvironmentPaths(RevitPath);
            // The resolver is attached only after PATH is extended, so native libraries the
            // install folder's assemblies need are found when they load.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
            isLoadEnv = true;
        }

        /// <summary>
        /// 添加系统环境变量
        /// </summary>
        /// <param name="paths"></param>
        private static void AddEnvironmentPaths(params string[] paths)
        {
            var path = new[] { Environment.GetEnvironmentVariable("PATH") ?? string.Empty };

            // Appends to the end, so folders already on PATH win over the install folder for
            // same-named native libraries.
            var pathToAdd = string.Join(Path.PathSeparator.ToString(), path.Concat(paths));

            Environment.SetEnvironmentVariable("PATH", pathToAdd);
        }

        /// <summary>
        /// 手动添加Install位置
        /// </summary>
        /// <returns></returns>
        public static List<string> GetAllIntallPath()
        {
            try
            {
                string keyPath = @"SOFTWARE\\Autodesk\\Revit";
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath, false))
                {
                    if (key == null)
                    {
                        return null;
                    }
                    if (key.GetSubKeyNames() == null)
                    {
                        return null;
                    }

                    var pathcol = new List<string>();
                    // Only subkeys that are exactly four digits count as version keys; other names
                    // under the Revit key are skipped.
                    Regex rg = new Regex(@"^[0-9]{4}$");
                    foreach (string s in key.GetSubKeyNames())
                    {
                        if (!rg.IsMatch(s)) continue;
                        using RegistryKey temp = key.OpenSubKey(s, false);
                        if (temp == null) continue;
                        using RegistryKey rk = temp.OpenSubKey("REVIT-05:0804", false);
                        if (rk == null) continue;
                        // A missing InstallationLocation value reads as empty and that version is
                        // skipped.
                        string installLocation = rk.GetValue("InstallationLocation", "").ToString();
                        if (string.IsNullOrEmpty(installLocation)) continue;
                        pathcol.Add(installLocation);
                    }
                    // Returns null, never an empty list, when no install location is found;
                    // callers must check for null.
                    if (pathcol.Count() == 0)
                    {
                        return null;
                    }
                    return pathcol;
                }
            }
            catch (Exception e)
            {
                // Registry errors are shown to the user and reported as no installs rather than
                // thrown.
                new UMsgBox().Show(e.Message);
                return null;
            }
        }
        /// <summary>
        /// 加载系统dll
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                AssemblyName name = new AssemblyName(args.Name);
                string dllPath = Path.Combine(RevitPath, name.Name) + ".dll";
                // Any requested assembly whose file sits in the install folder is loaded from
                // there first; RevitExport falls through to the version folder only when the
                // install folder has no copy.
                if (File.Exists(dllPath)) return Assembly.LoadFrom(dllPath);
                if (name.Name == "RevitExport")
                {
                    var dirName = new DirectoryInfo(RevitPath).Name;
                    Regex rg = new Regex(@"[0-9]{4}$");
                    if (rg.Match(dirName).Success)
                    {
                        string dll = "RevitExport.dll";
                        // The version folder is the trailing four digits of the install folder
                        // name, so a folder named like "Revit 2020" resolves RevitExport from
                        // DLL\2020 under the application base directory.
                        var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory + $"\\DLL\\{rg.Match(dirName)}", dll);
                        if (File.Exists(path))
                        {
                            return Assembly.LoadFrom(path);
                        }
                        else
                        {
                            new UMsgBox().Show("不支持" + dirName + "版本导出");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                new UMsgBox().Show(e.Message);
                throw;
            }
            // When nothing is found, null tells the runtime that this handler has no such assembly.
            return null;
        }
        /// <summary>
        /// 退出程序
        /// </summary>
        public void Close()
        {
            if (val != null)
            {
                val.Dispose();
            }
            if (installedProduct != null)
            {
                installedProduct.Dispose();
            }
            if (RevitProgram != null)
            {
                RevitProgram.Dispose();
            }
        }
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="clientApplicationName"></param>
        /// <param name="vendorId"></param>
        public RevitEngine(string clientApplicationName, string vendorId, int RvtVersion)
        {
            Version = RvtVersion;
            SucceedInit = InitRevitApp(clientApplicationName, vendorId);
            // The action is read here, during construction, so it is invoked only if set before
            // this point; an object initializer sets it too late.
            if (!SucceedInit || HasRevitInstalledAction == null) return;
            HasRevitInstalledAction(RevitProgram);
        }
        private bool InitRevitApp(string clientApplicationName, string vendorId)
        {
            try
            {
                if (installedProduct == null)
                    installedProduct = Product.GetInstalledProduct();
                if (installedProduct == null) return false;
                if (val == null)
                    val = new ClientApplicationId(Guid.NewGuid(), clientApplicationName, vendorId);
                // The language must be set before Init for the engine to start in simplified
                // Chinese.
                installedProduct.SetPreferredLanguage(LanguageType.Chinese_Simplified);
                installedProduct.Init(val, "I am authorized by Autodesk to use this UI-less functionality.");
                RevitProgram = installedProduct.Application;
            }
            catch (Exception)
            {
                // Any startup failure is reported with the requested version and leaves
                // SucceedInit false instead of throwing.
                new UMsgBox().Show($"启动Revit{Version}失败");
                return false;
            }
            return true;
        }
    }
}
