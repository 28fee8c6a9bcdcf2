using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace COSystemLib
{
    /// <summary>
    /// 把多个文件打成 zip
    /// </summary>
    public class ZipFileGet
    {
        /// <summary>
        /// 文件名 => 内容，返回 zip 包内容
        /// </summary>
        public byte[] GetFileFromBuffer(Dictionary<string, byte[]> files)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    foreach (KeyValuePair<string, byte[]> f in files)
                    {
                        using (Stream s = zip.CreateEntry(f.Key).Open()) s.Write(f.Value, 0, f.Value.Length);
                    }
                }
                return ms.ToArray();
            }
        }
    }
}
