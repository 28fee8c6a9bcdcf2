// ObteLix.Sales：工商银行按揭合同推送（地址 System_ParamValue 90100913/1）
using System;
using System.IO;
using System.Net;
using System.Text;
using COSystemLib.Ado;
using COSystemLib.Base;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObteLix.Sales
{
    public class ICBCInterface
    {
        /// <summary>
        /// 推送合同，银行返回错误时抛出异常
        /// </summary>
        public void PostContract(string ContractID)
        {
            string url = new SystemParamValue().getParamValue("90100913", "1");
            if (url == "")
            {
                throw new Exception("工行接口地址未配置（System_ParamValue 90100913/1）");
            }
            JObject data = new JObject();
            data["ContractID"] = ContractID;
            byte[] bytes = Encoding.UTF8.GetBytes(data.ToString(Formatting.None));
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/json;charset=utf-8";
            req.ContentLength = bytes.Length;
            using (Stream s = req.GetRequestStream())
            {
                s.Write(bytes, 0, bytes.Length);
            }
            string text;
            using (WebResponse resp = req.GetResponse())
            using (StreamReader reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                text = reader.ReadToEnd();
            }
            JObject ret = JObject.Parse(text);
            if (PublicFuction.CNullToStr(ret["code"]) != "0")
            {
                throw new Exception(PublicFuction.CNullToStr(ret["msg"]));
            }
        }
    }
}
