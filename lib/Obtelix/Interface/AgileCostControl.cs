// Obtelix.Interface：一体化平台（预算）接口，经 V9 平台的 ns-face-finance 服务
using System.Collections;
using COSystemLib.Base;
using Newtonsoft.Json.Linq;

namespace Obtelix.Interface
{
    public class AgileCostControl
    {
        /// <summary>
        /// 发送预算报文（Fin_ForeignBudget_PostBPM/Frozen/UnFrozen...），成功返回空串，否则返回错误信息
        /// </summary>
        public string sendRequest(string NWCode, Hashtable param)
        {
            string url = WebPost.Address("9010050005", "1") + "/ns-face-finance/service";
            JObject data = WebPost.V9Data(WebPost.Post(url, WebPost.V9Package(NWCode, param), "application/json;charset=utf-8"));
            string code = PublicFuction.CNullToStr(data["NWRespCode"]);
            if (code != "0000")
            {
                return "预算平台返回错误，错误码【" + code + "】，错误信息" + PublicFuction.CNullToStr(data["NWErrMsg"]);
            }
            return "";
        }

        /// <summary>
        /// 关闭单据并解冻预算金额
        /// </summary>
        public string ColseBillAndUnFreezeMoney(string BillType, string BillID)
        {
            Hashtable param = new Hashtable();
            param.Add("BillType", BillType);
            param.Add("BillID", BillID);
            return sendRequest("Fin_ForeignBudget_CloseBill", param);
        }
    }
}
