using System.Collections.Generic;

namespace RevitToGLTF
{
    /// <summary>
    /// 后台任务前端界面参数
    /// </summary>
    public class StartupParam
    {
        /// <summary>
        /// 输入Rvt路径
        /// </summary>
        public string InputRvtPath;
        /// <summary>
        /// 导出路径
        /// </summary>
        public string OutputGltfPath;
        /// <summary>
        /// 单元切片输出路径
        /// </summary>
        public string OutputLevelboxPath;
        /// <summary>
        /// 是否输出轻量化树状数据
        /// </summary>
        public bool ExportFamilyTreeInfo = false;
        /// <summary>
        /// 是否输出房间数据
        /// </summary>
        public bool ExportRoomInfo = false;
        /// <summary>
        /// Revit版本
        /// </summary>
        public int RevitVersion=2018;
        /// <summary>
        /// 按构件导出
        /// </summary>
        public bool SeperatedByType=false;
        /// <summary>
        /// 合并导出
        /// </summary>
        public bool Exportmerge=false;
        /// <summary>
        /// LOD--max_triangles
        /// </summary>
        public int LOD=8;
        /// <summary>
        /// 是否使用Draco压缩
        /// </summary>
        public bool IsDraco=false;
        /// <summary>
        /// 是否导出截图
        /// </summary>
        public bool ExportIamge=true;
        /// <summary>
        /// 截图放大倍数
        /// </summary>
        public double ImageScale = 3;
        /// <summary>
        /// 是否包含链接文件
        /// </summary>
        public bool ExportLink=false;
        /// <summary>
        /// 导出构件ID
        /// </summary>
        public List<int> ElementsToExport=null;
        /// <summary>
        /// 快速预览
        /// </summary>
        public bool StartBat = true;
        /// <summary>
        /// 按单元切片
        /// </summary>
        public bool LevelboxMode = false;
        /// <summary>
        /// Both lists start empty rather than null. ElementsToExport, by contrast, stays null
        /// unless the JSON sets it.
        /// </summary>
        public List<int> LevelboxIds=new List<int>();
        public List<int> ViewIdsToExport = new List<int>();
    }
}
