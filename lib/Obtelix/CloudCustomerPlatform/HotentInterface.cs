// Obtelix.Interface.CloudCustomerPlatform：宏天 BPM 待办（地址 System_ParamValue 90100916/1）
using System.Collections.Generic;
using COSystemLib.Ado;
using Newtonsoft.Json.Linq;

namespace Obtelix.Interface.CloudCustomerPlatform
{
    public class HotentInterface
    {
        public class RowItem
        {
            public string subject { get; set; }
            public string name { get; set; }
            public string creator { get; set; }
            public string createTime { get; set; }
            public string procDefName { get; set; }
            public string mbUrl { get; set; }
        }

        public List<RowItem> getTodo()
        {
            JObject data = new JObject();
            data["account"] = SystemUsers.Account;
            JObject resp = WebPost.PostJson(WebPost.Address("90100916", "1"), data);
            return resp["rows"] == null ? new List<RowItem>() : resp["rows"].ToObject<List<RowItem>>();
        }
    }
}
