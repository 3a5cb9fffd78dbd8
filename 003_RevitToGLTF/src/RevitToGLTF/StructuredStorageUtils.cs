/*
 * Wraps the ole32 StgIsStorageFile call to report whether a file is an OLE compound document,
 * turning its result code into a bool or an exception. StructuredStorageException is an exception
 * type that can carry a message and an inner exception.
 */
using Autodesk.Revit.DB;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace RevitToGLTF
{
    internal class StructuredStorageUtils
    {
        /// <summary>
        /// 判断是FileUtils文件是否复合文件
        /// </summary>
        /// <param name="fileName">文件路径</param>
        /// <returns>是否为复合文件</returns>
        /// <exception cref="FileNotFoundException"><paramref name="fileName"/>指定的文件不存在。</exception>
        [DllImport("ole32.dll", CharSet = CharSet.Unicode, EntryPoint = "StgIsStorageFile")]
        private static extern int StgIsStorageFile([MarshalAs(UnmanagedType.LPWStr)] string pwcsName);

        /// <summary>
        /// A result of 0 (S_OK) means compound, 1 (S_FALSE) means not compound. Any other HRESULT,
        /// whether the file is missing or unreadable, raises FileNotFoundException.
        /// </summary>
        public static bool IsFileStucturedStorage(string fileName)
        {
            int result = StgIsStorageFile(fileName);
            if (result == 0)
                return true;
            else if (result == 1)
                return false;
            else
                throw new FileNotFoundException("未找到文件", fileName);
        }
    }

    internal class StructuredStorageException : Exception
    {
        public StructuredStorageException()
        {
        }

        public StructuredStorageException(string message) : base(message)
        {
        }

        public StructuredStorageException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
