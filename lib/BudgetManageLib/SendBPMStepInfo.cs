using System;
using System.Net;
using System.Text;
using COSystemLib.Ado;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BudgetManageLib
{
    /// <summary>
    /// 流程步骤信息
    /// </summary>
    public class BPMStepInfoEntity
    {
        /// <summary>
        /// 步骤状态：0 审批中 1 流程结束 2 驳回
        /// </summary>
        public string sucStatus { get; set; }
    }

    /// <summary>
    /// 把采购等流程的步骤状态推送到预算平台（V9 服务总线 /ns-face-finance/service）
    /// </summary>
    public static class SendBPMStepInfo
    {
        /// <summary>
        /// 推送步骤状态
        /// </summary>
        /// <param name="entity">步骤信息</param>
        /// <param name="TaskID">任务ID</param>
        /// <param name="StepID">步骤ID</param>
        /// <param name="BillType">单据类型：0 采购</param>
        /// <returns>平台返回码，0000 成功；未配置平台地址时返回空</returns>
        public static string SendBPMStep(BPMStepInfoEntity entity, long TaskID, string StepID, int BillType)
        {
            string url = new SystemParamValue().getParamValue("9010050005", "1");
            if (string.IsNullOrEmpty(url))
            {
                return "";
            }
            TimeSpan timestamp = DateTime.Now - new DateTime(1970, 1, 1, 0, 0, 0, 0); //时间戳
            JArray request = new JArray(new JObject(new JProperty("Request", new JObject(
                new JProperty("Head", new JObject(
                    new JProperty("NWVersion", "01"),
                    new JProperty("NWCode", "Fin_ForeignBudget_BPMStep"),
                    new JProperty("NWGUID", Convert.ToInt64(timestamp.TotalMilliseconds).ToString()),
                    new JProperty("NWExID", "01"))),
                new JProperty("Data", new JObject(
                    new JProperty("TaskID", TaskID.ToString()),
                    new JProperty("StepID", StepID),
                    new JProperty("sucStatus", entity.sucStatus),
                    new JProperty("BillType", BillType)))))));

            using (WebClient client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = "application/json;charset=utf-8";
                string response = client.UploadString(url.TrimEnd('/') + "/ns-face-finance/service", request.ToString(Formatting.None));
                JArray result = JArray.Parse(response);
                string code = (string)result[0]["Response"]["Data"]["NWRespCode"];
                if (code != "0000")
                {
                    throw new Exception("预算平台接收步骤信息失败：" + (string)result[0]["Response"]["Data"]["NWErrMsg"]);
                }
                return code;
            }
        }
    }
}
