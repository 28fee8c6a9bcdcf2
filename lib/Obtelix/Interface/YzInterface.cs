// Obtelix.Interface：YZSoft BPM 流程目录接口（地址 System_ParamValue 90100917/1）
using System;
using System.Collections.Generic;
using COSystemLib.Ado;
using COSystemLib.Base;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Obtelix.Interface
{
    public class YzInterface
    {
        public class SearchProcessChildrenItem
        {
            public string ProcessName { get; set; }
        }

        public class SearchProcessDetail
        {
            public int total { get; set; }
            public List<SearchProcessChildrenItem> children { get; set; }
        }

        /// <summary>
        /// 当前用户可发起的流程，对方返回错误时抛出异常
        /// </summary>
        public SearchProcessDetail QueryBPMProcessByName()
        {
            JObject data = new JObject();
            data["account"] = SystemUsers.Account;
            JObject resp = JObject.Parse(WebPost.Post(WebPost.Address("90100917", "1"), data.ToString(Formatting.None), "application/json;charset=utf-8"));
            if (resp["success"] != null && !(bool)resp["success"])
            {
                throw new Exception(PublicFuction.CNullToStr(resp["errorMessage"]));
            }
            return resp.ToObject<SearchProcessDetail>();
        }
    }
}
