// Obtelix.Interface：流程步骤状态推送（接收地址 System_ParamValue 90100912/1）
using COSystemLib.Base;
using Newtonsoft.Json.Linq;

namespace Obtelix.Interface
{
    public class Tb_BPMStepInfoEntity
    {
        /// <summary>
        /// 流程状态：1 驳回，2 结束，3 删除
        /// </summary>
        public string flowState { get; set; }
    }

    public static class Tb_SendBPMStepInfo
    {
        /// <summary>
        /// 推送步骤状态，对方返回错误时抛出异常
        /// </summary>
        public static void SendBPMStep(Tb_BPMStepInfoEntity entity, long TaskID, string StepID, int SendType)
        {
            JObject data = new JObject();
            data["taskId"] = TaskID;
            data["stepId"] = StepID;
            data["flowState"] = entity.flowState;
            data["sendType"] = SendType;
            WebPost.PostJson(WebPost.Address("90100912", "1"), data);
        }
    }
}
