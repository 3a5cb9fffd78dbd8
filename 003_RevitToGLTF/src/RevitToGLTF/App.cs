/*
 * Starts the WPF application in one of three ways: with a JSON command-line argument it runs a
 * background export, with a stored argument list it loads each listed Revit file into the window,
 * and otherwise it only shows the window. InitRevitPathTxt always runs first, so the Revit install
 * path is written before any Revit environment is initialised. In the first two modes an OptWindow
 * is created and then receives the parsed StartupParam, or the RvtMain objects, through its public
 * members. The static helpers cover binary serialization, reading glTF JSON and a file-name test
 * that picks separated export.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CommomHelper;
using GltfPluginsData.GltfExporterAPI.Schema;
using Newtonsoft.Json;
using RevitExportV3.exporter;
using RevitExportV3.exporter.Model;
using RevitToSbmx;
using RevitToSbmx.LevelBox;
using RevitToSbmx.Model;
using RevitToSbmx.RevitData;
using RevitToSbmx.UView;
using SharpGLTF.Memory;
using SharpGLTF.Schema2;
using SharpGLTF.Scenes;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows;
using static RevitToGLTF.glTFUtil.Exporter;

namespace RevitToGLTF
{
    public partial class App : Application
    {
        /// <summary>
        /// Used twice: numerically through int.Parse as the highest Revit version that will be
        /// opened, and as text to find the "Revit 2020" install folder.
        /// </summary>
        public static string AppRvtVersion = "2020";
        /// <summary>
        /// Static, so other classes can read it; it is reset to false on every startup and set to
        /// true only after the JSON argument parses to a non-null StartupParam.
        /// </summary>
        public static bool CmdMode = false;
        protected override void OnStartup(StartupEventArgs e)
        {
            CmdMode = false;
            InitRevitPathTxt();
            OptWindow mywindow = new OptWindow();
            if (e.Args.Length != 0)
            {
                string paraFile = e.Args[0];
                try
                {
                    // Any runLog.txt left beside the executing assembly is removed before the
                    // command-mode run begins.
                    string rootDir = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    string customLogPath = Path.Combine(rootDir, "runLog.txt");
                    if(File.Exists(customLogPath))
                        File.Delete(customLogPath);
                    StartupParam param=null;
                    try
                    {
                        // The first argument is the JSON text itself, not a file path, and it maps
                        // onto the fields of StartupParam.
                        param = JsonConvert.DeserializeObject<StartupParam>(e.Args[0]);
                    }
                    catch (Exception ex)
                    {
                        WriteHelper.Log("反序列化cmd命令失败，请检查json格式的正确性。", "error");
                        OptWindow.KillProc(true);
                    }
                    // param stays null if parsing threw and KillProc returned, or if the argument
                    // was the JSON literal null; neither case runs an export.
                    if (param != null)
                    {
                        CmdMode =true;
                        // The Revit environment must be initialised before GetRunFun executes the
                        // requested job.
                        mywindow.InitRevtiEnv();
                        mywindow.GetRunFun(param);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure in command mode goes both to the console and to a message box
                    // instead of stopping startup.
                    System.Console.WriteLine(ex.Message);
                    UMsgBox umsg = new UMsgBox(null, null);
                    umsg.Show(ex.Message, null, false);
                }
            }
            else if (WriteHelper.ExistArgs())
            {
                // Entries come in pairs, a file path at even index i and its version text at i +
                // 1, so the loop below steps by two.
                List<string> inputs = WriteHelper.ReadArgs();
                WriteHelper.Log("启动参数为：" + string.Join("、", inputs), "info");
                // Two entries, one file and its version, mean single mode; four or more entries
                // turn it off.
                mywindow.SingleMode = inputs.Count <= 2;
                #region 初始化Revit运行环境
                // One RvtReader is created and then shared by every RvtMain built in the loop.
                if (mywindow.rvtReader == null)
                {
                    mywindow.rvtReader = new RvtReader();
                }
                mywindow.Show();
                for (int i = 0; i < inputs.Count; i=i+2)
                {
                    string inputRvt = inputs[i];
                    if (string.IsNullOrEmpty(inputRvt))
                        continue;
                    if (!File.Exists(inputRvt))
                    {
                        WriteHelper.Log("rvt文件不存在：" + Path.GetFileName(inputRvt), "info");
                        continue;
                    }
                    string rvtStr = inputs[i + 1];
                    if (rvtStr.Contains("不能识别"))
                    {
                        WriteHelper.Log("rvt版本不能识别：" + Path.GetFileName(inputRvt), "info");
                        continue;
                    }
                    WriteHelper.Log("rvt文件："+Path.GetFileName(inputRvt)+ "【版本】"+ rvtStr, "info");
                    // The version read from the file decides whether it opens; a non-positive
                    // result means it could not be read, so the file is skipped.
                    int rvtVersion = FileHelper.GetRvtVersion(inputRvt);
                    if (rvtVersion <= 0)
                        continue;
                    //跳过高版本Rvt
                    if (rvtVersion <= int.Parse(AppRvtVersion))
                    {
                        mywindow.InitRevtiEnv();
                        RvtMain rvtMain = new RvtMain(mywindow.rvtReader, inputRvt, rvtVersion);
                        if (rvtMain.CanOpenRvt)//跳过打开失败的Rvt文件
                        {
                            mywindow.RvtMains.Add(rvtMain);
                            // In single mode the separation flag is always true; with several
                            // files it comes from the file name through IsModelToSeperated.
                            mywindow.UpdateTextboxAndTree(rvtMain, false, mywindow.SingleMode ?mywindow.SingleMode:IsModelToSeperated(inputRvt));
                            // The shared host id list is cleared after each opened file so the
                            // next file starts with an empty set.
                            RevitHelper.hostIds.Clear();
                        }
                    }
                    mywindow.UpdateViewList();
                }
                mywindow.SetFilecountText("已选择文件数：" + mywindow.RvtMains.Count.ToString(),true);
                mywindow.btnLevelbox.IsEnabled = true;
                // Runs only after the whole loop, once every listed pair has been handled.
                WriteHelper.DeleteArgs();
                #endregion
            }
            else
                mywindow.Show();
        }

        private void InitRevitPathTxt()
        {
            // The first install path that contains "Revit 2020" is used and given a trailing
            // backslash, for example "...\Revit 2020" becomes "...\Revit 2020\". If no path
            // matches, nothing is written, and write errors are only logged.
            List<string> vers = RevitEngine.GetAllIntallPath();
            var ver = vers?.FirstOrDefault(s => s.Contains("Revit " + AppRvtVersion));
            if (ver != null)
            {
                ver= ver.EndsWith(@"\") ? ver: ver+ @"\";
                try
                {
                    WriteHelper.WriteRevitPaths(new List<string>() { ver });
                }
                catch (Exception ex)
                {
                    WriteHelper.Log("初始化出错:"+ex.Message, "error");
                }
            }
        }
       
        private void testBin()
        {
            var texturePath =RevitExportV3.TextureTestMng.GetTexturePath2("Furnishings.Fabrics.Leather.Pebble.Brown.bump.jpg");
        }
        /// <summary>
        /// Joins the file's lines without separators and parses the result as glTF JSON. It returns
        /// null when the file is missing or empty.
        /// </summary>
        Gltf DeSerializeData(string gltfPath)
        {
            Gltf fileInfo = null;
            Assembly assembly = Assembly.GetExecutingAssembly();
            string dir = Path.GetDirectoryName(assembly.Location);
            if (File.Exists(gltfPath))
            {
                string readValue = "";
                using StreamReader sr = new StreamReader(gltfPath);
                while (sr.Peek() != -1)
                {
                    readValue += sr.ReadLine();
                }
                if (!string.IsNullOrEmpty(readValue))
                    fileInfo = JsonConvert.DeserializeObject<Gltf>(readValue);
                sr.Close();
            }
            return fileInfo;
        }
        public Gltf ReadInfo(string filename)
        {
            Gltf fileInfo = null;
            using FileStream fs = new FileStream(filename, FileMode.Open);
            BinaryReader r = new BinaryReader(fs);
            try
            {
                string i = "";
                // ReadString reads length-prefixed strings until the stream runs out; the
                // EndOfStreamException is the only way out of the loop.
                while (true)
                {
                    i += r.ReadString();
                }
            }
            catch (EndOfStreamException)
            {
                System.Console.WriteLine("\n\n读取结束！");
            }
            r.Close();
            fs.Close();
            return fileInfo;
        }
        #region 序列化
        /// <summary>
        /// 序列化
        /// </summary>
        /// <param name="obj">可序列化对象</param>
        /// <returns></returns>
        public static byte[] ObjectToBytes(object obj)
        {
            // Uses BinaryFormatter, so obj must be of a type marked serializable; BytesToObject
            // reverses this.
            using (MemoryStream ms = new MemoryStream())
            {
                IFormatter formatter = new BinaryFormatter();
                formatter.Serialize(ms, obj);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// 反序列化
        /// </summary>
        /// <param name="Bytes"></param>
        /// <returns></returns>
        public static object BytesToObject(byte[] Bytes)
        {
            using (MemoryStream ms = new MemoryStream(Bytes))
            {
                IFormatter formatter = new BinaryFormatter();
                return formatter.Deserialize(ms);
            }
        }
        #endregion

        /// <summary>
        /// The match is a case-sensitive Contains on the file name only, for example
        /// "tower_单体化.rvt" returns true.
        /// </summary>
        public static bool IsModelToSeperated(string rvtPath)
        {
            bool isNum = Path.GetFileName(rvtPath).Contains("melvivo");
            bool isSeClass = Path.GetFileName(rvtPath).Contains("单体化");
            return isNum || isSeClass;
        }
    }
}
