using System;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace COSystemLib.Base
{
    /// <summary>
    /// 公共函数（类型转换、加解密、SQL 拼接）
    /// </summary>
    public static class PublicFuction
    {
        internal static readonly byte[] DesKey = Encoding.ASCII.GetBytes("PrideNex");

        private static bool IsNull(object o)
        {
            return o == null || o == DBNull.Value || o.ToString().Trim() == "";
        }

        public static string CNullToStr(this object o)
        {
            return o == null || o == DBNull.Value ? "" : o.ToString();
        }

        public static int CNullToInt(object o)
        {
            return (int)CNullToDec(o);
        }

        public static long CNullToInt64(this object o)
        {
            return (long)CNullToDec(o);
        }

        public static decimal CNullToDec(object o)
        {
            decimal d;
            if (IsNull(o)) return 0;
            TypeCode tc = Type.GetTypeCode(o.GetType());
            if (tc >= TypeCode.Boolean && tc <= TypeCode.Decimal && tc != TypeCode.Char) return Convert.ToDecimal(o);
            return decimal.TryParse(o.ToString().Trim(), System.Globalization.NumberStyles.Any, null, out d) ? d : 0;
        }

        public static decimal CStrToDec(string s)
        {
            return CNullToDec(s);
        }

        /// <summary>
        /// 转日期，空或非法时为 DateTime.MinValue
        /// </summary>
        public static DateTime CNullToDate(this object o)
        {
            DateTime d;
            if (o is DateTime) return (DateTime)o;
            if (IsNull(o)) return DateTime.MinValue;
            return DateTime.TryParse(o.ToString().Trim(), out d) ? d : DateTime.MinValue;
        }

        /// <summary>
        /// 解密配置中的连接串（DES-CBC，Base64）
        /// </summary>
        public static string Decrypt(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            using (var des = new DESCryptoServiceProvider { Key = DesKey, IV = DesKey })
            {
                byte[] data = Convert.FromBase64String(s);
                return Encoding.UTF8.GetString(des.CreateDecryptor().TransformFinalBlock(data, 0, data.Length));
            }
        }

        /// <summary>
        /// 单引号转义，用于拼接 SQL
        /// </summary>
        public static string CStrToSqlStr(string s)
        {
            return s == null ? "" : s.Replace("'", "''");
        }

        /// <summary>
        /// "a,b" => "'a','b'"，用于 IN (...)
        /// </summary>
        public static string FormatStrIN(this string s)
        {
            return string.Join(",", (s ?? "").Split(',').Select(x => "'" + CStrToSqlStr(x.Trim()) + "'"));
        }

        /// <summary>
        /// "1,2" => "1,2"，只保留数字，用于 IN (...)
        /// </summary>
        public static string FormatIN(this string s)
        {
            long n;
            var ids = (s ?? "").Split(',').Where(x => long.TryParse(x.Trim(), out n)).Select(x => x.Trim()).ToArray();
            return ids.Length == 0 ? "0" : string.Join(",", ids);
        }

        /// <summary>
        /// 弹出提示框
        /// </summary>
        public static void PopMsg(string msg)
        {
            if (HttpContext.Current == null) return;
            HttpContext.Current.Response.Write("<script>alert('" + HttpUtility.JavaScriptStringEncode(msg) + "');</script>");
        }

        /// <summary>
        /// 按编码规则取新单号（未确认）
        /// </summary>
        public static string GetRoleCode(System.Data.SqlClient.SqlConnection conn, string typeID)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@TypeID", SqlDbType.VarChar, 50, typeID);
            DataTable dt = new DataTable();
            if (conn == null) DataSource.RunProc("System_RoleCode_Get", pl, dt);
            else DataSource.RunProc(conn, "System_RoleCode_Get", pl, dt);
            return dt.Rows.Count > 0 ? CNullToStr(dt.Rows[0][0]) : "";
        }

        /// <summary>
        /// 确认编码规则取号，返回正式单号
        /// </summary>
        public static string ConfirmRoleCode(string key)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@Key", SqlDbType.VarChar, 100, key);
            DataTable dt = new DataTable();
            DataSource.RunProc("System_RoleCode_Confirm", pl, dt);
            return dt.Rows.Count > 0 ? CNullToStr(dt.Rows[0][0]) : "";
        }

        public static string ToFriendlyString(this DateTime d)
        {
            TimeSpan ts = DateTime.Now - d;
            if (ts.TotalMinutes < 1) return "刚刚";
            if (ts.TotalHours < 1) return (int)ts.TotalMinutes + "分钟前";
            if (ts.TotalDays < 1) return (int)ts.TotalHours + "小时前";
            if (ts.TotalDays < 7) return (int)ts.TotalDays + "天前";
            return d.ToDateString();
        }

        public static string ToDateTimeString(this DateTime d)
        {
            return d.ToString("yyyy-MM-dd HH:mm:ss");
        }

        public static string ToDateString(this DateTime d)
        {
            return d.ToString("yyyy-MM-dd");
        }
    }
}
