// 对象存储(OSS)的替身：对象按 Endpoint 目录/BucketName/Key 存成文件（Endpoint 为相对站点目录的路径）。
using System;
using System.Configuration;
using System.IO;
using System.Web;

namespace COSystemLib.Tools.OSS
{
    /// <summary>
    /// OSS 附件上传下载
    /// </summary>
    public static class OssHelper
    {
        /// <summary>
        /// OSS 配置
        /// </summary>
        public class Config
        {
            /// <summary>存储地址（appSettings OssEndpoint，默认 App_Data/oss）</summary>
            public string Endpoint { get; set; }
            /// <summary>存储空间（appSettings OssBucketName，默认 bpm）</summary>
            public string BucketName { get; set; }
        }

        /// <summary>
        /// 当前配置
        /// </summary>
        public static Config OssConfig
        {
            get
            {
                return new Config
                {
                    Endpoint = ConfigurationManager.AppSettings["OssEndpoint"] ?? "App_Data/oss",
                    BucketName = ConfigurationManager.AppSettings["OssBucketName"] ?? "bpm"
                };
            }
        }

        private static string ObjectPath(string bucketName, string key)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, OssConfig.Endpoint, bucketName, key);
        }

        /// <summary>
        /// 上传到当前存储空间
        /// </summary>
        public static void UploadPart(string key, Stream content)
        {
            string path = ObjectPath(OssConfig.BucketName, key);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (FileStream fs = File.Create(path))
                content.CopyTo(fs);
        }

        /// <summary>
        /// 下载为流
        /// </summary>
        public static Stream DownloadFS(string bucketName, string key)
        {
            return File.OpenRead(ObjectPath(bucketName, key));
        }

        /// <summary>
        /// 下载到页面输出
        /// </summary>
        /// <param name="isInline">true 在浏览器中打开，false 作为附件下载</param>
        /// <param name="isAndroid">安卓客户端文件名不编码</param>
        public static void Download(string bucketName, long fileSize, string key, string fileName, HttpResponse response, bool isInline, bool isAndroid)
        {
            response.Clear();
            response.ContentType = "application/octet-stream";
            response.AddHeader("Content-Disposition", (isInline ? "inline" : "attachment") + ";filename=" + (isAndroid ? fileName : HttpUtility.UrlEncode(fileName)));
            response.AddHeader("Content-Length", fileSize.ToString());
            response.WriteFile(ObjectPath(bucketName, key));
            response.Flush();
        }
    }
}
