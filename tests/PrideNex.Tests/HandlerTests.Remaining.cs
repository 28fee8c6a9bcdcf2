using System;
using System.Configuration;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Outside;
using Xunit;

namespace PrideNex.Tests
{
    /// <summary>
    /// 其余测试未触发的流程处理类：经 BPM 服务触发主事件，查数据库替身日志、外部系统替身日志或应答
    /// </summary>
    public partial class HandlerTests
    {
        [Fact]
        public void WorkContact_SaveFinishesTheCopyStep()
        {
            Bpm.Ok(Bpm.Fire("DoCustomBusiness", "工作联系单", TaskID, 3, Bpm.Form(), "fromBPM=true", "Method=Save", "isSaved=1", "IsFinished=0"));
            Db.Journaled("update BPMInstProcSteps set FinishAt = getdate() where StepID = @stepid insert into BPMInstRouting*| @stepid=3");
        }

        [Fact]
        public void ManagerMonthReport_LogsTheActionAndLinksTheReportAtPostThenSetsSumsAtProcess()
        {
            Bpm.Ok(Bpm.Fire("DoCustomBusiness", "管理者月报流程", TaskID, 3, Bpm.Form(), "Method=Post", "isSaved=0", "IsFinished=0"));
            Db.Journaled("INSERT INTO Sales_ManagerMonth_OpLog(UserID, TaskID, OpTime)*| @UserID=8; @TaskID=12");
            Db.Journaled("Proc: Sales_BPM_ManagerMonth_SetTaskID | @TaskID=12");
            Bpm.Ok(Bpm.Fire("DoCustomBusiness", "管理者月报流程", TaskID, 3, Bpm.Form(), "Method=Process", "isSaved=0", "IsFinished=0"));
            Db.Journaled("Proc: Sales_BPM_ManagerMonth_SetSumAndItemID | @TaskID=12");
        }

        [Fact]
        public void Transfer_ApprovedRunsBusinessCode1003()
        {
            Db.Add("System_Users", new { UserID = 30, Account = "zhang", IsDifficulty = 1 });
            JObject r = Bpm.Fire("Approved", "人员调动流程", TaskID, 3, "{\"taskid\":12,\"stepid\":\"3\",\"BPM_人员调动\":{\"UserID\":\"30\",\"Account\":\"zhang\",\"调动日期\":\"2026-06-01\"}}");
            Bpm.Ok(r);
            Assert.Equal("0000", (string)r["RCode"]);
            Db.Journaled("Proc: HR_BMP_Business2BPM | @TaskID=12; @StepID=3; @BusinessCode=1003; @Status=1; @UserID=8");
        }

        [Fact]
        public void ShouldChargeDiscountV10_FinishedReportsApprovalToV10AndAnswersItsRefusal()
        {
            // V10 地址 System_ParamValue 303500166/2（web/App_Data/outside.xml）在外部系统替身上
            Db.ResetOutside();
            Db.Add("Wygl_BPM_ShouldChargeDiscount", new { RefTaskID = 3001, IsPass = 0, TaskID });
            Bpm.Ok(Bpm.Fire("DoCustomBusiness", "V10减免流程", TaskID, 3, Bpm.Form(), "Method=Process", "isSaved=0", "IsFinished=1"));
            Assert.Contains("== POST /v10/api/owner/discountProcess/remote/call/systemDiscountApproval\n{\"taskSerialNumber\":3001,\"approvalState\":1,\"procInstID\":\"12\"}", Db.Received());

            OutsideServer.Refuse = true;
            try
            {
                Assert.Equal("外部系统拒绝：/v10/api/owner/discountProcess/remote/call/systemDiscountApproval", (string)Bpm.Fire("Reject", "V10减免流程", TaskID, 3, "", "fromBPM=true")["result"]);
            }
            finally
            {
                OutsideServer.Refuse = false;
            }
        }

        [Fact]
        public void DevelopImportProcess_FinishedInPartitionModeClosesTheImportAndRunsItsProc()
        {
            // 分区库 1（种子 System_ParamValue 90100585/1，库 ERP1）
            Db.Add("BPM_HD_地产支付确认", new { TaskID, DBID = 1 });
            InPartitionMode(() => Bpm.Ok(Bpm.Fire("DoCustomBusiness", "地产支付导入确认流程", TaskID, 3, Bpm.Form(), "Method=Process", "isSaved=0", "IsFinished=1")));
            Db.Journaled("UPDATE BPM_HD_地产支付确认 SET IsSubmitCheck = 2 WHERE TaskID = 12");
            Db.Journaled("Proc: Wygl_DevelopImportProcess_BPM_CustomBusiness" + SP);
        }

        [Fact]
        public void DevelopImportProcess_BatchApprovedLastStepPushesCarParkChargesToSmartCommunity()
        {
            // 智慧社区地址 System_ParamValue 90100914/1（outside.xml）在外部系统替身上
            Db.ResetOutside();
            Db.Add("Wygl_DevelopImportProcess_BPM_CustomBusiness", new { R = "0|成功" });
            Db.Add("BPM_HD_地产支付确认", new { TaskID, DBID = 1 });
            Db.Add("Charge_DevelopCarCharge", new { ID = 77, ActualChargeSum = 150.5, CarNum = "浙A12345", HouseShortName = "1-P01", HouseID = 501, PrecinctID = 3, CalcStartDate = "2026-12-01", CalcEndDate = "2026-12-31" });
            InPartitionMode(() => Bpm.Ok(Bpm.Fire("StepBtachApproved", "地产支付导入确认流程", TaskID, 3, "", "IsFinished=1")));
            Db.Journaled("Proc: Wygl_DevelopImportProcess_BPM_CustomBusiness | @TaskID=12; @StepID=3; @IsSaved=0; @IsFinished=1; @UserID=8");
            string posted = Db.Received();
            Assert.Contains("== POST /community/api/parkinglotapp/chargeOnline\n", posted);
            Assert.Contains("\"money\":15050,\"chargeType\":\"MONTH\",\"chargeNum\":1,\"carNum\":\"浙A12345\",\"carportCode\":\"\",\"carportErpId\":\"501\",\"chargeMode\":9,\"validEndTime\":\"2026-12-31\",\"validStartDate\":\"2026-12-01\"", posted);
            Db.Journaled("Proc: Wygl_ParkingCloud_PostData | @PostType=0; @HouseID=501; @ChargeType=3; @IsDelete=0; @BusinessID=77");
        }

        /// <summary>
        /// 分区模式（appSettings UsingDBAccess=1，测试配置为 0）下执行 action。Mono 每次读 AppSettings 都从配置节新建只读集合，
        /// 故暂时改写 ConfigurationManager 所用配置（Mono 的 ClientConfigurationSystem）中的配置节，事后复原
        /// </summary>
        private static void InPartitionMode(Action action)
        {
            object configSystem = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Configuration config = (Configuration)configSystem.GetType().GetProperty("Configuration", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(configSystem, null);
            KeyValueConfigurationElement setting = ((AppSettingsSection)config.GetSection("appSettings")).Settings["UsingDBAccess"];
            string old = setting.Value;
            setting.Value = "1";
            try
            {
                action();
            }
            finally
            {
                setting.Value = old;
            }
        }
    }
}
