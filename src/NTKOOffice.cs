/*
 * Resolves where NTKO office documents are stored, reading two system parameters once each and
 * caching them in static fields. ServerPath and ServerRelativePath fall back to DefaultServerDir
 * when the stored path is empty. ServerPath also anchors a non-rooted value to the web
 * application's physical path and creates the folder, so it needs a live HttpContext.
 * ServerFilePath prefers the second parameter and otherwise reuses the relative path.
 */
using System;
using COSystemLib.Ado;
using System.Web;
using System.IO;

namespace PrideNex
{
    public class NTKOOffice
    {
        public static string DefaultServerDir = "upload\\formfile\\";
        private static string _SavePath = null;
        /// <summary>
        /// 获取NTKO文档保存路径
        /// </summary>
        public static string SavePath
        {
            get
            {
                // The value is cached after the first read, so a later change to the parameter is
                // not seen until the process restarts.
                if (_SavePath == null)
                {
                    _SavePath = new SystemParamValue().getParamValue("90100580", "2");
                }
                return _SavePath;
            }
        }

        /// <summary>
        /// 获取NTKO文档服务器绝对路径
        /// </summary>
        public static string ServerPath
        {
            get
            {
                string ServerDir = SavePath.Equals(string.Empty) ? DefaultServerDir : SavePath;

                // IndexOf returns 0 only when the path starts with a backslash. With the default,
                // the first backslash is at index 6, so the result is the application root
                // followed by upload\formfile\.
                if (ServerDir.IndexOf("\\").ToString() != "0")
                    ServerDir = HttpContext.Current.Request.PhysicalApplicationPath + ServerDir;
                if (!Directory.Exists(ServerDir))
                    Directory.CreateDirectory(ServerDir);
                return ServerDir;
            }
        }
        /// <summary>
        /// 获取NTKO文档服务器相对路径
        /// </summary>
        public static string ServerRelativePath
        {
            get
            {

                string ServerDir = SavePath.Equals(string.Empty) ? DefaultServerDir : SavePath;

                return ServerDir;
            }
        }
        private static string _FilePath = null;
        /// <summary>
        /// 获取文档存储路径
        /// </summary>
        public static string SeeFilePath
        {
            get
            {
                if (_FilePath == null)
                {
                    _FilePath = new SystemParamValue().getParamValue("90100580", "99");
                }
                return _FilePath;
            }
        }

        /// <summary>
        /// 获取文档服务器绝对路径
        /// </summary>
        public static string ServerFilePath
        {
            get
            {
                string ServerDir = SeeFilePath.Equals(string.Empty) ? ServerRelativePath : SeeFilePath;

                return ServerDir;
            }
        }
    }
}
