using System;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Web;

namespace COSystemLib.Base
{
    /// <summary>
    /// 分区服务器（appSettings["UsingDBAccess"] = "1" 时启用）。
    /// 当前分区取 Session["DBAccessID"]，没有时取页面地址参数 DBAccessID。
    /// </summary>
    public class DBAccessPageUrl
    {
        private const string DBAccessType = "90100585";

        /// <summary>
        /// 主服务器连接串（已解密）
        /// </summary>
        public string GetMainServer()
        {
            return SysConfig.ConnectionString;
        }

        /// <summary>
        /// 当前页面所在分区，未启用分区或没有分区时为 null
        /// </summary>
        public DBAccess GetDBAccess()
        {
            HttpContext ctx = HttpContext.Current;
            if (ConfigurationManager.AppSettings["UsingDBAccess"] != "1" || ctx == null) return null;
            string id = PublicFuction.CNullToStr(ctx.Session != null ? ctx.Session["DBAccessID"] : null);
            if (id == "") id = PublicFuction.CNullToStr(ctx.Request.QueryString["DBAccessID"]);
            if (id == "") return null;
            return GetDBAccessAll().FirstOrDefault(d => d.DBAccessID.ToString() == id);
        }

        /// <summary>
        /// 全部分区服务器
        /// </summary>
        public DBAccess[] GetDBAccessAll()
        {
            DataTable dt = new Ado.SystemParamValue().findByType(DBAccessType);
            return dt.Rows.Cast<DataRow>().Select(r => new DBAccess
            {
                DBAccessID = PublicFuction.CNullToInt64(r["ParamValueID"]),
                DBAccessName = PublicFuction.CNullToStr(r["ParamValueName"]),
                ConnStr = PublicFuction.CNullToStr(r["ParamValue"])
            }).ToArray();
        }

        /// <summary>
        /// 写分区同步日志到站点 Log 目录
        /// </summary>
        public static void WriteLog(string fileName, string connectStr, string message, Exception ex)
        {
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, fileName), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + connectStr + " " + message
                + (ex != null ? " " + ex.Message : "") + Environment.NewLine);
        }
    }
}
