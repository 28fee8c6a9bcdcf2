using System;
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
        public static void SendBPMStep(BPMStepInfoEntity entity, long TaskID, string StepID, int BillType)
        {
            string url = new SystemParamValue().getParamValue("9010050005", "1") + "/ns-face-finance/service";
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

            JObject data = (JObject)JArray.Parse(DoHttpPost.DoPostJson(request.ToString(Formatting.None), url))[0]["Response"]["Data"];
            if ((string)data["NWRespCode"] != "0000")
            {
                throw new Exception("预算平台接收步骤信息失败：" + (string)data["NWErrMsg"]);
            }
        }
    }
}
