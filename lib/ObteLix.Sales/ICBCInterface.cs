// ObteLix.Sales：工商银行按揭合同推送（地址 System_ParamValue 90100913/1）
using Newtonsoft.Json.Linq;
using Obtelix.Interface;

namespace ObteLix.Sales
{
    public class ICBCInterface
    {
        /// <summary>
        /// 推送合同，银行返回错误时抛出异常
        /// </summary>
        public void PostContract(string ContractID)
        {
            JObject data = new JObject();
            data["ContractID"] = ContractID;
            WebPost.PostJson(WebPost.Address("90100913", "1"), data);
        }
    }
}
