// Obtelix.Interface：V9 平台（NW 服务总线）接口
using System.Collections;
using COSystemLib.Ado;
using COSystemLib.Base;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Obtelix.Interface
{
    public class V9DataInterface
    {
        /// <summary>
        /// 发送到 V9 平台（地址 System_ParamValue 9010050005/1 + "/" + 服务前缀 + "/service"），返回应答原文
        /// </summary>
        public string SendRequest(string NWCode, Hashtable param)
        {
            string url = WebPost.Address("9010050005", "1") + "/" + NWCode.Split('_')[0].ToLower() + "/service";
            return WebPost.Post(url, WebPost.V9Package(NWCode, param), "application/json;charset=utf-8");
        }

        /// <summary>
        /// 提交业务，返回应答 Data.Record（JSON）；平台返回错误时为空串
        /// </summary>
        public string Submit(string NWCode, Hashtable param)
        {
            JObject data = WebPost.V9Data(SendRequest(NWCode, param));
            if (PublicFuction.CNullToStr(data["NWRespCode"]) != "0000" || data["Record"] == null)
            {
                return "";
            }
            return data["Record"].ToString(Formatting.None);
        }
    }
}
