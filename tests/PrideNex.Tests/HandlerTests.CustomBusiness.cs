using Newtonsoft.Json.Linq;
using Xunit;

namespace PrideNex.Tests
{
    /// <summary>
    /// 流程处理类：经 BPM 服务触发主事件，查数据库替身日志或应答
    /// </summary>
    public partial class HandlerTests
    {
        /// <summary>分区库 2（与主库同一替身，连接串不同）：Data Source=127.0.0.1,1433;AttachDbFilename=App_Data;Workstation ID=App_Data/erp.journal;Initial Catalog=ERP2（已加密）</summary>
        private const string SubConn2 = "9cAx2iqZS+NFu0o/y0yC3VUecDpmTwE3SN0HoigHoAEsSmzsXj3VTP6xN2A+6JFAvvGk+UpCESWq+YYfEluAB5XxTEjKJQfrzHvWTxInpTbHkFoHG4mbnrS8mY8PktANM+KeF4eDga4WxMuWrBy2Yg==";

        /// <summary>节点自定义方法：stepId 0 为发起（未完成），否则为流程结束的步骤</summary>
        private static JObject Custom(string process, int stepId, string form)
        {
            return Bpm.Fire("DoCustomBusiness", process, TaskID, stepId, Bpm.Form(form), "fromBPM=true", "isSaved=0", "IsFinished=" + (stepId == 0 ? "0" : "1"));
        }

        [Theory]
        [InlineData("分子公司督导流程", 3, "BPM_分子公司督导流程/RecordID=5", "update Quality_QualityRecord set SubmitState=2,CheckTaskID=12*where ID=5")]
        [InlineData("品质督导流程", 3, "BPM_检查记录及整改要求流程/RecordID=5", "update Quality_QualityRecord set SubmitState=2,CheckTaskID=12*where ID=5")]
        [InlineData("整改结果及结果复查申报流程", 3, "BPM_整改结果及结果复查流程/RecordID=5/IsPass=1", "update Quality_QualityRecord set ReviewState=2,ReviewTaskID=12,ResultIsPass=1*where ID=5")]
        [InlineData("退墓流程", 3, "", "Proc: Sales_QuitTomb_BPM_CustomBusiness | @TaskID=12; @StepID=3; @IsSaved=0; @IsFinished=1; @UserID=8")]
        [InlineData("退租流程", 3, "", "Proc: Wygl_RentStopProcess_BPM_CustomBusiness | @TaskID=12; @StepID=3; @IsSaved=0; @IsFinished=1; @UserID=8")]
        [InlineData("押金退还流转单", 3, "", "Proc: Rent_ReturnDeposit_BPM_CustomBusiness | @TaskID=12; @StepID=3; @IsSaved=0; @IsFinished=1; @UserID=8")]
        [InlineData("入住流程", 3, "", "Proc: Wygl_ResidentProcess_BPM_CustomBusiness | @TaskID=12; @StepID=3; @IsSaved=0; @IsFinished=1; @UserID=8")]
        [InlineData("薪酬批量调整流程", 3, "BPM_薪酬批量调整表/GUID=g1/生效时间=2026-07-01", "Proc: HR_BPM_SalaryBatchAdjust | @TaskID=12; @StepID=3; @Status=1; @UserID=8")]
        [InlineData("薪酬统计月度绩效填报分析流程", 3, "", "FROM BPM_绩效月度填报表 WITH(NOLOCK) WHERE TaskID=@TaskID Update HR_SalaryMonthAssessFill Set TaskID=@TaskID*| @TaskID=12")]
        [InlineData("薪酬月度填报流程", 3, "", "FROM BPM_薪酬月度填报表 WITH(NOLOCK) WHERE TaskID=@TaskID Update HR_SalaryMonthFill Set TaskID=@TaskID*| @TaskID=12")]
        [InlineData("薪酬合伙人业绩提成流程", 3, "", "FROM BPM_SalaryPartnershipIncome WITH(NOLOCK) WHERE TaskID=@TaskID Update HR_SalaryPartnershipIncome Set TaskID=@TaskID*| @TaskID=12")]
        [InlineData("自助授权新增流程", 3, "", "Proc: Proc_EmployeeSelfService | @OpUserID=8; @TaskID=12; @Action=0")]
        [InlineData("部门定编调整", 3, "", "Proc: HR_BPM_DepPersonSet | @TaskID=12; @UserID=8")]
        [InlineData("调班审批流程", 3, "", "Proc: HR_BPM_UserWorkClassAdjust | @TaskID=12; @StepID=3; @UserID=8; @Status=1")]
        [InlineData("设施设备维保计划审核流程", 0, "BPM_LC_设施设备维保计划审核/PlanID=7", "update Wygl_Equip_MaintainPlanPrimary set IsAudit=2,CheckTaskID=12*where ID=7")]
        [InlineData("项目销售日报流程", 3, "", "Proc: Sales_SalesDailyReport_BPM_CustomBusiness | @TaskID=12; @StepID=3; @IsSaved=0; @IsFinished=1; @UserID=8")]
        [InlineData("工单投诉上报审批流程单", 3, "", "Proc: SR_BPM_ServiceComplaint_Business | @TaskID=12; @StepID=3; @IsSaved=0; @IsFinished=1; @UserID=8")]
        [InlineData("工单暂缓审批流程单", 3, "", "Proc: SR_BPM_ServiceReprieve_Business | @TaskID=12; @StepID=3; @IsSaved=0; @IsFinished=1; @UserID=8")]
        [InlineData("业务处理单", 3, "", "Proc: Rent_BusinessProcess_BPM_CustomBusiness | @TaskID=12; @StepID=3; @IsSaved=0; @IsFinished=1; @UserID=8")]
        [InlineData("出租流程", 3, "", "Proc: Wygl_RentProcess_BPM_CustomBusiness | @TaskID=12; @StepID=3; @IsSaved=0; @IsFinished=1; @UserID=8")]
        [InlineData("非销售员佣金申请结算单", 3, "", "Proc: Rent_NoSalesCommission_BPM_CustomBusiness | @TaskID=12; @StepID=3; @IsSaved=0; @IsFinished=1; @UserID=8")]
        [InlineData("年度评价填报流程", 3, "", "Proc: HR_BPM_YearEvaluationFill | @TaskID=12; @StepID=3; @Status=1; @UserID=8")]
        [InlineData("装修结束流程", 3, "", "Proc: Wygl_FitmentEndProcess_BPM_CustomBusiness | @TaskID=12; @StepID=3; @IsSaved=0; @IsFinished=1; @UserID=8")]
        [InlineData("房产转让流程", 3, "", "Proc: Wygl_TranstrateProcess_BPM_CustomBusiness | @TaskID=12; @StepID=3; @IsSaved=0; @IsFinished=1; @UserID=8")]
        [InlineData("认购审批流程", 3, "", "Proc: Sales_ReserveApprove_BPM_CustomBusiness | @TaskID=12; @StepID=3; @IsSaved=0; @IsFinished=1; @UserID=8")]
        [InlineData("合同变更审批流程", 3, "", "Proc: Sales_ContractAlterApprove_BPM_CustomBusiness | @TaskID=12; @StepID=3; @IsSaved=0; @IsFinished=1; @UserID=8")]
        [InlineData("装修补充流程", 3, "", "Proc: Wygl_FitmentSupplyProcess_BPM_CustomBusiness | @TaskID=12; @StepID=3; @IsSaved=0; @IsFinished=1; @UserID=8")]
        [InlineData("定编批量调整流程", 3, "", "Proc: HR_BPM_FixPersonBatchAdjust | @TaskID=12; @StepID=3; @Status=1; @UserID=8")]
        [InlineData("薪资汇总流程", 3, "", "Proc: HR_BPM_SalaryTotalAction*@TaskID=12")]
        [InlineData("销售员佣金申请结算单", 3, "", "Proc: Rent_SalesCommission_BPM_CustomBusiness | @TaskID=12; @StepID=3; @IsSaved=0; @IsFinished=1; @UserID=8")]
        [InlineData("考核流程", 3, "", "Proc: HR_BMP_Business2BPMForAssess*@TaskID=12")]
        [InlineData("延期签约审批流程", 3, "", "Proc: Sales_ReserveDelaySignApprove_BPM_CustomBusiness | @TaskID=12; @StepID=3; @IsSaved=0; @IsFinished=1; @UserID=8")]
        public void CustomBusinessWritesItsBusiness(string process, int stepId, string form, string expected)
        {
            Bpm.Ok(Custom(process, stepId, form));
            Db.Journaled(expected);
        }

        [Theory]
        [InlineData("项目级短信审批流程", "BPM_项目级短信审批流程")]
        [InlineData("地区级短信审批流程", "BPM_地区级短信审批流程")]
        [InlineData("集团级短信审批流程", "BPM_集团级短信审批流程")]
        public void MessageSend_FinishedMarksMessageGroupApprovedInMainDb(string process, string table)
        {
            Db.Add("System_ParamValue", new { ParamTypeID = 90100585, ParamValueID = 1, ParamValueName = "主库", ParamValue = Db.MainConn });
            Bpm.Ok(Custom(process, 3, table + "/MessageGroupCode=MG01/DBAccessID=1"));
            Db.Journaled("UPDATE CRM_MessageGroup SET MessageGroupStatus=2 WHERE MessageGroupCode=@MessageCode*| @MessageCode=MG01");
        }

        [Fact]
        public void RemittingBankRefund_StartMarksRefundDetailsInBusinessDb()
        {
            Db.Add("BPM_银行托收退款审批流程", new { TaskID, DBID = 2, BatNo = "B01" });
            Db.Add("BPM_银行托收退款审批流程明细", new { TaskID, Sn = 3 });
            Db.Add("BPM_银行托收退款审批流程明细", new { TaskID = 13, Sn = 4 });
            Db.Add("Wygl_System_SubConnConfig", new { ConnString = SubConn2, DBID = 2 });
            Bpm.Ok(Custom("通联退款审批流程", 0, ""));
            Db.Journaled("update a set a.TaskID=12 from*Wygl_Charge_KftRemittingBankDetail*a.Lstno=3 | @BatNo=B01");
        }

        [Fact]
        public void OperatorApproval_ApprovedMergesDepartmentsAndRoles()
        {
            Db.Add("BPM_操作员权限审批单", new { TaskID, 申请人UserID = 30, 管理部门 = "5,7", 角色id = "2", 是否清空密码 = "0" });
            // 读 select ManageDepartmentsID ... 的第一列：种子中它不在第一列
            Db.Add("system_userpermission", new { UserID = 31, ManageDepartmentsID = "9" });
            Db.Add("system_userpermission", new { UserID = 30, ManageDepartmentsID = "3,5" });
            Bpm.Ok(Bpm.Fire("Approved", "操作员权限审批单", TaskID, 3, ""));
            Db.Journaled("update System_UserPermission set ManageDepartmentsID = @ManageDepartmentsID where UserID = @UserID | @UserID=30; @ManageDepartmentsID=3,5,7");
            Db.Journaled("insert into System_RoleUser*| @UserID=30; @RoleID=2");
        }

        [Fact]
        public void SalaryBatchAdjust_WellUserFormCountsPersonsAndRunsItsProc()
        {
            Db.Add("HR_SalaryUserWellFill", new { TaskID, GUID = "g1", UserID = 30 });
            Db.Add("HR_SalaryUserWellFill", new { TaskID, GUID = "g1", UserID = 31 });
            var r = Bpm.Fire("DoCustomBusiness", "社保公积金增减员审批流程", TaskID, 3, Bpm.Form("BPM_社保公积金增减员审批流程/GUID=g1/StartDate=2026-07-01"), "IsFinished=0");
            Bpm.Ok(r);
            Db.Journaled("UPDATE BPM_社保公积金增减员审批流程 SET AuditCount='2' WHERE [GUID]=@GUID | @GUID=g1");
            Db.Journaled("Proc: HR_BPM_WellUserBatchAdjust | @TaskID=12; @StepID=3; @Status=0; @UserID=8; @GUID=g1; @StartDate=2026-07-01");
        }

        [Fact]
        public void EmployeeSelfServiceEdit_FinishedRunsProcAndClearsOldHousesInPartitions()
        {
            Db.Add("System_ParamValue", new { ParamTypeID = 90100585, ParamValueID = 2, ParamValueName = "分区库2", ParamValue = SubConn2 });
            Db.Add("BPM_自助授权修改流程", new { DraftUserID = 30, TaskID, NewHouseIds = "101,102, 104,x" });
            // 新房产 101、102 在分区库 2，104 在主库（分区 1，不另授权）；103 不在表单中
            Db.Add("CRM_HouseInfo", new { ID = 101, DBID = 2, SubHouseID = 5001 });
            Db.Add("CRM_HouseInfo", new { ID = 102, DBID = 2, SubHouseID = 5002 });
            Db.Add("CRM_HouseInfo", new { ID = 103, DBID = 2, SubHouseID = 5003 });
            Db.Add("CRM_HouseInfo", new { ID = 104, DBID = 1, SubHouseID = 5004 });
            Bpm.Ok(Custom("自助授权修改流程", 3, ""));
            Db.Journaled("Proc: Proc_EmployeeSelfService | @OpUserID=8; @TaskID=12; @Action=1");
            Db.Journaled("DELETE CRM_OperatorHouse WHERE OperatorCode = @DraftUserID | @DraftUserID=30");
            Db.Journaled("DECLARE @HouseIDs VARCHAR(500) select C.DBID,C.SubHouseID,P.ParamValue from CRM_HouseInfo C*WHERE C.ID IN (101,102,104)");
            Db.Journaled("Proc: Proc_EmployeeSelfService_SubDB | @DraftUserID=30; @NewHouseIds=5001,5002");
            Assert.DoesNotContain("5003", Db.Journal());
            Assert.DoesNotContain("5004", Db.Journal());
        }

        [Fact]
        public void ConsultAndSuggest_StartTextsTheResponsibleUser()
        {
            Db.Add("System_Users", new { UserID = 30, Account = "zhang", MobilePhone = "13900000001" });
            Bpm.Ok(Bpm.Fire("DoCustomBusiness", "咨询建议单", 12, 0, Bpm.Form("BPM_AdviceForm", new { MainDepartmentFullName = "zhang", Title = "电梯故障" }), "Method=Post", "isSaved=0", "IsFinished=0"));
            Db.Journaled("INSERT INTO System_SendMobile*| @Mobile=13900000001; @Content=电梯故障，请您及时处理！");
        }

        [Fact]
        public void ComplaintDeal_AtReviewStepTextsResponsibleUser()
        {
            // “投诉处理流程”登记为 CallCenterWorkflow（ComplaintDeal 停用），这里另起流程名
            Db.Add("WF_Business2BPM", new { ID = 9201, BusinessCode = 1009, BPMName = "投诉处理流程(短信)", DllName = "PrideNex", FullClassName = "PrideNex.Process.ComplaintDeal", Status = 0 });
            Db.Add("BPMInstProcSteps", new { StepID = 3, TaskID, NodeName = "流程审核" });
            Db.Add("System_Users", new { UserID = 31, Account = "kf01", MobilePhone = "13800000001" });
            Bpm.Ok(Custom("投诉处理流程(短信)", 3, "BPM_投诉处理单/主责部门全称=kf01/CustomerRoomName=1-101/ContactName=王先生/ContactPhone=13900000000"));
            Db.Journaled("INSERT INTO System_SendMobile*| @Mobile=13800000001; @Content=1-101投诉处理单已发至您OA，请您注意查收。客户王先生联系电话：13900000000");
        }

        [Fact]
        public void MaterialBuyPay_FinishedMarksStoreHouseBillPaid()
        {
            Db.Add("SH_StoreHouseBill", new { ID = 5, TaskID, IsPay = 0 });
            Db.Add("SH_StoreHouseBill", new { ID = 6, TaskID, IsPay = 0 });
            Bpm.Ok(Custom("采购付款流程", 3, "BPM_MaterialBuyPay/BillIds=5,6"));
            Db.Journaled("UPDATE SH_StoreHouseBill set IsPay=1,CheckDate=GETDATE(),CheckUserID=@UserID where ID in(5,6)*| @ID=5,6; @UserID=8");
            Db.Journaled("Write: UPDATE SH_StoreHouseBill (2) | @IsPay=1");
        }

        [Theory]
        [InlineData(1, 2)]
        [InlineData(0, 1)]
        public void MaterialBuyPay_ApprovedSetsTheBillsSettlement(int secondSettled, int expected)
        {
            // 明细都已结算：2；部分结算：1（没有待决算的明细，不调预算接口）
            Db.Add("SH_StoreHouseBill", new { ID = 5, TaskID, IsPay = 0, IsSettlement = 0 });
            Db.Add("SH_StoreHouseBillDetail", new { ID = 51, StoreHouseBillID = 5, IsSettlement = 1 });
            Db.Add("SH_StoreHouseBillDetail", new { ID = 52, StoreHouseBillID = 5, IsSettlement = secondSettled });
            Bpm.Ok(Bpm.Fire("Approved", "采购付款流程", TaskID, 3, ""));
            Db.Journaled("Write: UPDATE SH_StoreHouseBill (1) | @IsSettlement=" + expected);
        }

        [Fact]
        public void MaterialApplyBuyBill_FinishedSplitsTheBuyBillBySupplier()
        {
            // 结束时的预算解冻发往外部系统替身（System_ParamValue 9010050005/1）
            Db.ResetOutside();
            Db.Add("System_ParamValue", new { ParamTypeID = 30502020, ParamValueID = 109, ParamValueName = "采购单按供应商拆单", ParamValue = 1 });
            Db.Add("BPM_标准_物料申购审核", new { TaskID, Number = "SG-501", 备注 = "", 合计金额 = "28", RecordID = 501, 采购级别 = "办公用品" });
            Db.Add("BPMInstTasks", new { TaskID, State = "Approved" });
            Db.Add("SH_MaterialApplyBuyBill", new { ID = 501, DepartmentID = 2, StoreHouseID = 3, CreaterID = 8 });
            Db.Add("SH_MaterialApplyBuyBillDetail", new { ID = 511, MaterialApplyBuyBillID = 501, MaterialID = 7, Price = 10, Mount = 2, TotalPrice = 20, PurveyID = "P1", Purvey = "甲" });
            Db.Add("SH_MaterialApplyBuyBillDetail", new { ID = 512, MaterialApplyBuyBillID = 501, MaterialID = 8, Price = 5, Mount = 1, TotalPrice = 5, PurveyID = "P2", Purvey = "乙" });
            Db.Add("SH_MaterialApplyBuyBillDetail", new { ID = 513, MaterialApplyBuyBillID = 501, MaterialID = 9, Price = 1, Mount = 3, TotalPrice = 3, PurveyID = "P1", Purvey = "甲" });
            Db.Add("SH_MaterialBuyBill", new { ID = 40, BillNo = "CG1" });
            Bpm.Ok(Custom("物料申请采购流程", 3, "BPM_标准_物料申购审核/RecordID=501"));
            Db.Journaled("Write: INSERT SH_MaterialBuyBill (1) |*@BuyPrice=23; @BuyCount=5; @PurveyID=P1;*@ID=41");
            Db.Journaled("Write: INSERT SH_MaterialBuyBillDetail (2) | @MaterialBuyBillID=41;*@MaterialApplyBuyBillDetailID=511;* / @MaterialBuyBillID=41;*@MaterialApplyBuyBillDetailID=513;");
            Db.Journaled("Write: INSERT SH_MaterialBuyBill (1) |*@BuyPrice=5; @BuyCount=1; @PurveyID=P2;*@ID=42");
            Db.Journaled("Write: INSERT SH_MaterialBuyBillDetail (1) | @MaterialBuyBillID=42;*@MaterialApplyBuyBillDetailID=512;");
        }

        [Theory]
        [InlineData(1, false)]
        [InlineData(0, true)]
        public void MaterialBuyPay_BeforeDeleteRefusesPaidBill(int isPay, bool expected)
        {
            Db.Add("SH_StoreHouseBill", new { ID = 5, TaskID, IsPay = isPay });
            JObject r = Bpm.Fire("BeforeDelete", "采购付款流程", TaskID, 3, "", "fromBPM=true");
            Bpm.Ok(r);
            Assert.Equal(expected, (bool)r["result"]);
        }

        [Theory]
        [InlineData("政策性小业主空置房费用减免申请", "UPDATE BPM_ELRALOR_NORVIVIA_政策性小业主空置房费用减免申请 SET IsSubmitCheck = 1 WHERE TaskID = 12")]
        [InlineData("应收数减免申请(事件回调)", "Proc: Wygl_ShouldChargeDiscount_BPM_CustomBusiness | @TaskID=12; @StepID=; @IsSaved=0; @IsFinished=0; @UserID=8")]
        public void ShouldChargeDiscountCallbacks_HumanStepEndedSyncsToPartition(string process, string expected)
        {
            // 应收数减免申请登记为 ShouldChargeDiscount（本类停用），这里另起流程名
            Db.Add("WF_Business2BPM", new { ID = 9202, BusinessCode = 1002, BPMName = "应收数减免申请(事件回调)", DllName = "PrideNex", FullClassName = "PrideNex.Process.ShouldChargeDiscountNew", Status = 0 });
            Db.Add("System_ParamValue", new { ParamTypeID = 90100585, ParamValueID = 2, ParamValueName = "分区库2", ParamValue = SubConn2 });
            Db.Add("BPM_ELRALOR_NORVIVIA_政策性小业主空置房费用减免申请", new { TaskID, DBID = 2 });
            Db.Add("Wygl_BPM_ShouldChargeDiscount", new { TaskID, DBID = 2 });
            var r = Bpm.Fire("HumanStepEnded", process, TaskID, 3, "{\"taskid\":12}");
            Bpm.Ok(r);
            Assert.Equal("0000", (string)r["RCode"]);
            Db.Journaled(expected);
        }

        [Fact]
        public void UserZhuanZheng_ApprovedRunsBusinessCode1002()
        {
            Db.Add("System_Users", new { UserID = 30, Account = "zhang", IsDifficulty = 1 });
            var r = Bpm.Fire("Approved", "转正流程", TaskID, 3, "{\"taskid\":12,\"stepid\":\"3\",\"BPM_转正\":{\"UserID\":\"30\",\"Account\":\"zhang\",\"ForceDate\":\"2026-06-01\"}}");
            Bpm.Ok(r);
            Assert.Equal("0000", (string)r["RCode"]);
            Db.Journaled("Proc: HR_BMP_Business2BPM | @TaskID=12; @StepID=3; @BusinessCode=1002; @Status=1; @UserID=8");
        }

        [Fact]
        public void UserZhuanZheng_BeforePostRefusesEmployeeWithRunningHRProcess()
        {
            Db.Add("System_Users", new { UserID = 30, Account = "zhang", IsDifficulty = 1 });
            Db.Add("System_Users", new { UserID = 31, Account = "lisi", UserName = "李四" });
            Db.Add("WF_BusinessUserBPM", new { TaskID = 39, UserID = 30, BusinessCode = 1003, Status = 1 });
            Db.Add("WF_BusinessUserBPM", new { TaskID = 40, UserID = 30, BusinessCode = 1003, Status = 0 });
            Db.Add("BPMInstTasks", new { TaskID = 39, SerialNum = "RS0039", OwnerAccount = "lisi" });
            Db.Add("BPMInstTasks", new { TaskID = 40, SerialNum = "RS0040", OwnerAccount = "lisi" });
            var r = Bpm.Fire("BeforePost", "转正流程", TaskID, 3, "{\"taskid\":12,\"stepid\":\"3\",\"BPM_转正\":{\"UserID\":\"30\"}}");
            Bpm.Ok(r);
            Assert.Equal("-100", (string)r["RCode"]);
            Assert.Equal("该员工有正在走的人事流程，不能发起流程！流水号：RS0040,发起人：李四。", (string)r["RMsg"]);
        }

        [Fact]
        public void ReserveApprove_BeforeRejectRefusesWhenSubmitCheckAnswersError()
        {
            Db.Add("Sales_ReserveApprove", new { TaskID, ReserveID = 55 });
            Db.Add("Sales_Reserve_SubmitCheck", new { R = "-1|认购已签约，不能拒绝" });
            var r = Bpm.Fire("BeforeReject", "认购审批流程", TaskID, 3, "", "fromBPM=true");
            Assert.False((bool)r["ok"]);
            Assert.Contains("认购已签约，不能拒绝", (string)r["message"]);
            Db.Journaled("Proc: Sales_Reserve_SubmitCheck | @ReserveID=55; @IsSubmitCheck=4; @IsChek=1");
        }

        [Fact]
        public void DepPersonSet_BeforeStepApprovedRefusesCutAboveFixedPersons()
        {
            Db.Add("System_Department", new { DepartmentID = 5, FixedPersons = 2 });
            var r = Bpm.Fire("BeforeStepApproved", "部门定编调整", TaskID, 3, Bpm.Form("BPM_编制/DepartmentID=5/TypeID=3/FixedPersons=4"), "Method=Post");
            Assert.False((bool)r["ok"]);
            Assert.Contains("申请减少编制人数大于当前部门设置的定编人数，不能提交！", (string)r["message"]);
        }

        [Fact]
        public void UserWorkClassAdjust_BeforeStepApprovedRefusesWithoutSchedule()
        {
            var r = Bpm.Fire("BeforeStepApproved", "调班审批流程", TaskID, 3,
                Bpm.Form("BPM_调班审批表/调班人UserID=30;BPM_调班审批明细表/开始日期=2026-05-01/结束日期=2026-05-02/调整前班次=早班/调整前班次ID=1/调整后班次ID=2"), "Method=Process");
            Assert.False((bool)r["ok"]);
            Assert.Contains("未找到该员工2026-05-01到2026-05-02的排班！", (string)r["message"]);
        }
    }
}
