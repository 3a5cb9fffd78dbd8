namespace GltfPluginsData.Shared;

public static class FolderUtils
{
    /// <summary>判断指定位置是否开放写权限</summary>
    /// <param name="path">原始路径</param>
    /// <param name="pathOrDefault">有权限返回原路径，没权限返回桌面路径</param>
    /// <returns></returns>
    public static bool HasWritePermission(string path, out string pathOrDefault)
    {
        if (HasWritePermission(path))
        {
            pathOrDefault = path;
            return true;
        }

        pathOrDefault = System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop),
            System.IO.Path.GetFileName(path));
        return false;
    }

    /// <summary>判断是否有写权限</summary>
    /// <param name="path">文件、文件夹都可以</param>
    /// <returns></returns>
    public static bool HasWritePermission(string path)
    {
        try
        {
            if (System.IO.File.Exists(path)) { path = System.IO.Path.GetDirectoryName(path); }
            string tempPath = System.IO.Path.Combine(path, @"Access Test Directory");
            System.IO.Directory.CreateDirectory(tempPath);
            System.IO.Directory.Delete(tempPath);

            return true;
        }
        catch
        {
            return false;
        }
    }
}
