// Obtelix.Interface：第三方费控系统接口（System_ParamValue 90100911：1 令牌地址，2 服务地址，3 appid，4 secret，5 版本）
using System;
using System.Web;
using COSystemLib.Ado;
using COSystemLib.Base;
using Newtonsoft.Json.Linq;

namespace Obtelix.Interface
{
    public class TravelInterface
    {
        public string mServiceUrl;
        public string mRequestid;
        public string mVersion;

        public TravelInterface()
        {
            SystemParamValue spv = new SystemParamValue();
            mServiceUrl = spv.getParamValue("90100911", "2");
            mVersion = spv.getParamValue("90100911", "5");
            mRequestid = Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// 取访问令牌，取不到时抛出对方的错误信息
        /// </summary>
        public string GetToken()
        {
            SystemParamValue spv = new SystemParamValue();
            string data = "grant_type=client_credential&appid=" + HttpUtility.UrlEncode(spv.getParamValue("90100911", "3"))
                + "&secret=" + HttpUtility.UrlEncode(spv.getParamValue("90100911", "4"));
            JObject resp = JObject.Parse(PostHttp(WebPost.Address("90100911", "1"), data, "application/x-www-form-urlencoded"));
            string token = PublicFuction.CNullToStr(resp["access_token"]);
            if (token == "")
            {
                throw new Exception("获取费控系统令牌失败：" + PublicFuction.CNullToStr(resp["errmsg"]));
            }
            return token;
        }

        public string PostHttp(string url, string data, string contentType)
        {
            return WebPost.Post(url, data, contentType);
        }
    }
}
