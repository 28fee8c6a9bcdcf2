using System.Linq;
using PrideNex.Report;
using Xunit;

namespace PrideNex.Tests
{
    /// <summary>
    /// 不经 BPM 服务的作业：BPM 报表、业务与流程对应配置（Business2BPM），查 BPM 库（库名 System_ParamValue 100801/2）
    /// </summary>
    public class CustomBPMHandlerTests
    {
        public CustomBPMHandlerTests()
        {
            Db.Reset();
        }

        [Fact]
        public void TaskStateReport_CountsPerProcessWithPercentages_FiltersDepartments()
        {
            // 请假流程在期间内 3 个同意、1 个进行中；已删除的、admin 发起的、期间外的不计
            foreach (string state in new[] { "Approved", "Approved", "Running", "Approved", "Deleted" })
                Db.Add("BPMInstTasks", new { ProcessName = "请假流程", State = state, OwnerAccount = "zhangsan", CreateAt = "2026-03-01 09:00:00" });
            Db.Add("BPMInstTasks", new { ProcessName = "请假流程", State = "Running", OwnerAccount = "admin", CreateAt = "2026-03-01 09:00:00" });
            Db.Add("BPMInstTasks", new { ProcessName = "请假流程", State = "Running", OwnerAccount = "zhangsan", CreateAt = "2025-12-31 23:00:00" });
            Db.Add("BPMInstTasks", new { ProcessName = "出差流程", State = "Rejected", OwnerAccount = "zhangsan", CreateAt = "2026-04-01 09:00:00" });

            var items = new TaskStateReport().GetReportData("2026-01-01", "2026-12-31");
            Assert.Contains(items, i => i.ProcessName == "请假流程" && i.ApprovedPrecent == 75m && i.RunningPrecent == 25m);
            Assert.Contains(items, i => i.ProcessName == "出差流程" && i.ApprovedPrecent == 0m && i.RunningPrecent == 0m);
            Assert.Equal(new[] { "请假流程", "出差流程" }, items.Select(i => i.ProcessName));
            Assert.Contains("FROM BPMDB..BPMInstTasks t WHERE State <>'Deleted'", Db.Journal());
            Assert.Contains("@BeginDate=2026-01-01; @EndDate=2026-12-31", Db.Journal());

            new TaskStateReport().GetReportData("2026-01-01", "2026-12-31", "12,'13'");
            Assert.Contains("AND u.DepartmentID IN (@DepID0,@DepID1) GROUP BY t.ProcessName | @DepID0=12; @DepID1=13;", Db.Journal());
        }

        [Fact]
        public void MostSpentTimeTaskReport_ListsApprovedTasksWithDays()
        {
            Db.Add("BPMInstTasks", new { TaskID = 901, ProcessName = "请假流程", State = "Approved", OwnerAccount = "zhangsan", CreateAt = "2026-03-01 08:00:00", FinishAt = "2026-03-02 20:00:00" });
            Db.Add("BPMInstTasks", new { TaskID = 902, ProcessName = "请假流程", State = "Approved", OwnerAccount = "zhangsan", CreateAt = "2026-03-01 08:00:00", FinishAt = "2026-03-01 20:00:00" });
            Db.Add("BPMInstTasks", new { TaskID = 903, ProcessName = "请假流程", State = "Running", OwnerAccount = "zhangsan", CreateAt = "2026-03-01 08:00:00" });
            Db.Add("BPMInstTasks", new { TaskID = 904, ProcessName = "请假流程", State = "Approved", OwnerAccount = "zhangsan", CreateAt = "2025-03-01 08:00:00", FinishAt = "2025-06-01 08:00:00" });
            Db.Add("System_Users", new { UserID = 8, Account = "zhangsan", UserName = "张三" });

            var items = new MostSpentTimeTaskReport().GetReportData("2026-01-01", "");
            Assert.Equal(new[] { 901, 902 }, items.Select(i => i.TaskID));
            Assert.Contains(items, i => i.TaskID == 901 && i.UsedDay == 1.5m);
            Assert.Contains("FROM BPMDB..BPMInstTasks t WITH(NOLOCK) ,System_Users u WITH(NOLOCK) WHERE t.State='Approved'", Db.Journal());
        }

        [Fact]
        public void AbnormalOperationReport_ListsRecededStepsWithStateName()
        {
            Db.Add("BPMInstTasks", new { TaskID = 905, ProcessName = "请假流程", SerialNum = "QJ001", OwnerAccount = "zhangsan", State = "Rejected ", CreateAt = "2026-03-01 08:00:00" });
            Db.Add("BPMInstTasks", new { TaskID = 906, ProcessName = "请假流程", SerialNum = "QJ002", OwnerAccount = "zhangsan", State = "Approved", CreateAt = "2026-03-01 08:00:00" });
            Db.Add("BPMInstProcSteps", new { TaskID = 905, ProcessName = "请假流程", NodeName = "部门经理审批", SelAction = "sysRecedeRestart", HumanStep = 1, HandlerAccount = "lisi", FinishAt = "2026-03-02 08:00:00" });
            Db.Add("BPMInstProcSteps", new { TaskID = 906, ProcessName = "请假流程", NodeName = "部门经理审批", SelAction = "同意", HumanStep = 1, HandlerAccount = "lisi", FinishAt = "2026-03-02 08:00:00" });
            Db.Add("System_Users", new { UserID = 8, Account = "zhangsan", UserName = "张三" });
            Db.Add("System_Users", new { UserID = 9, Account = "lisi", UserName = "李四" });

            var items = new AbnormalOperationReport().GetReportData("", "", "请假流程");
            Assert.Contains(items, i => i.SerialNum == "QJ001" && i.TaskStateName == "已拒绝" && i.NodeName == "部门经理审批");
            Assert.Single(items);
            Assert.Contains("FROM BPMDB..BPMInstProcSteps s WITH(NOLOCK) ,System_Users u WITH(NOLOCK) WHERE s.ProcessName=@processName AND s.SelAction = 'sysRecedeRestart'", Db.Journal());
            Assert.Contains("@ProcessName=请假流程", Db.Journal());
        }

        [Fact]
        public void ProcStepReports_RunTheirProcs()
        {
            Db.Add("BPM_ProcStepOperatorUsedTime_Query", new { TaskId = 902, StepName = "人事审批", UsedHour = 12 });
            Db.Add("BPM_ProcStepUsedTimeDetail_Query", new { TaskID = 902, NodeName = "人事审批" });

            var items = new ProcStepOperatorUsedTimeReport().GetReportData("2026-01-01", "2026-12-31", "请假流程", "12");
            Assert.Contains(items, i => i.TaskId == 902 && i.UsedDay == 0.5m);
            Assert.Contains("Proc: BPM_ProcStepOperatorUsedTime_Query | @ProcessName=请假流程; @BeginDate=2026-01-01; @EndDate=2026-12-31; @DepID=12", Db.Journal());

            var detail = new ProcStepUsedTimeDetailReport().GetReportData("2026-01-01", "2026-12-31", "请假流程");
            Assert.Equal("人事审批", detail.Rows[0]["NodeName"]);
            Assert.Contains("Proc: BPM_ProcStepUsedTimeDetail_Query | @ProcessName=请假流程", Db.Journal());
        }

        [Fact]
        public void Business2BPM_AddsProcessesWithTheBusinessHandler_AndLocksOperations()
        {
            Db.Add("WF_BusinessConfig", new { ParamValue = 1, BPMName = "请假流程", ParamValueID = 3 });
            Db.Add("WF_BusinessConfig", new { ParamValue = 1, BPMName = "出差流程", ParamValueID = 4 });
            Db.Add("BPMInstTasks", new { TaskID = 901, ProcessName = "请假流程" });
            var config = new Business2BPM();

            Assert.Equal(COSystemLib.ErrorCode.Success, config.AddBPMName(1001, "请假流程§销假流程").Code);
            string journal = Db.Journal();
            Assert.Contains("Insert Into WF_Business2BPM(BusinessCode,BPMName,DllName,FullClassName) Select BusinessCode,'请假流程',DllName,FullClassName From WF_Business Where BusinessCode=@BusinessCode", journal);
            Assert.Contains("Select BusinessCode,'销假流程',DllName,FullClassName From WF_Business Where BusinessCode=@BusinessCode | @BusinessCode=1001", journal);

            Assert.False(config.AllowOperate(901, 3));
            Assert.True(config.AllowOperate(901, 4));
            Assert.Contains("select ParamValue from WF_BusinessConfig where BPMName like (select ProcessName from BPMDB..BPMInstTasks where TaskID=901) and ParamValueID=3", Db.Journal());
        }
    }
}
