// Obtelix.Interface.CloudCustomerPlatform：云客服平台接口（待办地址 System_ParamValue 90100915/1）与通用 HTTP 发送
using System.Collections.Generic;
using COSystemLib.Ado;
using Newtonsoft.Json.Linq;

namespace Obtelix.Interface.CloudCustomerPlatform
{
    public class InterfaceHelper
    {
        /// <summary>
        /// 待办（客诉工单）
        /// </summary>
        public class DataItem
        {
            public string Title { get; set; }
            public string beginTime { get; set; }
            public string createUser { get; set; }
            public string curNodeName { get; set; }
            public string dealUrl { get; set; }
            public string warningType { get; set; }
            public string workType { get; set; }
        }

        /// <summary>
        /// 表单方式 POST
        /// </summary>
        public string PostHttp(string url, string data)
        {
            return WebPost.Post(url, data, "application/x-www-form-urlencoded");
        }

        public string PostHttp(string url, string data, string contentType)
        {
            return WebPost.Post(url, data, contentType);
        }

        /// <summary>
        /// 当前用户在云客服平台的待办
        /// </summary>
        public List<DataItem> GetWaitTaskList()
        {
            JObject data = new JObject();
            data["account"] = SystemUsers.Account;
            JObject resp = WebPost.PostJson(WebPost.Address("90100915", "1"), data);
            return resp["data"] == null ? new List<DataItem>() : resp["data"].ToObject<List<DataItem>>();
        }
    }
}
