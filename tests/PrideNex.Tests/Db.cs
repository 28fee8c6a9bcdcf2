using System;
using System.Data;
using System.Globalization;
using System.IO;

// 测试共用同一份数据文件和日志，不能并行
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PrideNex.Tests
{
    /// <summary>
    /// 测试数据：输出目录 App_Data 下的种子文件（web/App_Data/*.xml 的副本）加上本测试的 App_Data/zz_test.xml；
    /// 数据库替身把每条命令写入 App_Data/erp.journal
    /// </summary>
    public static class Db
    {
        private static readonly string dataFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "zz_test.xml");
        private static readonly string journalFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "erp.journal");

        /// <summary>删除上一个测试加的行，清空日志</summary>
        public static void Reset()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(dataFile));
            File.Delete(dataFile);
            File.WriteAllText(journalFile, "");
        }

        /// <summary>加一行：匿名对象的属性即列，例如 Db.Add("System_ParamValue", new { Type = 1, ID = "a" })</summary>
        public static void Add(string table, object row)
        {
            var ds = new DataSet("NewDataSet");
            if (File.Exists(dataFile)) ds.ReadXml(dataFile);
            DataTable dt = ds.Tables.Contains(table) ? ds.Tables[table] : ds.Tables.Add(table);
            DataRow dr = dt.NewRow();
            foreach (var p in row.GetType().GetProperties())
            {
                if (!dt.Columns.Contains(p.Name)) dt.Columns.Add(p.Name, typeof(string));
                object v = p.GetValue(row, null);
                if (v != null) dr[p.Name] = v is DateTime ? ((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss") : Convert.ToString(v, CultureInfo.InvariantCulture);
            }
            dt.Rows.Add(dr);
            ds.WriteXml(dataFile);
        }

        /// <summary>Reset 以来数据库替身记下的命令，每条一行</summary>
        public static string Journal()
        {
            return File.Exists(journalFile) ? File.ReadAllText(journalFile) : "";
        }
    }
}
