using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PrideNex.Tests
{
    /// <summary>
    /// 处理类发出的 T-SQL（一批多条语句、变量、动态 SQL、临时表、各种条件与连接）由数据库替身按种子中各表的行作答：
    /// 经 BPM 服务或 ESB 接口触发，查看应答与日志。种子只放各表自己的行
    /// </summary>
    public class SqlBatchTests
    {
        private const int TaskID = 12;

        public SqlBatchTests()
        {
            Db.Reset();
        }

        private static void Register(string process, string className)
        {
            Db.Add("WF_Business2BPM", new { ID = 9800, BPMName = process, DllName = "PrideNex", FullClassName = className, Status = 0 });
        }

        private static void Refused(JObject r, string message)
        {
            Bpm.Ok(r);
            Assert.Equal("-100", (string)r["RCode"]);
            Assert.Equal(message, (string)r["RMsg"]);
        }

        // ---------- DECLARE、SELECT @变量 = 列、exec(@SQL) / sp_executesql ----------

        [Fact]
        public void StampLend_StartBooksTheStampsOfTheForm()
        {
            // GetBPMTable：DECLARE @BPMDB ... SELECT @BPMDB = ParamValue ... SELECT @SQL = ' SELECT * FROM ' + @BPMDB + '..表 A Inner Join ...BPMInstTasks B ...' exec(@SQL)
            Db.Add("BPM_印章外借审批流程", new { TaskID = 703, DraftAccount = "zhangsan", 印章类别 = "集团印章" });
            Db.Add("BPM_印章外借审批流程", new { TaskID = 704, DraftAccount = "lisi", 印章类别 = "集团印章" });
            Db.Add("BPMInstTasks", new { TaskID = 703, SerialNum = "YZ-703" });
            Db.Add("BPMInstTasks", new { TaskID = 704, SerialNum = "YZ-704" });
            Db.Add("BPM_印章外借审批流程_子表", new { TaskID = 703, 印章ID = 5 });
            Db.Add("BPM_印章外借审批流程_子表", new { TaskID = 703, 印章ID = 6 });
            Db.Add("BPM_印章外借审批流程_子表", new { TaskID = 704, 印章ID = 7 });
            Db.Add("Office_Stamp", new { ID = 5, StampName = "公章", Status = 1 });
            Db.Add("Office_Stamp", new { ID = 6, StampName = "合同章", Status = 1 });
            Db.Add("Office_Stamp", new { ID = 7, StampName = "财务章", Status = 2 });
            Db.Add("System_Users", new { UserID = 31, Account = "zhangsan" });
            Db.Add("System_Users", new { UserID = 32, Account = "lisi" });

            JObject r = Bpm.Fire("DoCustomBusiness", "印章外借审批流程", 703, 0, Bpm.Form(), "IsFinished=0", "isSaved=0");
            Bpm.Ok(r);
            Assert.Equal("", (string)r["result"]);
            Db.Journaled("DECLARE @BPMDB VARCHAR(20)*..BPM_印章外借审批流程 A with(nolock) Inner Join*Where A.TaskID=''703'''*exec(@SQL)");
            Db.Journaled("DELETE FROM Office_Stamp_LendTask WHERE TaskID=@TaskID*WHERE ID IN (5,6) | @TaskID=703; @SerialNum=YZ-703; @UserID=31");
            Db.Journaled("UPDATE Office_Stamp SET Status=@Status WHERE ID IN (5,6) | @Status=2");

            // 任务 704 的财务章已外借：拒绝，不登记
            r = Bpm.Fire("DoCustomBusiness", "印章外借审批流程", 704, 0, Bpm.Form(), "IsFinished=0", "isSaved=0");
            Bpm.Ok(r);
            Assert.Equal("印章【财务章】已被预约或外借，请重新选择！", (string)r["result"]);
            Assert.DoesNotContain("@TaskID=704; @SerialNum", Db.Journal());
        }

        [Fact]
        public void ApplyCertificate_StartBooksTheCertificatesOfTheForm()
        {
            Db.Add("BPM_公司证件借用审批流程", new { TaskID = 705, DraftAccount = "zhangsan" });
            Db.Add("BPMInstTasks", new { TaskID = 705, SerialNum = "ZZ-705" });
            Db.Add("BPMInstTasks", new { TaskID = 706, SerialNum = "ZZ-706" });
            Db.Add("BPM_公司证件借用审批流程子表", new { TaskID = 705, 证照ID = 3 });
            Db.Add("BPM_公司证件借用审批流程子表", new { TaskID = 706, 证照ID = 9 });
            Db.Add("BPM_公司证件借用审批流程子表", new { TaskID = 705, 证照ID = 4 });
            Db.Add("System_Users", new { UserID = 31, Account = "zhangsan" });

            JObject r = Bpm.Fire("DoCustomBusiness", "公司证件借用审批流程", 705, 0, Bpm.Form(), "IsFinished=0", "isSaved=0");
            Bpm.Ok(r);
            Assert.Equal("", (string)r["result"]);
            Db.Journaled("DELETE FROM Office_Certificate_Task WHERE TaskID=@TaskID*FROM Office_Certificate WHERE ID IN (3,4) | @TaskID=705; @SerialNum=ZZ-705; @UserID=31");
        }

        [Fact]
        public void HouseRightAudit_FinishAuditsWithTheFormsDatesAndDrafter()
        {
            // 读表单：exec sp_executesql @SQL, N'@TaskID VARCHAR(20)', @TaskID
            Db.Add("BPM_项目信息修改审批表", new { TaskID = 12, BeginDate = "2026-01-01", EndDate = "2026-01-31", DraftAccount = "zhangsan" });
            Db.Add("BPM_项目信息修改审批表", new { TaskID = 13, BeginDate = "2099-01-01", EndDate = "2099-02-01", DraftAccount = "lisi" });

            Bpm.Ok(Bpm.Fire("DoCustomBusiness", "项目信息数据修改申批表", 12, 3, Bpm.Form(), "IsFinished=1", "isSaved=0"));
            Db.Journaled("a where a.TaskID = @TaskID ' exec sp_executesql @SQL, N'@TaskID VARCHAR(20)', @TaskID*| @TaskID=12");
            Db.Journaled("set IsRun = 1,BeginDate=@BeginDate,EndDate=@EndDate Where TaskID=@TaskID'*| @BeginDate=2026-01-01; @EndDate=2026-01-31; @TaskID=12");
            Db.Journaled("Proc: CRM_HouseRight_Audit | @TaskID=12; @UAccount=zhangsan; @UserID=8");

            // 开始日期未到：只改日期，不审核
            Bpm.Ok(Bpm.Fire("DoCustomBusiness", "项目信息数据修改申批表", 13, 3, Bpm.Form(), "IsFinished=1", "isSaved=0"));
            Db.Journaled("N'Update '+@BPMDB+N'..BPM_项目信息修改审批表 set BeginDate=@BeginDate,EndDate=@EndDate Where TaskID=@TaskID'*| @BeginDate=2099-01-01; @EndDate=2099-02-01; @TaskID=13");
            Assert.DoesNotContain("@TaskID=13; @UAccount", Db.Journal());
        }

        // ---------- DECLARE @BillID ... SELECT @BillID = ID ... SELECT * ... WHERE BillID = @BillID ----------

        /// <summary>资产出入库单 40（流程实例 5001，房产 7）与别的单据 41、42</summary>
        private static void InStockBills(string busType)
        {
            Db.Add("SH_AssetInOutStockBill", new { ID = 41, BusType = busType, LanLingBPMIncident = "5002", HouseId = 8, CheckStatus = 2 });
            Db.Add("SH_AssetInOutStockBill", new { ID = 42, BusType = "9201", LanLingBPMIncident = "5001", HouseId = 8, CheckStatus = 2 });
            Db.Add("SH_AssetInOutStockBill", new { ID = 40, BusType = busType, LanLingBPMIncident = "5001", HouseId = 7, CheckStatus = 2 });
            foreach (var d in new[] { new { ID = 401, BillID = 40, Code = "M9", Class = 3, Amount = "2" }, new { ID = 402, BillID = 40, Code = "M8", Class = 1, Amount = "5" }, new { ID = 411, BillID = 41, Code = "M7", Class = 1, Amount = "1" } })
                Db.Add("SH_AssetInOutStockBillDetail", new
                {
                    d.ID, d.BillID, MaterialID = 9, MaterialCode = d.Code, AssetClass = d.Class, NCCode = "NC-" + d.ID, AssetCode = "", Brand = "", Spec = "", Model = "", Unit = "台", MinUnitName = "台",
                    d.Amount, Price = "50", MinUnitAmount = "0", StockPrice = "0", UnitConvertRate = "1", TotalMoney = "0", Invoice = "", Warranty = "", WarrantyPeriod = "", ProductionDate = "", PicFileID = 0, Remark = "", FromDetailID = 31
                });
            Db.Add("CRM_HouseInfo", new { ID = 7, ResID = "RB7" });
            Db.Add("CRM_HouseInfo", new { ID = 8, ResID = "RB8" });
        }

        private static string Approve(string btid)
        {
            string json = "{\"I_REQUEST\":{\"REQ_BASEINFO\":{\"REQ_TRACE_ID\":\"T1\"},\"MESSAGE\":{\"REQ_ITEM\":{\"strBTID\":\"" + btid + "\",\"strBOID\":\"B1\",\"iProcInstID\":\"5001\",\"eProcessInstanceResult\":\"1\",\"strComment\":\"同意\",\"dtTime\":\"2026-12-10 10:00:00\"}}}}";
            string rsp = new TSBPMHandlerFactory().DoActive("approveclose", json);
            Assert.Contains("\"RSP_STATUS_CODE\": \"S000\"", rsp);
            return Db.Journal();
        }

        [Fact]
        public void ThirdBuyInStockProcess_ApprovalRewritesTheBillsDetailsWithAssetCodes()
        {
            InStockBills("9001");
            string journal = Approve("ThirdBuyInStockProcess");
            Db.Journaled("Text: DECLARE @BillID varchar(50) SELECT @BillID=ID FROM SH_AssetInOutStockBill*SELECT * FROM SH_AssetInOutStockBillDetail WITH (NOLOCK) WHERE BillID=@BillID | @Incident=5001");
            string line = journal.Split('\n').Single(l => l.Contains("DELETE SH_AssetInOutStockBillDetail WHERE"));
            Assert.Contains("DELETE SH_AssetInOutStockBillDetail WHERE BillID=40 ", line);
            // 固定资产（类 3）2 台拆成两件并编码 RBID + 物料编码 + 序号；其它明细原样
            Assert.Contains("VALUES(40,9,N'M9',3,N'NC-401',N'RB7M90001'", line);
            Assert.Contains("VALUES(40,9,N'M9',3,N'NC-401',N'RB7M90002'", line);
            Assert.Contains("VALUES(40,9,N'M8',1,N'NC-402',N''", line);
            Assert.DoesNotContain("'M7'", line);
            Assert.Contains("| @CheckStatus=1; @Incident=5001", line);
        }

        [Fact]
        public void ThirdUnBuyRKProcess_ApprovalRewritesTheBillsDetailsWithAssetCodes()
        {
            InStockBills("9102");
            string line = Approve("ThirdUnBuyRKProcess").Split('\n').Single(l => l.Contains("DELETE SH_AssetInOutStockBillDetail WHERE"));
            Db.Journaled("SELECT @BillID=ID FROM SH_AssetInOutStockBill with (nolock) where BusType in (9101,9102,9103,9104,9105,9106) and LanLingBPMIncident=@Incident*| @Incident=5001");
            Assert.Contains("DELETE SH_AssetInOutStockBillDetail WHERE BillID=40 ", line);
            Assert.Contains("VALUES(40,9,N'M9',3,N'NC-401',N'RB7M90002'", line);
            Assert.Contains("VALUES(40,9,N'M8',1,N'NC-402',N''", line);
            Assert.Contains("where LanLingBPMIncident=@Incident AND BusType in (9101", line);
        }

        // ---------- CREATE TABLE #tmp / INSERT INTO #tmp SELECT F1 FROM f_splitstr / IF EXISTS ... BEGIN SELECT 0 END ELSE ... ----------

        private static JObject Create(string className, int taskId, string form)
        {
            string name = "Wygl." + className.Substring(className.LastIndexOf('.') + 1);
            Register(name, className);
            return Bpm.Fire("Create", name, taskId, 0, "{\"taskid\":\"" + taskId + "\",\"stepid\":\"\",\"BPM_标准_物料申购审核\":" + form + "}");
        }

        [Fact]
        public void StoreHouseInBillSettlement_CreateRefusesBillsAlreadyInASettlement()
        {
            Db.Add("SH_StoreHouseBill", new { ID = 1, SettlementTaskID = "" });
            Db.Add("SH_StoreHouseBill", new { ID = 2, SettlementTaskID = 40 });
            Db.Add("SH_StoreHouseBill", new { ID = 3, SettlementTaskID = 0 });
            Db.Add("SH_StoreHouseBill", new { ID = 4 });

            JObject r = Create("PrideNex.Process.StoreHouse58.StoreHouseInBillSettlementProcess", 320, "{\"StoreHouseBillIDs\":\"1,3,4\"}");
            Bpm.Ok(r);
            Assert.Equal("0000", (string)r["RCode"]);
            Db.Journaled("Text: CREATE TABLE #tmp(BillID BIGINT ) INSERT INTO #tmp Select F1 From f_splitstr(@IDs,',')*DROP TABLE #tmp*| @IDs=1,3,4; @TaskID=320");

            Refused(Create("PrideNex.Process.StoreHouse58.StoreHouseInBillSettlementProcess", 321, "{\"StoreHouseBillIDs\":\" 1,2 \"}"), "已存在该审批流程，不能重复发起！");
        }

        [Theory]
        [InlineData("PrideNex.Process.StoreHouse58.OutStoreHouseBill", "UPDATE SH_StoreHouseBill SET TaskID=@TaskID WHERE ID=@ID")]
        [InlineData("PrideNex.Process.StoreHouse58.LossStoreHouseBill", "UPDATE SH_StoreHouseBill SET TaskID=@TaskID WHERE ID=@ID")]
        [InlineData("PrideNex.Process.StoreHouse58.MoveStoreHouseBill", "UPDATE SH_StoreHouseBill SET TaskID=@TaskID WHERE ID=@ID OR RefID=@ID")]
        public void StoreHouse58_CreateRefusesABillAlreadyInAProcess(string className, string update)
        {
            Db.Add("SH_StoreHouseBill", new { ID = 54, TaskID = "" });
            Db.Add("SH_StoreHouseBill", new { ID = 55, TaskID = 300 });

            JObject r = Create(className, 330, "{\"RecordID\":\"54\"}");
            Bpm.Ok(r);
            Assert.Equal("0000", (string)r["RCode"]);
            Db.Journaled("IF EXISTS(SELECT 1 FROM SH_StoreHouseBill WHERE ID=@ID AND ISNULL(TaskID,0) > 0)*" + update + "*| @ID=54; @TaskID=330");

            Refused(Create(className, 331, "{\"RecordID\":\"55\"}"), "已存在该审批流程，不能重复发起！");
        }

        [Fact]
        public void StoreHouse58MaterialBuyBill_CreateLinksTheBuyBill()
        {
            JObject r = Create("PrideNex.Process.StoreHouse58.MaterialBuyBill", 332, "{\"RecordID\":\"68\"}");
            Bpm.Ok(r);
            Assert.Equal("0000", (string)r["RCode"]);
            Db.Journaled("update SH_MaterialBuyBill set TaskID=@TaskID,ApproveResult='0' where ID=@RecordID | @TaskID=332; @RecordID=68");
        }

        // ---------- IF (@TaskID='') SELECT @TaskID = ...；连接派生表、EXISTS、CASE ----------

        [Fact]
        public void CallCenterWorkflow_TextsTheManagerOfTheNextStep()
        {
            Db.Add("System_ParamValue", new { ParamTypeID = "60302001", ParamValueID = "1", ParamValue = "(PrecinctName)投诉单(ServicesID)请处理" });
            Db.Add("BPM_投诉处理单", new { TaskID, ServicesID = "TS001", 主责部门全称 = "pm01", 处理方案初审人帐号 = "qa01", precinctID = 5 });
            Db.Add("BPM_投诉处理单", new { TaskID = 13, ServicesID = "TS002", 主责部门全称 = "pm02", 处理方案初审人帐号 = "qa01", precinctID = 0 });
            Db.Add("BPMInstProcSteps", new { StepID = 3, TaskID, NodeName = "填写投诉单" });
            Db.Add("BPMInstProcSteps", new { StepID = 4, TaskID, NodeName = "物业服务中心客服专员处理" });
            Db.Add("BPMInstProcSteps", new { StepID = 5, TaskID = 13, NodeName = "质量主管处理" });
            Db.Add("BPMInstProcSteps", new { StepID = 6, TaskID = 13, NodeName = "质量主管处理" });
            Db.Add("System_Users", new { UserID = 41, Account = "pm01", MobilePhone = "13800000001" });
            Db.Add("System_Users", new { UserID = 42, Account = "pm02", MobilePhone = "13800000002" });
            Db.Add("System_Users", new { UserID = 43, Account = "qa01", MobilePhone = "13800000003" });
            Db.Add("CRM_HouseInfo", new { ID = 5, HouseName = "翡翠城" });

            // 任务 12 下一步是客服专员处理：短信给主责部门（项目经理），不给初审人
            string form = "<XForm><Header><Method>Post</Method><StepName>送审后处理</StepName></Header><FormData><BPM_投诉处理单><RecordID></RecordID></BPM_投诉处理单></FormData></XForm>";
            Bpm.Ok(Bpm.Fire("DoCustomBusiness", "投诉处理流程", TaskID, 3, form, "IsFinished=1", "isSaved=0"));
            Db.Journaled("IF (@TaskID='') SELECT @TaskID=TaskID FROM BPMDB..BPMInstProcSteps where StepID=@StepID*| @TaskID=12; @StepID=3");
            Db.Journaled("INSERT INTO System_SendMobile*| @Mobile=13800000001; @Content=翡翠城投诉单TS001请处理");
            Assert.DoesNotContain("@Mobile=13800000003", Db.Journal());

            // 退回时只知道步骤：任务取自步骤 5（任务 13，其下一步是质量主管处理，小区为“其他”）
            Db.Reset();
            foreach (var row in new[] { new { StepID = 5, NodeName = "质量主管处理" }, new { StepID = 6, NodeName = "质量主管处理" } })
                Db.Add("BPMInstProcSteps", new { row.StepID, TaskID = 13, row.NodeName });
            Db.Add("System_ParamValue", new { ParamTypeID = "60302001", ParamValueID = "1", ParamValue = "(PrecinctName)投诉单(ServicesID)请处理" });
            Db.Add("BPM_投诉处理单", new { TaskID = 13, ServicesID = "TS002", 主责部门全称 = "pm02", 处理方案初审人帐号 = "qa01", precinctID = 0 });
            Db.Add("System_Users", new { UserID = 42, Account = "pm02", MobilePhone = "13800000002" });
            Db.Add("System_Users", new { UserID = 43, Account = "qa01", MobilePhone = "13800000003" });
            Bpm.Ok(Bpm.Fire("RecedeBack", "投诉处理流程", 13, 5, "", "fromBPM=true", "fromStepID=5", "toStepIDs=4"));
            Db.Journaled("INSERT INTO System_SendMobile*| @Mobile=13800000003; @Content=其他投诉单TS002请处理");
            Assert.DoesNotContain("@Mobile=13800000002", Db.Journal());
        }

        // ---------- 等值以外的条件 ----------

        private const string Leave = "{{\"taskid\":12,\"stepid\":\"3\",\"BPM_请假单\":{{\"请假人UserID\":\"{0}\",\"请假人Account\":\"\",\"开始日期\":\"2026-05-04\",\"结束日期\":\"2026-05-05\",\"请休假类别ID\":\"2\",\"异常考勤类型ID\":\"\",\"QTaskID\":\"\",\"QingjiaID\":\"\"}}}}";

        [Theory]
        [InlineData("BeforePost")]
        [InlineData("Approved")]
        public void UserQingjia_RefusesLeaveStartingBeforeTheEmployeeJoined(string eventName)
        {
            Db.Add("System_Users", new { UserID = 30, Account = "zhang", UserName = "张三", Workdate = "2026-01-05", IsDifficulty = 1 });
            Db.Add("System_Users", new { UserID = 31, Account = "wang", UserName = "王五", Workdate = "2026-06-01", IsDifficulty = 1 });

            JObject r = Bpm.Fire(eventName, "请假单流程", TaskID, 3, string.Format(Leave, 30));
            Bpm.Ok(r);
            Assert.True("0000" == (string)r["RCode"], (string)r["RMsg"] + "\n" + Db.Journal());
            Db.Journaled("WHERE 1=1  AND A.UserID IN (30)  AND A.Workdate >'2026-05-04'");

            Refused(Bpm.Fire(eventName, "请假单流程", TaskID, 3, string.Format(Leave, 31)), "员工开始时间小于的入职时间，不能发起流程！");
        }

        private const string Fire = "{{\"taskid\":12,\"stepid\":\"3\",\"BPM_离职\":{{\"UserID\":\"{0}\",\"DraftAccount\":\"\",\"离职日期\":\"2026-12-20\"}}}}";

        [Fact]
        public void UserFire_RefusesEmployeeNotOnProbationOrInService()
        {
            Db.Add("System_Users", new { UserID = 30, Account = "zhang", IsDifficulty = 2 });
            Db.Add("System_Users", new { UserID = 31, Account = "wang", IsDifficulty = 3 });

            JObject r = Bpm.Fire("Approved", "离职流程", TaskID, 3, string.Format(Fire, 30));
            Bpm.Ok(r);
            Assert.Equal("0000", (string)r["RCode"]);
            Db.Journaled("AND (A.UserID='30' OR A.Account='') AND A.IsDifficulty in(1,2)");

            Refused(Bpm.Fire("Approved", "离职流程", TaskID, 3, string.Format(Fire, 31)), "员工状态不为试用或正常，不能离职！");
        }

        private const string Appoint = "{{\"taskid\":12,\"stepid\":\"3\",\"BPM_人事任免\":{{\"UserID\":\"{0}\",\"Account\":\"\",\"ForceDate\":\"2026-12-20\"}}}}";

        [Fact]
        public void UserAppoint_RefusesEmployeeWithAnotherHRProcessInFlight()
        {
            Db.Add("System_Users", new { UserID = 30, Account = "zhang", UserName = "张三", IsDifficulty = 1 });
            Db.Add("System_Users", new { UserID = 31, Account = "lisi", UserName = "李四", IsDifficulty = 1 });
            // 员工 30：本任务自己的记录、已结束的记录、别的业务的记录都不算
            Db.Add("WF_BusinessUserBPM", new { TaskID, UserID = 30, BusinessCode = 1016, Status = 0 });
            Db.Add("WF_BusinessUserBPM", new { TaskID = 40, UserID = 30, BusinessCode = 1003, Status = 1 });
            Db.Add("WF_BusinessUserBPM", new { TaskID = 41, UserID = 30, BusinessCode = 1011, Status = 0 });
            // 员工 31：调动流程 42 正在进行
            Db.Add("WF_BusinessUserBPM", new { TaskID = 42, UserID = 31, BusinessCode = 1003, Status = 0 });
            Db.Add("BPMInstTasks", new { TaskID = 42, SerialNum = "RS0042", OwnerAccount = "zhang" });

            JObject r = Bpm.Fire("BeforePost", "人事任免流程", TaskID, 3, string.Format(Appoint, 30));
            Bpm.Ok(r);
            Assert.Equal("0000", (string)r["RCode"]);
            Db.Journaled("WHERE A.BusinessCode IN('1001','1002','1003','1004','1005','1006') AND A.Status=0  AND A.TaskID<>'12' AND A.UserID=@UserID | @UserID=30");

            Refused(Bpm.Fire("BeforePost", "人事任免流程", TaskID, 3, string.Format(Appoint, 31)), "该员工有正在走的人事流程，不能发起流程！流水号：RS0042,发起人：张三。");
        }

        // ---------- 写入：改读进来的数据，答实际行数；INSERT ... EXEC；游标；种子中没有的表 ----------

        [Fact]
        public void SalaryGrantConfirm_FinishedCountsTheDetailItJustConfirmed()
        {
            Db.Add("HR_Salary_GrantConfirm_Process", new { TaskID, GrantConfirmDetailID = 1 });
            Db.Add("HR_Salary_GrantConfirm_Detail", new { ID = 1, GrantConfirmID = 7, TaskStatus = 0 });
            Db.Add("HR_Salary_GrantConfirm_Detail", new { ID = 2, GrantConfirmID = 7, TaskStatus = 3 });
            Db.Add("HR_Salary_GrantConfirm", new { ID = 7 });
            // 发起时明细开始（TaskStatus=1），结束步骤确认它（TaskStatus=2）后按新的状态计数
            Bpm.Ok(Bpm.Fire("DoCustomBusiness", "薪资发放确认流程", TaskID, 0, Bpm.Form("HR_Salary_GrantConfirm_Process/GrantConfirmDetailID=1"), "Method=Post", "isSaved=0", "IsFinished=0"));
            Db.Journaled("Write: UPDATE HR_Salary_GrantConfirm_Detail (1) | @TaskID=12; @TaskStatus=1");
            Bpm.Ok(Bpm.Fire("DoCustomBusiness", "薪资发放确认流程", TaskID, 3, Bpm.Form("HR_Salary_GrantConfirm_Process/StepFlag=1"), "Method=Process", "isSaved=0", "IsFinished=1"));
            Db.Journaled("Write: UPDATE HR_Salary_GrantConfirm_Detail (1) | @TaskStatus=2");
            Db.Journaled("Write: UPDATE HR_Salary_GrantConfirm (1) | @UnConfirmCount=0; @ConfirmCount=2");
        }

        private const string BankCard = "BPM_YJL_发薪银行卡审批表/DraftUserID=30/DraftAccount=zhang;BPM_YJL_发薪银行卡审批子表/员工姓名UserID={0}/员工姓名Account={1}/员工姓名={2}/账号=6222001";

        [Fact]
        public void AuditBankCard_RefusesOnlyEmployeesInAnotherRunningBankCardFlow()
        {
            Db.Add("System_Users", new { UserID = 30, Account = "zhang", UserName = "张三" });
            Db.Add("System_Users", new { UserID = 31, Account = "lisi", UserName = "李四" });
            // 任务 40 为李四的发薪银行卡审批，正在走
            Db.Add("BPM_YJL_发薪银行卡审批子表", new { TaskID = 40, 员工姓名UserID = 31, 员工姓名Account = "lisi" });
            Db.Add("BPMInstTasks", new { TaskID = 40, State = "Running" });

            JObject r = Bpm.Fire("BeforeStepApproved", "发薪银行卡审批流程", TaskID, 3, Bpm.Form(string.Format(BankCard, 30, "zhang", "张三")), "Method=Post");
            Bpm.Ok(r);
            Assert.True((bool)r["result"]);
            JObject refused = Bpm.Fire("BeforeStepApproved", "发薪银行卡审批流程", TaskID, 3, Bpm.Form(string.Format(BankCard, 31, "lisi", "李四")), "Method=Post");
            Assert.False((bool)refused["ok"]);
            Assert.Equal("员工李四已经存在正在走的发薪银行卡审批流程，不能发起流程！", (string)refused["message"]);
        }

        [Fact]
        public void UserQingjia_RunningLeaveOfOtherDatesWithoutDetailRowsDoesNotRefuse()
        {
            Db.Add("System_Users", new { UserID = 30, Account = "zhang", UserName = "张三", Workdate = "2026-01-05", IsDifficulty = 1 });
            // 张三的同类请假（任务 40）正在走，日期不重叠；明细表 BPM_请假单_明细 不在种子中
            Db.Add("BPM_请假单", new { TaskID = 40, 请假人UserID = 30, 请假人Account = "zhang", 开始日期 = "2026-03-02", 结束日期 = "2026-03-03", 请休假类别ID = 2 });
            Db.Add("BPMInstTasks", new { TaskID = 40, State = "Running", SerialNum = "QJ40" });

            JObject r = Bpm.Fire("Approved", "请假单流程", TaskID, 3, string.Format(Leave, 30));
            Bpm.Ok(r);
            Assert.True("0000" == (string)r["RCode"], (string)r["RMsg"]);
        }

        [Fact]
        public void LossStoreHouseBill_RejectReleasesEachDetailsFrozenAmount()
        {
            Db.Add("BPM_报损单审批流程", new { TaskID, RecordID = 9 });
            Db.Add("SH_StoreHouseBill", new { ID = 9, IsCheck = 1 });
            Db.Add("Sh_StoreHouseBillDetail", new { StoreHouseBillID = 9, MaterialID = 5, Amount = 2, StoreHouseID = 3, BatchNo = "P1" });
            Db.Add("Sh_StoreHouseBillDetail", new { StoreHouseBillID = 9, MaterialID = 6, Amount = 4, StoreHouseID = 3, BatchNo = "P2" });
            Db.Add("SH_MaterialBalance", new { MaterialID = 5, StoreHouseID = 3, BatchNo = "P1", FreezeAmount = 10 });
            Db.Add("SH_MaterialBalance", new { MaterialID = 6, StoreHouseID = 3, BatchNo = "P2", FreezeAmount = 10 });
            Bpm.Ok(Bpm.Fire("Reject", "报损单审批流程", TaskID, 3, Bpm.Form(), "fromBPM=true"));
            Db.Journaled("Write: UPDATE SH_StoreHouseBill (1) | @IsCheck=3");
            Db.Journaled("Write: UPDATE SH_MaterialBalance (1) | @FreezeAmount=8");
            Db.Journaled("Write: UPDATE SH_MaterialBalance (1) | @FreezeAmount=6");
        }
    }
}
