// Obtelix.Interface：第三方 OA 中间流程（发起、中间、结束、保存同步）
using System.Configuration;
using COSystemLib.Ado;
using COSystemLib.Base;
using Newtonsoft.Json.Linq;

namespace Obtelix.Interface
{
    public class HandleMinoFenOA
    {
        /// <summary>
        /// BPM 数据库连接串（appSettings["ConnectionString_BPM"] 解密）
        /// </summary>
        public static string BPMConnectionString
        {
            get { return PublicFuction.Decrypt(ConfigurationManager.AppSettings["ConnectionString_BPM"]); }
        }

        /// <summary>
        /// 是否对接第三方 OA：System_ParamValue 90100910/1，"1" 为对接
        /// </summary>
        public static string IsConnectToOA()
        {
            return new SystemParamValue().getParamValue("90100910", "1");
        }

        /// <summary>
        /// 发到第三方 OA 中间服务（地址 System_ParamValue 90100910/2）的 method
        /// </summary>
        internal static JObject Send(string method, JObject data)
        {
            return WebPost.PostJson(WebPost.Address("90100910", "2") + "/" + method, data);
        }

        /// <summary>
        /// 是否需要发送到第三方 OA，OAType 为对方的流程类型
        /// </summary>
        public bool JudgeSendToThird(string StepID, string TaskID, ref int OAType)
        {
            JObject data = new JObject();
            data["StepID"] = StepID;
            data["TaskID"] = TaskID;
            JObject resp = Send("JudgeSendToThird", data);
            OAType = PublicFuction.CNullToInt(resp["OAType"]);
            return resp["IsSend"] == null || PublicFuction.CNullToStr(resp["IsSend"]).ToLower() != "false";
        }

        public void DoStartProcess(string TaskID, string StepID, string Title, int Level, int RecordID, int OAType)
        {
            JObject data = new JObject();
            data["TaskID"] = TaskID;
            data["StepID"] = StepID;
            data["Title"] = Title;
            data["Level"] = Level;
            data["RecordID"] = RecordID;
            data["OAType"] = OAType;
            Send("DoStartProcess", data);
        }

        public void DoMiddleProcess(string TaskID, string StepID, int OAType)
        {
            JObject data = new JObject();
            data["TaskID"] = TaskID;
            data["StepID"] = StepID;
            data["OAType"] = OAType;
            Send("DoMiddleProcess", data);
        }

        public void DoEndProcess(string TaskID, string StepID, int RecordID, int OAType)
        {
            JObject data = new JObject();
            data["TaskID"] = TaskID;
            data["StepID"] = StepID;
            data["RecordID"] = RecordID;
            data["OAType"] = OAType;
            Send("DoEndProcess", data);
        }

        public void DoOtherSave(string StepID)
        {
            JObject data = new JObject();
            data["StepID"] = StepID;
            Send("DoOtherSave", data);
        }
    }
}
