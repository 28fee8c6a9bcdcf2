using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using COSystemLib.Ado;
using Outside;
using SqlServerStub;

// 测试共用同一份数据文件和日志，不能并行
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PrideNex.Tests
{
    /// <summary>
    /// 测试数据：输出目录 App_Data 下的种子文件（web/App_Data/*.xml 的副本）加上本测试的 App_Data/zz_test.xml；
    /// 数据库替身把每条命令写入 App_Data/erp.journal；处理类自己的 SqlClient 连接经本进程开的 TDS 监听（127.0.0.1:1433）到同一替身
    /// </summary>
    public static class Db
    {
        private static readonly string dataFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "zz_test.xml");
        private static readonly string journalFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "erp.journal");
        private static readonly string outsideFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "outside.journal");
        private static readonly string outsideRecords = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "outside.records");
        private static readonly string outsideAttachments = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "attachments");

        /// <summary>主库（测试配置的 ConnectionString，已加密），分区服务器参数 90100585 用</summary>
        public const string MainConn = "9cAx2iqZS+NFu0o/y0yC3VUecDpmTwE3SN0HoigHoAEsSmzsXj3VTP6xN2A+6JFAvvGk+UpCESWq+YYfEluAB5XxTEjKJQfrzHvWTxInpTbHkFoHG4mbni/iRfDFWsF+";

        /// <summary>删除上一个测试加的行（数据文件变了，替身重新读取，上一个测试写入的也就没有了），清空日志</summary>
        public static void Reset()
        {
            TdsServer.Start(1433, AppDomain.CurrentDomain.BaseDirectory);
            Directory.CreateDirectory(Path.GetDirectoryName(dataFile));
            File.WriteAllText(dataFile, "<NewDataSet />");
            File.WriteAllText(journalFile, "");
        }

        /// <summary>数据回到种子的样子：数据文件的时间变了，替身重新读取，此前写入的不再有</summary>
        public static void Rewind()
        {
            File.SetLastWriteTimeUtc(dataFile, File.GetLastWriteTimeUtc(dataFile).AddSeconds(1));
        }

        /// <summary>加一行：匿名对象的属性即列，例如 Db.Add("System_ParamValue", new { Type = 1, ID = "a" })</summary>
        public static void Add(string table, object row)
        {
            AddTo(dataFile, table, row);
        }

        /// <summary>给外部系统替身的记录文件（其日志旁的 outside.records）加一行，同 Add</summary>
        public static void AddOutside(string table, object row)
        {
            AddTo(outsideRecords, table, row);
        }

        /// <summary>给外部系统替身的附件服务放一个文件：其记录旁 attachments 目录下的 path（如 "2026/流程附件.doc"）</summary>
        public static void AddOutsideFile(string path, string content)
        {
            string file = Path.Combine(outsideAttachments, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, content);
        }

        private static void AddTo(string dataFile, string table, object row)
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

        /// <summary>日志中有一行依次含 pattern 以 "*" 分开的各段</summary>
        public static void Journaled(string pattern)
        {
            string journal = Journal();
            string[] parts = pattern.Split('*');
            Xunit.Assert.True(journal.Split('\n').Any(line =>
            {
                int at = 0;
                foreach (string part in parts)
                {
                    at = line.IndexOf(part, at, StringComparison.Ordinal);
                    if (at < 0) return false;
                    at += part.Length;
                }
                return true;
            }), "日志中没有 " + pattern + "\n" + journal);
        }

        /// <summary>
        /// 外部系统替身（stubs/Outside）开在种子地址的端口（web/App_Data/outside.xml：127.0.0.1:8091），本进程已启动时沿用；
        /// 清空其日志 App_Data/outside.journal，删除其记录 App_Data/outside.records 与附件 App_Data/attachments，恢复正常应答
        /// </summary>
        public static void ResetOutside()
        {
            OutsideServer.Start(new Uri(new SystemParamValue().getParamValue("100804", "7")).Port, outsideFile);
            File.WriteAllText(outsideFile, "");
            File.Delete(outsideRecords);
            if (Directory.Exists(outsideAttachments)) Directory.Delete(outsideAttachments, true);
            OutsideServer.Refuse = false;
        }

        /// <summary>ResetOutside 以来外部系统替身收到的请求</summary>
        public static string Received()
        {
            return File.ReadAllText(outsideFile);
        }
    }
}
