// 替身：BPM 引擎（FlowPortal）客户端 SDK 的简单替身——连接。BPM 服务器不在此处：引擎状态在引擎自己的表中，
// 经 COSystemLib.BPMWorkFlow.BPMDataSource 读写（连接串 appSettings["ConnectionString_BPM"]，提供程序同 DataSource）
using System;
using System.Data;
using System.Linq;
using System.Web;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;

namespace BPM.Client
{
    /// <summary>
    /// 与 BPM 服务器的连接
    /// </summary>
    public class BPMConnection : IDisposable
    {
        /// <summary>登录帐号</summary>
        internal string Account { get; private set; }

        public bool IsOpen { get; private set; }

        /// <summary>
        /// 以给定帐号连接
        /// </summary>
        public void Open(CnnData data)
        {
            Account = data.Account;
            IsOpen = true;
        }

        /// <summary>
        /// 以网站当前登录用户连接
        /// </summary>
        public void WebOpen()
        {
            HttpContext context = HttpContext.Current;
            Account = context != null && context.User != null ? context.User.Identity.Name : "";
            IsOpen = true;
        }

        public void WebOpen(System.Web.UI.Page page)
        {
            WebOpen();
        }

        public void Close()
        {
            IsOpen = false;
        }

        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// 流程的最新版本（表 BPMSysProcessNodes 的 ProcessVersion），没有该流程时为 null
        /// </summary>
        public Version GetGlobalObjectLastVersion(StoreZoneType zone, string name)
        {
            return Query("SELECT * FROM BPMSysProcessNodes WHERE ProcessName=@ProcessName", "@ProcessName", name).Rows.Cast<DataRow>()
                .Select(r => new Version(PublicFuction.CNullToStr(r["ProcessVersion"]))).OrderByDescending(v => v).FirstOrDefault();
        }

        /// <summary>
        /// 查询引擎的表；args 为 参数名, 值, 参数名, 值 ...
        /// </summary>
        internal DataTable Query(string sql, params object[] args)
        {
            DataTable dt = new DataTable();
            BPMDataSource.Query(sql, Params(args), dt);
            return dt;
        }

        /// <summary>
        /// 写引擎的表
        /// </summary>
        internal void Execute(string sql, params object[] args)
        {
            BPMDataSource.Execute(sql, Params(args));
        }

        /// <summary>
        /// 帐号的用户名（System_Users），没有时为帐号本身
        /// </summary>
        internal string FullName(string account)
        {
            if (string.IsNullOrEmpty(account)) return "";
            DataTable dt = Query("SELECT * FROM System_Users WHERE Account=@Account", "@Account", account);
            return dt.Rows.Count > 0 && dt.Columns.Contains("UserName") ? PublicFuction.CNullToStr(dt.Rows[0]["UserName"]) : account;
        }

        private static ParameterList Params(object[] args)
        {
            ParameterList pl = new ParameterList();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                pl.addParameter((string)args[i], args[i + 1]);
            }
            return pl;
        }

        /// <summary>行中某列的值，没有该列时为 null</summary>
        internal static object Value(DataRow row, string column)
        {
            return row.Table.Columns.Contains(column) ? row[column] : null;
        }

        internal static string Str(DataRow row, string column)
        {
            return PublicFuction.CNullToStr(Value(row, column));
        }

        internal static int Int(DataRow row, string column)
        {
            return PublicFuction.CNullToInt(Value(row, column));
        }

        internal static DateTime Date(DataRow row, string column)
        {
            return PublicFuction.CNullToDate(Value(row, column));
        }

        internal static bool Bool(DataRow row, string column)
        {
            object v = Value(row, column);
            return v is bool ? (bool)v : PublicFuction.CNullToInt(v) == 1 || "true".Equals(PublicFuction.CNullToStr(v), StringComparison.OrdinalIgnoreCase);
        }
    }
}
