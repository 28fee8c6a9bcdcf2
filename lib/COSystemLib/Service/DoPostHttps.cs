using System;
using COSystemLib.Log;

namespace COSystemLib.Service
{
    /// <summary>
    /// 向外部接口(HTTP/HTTPS)POST JSON
    /// </summary>
    public static class DoPostHttps
    {
        /// <summary>
        /// POST JSON 报文，返回应答内容；请求失败返回空串
        /// </summary>
        /// <param name="data">JSON报文</param>
        /// <param name="url">接口地址</param>
        public static string DoHttpPost(string data, string url)
        {
            try
            {
                return HttpHelper.Post(url, data, "application/json;charset=utf-8");
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
