using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PrideNex.Tests
{
    /// <summary>
    /// 只用 COSystemLib、不在 HandlerTests1、HandlerTests2 中的流程处理类：经 BPM 服务（Bpm.Fire）触发主事件，查数据库替身日志
    /// </summary>
    public class HandlerTests
    {
        public HandlerTests()
        {
            Db.Reset();
        }

        private static void Ok(JObject r)
        {
            Assert.True((bool)r["ok"], (string)r["message"]);
        }

        [Fact]
        public void ReserveUndoApprove_FinishedRunsItsProcedure()
        {
            Ok(Bpm.Fire("DoCustomBusiness", "退认购审批流程", 12, 3, Bpm.Form(), "fromBPM=true", "Method=Post", "isSaved=0", "IsFinished=1"));
            Assert.Contains("Proc: Sales_ReserveUndoApprove_BPM_CustomBusiness | @TaskID=12; @StepID=3; @IsSaved=0; @IsFinished=1; @UserID=8", Db.Journal());
        }

        [Fact]
        public void ConsultAndSuggest_StartTextsTheResponsibleUser()
        {
            Db.Add("System_Users", new { UserID = 30, Account = "zhang", MobilePhone = "13900000001" });
            Ok(Bpm.Fire("DoCustomBusiness", "咨询建议单", 12, 0, Bpm.Form("BPM_AdviceForm", new { MainDepartmentFullName = "zhang", Title = "电梯故障" }), "Method=Post", "isSaved=0", "IsFinished=0"));
            Assert.True(Db.Journal().Split('\n').Any(l => l.Contains("INSERT INTO System_SendMobile") && l.Contains("@Mobile=13900000001; @Content=电梯故障，请您及时处理！")), Db.Journal());
        }
    }
}
