// Obtelix.Interface：外部系统接口的 HTTP 发送（地址取 System_ParamValue）
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Text;
using COSystemLib.Ado;
using COSystemLib.Base;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Obtelix.Interface
{
    internal static class WebPost
    {
        /// <summary>
        /// 取接口地址，未配置时抛出异常
        /// </summary>
        internal static string Address(string typeID, string valueID)
        {
            string url = new SystemParamValue().getParamValue(typeID, valueID);
            if (url == "")
            {
                throw new Exception("接口地址未配置（System_ParamValue " + typeID + "/" + valueID + "）");
            }
            return url;
        }

        internal static string Post(string url, string data, string contentType)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = contentType;
            byte[] bytes = Encoding.UTF8.GetBytes(data);
            req.ContentLength = bytes.Length;
            using (Stream s = req.GetRequestStream())
            {
                s.Write(bytes, 0, bytes.Length);
            }
            using (WebResponse resp = req.GetResponse())
            using (StreamReader reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// 发送 JSON，返回 code 为 "0" 的应答，否则抛出应答的 msg
        /// </summary>
        internal static JObject PostJson(string url, JObject data)
        {
            JObject resp = JObject.Parse(Post(url, data.ToString(Formatting.None), "application/json;charset=utf-8"));
            if (PublicFuction.CNullToStr(resp["code"]) != "0")
            {
                throw new Exception(PublicFuction.CNullToStr(resp["msg"]));
            }
            return resp;
        }

        /// <summary>
        /// V9 总线报文：[{"Request":{"Head":{"NWCode":..},"Data":{..}}}]
        /// </summary>
        internal static string V9Package(string NWCode, Hashtable param)
        {
            JObject data = new JObject();
            foreach (DictionaryEntry e in param)
            {
                data[e.Key.ToString()] = e.Value == null ? JValue.CreateNull() : JToken.FromObject(e.Value);
            }
            JObject request = new JObject();
            request["Head"] = new JObject(new JProperty("NWCode", NWCode));
            request["Data"] = data;
            return new JArray(new JObject(new JProperty("Request", request))).ToString(Formatting.None);
        }

        /// <summary>
        /// V9 应答的 Response.Data（含 NWRespCode、NWErrMsg）
        /// </summary>
        internal static JObject V9Data(string response)
        {
            return (JObject)JArray.Parse(response)[0]["Response"]["Data"];
        }
    }
}
