using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PrideNex.Tests
{
    /// <summary>
    /// 流程处理类（按路径排序的前一半，及其余几个结束时的节点自定义方法）：经 BPM 服务触发主事件，查数据库替身日志或应答
    /// </summary>
    public partial class HandlerTests
    {
        private const int TaskID = 12;
        /// <summary>存储过程模板的参数（任务 12 在步骤 3 结束，会话用户 8）</summary>
        private const string SP = " | @TaskID=12; @StepID=3; @IsSaved=0; @IsFinished=1; @UserID=8";

        public HandlerTests()
        {
            Db.Reset();
        }

        /// <summary>任务 12 在步骤 3 结束时的节点自定义方法</summary>
        private static JObject Finish(string process, string form)
        {
            return Bpm.Fire("DoCustomBusiness", process, TaskID, 3, Bpm.Form(form), "fromBPM=true", "Method=Post", "isSaved=0", "IsFinished=1");
        }

        private static void Refused(JObject r, string message)
        {
            Assert.False((bool)r["ok"], "未拒绝：" + r);
            Assert.Equal(message, (string)r["message"]);
        }

        /// <summary>日志中有一行含 pattern 以 "*" 分开的全部片段（Hashtable 传参时参数次序不定）</summary>
        private static void JournaledInAnyOrder(string pattern)
        {
            string journal = Db.Journal();
            string[] parts = pattern.Split('*');
            Assert.True(journal.Split('\n').Any(l => parts.All(l.Contains)), "日志中没有 " + pattern + "\n" + journal);
        }

        [Theory]
        [InlineData("项目信息数据修改申批表", "", "Proc: CRM_HouseRight_Audit | @TaskID=12; @UAccount=; @UserID=8")]
        [InlineData("应收款调整流程", "", "Proc: Wygl_ShouldChargeModify_BPM_CustomBusiness" + SP)]
        [InlineData("房间收费导入确认流程", "", "Proc: Wygl_ChargeHouseProcess_BPM_CustomBusiness" + SP)]
        [InlineData("发薪银行卡审批流程", "BPM_YJL_发薪银行卡审批表", "Proc: HR_BMP_BankAccount2BPM | @TaskID=12; @StepID=3; @BusinessCode=1025; @Status=1; @UserID=8")]
        [InlineData("出差申请单审批", "", "Proc: HR_BPM_GoOutApproval | @TaskID=12; @StepID=3; @UserID=8")]
        [InlineData("物料申购报销流程", "", "Proc: BPM_Budget_ApplyBuyBill_Purchase_ExpenseReport | @task_id=12; @action=1; @UserID=8")]
        [InlineData("员工考核流程", "", "Proc: HR_BPM_UserAssess | @TaskID=12; @StepID=3; @UserID=8")]
        [InlineData("员工部门调整流程", "", "Proc: HR_BPM_UserDepartmentAction*@TaskID=12*@StepID=3*@Status=1*@UserID=8")]
        [InlineData("购房特殊折扣转让流程", "", "Proc: UserPoint_DiscountTransfer_BPM_CustomBusiness" + SP)]
        [InlineData("认筹审批流程", "", "Proc: Sales_SmallReserveApprove_BPM_CustomBusiness" + SP)]
        [InlineData("资产流程", "", "Proc: Asset_BPM_Business2BPM*@TaskID=12*@StepID=3*@Status=1*@UserID=8")]
        [InlineData("换墓流程", "", "Proc: Sales_ChangeTomb_BPM_CustomBusiness" + SP)]
        [InlineData("更换电话流程", "", "Proc: changePhone_BPM*@TaskID=12*@UserID=8")]
        [InlineData("工程项目保修责任完结审批表", "BPM_工程项目保修责任完结审批表/合同编号=HT01", "Proc: BPM_ThirdContract_SetProcessStatus | @ProcessStatus=2; @ContractCode=HT01")]
        [InlineData("TR流程", "", "Proc: HR_BMP_Business2BPMForTR*@TaskID=12*@StepID=3*@Status=1*@UserID=8")]
        [InlineData("固定资产报批", "", "Proc: Asset_AssetsBatchOperate | @TaskID=12")]
        [InlineData("固定资产转移", "", "Proc: Asset_AssetsBatchOperate | @TaskID=12; @SubjectCode=6012")]
        [InlineData("购房特殊折扣使用确认流程", "", "Proc: UserPoint_DiscountUseConfirm_BPM_CustomBusiness" + SP)]
        [InlineData("落葬流程", "", "Proc: EngineeringManagement_Bury_BPM_CustomBusiness" + SP)]
        [InlineData("督查督办申请调整流程", "", "Proc: Sales_InspectionApply_BPM_CustomBusiness" + SP)]
        [InlineData("督查督办销项流程", "", "Proc: Sales_InspectionClosed_BPM_CustomBusiness" + SP)]
        [InlineData("岗位发布流程", "", "Proc: HR_BPM_JOBPostPublish*@TaskID=12*@UserID=8")]
        [InlineData("应收款延期审批流程", "", "Proc: Sales_ShouldChargeDelayApprove_BPM_CustomBusiness" + SP)]
        [InlineData("出租合同审批单", "", "Proc: Rent_LeaseContract_BPM_CustomBusiness" + SP)]
        [InlineData("报损单审批流程", "BPM_报损单审批流程/RecordID=5", "update SH_StoreHouseBill set IsCheck=@Status,CheckDate=getdate(),CheckUserID=@UserID*where ID=@RecordID; | @Status=1; @RecordID=5")]
        [InlineData("工作清单流程", "", "Proc: HR_BPM_UserWorkList*@TaskID=12*@UserID=8")]
        [InlineData("OA账号重置流程", "", "Proc: HR_BPM_OAReset*@TaskID=12*@Status=1*@UserID=8")]
        [InlineData("包租合同流程审批单", "", "Proc: Rent_CharterContract_BPM_CustomBusiness" + SP)]
        [InlineData("佣金确认单", "", "Proc: Sales_CommissionApprove_BPM_CustomBusiness" + SP)]
        [InlineData("项目拓展审批流程", "BPM_ProjectExpandApproval/ProjectID=5", "update ProjectExpand_Recommend set RecStatus='PASS' where RecID = @RecID | @RecID=5")]
        [InlineData("供方(合同)评审表", "BPM_YJ_供方合同评审流程/新供方单位名称=安居建材/联系人=李四/联系电话=0571-1/评审类型=1", "insert into CRM_PurveyCompany (CompanyName,Linkman,Phone)*| @CompanyName=安居建材; @Linkman=李四; @Phone=0571-1")]
        [InlineData("奖惩流程", "", "Proc: HR_BPM_Punishments*@TaskID=12*@StepID=3*@Status=1*@UserID=8")]
        [InlineData("退认购审批流程", "", "Proc: Sales_ReserveUndoApprove_BPM_CustomBusiness" + SP)]
        [InlineData("退认筹审批流程", "", "Proc: Sales_SmallReserveQuitApprove_BPM_CustomBusiness" + SP)]
        [InlineData("墓位施工流程", "", "Proc: CustomerService_TombConstruction_BPM_CustomBusiness" + SP)]
        [InlineData("墓型施工流程", "", "Proc: EngineeringManagement_TombPatternConstruction_BPM_CustomBusiness" + SP)]
        [InlineData("决策数据填报审批流程", "", "Text: update BPM_Decision_DataFillIn set ItemStatus=2 where TaskID = 12")]
        public void FinishedTaskRunsItsBusiness(string process, string form, string expected)
        {
            Bpm.Ok(Finish(process, form));
            JournaledInAnyOrder(expected);
        }

        [Theory]
        [InlineData("离职流程", "1006")]
        [InlineData("请假单流程", "1011")]
        [InlineData("薪资调整流程", "1005")]
        public void HRCallbackApprovedRunsItsBusinessCode(string process, string businessCode)
        {
            JObject r = Bpm.Fire("Approved", process, TaskID, 3, "{\"taskid\":12,\"stepid\":\"3\"}");
            Bpm.Ok(r);
            Assert.Equal("0000", (string)r["RCode"]);
            JournaledInAnyOrder("Proc: HR_BMP_Business2BPM | @TaskID=12; @StepID=3; @BusinessCode=" + businessCode + "; @Status=1; @UserID=8");
        }

        [Theory]
        [InlineData("离职流程")]
        [InlineData("请假单流程")]
        [InlineData("薪资调整流程")]
        public void HRCallbackApprovedReportsProcRefusal(string process)
        {
            Db.Add("HR_BMP_Business2BPM", new { Result = "-1|人事档案已锁定" });
            JObject r = Bpm.Fire("Approved", process, TaskID, 3, "{\"taskid\":12,\"stepid\":\"3\"}");
            Assert.Equal("-1", (string)r["RCode"]);
            Assert.Equal("人事档案已锁定", (string)r["RMsg"]);
        }

        [Fact]
        public void OAReset_FinishedReportsProcRefusal()
        {
            Db.Add("HR_BPM_OAReset", new { Result = "-1|OA账号不存在" });
            Refused(Finish("OA账号重置流程", ""), "OA账号不存在");
        }

        [Fact]
        public void UserQingjia_BeforePostRefusesLeaveEndingBeforeItStarts()
        {
            Db.Add("System_Users", new { UserID = 30, Account = "zhang" });
            JObject r = Bpm.Fire("BeforePost", "请假单流程", TaskID, 3, "{\"taskid\":12,\"stepid\":\"3\",\"BPM_请假单\":{\"请假人UserID\":\"30\",\"请假人Account\":\"zhang\",\"开始日期\":\"2026-05-03\",\"结束日期\":\"2026-05-01\"}}");
            Bpm.Ok(r);
            Assert.Equal("-100", (string)r["RCode"]);
            Assert.Equal("开始时间不能大于结束时间!", (string)r["RMsg"]);
        }

        [Theory]
        [InlineData("备案审批流程", "BCRM_Sales_ContractInfo", "请先删除对应的合同管理信息!")]
        [InlineData("07.02.01 项目退出", "BCRM_Project_QuitInfo", "请先删除对应的退出记录!")]
        public void DeleteIsRefusedWhileBusinessRecordExists(string process, string table, string message)
        {
            Db.Add(table, new { DelState = 0, TaskID });
            Refused(Bpm.Fire("BeforeDelete", process, TaskID, 3, "", "fromBPM=true"), message);
        }

        [Theory]
        [InlineData("DoCustomBusiness", "工程项目保修责任完结审批表", "BPM_工程项目保修责任完结审批表", "合同编号为空！")]
        [InlineData("DoCustomBusiness", "固定资产转移申请流程", "", "找不到需转移的资产信息")]
        [InlineData("BeforeStepApproved", "发薪银行卡审批流程", "BPM_YJL_发薪银行卡审批表", "员工不存在，请重新选择！")]
        [InlineData("BeforeAbort", "房间收费导入确认流程", "", "该流程不能撤销，要作废流程请使用删除功能！")]
        public void EventIsRefusedWithItsMessage(string eventName, string process, string form, string message)
        {
            Refused(Bpm.Fire(eventName, process, TaskID, 3, Bpm.Form(form), "fromBPM=true", "Method=Post", "isSaved=0", "IsFinished=1"), message);
        }

        [Fact]
        public void ShouldChargeModify_BatchApprovalIsRefusedAtFilingStep()
        {
            // 批量同意不带表单（doc 为 null）
            Db.Add("BPMInstProcSteps", new { StepID = 3, NodeName = "主责部门备案归档" });
            Refused(Bpm.Fire("BeforeStepApproved", "应收款调整流程", TaskID, 3, "", "isBatchApproved=true"), "应收款调整流程-主责部门备案归档步骤不能使用批量同意功能！");
        }

        [Fact]
        public void BudgetExpenseReportPurchase_FixedAssetPurchaseIsLeftAlone()
        {
            Db.Add("BPM_标准_物料申购审核", new { TaskID, 采购级别 = "固定资产申购" });
            Bpm.Ok(Finish("物料申购报销流程", ""));
            Assert.DoesNotContain("Proc: BPM_Budget_ApplyBuyBill_Purchase_ExpenseReport", Db.Journal());
        }

        [Fact]
        public void UserDepartmentAction_FinishedTaskCannotBeDeleted()
        {
            Db.Add("BPMInstTasks", new { TaskID, State = "Approved" });
            JObject r = Bpm.Fire("BeforeDelete", "员工部门调整流程", TaskID, 3, "", "fromBPM=true");
            Bpm.Ok(r);
            Assert.False((bool)r["result"]);
        }

        [Fact]
        public void DiscountUseConfirm_PostRefusesCouponUsedAboveItsBalance()
        {
            Db.Add("Sales_Coupons", new { ID = 7, CanUseAmount = 100 });
            JObject r = Bpm.Fire("BeforeStepApproved", "购房特殊折扣使用确认流程", TaskID, 3,
                Bpm.Form("Sales_BPM_CouponsUseDetail/CouponsID=7/CouponsNo=Q001/UserName=王五/SendCompany=销售公司/UsedAmount=500"), "Method=Post");
            Refused(r, "优惠券：[Q001]的[使用金额]大于[可用余额]，请检查！");
        }

        [Fact]
        public void PunchRetroactiveAdjustment_FinishedRegeneratesTheMonthsAttendance()
        {
            Db.Add("HR_WorkCheck_Reset", new { ID = 1, TaskID, UserID = 30, CheckMonth = 202605, BeginDate = "2026-05-01", EndDate = "2026-05-31" });
            Bpm.Ok(Finish("打卡补签调整流程", ""));
            JournaledInAnyOrder("Proc: HR_BPM_PunchRetroactiveAdjustment | @TaskID=12; @UserID=8");
            JournaledInAnyOrder("EXEC HR_WorkCheck_Express*| @UserID=30; @Month=2026-5; @LoadBegin=2026-05-01; @LoadEnd=2026-05-31; @CreateUserID=8; @ID=1");
        }

        [Fact]
        public void MaterialApplyUser_FinishedChecksTheStoreHouseBill()
        {
            Db.Add("BPM_物品领用单的流程", new { TaskID, storeHouseBillID = 77 });
            Bpm.Ok(Finish("物品领用单的流程", ""));
            JournaledInAnyOrder("UPDATE SH_StoreHouseBill SET TaskCheckStatus=2,TaskID='12',IsCheck=1,CheckUserID='8',CheckDate=GETDATE() WHERE ID=77");
        }

        [Fact]
        public void AssetsApplyAdd_FinishedBooksTheAssets()
        {
            Db.Add("BPM_固定资产审批流程子表", new
            {
                TaskID, 编号 = "ZC-001", 品名 = "笔记本电脑", 分类 = 3, 规格型号 = "T14", 单价 = 6000, 购买数量 = 2, 属性 = 1, TypeID = 1, 品牌 = "联想",
                备注 = "", 资产来源 = "采购", 申购时间 = "2026-12-01", 通过时间 = "2026-12-02", 入账时间 = "2026-12-03", 管理公司 = "", 管理公司名称 = "",
                净残值率 = 5, 预计使用期间数 = 36, UserID = 8, DepartmentID = 4, NumRemark = "", 请示内容 = ""
            });
            Bpm.Ok(Finish("固定资产审批单", ""));
            JournaledInAnyOrder("insert into Assets_AssetsInfo(AssetsID,AssetsName*@r0_AssetsName=笔记本电脑;*@r0_AssetsID0=ZC-001; @r0_AssetsID1=ZC-001-1");
        }

        [Fact]
        public void AssetsTransfer_FinishedMovesTheAssetToTheReceivingDepartment()
        {
            Db.Add("BPM_固定资产转移审批流程", new { TaskID, 调出部门 = "工程部", 调入部门 = "客服部", 调入部门_ID = "ObtelixOU://5-客服部", 变动流水 = 9, 当前净值 = 800 });
            Bpm.Ok(Finish("固定资产转移申请流程", ""));
            JournaledInAnyOrder("update Assets_AssetsInfo set ManageDepartmentID=5,DepreciateSum=800 where ID=9*values(9,6012,1,getdate(),8,getdate(),8,'工程部 转移到 客服部','12')");
        }

        [Fact]
        public void AssetsChangeOwner_ApplicantConfirmationMovesTheAsset()
        {
            Db.Add("BPMInstProcSteps", new { StepID = 3, TaskID, NodeName = "发起人确认" });
            Db.Add("BPM_ZTWY_资产调拨审批单", new { TaskID, 调出部门 = "工程部", 调入部门 = "客服部", 调入部门_ID = "ObtelixOU://5-客服部", 使用人 = "王五", 存放地点 = "3号楼", 情况说明 = "调拨", 领用人_Account = "ly31", 领用日期 = "2026-12-01", 保管人_Account = "bg33", 资产编号 = "ZC-9\n" });
            Db.Add("Assets_AssetsInfo", new { ID = 8, AssetsID = "ZC-8", DepartmentID = 7, ManagerUserID = 34 });
            Db.Add("Assets_AssetsInfo", new { ID = 9, AssetsID = "ZC-9", DepartmentID = 4, ManagerUserID = 32 });
            Db.Add("System_Users", new { UserID = 31, Account = "ly31" });
            Db.Add("System_Users", new { UserID = 33, Account = "bg33" });
            JObject r = Bpm.Fire("BeforeStepApproved", "资产调拨审批单", TaskID, 3, Bpm.Form(""), "Method=Process");
            Bpm.Ok(r);
            JournaledInAnyOrder("update Assets_AssetsInfo set Place=@Place, ManagerUserID=31 ,DepartmentID=@DepartmentID where ID=9*values(@OrgDepartmentID,32,@DepartmentID,31,33,9,6003*@Place=3号楼; @DepartmentID=5; @OrgDepartmentID=4");
        }

        [Fact]
        public void Proxy_ForwardsTheEventToTheBusinessApi()
        {
            // 业务接口在外部系统替身上（地址 System_ParamValue 100808/1）
            Db.ResetOutside();
            JObject r = Bpm.Fire("Reject", "业务代理流程", TaskID, 3, "", "fromBPM=true");
            Bpm.Ok(r);
            Assert.Equal("", (string)r["result"]);
            string request = Db.Received();
            Assert.Contains("== POST /proxy", request);
            Assert.Contains("\"ActionName\":\"Reject\"", request);
            Assert.Contains("\"TaskID\":12", request);
            Assert.Contains("\"ProcessName\":\"业务代理流程\"", request);
        }
    }
}
