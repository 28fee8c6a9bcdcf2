// 替身：SQL Server 及 ERP 数据库的简单替身（数据来自 DataSet XML 文件），数据文件的读取与缓存
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace SqlServerStub
{
    /// <summary>
    /// 数据：一个 DataSet XML 文件，或目录下全部 *.xml 按表名合并；文件变化（时间、大小、增删）时重新读取。
    /// 连接串所指的每个库（Initial Catalog，未给出为主库）各有一份读进来的数据，写入改的是这一份（文件不写），重新读取时作废
    /// </summary>
    internal static class StubDatabase
    {
        private static readonly Dictionary<string, KeyValuePair<string, DataSet>> cache = new Dictionary<string, KeyValuePair<string, DataSet>>();

        public static DataSet Get(string path, string catalog)
        {
            string[] files = path == null ? new string[0]
                : Directory.Exists(path) ? Directory.GetFiles(path, "*.xml").OrderBy(f => f, System.StringComparer.Ordinal).ToArray()
                : File.Exists(path) ? new[] { path } : new string[0];
            string stamp = string.Join("|", files.Select(f => { var fi = new FileInfo(f); return f + "," + fi.LastWriteTimeUtc.Ticks + "," + fi.Length; }));
            lock (cache)
            {
                KeyValuePair<string, DataSet> hit;
                string key = (path ?? "") + "|" + (catalog ?? "").ToUpperInvariant();
                if (cache.TryGetValue(key, out hit) && hit.Key == stamp) return hit.Value;
                var ds = new DataSet("NewDataSet");
                foreach (string f in files)
                {
                    var one = new DataSet();
                    one.ReadXml(f);
                    ds.Merge(one, false, MissingSchemaAction.Add);
                }
                cache[key] = new KeyValuePair<string, DataSet>(stamp, ds);
                return ds;
            }
        }
    }
}
