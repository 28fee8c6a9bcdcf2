using System.IO;
using System.Net;
using System.Text;

namespace COSystemLib.Ado
{
    /// <summary>
    /// HTTP POST
    /// </summary>
    public class DoHttpPost
    {
        /// <summary>
        /// POST 数据，返回响应内容
        /// </summary>
        public string PostHttp(string url, string data, string contentType)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = contentType;
            byte[] body = Encoding.UTF8.GetBytes(data ?? "");
            using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
            using (WebResponse resp = req.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd();
        }

        /// <summary>
        /// POST JSON
        /// </summary>
        public static string DoPostJson(string json, string url)
        {
            return new DoHttpPost().PostHttp(url, json, "application/json;charset=utf-8");
        }
    }
}
