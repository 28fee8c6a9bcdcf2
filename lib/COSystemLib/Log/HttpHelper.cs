using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace COSystemLib.Log
{
    /// <summary>
    /// HTTP请求
    /// </summary>
    public static class HttpHelper
    {
        /// <summary>
        /// POST，返回应答内容；contentType 为空时按 JSON 发送
        /// </summary>
        public static string Post(string url, string data, string contentType)
        {
            return PostHeader(url, data, null, contentType);
        }

        /// <summary>
        /// 带请求头的JSON POST
        /// </summary>
        public static string PostHeader(string url, string data, Dictionary<string, string> headers)
        {
            return PostHeader(url, data, headers, "");
        }

        private static string PostHeader(string url, string data, Dictionary<string, string> headers, string contentType)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = string.IsNullOrEmpty(contentType) ? "application/json;charset=utf-8" : contentType;
            if (headers != null)
            {
                foreach (KeyValuePair<string, string> item in headers)
                    request.Headers[item.Key] = item.Value;
            }
            byte[] body = Encoding.UTF8.GetBytes(data ?? "");
            request.ContentLength = body.Length;
            using (Stream stream = request.GetRequestStream())
                stream.Write(body, 0, body.Length);
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }
    }
}
