using System;
using Outside;
using Xunit;

namespace PrideNex.Tests
{
    /// <summary>
    /// 调用外部系统的处理程序：经 BPM 服务触发事件，查看外部系统替身收到的请求（其日志）和处理程序写库的命令；
    /// 外部系统应答错误时的拒绝（每类接口一个）
    /// </summary>
    public class OutsideTests : IDisposable
    {
        public OutsideTests()
        {
            Db.Reset();
            Db.ResetOutside();
        }

        public void Dispose()
        {
            OutsideServer.Refuse = false;
        }

        private static void Register(string process, string className)
        {
            Db.Add("WF_Business2BPM", new { ID = 9000, BPMName = process, DllName = "PrideNex", FullClassName = className, Status = 0 });
        }

        [Fact]
        public void SalesRecedeRestartIsMirroredToThirdPartyOA()
        {
            Register("应收款上报流程", "PrideNex.Process.ShouldChargeReport");
            Register("税费申报流程", "PrideNex.Process.TaxReport");
            Register("资金计划申报流程", "PrideNex.Process.FundPlan");
            foreach (string process in new[] { "应收款上报流程", "税费申报流程", "资金计划申报流程" })
            {
                Db.ResetOutside();
                var r = Bpm.Fire("RecedeRestart", process, 12, 3, "", "fromBPM=true");
                Bpm.Ok(r);
                Assert.Contains("== POST /oa/JudgeSendToThird\n{\"StepID\":\"100\",\"TaskID\":\"-1\"}", Db.Received());
                Assert.Contains("== POST /oa/DoMiddleProcess\n{\"TaskID\":\"-1\",\"StepID\":\"100\",\"OAType\":0}", Db.Received());
            }
            Assert.Contains("Proc: Sales_ShouldChargeReport_BPM_RecedeRestart | @TaskID=12; @UserID=" + Bpm.UserID, Db.Journal());
            Assert.Contains("Proc: Sales_TaxReport_BPM_RecedeRestart | @TaskID=12", Db.Journal());
            Assert.Contains("Proc: Sales_FundPlan_BPM_RecedeRestart | @TaskID=12", Db.Journal());
        }

        [Fact]
        public void ThirdPartyOARefusalStopsTheMirroring()
        {
            Register("应收款上报流程", "PrideNex.Process.ShouldChargeReport");
            OutsideServer.Refuse = true;
            var r = Bpm.Fire("RecedeRestart", "应收款上报流程", 12, 3, "", "fromBPM=true");
            Bpm.Ok(r);
            Assert.Contains("/oa/JudgeSendToThird", Db.Received());
            Assert.DoesNotContain("/oa/DoMiddleProcess", Db.Received());
        }

        [Fact]
        public void BidStepStateIsPushedAndItsRefusalAnswered()
        {
            Register("招标流程", "PrideNex.Process.LCBid");
            var r = Bpm.Fire("Reject", "招标流程", 12, 3, "", "fromBPM=true");
            Bpm.Ok(r);
            Assert.Equal("", (string)r["result"]);
            Assert.Contains("== POST /step\n{\"taskId\":12,\"stepId\":\"3\",\"flowState\":\"1\",\"sendType\":0}", Db.Received());
            // 删除任务：通知步骤状态 3（TaskDelete 须覆盖基类事件，BPM 服务才会调用）
            Assert.Equal("", (string)Bpm.Fire("TaskDelete", "招标流程", 12, 3, "", "fromBPM=true")["result"]);
            Assert.Contains("\"flowState\":\"3\"", Db.Received());

            OutsideServer.Refuse = true;
            r = Bpm.Fire("Reject", "招标流程", 12, 3, "", "fromBPM=true");
            Assert.Contains("外部系统拒绝：/step", (string)r["result"]);
        }

        [Fact]
        public void ApprovedBuyBillClosesBudgetThenMarksApplyBills()
        {
            Register("物料申购审核", "PrideNex.Process.MaterialBuyBill");
            Db.Add("BPM_标准_物料申购审核", new { RecordID = 5, TaskID = 12 });
            Db.Add("SH_MaterialBuyBill", new { HaveFollowUp = 0, ID = 5 });
            var r = Bpm.Fire("Approved", "物料申购审核", 12, 3, "");
            Bpm.Ok(r);
            Assert.Contains("== POST /v9/ns-face-finance/service\n", Db.Received());
            Assert.Contains("\"NWCode\":\"Fin_ForeignBudget_CloseBill\"", Db.Received());
            Assert.Contains("\"BillID\":\"5\"", Db.Received());
            Assert.Contains("Update SH_MaterialApplyBuyBill SET States = 1", Db.Journal());
        }

        [Fact]
        public void BudgetPlatformRefusalIsAnsweredAndNothingIsMarked()
        {
            Register("物料申购审核", "PrideNex.Process.MaterialBuyBill");
            Db.Add("BPM_标准_物料申购审核", new { RecordID = 5, TaskID = 12 });
            Db.Add("SH_MaterialBuyBill", new { HaveFollowUp = 0, ID = 5 });
            OutsideServer.Refuse = true;
            var r = Bpm.Fire("Approved", "物料申购审核", 12, 3, "");
            Assert.Contains("错误码【9999】", (string)r["result"]);
            Assert.DoesNotContain("SH_MaterialApplyBuyBill", Db.Journal());
        }

        [Fact]
        public void FinishedInBillSettlementPostsBudgetExecution()
        {
            Register("物料物料入库结算审批流程", "PrideNex.Process.OA.StoreHouseInBillSettlementProcess");
            // 入库单 1 在结算任务 12 中，其两条明细合计 120.5；预算、冻结任务、发起人取自结算流程的表单
            Db.Add("SH_StoreHouseBill", new { ID = 1, SettlementTaskID = 12 });
            Db.Add("SH_StoreHouseBillDetail", new { StoreHouseBillID = 1, Amount = "100.5" });
            Db.Add("SH_StoreHouseBillDetail", new { StoreHouseBillID = 1, Amount = "20" });
            Db.Add("SH_StoreHouseBillDetail", new { StoreHouseBillID = 2, Amount = "1000" });
            Db.Add("BPM_标准_物料申购审核", new { TaskID = 12, 结算报销流程 = "物料入库结算", BudgetPlanID = 7, BudgetPlanName = "年度预算", BudgetItemCode = "A01", BudgetItemName = "办公用品", FreezeTaskID = 11, DraftPerson = "张三", DraftAccount = "zhangsan", DepartmentFullName = "ObtelixOU://D1-综合部", Department = "综合部" });
            var r = Bpm.Fire("DoCustomBusiness", "物料物料入库结算审批流程", 12, 3, Bpm.Form("SH_StoreHouseBill", new { ID = 1 }), "Method=Process", "IsFinished=1");
            Bpm.Ok(r);
            Assert.Equal("", (string)r["result"]);
            Assert.Contains("\"NWCode\":\"Fin_ForeignBudget_PostBPM\"", Db.Received());
            Assert.Contains("\"SetTaskID\":\"11\"", Db.Received());
            Assert.Contains("\"DraftAccount\":\"zhangsan\"", Db.Received());
            Assert.Contains("\"DraftDepID\":\"D1\"", Db.Received());
            Assert.Contains("%22Money%22%3a%22120.5%22", Db.Received());
            Assert.Contains("SH_StoreHouseBill", Db.Journal());
        }

        [Fact]
        public void FinishedBuyBillSettlementPostsBudgetExecution()
        {
            Register("物料采购结算审批流程", "PrideNex.Process.OA.StoreHouseBuyBillSettlementProcess");
            // 结算任务 12 结算入库单 5；其采购明细 21 来自申购单 31，申购单经已同意的申购任务 40 审批
            Db.Add("BPM_标准_物料申购审核", new { TaskID = 12, 结算报销流程 = "物料采购结算", StoreHouseBillIDs = "5", DraftPerson = "张三", DraftAccount = "zhangsan", DepartmentFullName = "ObtelixOU://D1-综合部", Department = "综合部" });
            Db.Add("BPM_标准_物料申购审核", new { TaskID = 40, RecordID = 31 });
            Db.Add("BPMInstTasks", new { TaskID = 40, State = "Approved" });
            Db.Add("SH_StoreHouseBill", new { ID = 5 });
            Db.Add("SH_StoreHouseBill_BuyDetail", new { StoreHouseBillID = 5, MaterialBuyDetailID = 21, Balance = "99" });
            Db.Add("SH_MaterialBuyBillDetail", new { ID = 21, MaterialApplyBuyBillID = 31 });
            Db.Add("SH_MaterialApplyBuyBill", new { ID = 31, BudgetItemCode = "A01", BudgetItemName = "办公用品", BudgetPlanID = 7, BudgetPlanName = "年度预算" });
            var r = Bpm.Fire("DoCustomBusiness", "物料采购结算审批流程", 12, 3, Bpm.Form("BPM_标准_物料申购审核", new { TaskID = 12 }), "Method=Process", "IsFinished=1");
            Bpm.Ok(r);
            Assert.Equal("", (string)r["result"]);
            Assert.Contains("\"NWCode\":\"Fin_ForeignBudget_PostBPM\"", Db.Received());
            Assert.Contains("\"ApplyTaskID\":\"40\"", Db.Received());
        }

        [Fact]
        public void RejectedApplyBuyBillUnfreezesBudget()
        {
            Register("物料申购", "PrideNex.Process.MaterialApplyBuyBill");
            Db.Add("BPM_标准_物料申购审核", new { TaskID = 12, Number = "SG-9", 备注 = "", 合计金额 = "300", RecordID = 31, 采购级别 = "办公用品" });
            Db.Add("BPMInstTasks", new { TaskID = 12, State = "Rejected " });
            Db.Add("SH_MaterialApplyBuyBill", new { ID = 31, BudgetPlanID = 7, BudgetPlanName = "年度预算", BudgetItemCode = "A01", BudgetItemName = "办公用品" });
            var r = Bpm.Fire("Reject", "物料申购", 12, 3, "", "fromBPM=true");
            Bpm.Ok(r);
            Assert.Contains("\"NWCode\":\"Fin_ForeignBudget_UnFrozen\"", Db.Received());
            Assert.Contains("\"State\":\"Rejected\"", Db.Received());
            Assert.Contains("Proc: BPM_Budget_ApplyBuyBill_ExpenseReport | @task_id=12; @action=1", Db.Journal());
        }

        [Fact]
        public void ExchangedAndQuitHousesWithBankMortgageArePushedToICBC()
        {
            Register("换房申请审批流程", "PrideNex.Process.HouseExchangeApply");
            Register("退房申请审批流程", "PrideNex.Process.HouseQuitApply");
            Db.Add("Sales_Change_BPM_Approved", new { R = "100|成功" });
            Db.Add("Sales_Quit_BPM_Approved", new { R = "100|成功" });
            Db.Add("Sales_Change", new { TaskID = 12, ContractID = 61 });
            Db.Add("Sales_Quit", new { TaskID = 13, ContractID = 62 });
            Db.Add("Sales_Quit", new { TaskID = 14, ContractID = 63 });
            Db.Add("Sales_Contract", new { ID = 61, IsGhMortgage = 1 });
            Db.Add("Sales_Contract", new { ID = 62, IsGhMortgage = 1 });
            Db.Add("Sales_Contract", new { ID = 63, IsGhMortgage = 0 });
            Bpm.Ok(Bpm.Fire("Approved", "换房申请审批流程", 12, 3, ""));
            Bpm.Ok(Bpm.Fire("Approved", "退房申请审批流程", 13, 4, ""));
            Bpm.Ok(Bpm.Fire("Approved", "退房申请审批流程", 14, 4, ""));
            Assert.Equal("== POST /icbc/contract\n{\"ContractID\":\"61\"}\n== POST /icbc/contract\n{\"ContractID\":\"62\"}\n", Db.Received());
            Assert.Contains("Proc: Sales_Change_BPM_Approved | @TaskID=12", Db.Journal());
            Assert.Contains("Proc: Sales_Quit_BPM_Approved | @TaskID=13", Db.Journal());
        }

        [Fact]
        public void QuitHouseWhoseApprovalFailsIsNotPushedToICBC()
        {
            Register("退房申请审批流程", "PrideNex.Process.HouseQuitApply");
            Db.Add("Sales_Quit_BPM_Approved", new { R = "-1|房款未结清" });
            Db.Add("Sales_Quit", new { TaskID = 13, ContractID = 62 });
            Db.Add("Sales_Contract", new { ID = 62, IsGhMortgage = 1 });
            Assert.Equal("房款未结清", (string)Bpm.Fire("Approved", "退房申请审批流程", 13, 4, "")["result"]);
            Assert.Equal("", Db.Received());
        }

        [Fact]
        public void ExchangedAndQuitHousesWithBankMortgageArePushedToICBCWhenTheirLastStepFinishes()
        {
            // 结束时按步骤找任务（declare @intTaskID; select @intTaskID = TaskID from BPMInstProcSteps ...; select ... where a.TaskID = @intTaskID）
            Register("换房申请审批流程", "PrideNex.Process.HouseExchangeApply");
            Register("退房申请审批流程", "PrideNex.Process.HouseQuitApply");
            Db.Add("Sales_Change_BPM_CustomBusiness", new { R = "100|成功" });
            Db.Add("Sales_Quit_BPM_CustomBusiness", new { R = "100|成功" });
            Db.Add("BPMInstProcSteps", new { StepID = 7, TaskID = 12, ProcessName = "换房申请审批流程" });
            Db.Add("BPMInstProcSteps", new { StepID = 8, TaskID = 13, ProcessName = "退房申请审批流程" });
            Db.Add("BPMInstProcSteps", new { StepID = 9, TaskID = 13, ProcessName = "换房申请审批流程" });
            Db.Add("Sales_Change", new { TaskID = 13, ContractID = 60 });
            Db.Add("Sales_Change", new { TaskID = 12, ContractID = 61 });
            Db.Add("Sales_Quit", new { TaskID = 13, ContractID = 62 });
            Db.Add("Sales_Contract", new { ID = 60, IsGhMortgage = 1 });
            Db.Add("Sales_Contract", new { ID = 61, IsGhMortgage = 1 });
            Db.Add("Sales_Contract", new { ID = 62, IsGhMortgage = 1 });
            Bpm.Ok(Bpm.Fire("DoCustomBusiness", "换房申请审批流程", 12, 7, Bpm.Form(), "Method=Process", "IsFinished=1"));
            Bpm.Ok(Bpm.Fire("DoCustomBusiness", "退房申请审批流程", 13, 8, Bpm.Form(), "Method=Process", "IsFinished=1"));
            Assert.Equal("== POST /icbc/contract\n{\"ContractID\":\"61\"}\n== POST /icbc/contract\n{\"ContractID\":\"62\"}\n", Db.Received());
            Db.Journaled("Text: declare @intTaskID int select @intTaskID = TaskID from BPMDB..BPMInstProcSteps*where StepID = @StepOrTaskID and ProcessName = '换房申请审批流程'*where a.TaskID = @intTaskID*| @StepOrTaskID=7");
            Db.Journaled("Text: declare @intTaskID int*ProcessName = '退房申请审批流程'*| @StepOrTaskID=8");
        }

        [Fact]
        public void RenamedContractsWithBankMortgageArePushedToICBC()
        {
            Register("更名审批流程", "PrideNex.Process.RenameApprove");
            Db.Add("Sales_Rename_BPM_Approved", new { R = "100|成功" });
            Db.Add("Sales_Rename", new { TaskID = 12, BusinessType = 1, OldBusinessID = 70, NewBusinessID = 71 });
            Db.Add("Sales_Rename", new { TaskID = 12, BusinessType = 0, OldBusinessID = 88, NewBusinessID = 89 });
            Db.Add("Sales_Contract", new { ID = 70, IsGhMortgage = 1 });
            Db.Add("Sales_Contract", new { ID = 88, IsGhMortgage = 1 });
            var r = Bpm.Fire("Approved", "更名审批流程", 12, 3, "");
            Bpm.Ok(r);
            Assert.Equal("== POST /icbc/contract\n{\"ContractID\":\"88\"}\n== POST /icbc/contract\n{\"ContractID\":\"89\"}\n", Db.Received());
            Assert.Contains("Proc: Sales_Rename_BPM_Approved | @TaskID=12", Db.Journal());

            // 最后一步结束时按步骤找任务
            Db.ResetOutside();
            Db.Add("Sales_Rename_BPM_CustomBusiness", new { R = "100|成功" });
            Db.Add("BPMInstProcSteps", new { StepID = 6, TaskID = 12, ProcessName = "更名审批流程" });
            Bpm.Ok(Bpm.Fire("DoCustomBusiness", "更名审批流程", 12, 6, Bpm.Form(), "Method=Process", "IsFinished=1"));
            Assert.Equal("== POST /icbc/contract\n{\"ContractID\":\"88\"}\n== POST /icbc/contract\n{\"ContractID\":\"89\"}\n", Db.Received());
            Db.Journaled("Text: declare @intTaskID int*ProcessName = '更名审批流程'*a.TaskID = @intTaskID and a.BusinessType = 0*| @StepOrTaskID=6");
        }

        [Fact]
        public void MeetingIsBookedInV9AndItsIdKept()
        {
            Register("会议室使用申请单", "PrideNex.Process.OA.Meeting");
            Db.Add("BPM_会议申请填报表单", new { TaskID = 12, MeetingId = 0, MeetingRoomId = 3, Topic = "周例会", MeetingTime = "2026-12-11", StartTime = "09:00", EndTime = "10:00", ContactPhone = "", Content = "", MeetingResources = "", ChargeUserID = 8, RecordUserID = 8, Participants = "", ParticipantsNames = "", OtherParticipants = "", NeedRemind = 0, RemindTime = "", 内部人数 = 5, 外部人数 = 1 });
            var r = Bpm.Fire("DoCustomBusiness", "会议室使用申请单", 12, 0, Bpm.Form("BPM_会议申请填报表单", new { TaskID = 12 }), "Method=Post", "IsFinished=0");
            Bpm.Ok(r);
            Assert.Equal("", (string)r["result"]);
            Assert.Contains("== POST /v9/oa/service\n", Db.Received());
            Assert.Contains("\"NWCode\":\"OA_MEETING_addMeeting\"", Db.Received());
            Assert.Contains("\"topic\":\"周例会\"", Db.Received());
            Assert.Contains("\"totalPerson\":6", Db.Received());
            Assert.Contains("update BPM_会议申请填报表单 set MeetingId=", Db.Journal());
        }

        [Fact]
        public void V9RefusalLeavesMeetingUnbooked()
        {
            Register("会议室使用申请单", "PrideNex.Process.OA.Meeting");
            Db.Add("BPM_会议申请填报表单", new { TaskID = 12, MeetingId = 0, MeetingRoomId = 3, Topic = "周例会", MeetingTime = "", StartTime = "", EndTime = "", ContactPhone = "", Content = "", MeetingResources = "", ChargeUserID = 8, RecordUserID = 8, Participants = "", ParticipantsNames = "", OtherParticipants = "", NeedRemind = 0, RemindTime = "", 内部人数 = 5, 外部人数 = 1 });
            OutsideServer.Refuse = true;
            var r = Bpm.Fire("DoCustomBusiness", "会议室使用申请单", 12, 0, Bpm.Form("BPM_会议申请填报表单", new { TaskID = 12 }), "Method=Post", "IsFinished=0");
            Assert.Equal("创建会议出错;", (string)r["result"]);
            Assert.DoesNotContain("set MeetingId=", Db.Journal());
        }

        [Fact]
        public void TeachingProgressIsAddedInV9()
        {
            Register("新员工369实践课程计划和总结", "PrideNex.Process.绿城物业.TeachingProgress");
            var r = Bpm.Fire("DoCustomBusiness", "新员工369实践课程计划和总结", 12, 0, Bpm.Form("BPM_带教辅导填报表单", new { 带教周期ID = 5, 申请人账号 = "zhangsan", IsHuman = 1 }), "Method=Post", "IsFinished=0");
            Bpm.Ok(r);
            Assert.Contains("== POST /v9/hr/service\n", Db.Received());
            Assert.Contains("\"NWCode\":\"HR_addTeachingProgress\"", Db.Received());
            Assert.Contains("\"teachingCycleId\":\"5\"", Db.Received());
            Assert.Contains("\"taskId\":12", Db.Received());
        }

        [Fact]
        public void SentDocumentReceiversAreGeneratedInV9()
        {
            Register("项目呈批表(发)", "PrideNex.Process.OA.InnerDocumentSend");
            Db.Add("Office_InnerDocument", new { ID = 31, TaskID = 12, MainDeliveryID = "1,2", CarbonCopyID = "3", InsideDeliveryID = "" });
            var r = Bpm.Fire("DoCustomBusiness", "项目呈批表(发)", 12, 3, Bpm.Form("Office_InnerDocument", new { StepFlag = 2 }), "Method=Process", "IsFinished=0");
            Bpm.Ok(r);
            Assert.Contains("\"NWCode\":\"OA_generateDocumentRelateUser\"", Db.Received());
            Assert.Contains("\"docID\":31", Db.Received());
            Assert.Contains("\"mainDeliveryIDs\":\"1,2\"", Db.Received());
            // V9 平台拒绝：送签失败，接收信息没有生成
            OutsideServer.Refuse = true;
            r = Bpm.Fire("DoCustomBusiness", "项目呈批表(发)", 12, 3, Bpm.Form("Office_InnerDocument", new { StepFlag = 2 }), "Method=Process", "IsFinished=0");
            Assert.Equal("生成接收信息失败。", (string)r["result"]);
        }

        [Fact]
        public void TravelApprovalIsSentToExpenseSystemWithToken()
        {
            Register("10.2.07 出差申请单", "PrideNex.Process.TravelApply");
            Db.Add("BPMInstProcSteps", new { StepID = 3, TaskID = 12, NodeName = "审批意见" });
            Db.Add("BPM_2019_出差申请单", new { TaskID = 12, Number = "CC-001", 返程日期 = "2026-12-20", 出差开始时间 = "2026-12-15", 出差结束时间 = "2026-12-20", 送审人部门ID = "D1", 送审人部门名称 = "综合部", 送审人主数据编号 = "E9", 送审人姓名 = "张三", 业务板块 = "物业" });
            var r = Bpm.Fire("StepApproved", "10.2.07 出差申请单", 12, 3, "");
            Bpm.Ok(r);
            Assert.Contains("== POST /expense/token\ngrant_type=client_credential&appid=pridenex&secret=pridenex-secret", Db.Received());
            Assert.Contains("== POST /expense/service\n", Db.Received());
            Assert.Contains("\"applyId\": \"CC-001\"", Db.Received());
            Assert.Contains("\"version\": \"1.0\"", Db.Received());
            Assert.Contains("发送审批结果返回信息", Db.Journal());
            Assert.Contains("from BPMDB..BPM_2019_出差申请单 as a", Db.Journal());

            OutsideServer.Refuse = true;
            r = Bpm.Fire("StepApproved", "10.2.07 出差申请单", 12, 3, "");
            Assert.False((bool)r["ok"]);
            Assert.Contains("获取费控系统令牌失败：外部系统拒绝：/expense/token", (string)r["message"]);
        }

        [Fact]
        public void ArchiveLendingIsConfirmedToArchiveSystem()
        {
            Register("02.02.10 档案利用流程", "PrideNex.Process.FileUse");
            Db.Add("BPMInstProcSteps", new { StepID = 3, TaskID = 12, NodeName = "档案外借确认" });
            string form = Bpm.Form("BPM_2017_020210档案利用流程", new { HasEntity = 0, 金额 = 15, uuid = "U-7", 是否需要领导审批 = 0, 是否批准 = 0 });
            var r = Bpm.Fire("BeforeStepApproved", "02.02.10 档案利用流程", 12, 3, form, "Method=Process");
            Bpm.Ok(r);
            Assert.True((bool)r["result"]);
            Assert.Contains("== POST /archive/token\nclient_id=pridenex&client_secret=pridenex-secret&grant_type=client_credentials", Db.Received());
            Assert.Contains("\"serviceCode\":\"NSOA001\"", Db.Received());
            Assert.Contains("\"uuid\":\"U-7\",\n\"pass\":\"1\"", Db.Received());
            Assert.Contains("\"serviceCode\":\"NSOA005\"", Db.Received());
            Assert.Contains("set BorrowStatus=1 where UseType=4 and TaskID=12", Db.Journal());

            OutsideServer.Refuse = true;
            r = Bpm.Fire("BeforeStepApproved", "02.02.10 档案利用流程", 12, 3, form, "Method=Process");
            Assert.False((bool)r["ok"]);
            Assert.Contains("未获取到档案系统授权令牌", (string)r["message"]);
        }

        [Fact]
        public void SignedContractWithBankMortgageIsPushedToICBC()
        {
            Register("签约审批流程", "PrideNex.Process.ContractApprove");
            Db.Add("Sales_ContractApprove_BPM_Approved", new { R = "100|成功" });
            Db.Add("Sales_ContractApprove", new { TaskID = 12, ContractID = 88 });
            Db.Add("Sales_Contract", new { ID = 88, IsGhMortgage = 1 });
            var r = Bpm.Fire("Approved", "签约审批流程", 12, 3, "");
            Bpm.Ok(r);
            Assert.Contains("== POST /icbc/contract\n{\"ContractID\":\"88\"}", Db.Received());
            Assert.Contains("Proc: Sales_ContractApprove_BPM_Approved | @TaskID=12", Db.Journal());

            // 银行拒绝时处理程序照常应答（其错误被忽略）
            OutsideServer.Refuse = true;
            var refused = Bpm.Fire("Approved", "签约审批流程", 12, 3, "");
            Assert.Equal((string)r["result"], (string)refused["result"]);
        }
    }
}
