using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace COSystemLib.Base
{
    /// <summary>
    /// 公共函数（参数、SQL、JSON、网络）
    /// </summary>
    public static class PublicFunction
    {
        /// <summary>
        /// Hashtable 转参数列表，空串作 NULL
        /// </summary>
        public static ParameterList Hashtable2Pl(Hashtable ht)
        {
            ParameterList pl = new ParameterList();
            foreach (DictionaryEntry de in ht)
            {
                object v = de.Value is string && (string)de.Value == "" ? DBNull.Value : de.Value;
                pl.addParameter(ParamName(de.Key), v);
            }
            return pl;
        }

        /// <summary>
        /// Hashtable 转参数列表，值原样传入
        /// </summary>
        public static ParameterList Hashtable2PlNoTrans(Hashtable ht)
        {
            ParameterList pl = new ParameterList();
            foreach (DictionaryEntry de in ht)
                pl.addParameter(ParamName(de.Key), de.Value);
            return pl;
        }

        private static string ParamName(object key)
        {
            string name = key.ToString();
            return name.StartsWith("@") ? name : "@" + name;
        }

        /// <summary>
        /// 存储过程返回的第一行第一列 "code|message" 写入 ReturnCode
        /// </summary>
        public static void Data2Code(DataTable dt, ref ReturnCode rc)
        {
            if (dt == null || dt.Rows.Count == 0 || dt.Columns.Count == 0) return;
            string[] s = PublicFuction.CNullToStr(dt.Rows[0][0]).Split(new[] { '|' }, 2);
            rc.Code = PublicFuction.CNullToInt(s[0]);
            rc.Summary = rc.Message = s.Length > 1 ? s[1] : "";
        }

        public static string Data2Json(DataTable dt)
        {
            return JsonConvert.SerializeObject(dt);
        }

        public static string Data2Json(DataRow row)
        {
            DataTable dt = row.Table.Clone();
            dt.ImportRow(row);
            return Data2Json(dt);
        }

        /// <summary>
        /// JSON 对象串转 Hashtable
        /// </summary>
        public static Hashtable Str2HashTable(string s)
        {
            return JsonConvert.DeserializeObject<Hashtable>(s) ?? new Hashtable();
        }

        public static string GetInsertSql(Hashtable ht, string table)
        {
            string cols = string.Join(",", ht.Keys.Cast<object>().Select(k => "[" + k + "]"));
            string vals = string.Join(",", ht.Keys.Cast<object>().Select(k => SqlValue(ht[k])));
            return "INSERT INTO " + table + "(" + cols + ") VALUES(" + vals + ")\n";
        }

        public static string GetUpdateSql(Hashtable ht, string table, long id)
        {
            string sets = string.Join(",", ht.Keys.Cast<object>().Select(k => "[" + k + "]=" + SqlValue(ht[k])));
            return "UPDATE " + table + " SET " + sets + " WHERE ID=" + id + "\n";
        }

        private static string SqlValue(object v)
        {
            return v == null || v == DBNull.Value ? "NULL" : "'" + PublicFuction.CStrToSqlStr(v.ToString()) + "'";
        }

        /// <summary>
        /// 发送 HTTP 请求，返回响应内容
        /// </summary>
        public static string GetWebRequest(string url, string data, string method)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            if (!string.IsNullOrEmpty(data))
            {
                byte[] body = Encoding.UTF8.GetBytes(data);
                req.ContentType = data.TrimStart().StartsWith("{") ? "application/json" : "application/x-www-form-urlencoded";
                using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
            }
            using (WebResponse resp = req.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd();
        }

        /// <summary>
        /// 同 JavaScript escape
        /// </summary>
        public static string escape(string s)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in s ?? "")
            {
                if (c < 128 && (char.IsLetterOrDigit(c) || "@*_+-./".IndexOf(c) >= 0)) sb.Append(c);
                else if (c < 256) sb.Append("%" + ((int)c).ToString("X2"));
                else sb.Append("%u" + ((int)c).ToString("X4"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// 同 JavaScript unescape
        /// </summary>
        public static string unescape(string s)
        {
            StringBuilder sb = new StringBuilder();
            s = s ?? "";
            for (int i = 0; i < s.Length; i++)
            {
                int n;
                if (s[i] == '%' && i + 5 < s.Length && s[i + 1] == 'u' && int.TryParse(s.Substring(i + 2, 4), System.Globalization.NumberStyles.HexNumber, null, out n))
                {
                    sb.Append((char)n); i += 5;
                }
                else if (s[i] == '%' && i + 2 < s.Length && int.TryParse(s.Substring(i + 1, 2), System.Globalization.NumberStyles.HexNumber, null, out n))
                {
                    sb.Append((char)n); i += 2;
                }
                else sb.Append(s[i]);
            }
            return sb.ToString();
        }
    }
}
