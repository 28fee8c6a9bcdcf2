using COSystemLib.Log;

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
            return HttpHelper.Post(url, data, contentType);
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
