using System;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Runtime.CompilerServices;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using BPM;
using COSystemLib.Base;
using BPM.Client;
using Newtonsoft.Json.Linq;
using Outside;
using PrideNex.BPMGlobal;
using PrideNex.Client;
using Xunit;

namespace PrideNex.Tests
{
    /// <summary>
    /// 用 BPM 引擎替身（stubs/BPM.Client，状态在 BPMInstTasks、BPMInstProcSteps 等表中）的作业：
    /// 待办列表、步骤处理动作、表单页的审批意见、事件代理（EventAgent）转发事件、购房折扣审批通过后发起使用确认流程
    /// </summary>
    public class BPMClientTests
    {
        static BPMClientTests()
        {
            // Bpm 的静态构造：初始化 System.Web 后保留测试的 .config
            RuntimeHelpers.RunClassConstructor(typeof(Bpm).TypeHandle);
        }

        public BPMClientTests()
        {
            Db.Reset();
            Db.ResetOutside();
            // 任务 901：开始步骤已由张三提交，当前在李四处审批
            Db.Add("BPMInstTasks", new { TaskID = 901, ProcessName = "购房折扣审批流程", OwnerAccount = "zhangsan", State = "Running" });
            Db.Add("BPMInstProcSteps", new { StepID = 9011, TaskID = 901, NodeName = "开始", HumanStep = 1, OwnerAccount = "zhangsan", HandlerAccount = "zhangsan", OwnerPositionID = 3, FinishAt = new DateTime(2026, 3, 1, 9, 30, 0), SelAction = "提交", Comments = "请审批" });
            Db.Add("BPMInstProcSteps", new { StepID = 9012, TaskID = 901, NodeName = "销售经理审批", HumanStep = 1, OwnerAccount = "lisi", OwnerPositionID = 4 });
            Db.Add("System_Users", new { UserID = 8, Account = "zhangsan", UserName = "张三", DepartmentID = 31 });
            Db.Add("System_Users", new { UserID = 9, Account = "lisi", UserName = "李四", DepartmentID = 32 });
            Db.Add("System_Department", new { DepartmentID = 31, DepartmentName = "销售部" });
            Db.Add("System_Department", new { DepartmentID = 32, DepartmentName = "营销中心" });
        }

        /// <summary>
        /// 李四的待办（任务 901 的步骤 9012 之外）：902 的步骤 9021、代理王五的 903 的步骤 9031；
        /// 902 已结束的步骤 9020 和已结束任务 904 的步骤 9041 不算
        /// </summary>
        private static void MoreTasksForLisi()
        {
            // 待办查询连接步骤（BPMInstProcSteps）、任务（BPMInstTasks）与发起人（System_Users）：各表各放自己的行
            Db.Add("BPMInstTasks", new { TaskID = 902, ProcessName = "付款审批流程", OwnerAccount = "zhangsan", State = "Running", CreateAt = new DateTime(2026, 3, 2, 8, 0, 0), Description = "付款申请", SerialNum = "FK001", UrgentLevel = 2 });
            Db.Add("BPMInstTasks", new { TaskID = 903, ProcessName = "付款审批流程", OwnerAccount = "zhangsan", State = "Running", CreateAt = new DateTime(2026, 3, 3, 8, 0, 0), Description = "代理的付款", SerialNum = "FK002", UrgentLevel = 1 });
            Db.Add("BPMInstTasks", new { TaskID = 904, ProcessName = "付款审批流程", OwnerAccount = "zhangsan", State = "Approved", CreateAt = new DateTime(2026, 3, 4, 8, 0, 0), Description = "已结束", SerialNum = "FK003", UrgentLevel = 1 });
            Db.Add("BPMInstProcSteps", new { StepID = 9021, TaskID = 902, NodeName = "财务审批", HumanStep = 1, OwnerAccount = "lisi", ReceiveAt = new DateTime(2026, 3, 2, 9, 0, 0), Share = 0, TimeoutFirstNotifyDate = "", TimeoutDeadline = "", TimeoutNotifyCount = 0, Context = "m" });
            Db.Add("BPMInstProcSteps", new { StepID = 9020, TaskID = 902, NodeName = "开始", HumanStep = 1, OwnerAccount = "lisi", FinishAt = new DateTime(2026, 3, 2, 8, 30, 0) });
            Db.Add("BPMInstProcSteps", new { StepID = 9031, TaskID = 903, NodeName = "财务审批", HumanStep = 1, OwnerAccount = "wangwu", AgentAccount = "lisi", ReceiveAt = new DateTime(2026, 3, 3, 9, 0, 0), Share = 0, TimeoutFirstNotifyDate = "", TimeoutDeadline = "", TimeoutNotifyCount = 0 });
            Db.Add("BPMInstProcSteps", new { StepID = 9041, TaskID = 904, NodeName = "财务审批", HumanStep = 1, OwnerAccount = "lisi", ReceiveAt = new DateTime(2026, 3, 4, 9, 0, 0) });
        }

        [Fact]
        public void TaskListLoadsTheUsersTasksWithTheirCurrentHandler()
        {
            MoreTasksForLisi();
            NSBPMTaskListCollection list = null;

            Bpm.InRequest(() => list = new NSTask().QueryMyTask("lisi"), "9");

            Assert.Equal(new[] { 9031, 9021, 9012 }, list.Select(i => i.StepID));
            NSBPMTaskListItem item = list.Single(i => i.StepID == 9021);
            Assert.Equal("付款申请", item.Description);
            Assert.Equal(2, item.Extend.UrgentLevel);
            Assert.Equal("李四", item.Extend.CurrStepHandleName);
            Assert.Equal(1, item.Extend.IsNewMobile);
            Assert.Contains("Text: SELECT * FROM BPMInstProcSteps WHERE TaskID=@TaskID | @TaskID=902", Db.Journal());
        }

        [Fact]
        public void TasksByIdsFillEntitiesWithTaskIDAndTaskId()
        {
            // NSTaskEntity 有 TaskID 与只读的 TaskId 两个属性
            NSList<NSTaskEntity> list = new NSTask().QueryByTaskIDs(",901,");

            NSTaskEntity task = list.Single(t => t.TaskID == 901);
            Assert.Equal(901, task.TaskId);
            Assert.Equal("购房折扣审批流程", task.ProcessName);
            Assert.Equal("张三", task.OwnerUserName);
            Assert.Single(list);
        }

        [Fact]
        public void TaskListTakesInTheUsersToDosOfTheCloudPlatformAndHotent()
        {
            // 王五没有 BPM 待办（他的步骤 9031 由李四代理）；菜单 6027 云客服待办、77100 宏天待办（第三方待办开关 90100900/1 见种子 outside.xml）
            MoreTasksForLisi();
            Db.Add("System_Users", new { UserID = 10, Account = "wangwu", UserName = "王五" });
            Db.Add("View_System_UserMenu", new { UserID = 10, MenuID = "6027" });
            Db.Add("View_System_UserMenu", new { UserID = 10, MenuID = "77100" });
            Db.AddOutside("CloudWaitTask", new { Account = "wangwu", Title = "客诉：楼道漏水", beginTime = "2026-03-02 10:00:00", createUser = "赵六", curNodeName = "受理", dealUrl = "http://cloud/deal?id=1", warningType = 3, workType = "报修" });
            Db.AddOutside("CloudWaitTask", new { Account = "lisi", Title = "客诉：噪音", beginTime = "2026-03-02 11:00:00" });
            Db.AddOutside("HotentTodo", new { Account = "wangwu", subject = "合同会签", name = "法务审核", creator = "赵六", createTime = "2026-03-03 11:00:00", procDefName = "合同审批", mbUrl = "http://hotent/m/1" });
            NSBPMTaskListCollection list = null;

            Bpm.InRequest(() => list = new NSTask().QueryMyTask("wangwu"), "10");

            Assert.Equal(2, list.Count);
            NSBPMTaskListItem cloud = list.Single(i => i.Extend.TaskSource == "客诉工单");
            Assert.Equal("客诉：楼道漏水", cloud.Description);
            Assert.Equal("报修", cloud.ProcessName);
            Assert.Equal(2, cloud.Extend.UrgentLevel);
            NSBPMTaskListItem hotent = list.Single(i => i.Extend.TaskSource == "宏天待办");
            Assert.Equal("合同会签", hotent.Description);
            Assert.Equal("http://hotent/m/1", hotent.Extend.DealUrl);
        }

        [Fact]
        public void TaskCountCountsTheUsersOpenStepsAndThirdSystemTasks()
        {
            MoreTasksForLisi();
            Db.Add("ThirdSystemTasks", new { ID = 1, DealAccount = "lisi", Status = 0, IsMobileNotShow = 0 });
            Db.Add("ThirdSystemTasks", new { ID = 2, DealAccount = "lisi", Status = 1, IsMobileNotShow = 0 });
            Db.Add("ThirdSystemTasks", new { ID = 3, DealAccount = "lisi", Status = 0, IsMobileNotShow = 1 });
            Db.Add("ThirdSystemTasks", new { ID = 4, DealAccount = "zhangsan", Status = 0, IsMobileNotShow = 0 });
            int steps = 0, total = 0;

            Bpm.InRequest(() => { steps = new NSTask().GetTaskCountByAccount("lisi"); total = new NSTask().QueryMyTaskCount("lisi"); }, "9");

            Assert.Equal(3, steps);
            Assert.Equal(4, total);
            Db.Journaled("SELECT  count(1)   FROM BPMDB..BPMInstProcSteps ps With(NOLOCK)*| @Account=lisi");
            Db.Journaled("select count(1) from  ThirdSystemTasks with(nolock) where DealAccount='lisi' and Status=0 and IsMobileNotShow = 0");
        }

        [Fact]
        public void StepActionNamesTheStepsAction()
        {
            Db.Add("BPMInstProcSteps", new { StepID = 9013, TaskID = 902, NodeName = "财务审批", HumanStep = 1, SelAction = "同意", AgreeActionType = 2, FinishAt = new DateTime(2026, 3, 2) });
            Db.Add("BPMInstProcSteps", new { StepID = 9014, TaskID = 902, NodeName = "总经理审批", HumanStep = 1, SelAction = "sysReject", FinishAt = new DateTime(2026, 3, 3) });
            BPMConnection cn = new BPMConnection();
            cn.Open(new CnnData("127.0.0.1", "lisi", "", 1580));
            DataTable dtStep = COSystemLib.BPMWorkFlow.BPMUtility.FindHumanStepByTask(902);

            BPMProcStep agreed = BPMProcStep.Load(cn, 9013);
            Assert.Equal("同意修改意见", StepAction.GetStepActionName(dtStep, agreed));
            Assert.Equal("Agree2.png", StepAction.GetStepActionIcon(dtStep, agreed));
            BPMProcStep rejected = BPMProcStep.Load(cn, 9014);
            Assert.Equal("拒绝", StepAction.GetStepActionName(dtStep, rejected));
            Assert.Equal("Action-Reject", StepAction.GetStepActionClass(dtStep, rejected));
        }

        [Fact]
        public void FormPageShowsEachFinishedStepsCommentsAtItsNode()
        {
            Page page = new Page();
            HtmlForm form = new HtmlForm();
            page.Controls.Add(form);
            typeof(HtmlForm).GetMethod("OnInit", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { EventArgs.Empty });
            Label start = new Label();
            start.Attributes["ProcessName"] = "开始";
            Label manager = new Label();
            manager.Attributes["ProcessName"] = "销售经理审批";
            form.Controls.Add(start);
            form.Controls.Add(manager);
            string stepName = "";

            Bpm.InRequest(() => new FormProcess().SetProcessComments(new BPMConnection(), page, "购房折扣审批流程", "901", ref stepName), "9");

            Assert.Contains("销售部--张三--(2026-03-01 09:30)", start.Text);
            Assert.Contains("请审批", start.Text);
            Assert.Contains("营销中心--李四--(处理中...)", manager.Text);
        }

        [Fact]
        public void EventAgentForwardsTheEventWithTheTaskFormAndItsRefusalStopsTheStep()
        {
            Db.Add("BPMInstTasks", new { TaskID = 903, ProcessName = "事件代理流程", State = "Running" });
            Db.Add("BPMSysProcessTables", new { ProcessName = "事件代理流程", TableName = "BPM_事件代理单" });
            Db.Add("BPM_事件代理单", new { TaskID = 903, Title = "维修申请" });
            Db.Add("WF_EventAgent", new { ProcessName = "事件代理流程", EventName = "Reject", Enable = 1, SysCode = "v10", API = "api/event", StateSync = 1, Auth = 0 });

            JObject r = Bpm.Fire("Reject", "事件代理流程", 903, 9031, "", "fromBPM=true");

            Bpm.Ok(r);
            string[] received = Db.Received().Split('\n');
            JObject sent = JObject.Parse(received[Array.IndexOf(received, "== POST /v10/api/event") + 1]);
            Assert.Equal("Reject", (string)sent["currEvent"]);
            Assert.Equal(903, (int)sent["TaskID"]);
            string form = Encoding.UTF8.GetString(Convert.FromBase64String((string)sent["requestBody"]));
            Assert.Contains("<BPM_事件代理单>", form);
            Assert.Contains("<Title>维修申请</Title>", form);
            Assert.Contains("INSERT INTO BPM_EventBusinessOpLog", Db.Journal());

            OutsideServer.Refuse = true;
            try
            {
                r = Bpm.Fire("Reject", "事件代理流程", 903, 9031, "", "fromBPM=true");
            }
            finally
            {
                OutsideServer.Refuse = false;
            }
            Assert.False((bool)r["ok"]);
        }

        [Fact]
        public void ApprovedSpecialDiscountStartsTheUseConfirmProcess()
        {
            Db.Add("Sales_DiscountApprove", new { TaskID = 901, DraftPerson = "张三", DraftAccount = "zhangsan", PrecinctID = 5, PrecinctName = "东苑", HouseID = 0, HouseName = "1-101", CustomerID = 77, CustomerName = "王五", DiscountSpecial = 2000 });

            JObject r = Bpm.Fire("Approved", "购房折扣审批流程", 901, 9012, "", "fromBPM=true");

            Bpm.Ok(r);
            string journal = Db.Journal();
            Assert.Contains("Proc: Sales_DiscountApprove_BPM_Approved | @TaskID=901", journal);
            Assert.Contains("INSERT INTO BPMInstTasks(TaskID,ProcessName,OwnerAccount,CreateAt,State) VALUES(@TaskID,@ProcessName,@OwnerAccount,@CreateAt,@State) | @TaskID=902; @ProcessName=购房特殊折扣使用确认流程", journal);
            Assert.Contains("| @StepID=9013; @TaskID=902; @ProcessName=购房特殊折扣使用确认流程; @NodeName=开始", journal);
            Assert.Contains("INSERT INTO Sales_BPM_DiscountUseConfirm(TaskID,ProjectName,ProjectID,Title,", journal);
            Assert.Contains("@DiscountApproveTaskID=901", journal);
            Assert.Contains("@DiscountApplyAmount=2000", journal);
            // 新任务的开始步骤改为原申请人（UpdateOwner）
            Assert.Contains("SET OwnerPosition = @OwnerPosition,OwnerAccount = @OwnerAccount WHERE TaskID = @TaskID END | @TaskID=902", journal);
            // 同时在第三方 OA 发起
            Assert.Contains("== POST /oa/TestConnection\n", Db.Received());
            Assert.Contains("== POST /oa/DoStartProcess\n", Db.Received());
            Assert.Contains("\"Title\":\"折扣使用确认：1-101 王五\"", Db.Received());
        }
    }
}
