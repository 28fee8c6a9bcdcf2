using System.Collections.Generic;
using System.Linq;
using PrideNex.Report;
using Xunit;

namespace PrideNex.Tests
{
    /// <summary>
    /// 不经 BPM 服务的作业：BPM 报表、常用流程、常用语、业务与流程对应配置（Business2BPM），查 BPM 库（库名 System_ParamValue 100801/2）
    /// </summary>
    public class CustomBPMHandlerTests
    {
        private static void ResetWithBpmDb()
        {
            Db.Reset();
            Db.Add("System_ParamValue", new { ParamTypeID = 100801, ParamValueID = 2, ParamValueName = "BPM数据库", ParamValue = "BPMDB" });
        }

        [Fact]
        public void TaskStateReport_CountsPerProcessWithPercentages_FiltersDepartments()
        {
            ResetWithBpmDb();
            Db.Add("BPMInstTasks", new { ProcessName = "请假流程", ApprovedCount = 3, RunningCount = 1, RejectedCount = 0, TotalCount = 4 });

            var items = new TaskStateReport().GetReportData("2026-01-01", "2026-12-31");
            Assert.Contains(items, i => i.ProcessName == "请假流程" && i.ApprovedPrecent == 75m && i.RunningPrecent == 25m);
            Assert.Contains("FROM BPMDB..BPMInstTasks t WHERE State <>'Deleted'", Db.Journal());
            Assert.Contains("@BeginDate=2026-01-01; @EndDate=2026-12-31", Db.Journal());

            new TaskStateReport().GetReportData("2026-01-01", "2026-12-31", "12,'13'");
            Assert.Contains("AND u.DepartmentID IN (@DepID0,@DepID1) GROUP BY t.ProcessName | @DepID0=12; @DepID1=13;", Db.Journal());
        }

        [Fact]
        public void MostSpentTimeTaskReport_ListsApprovedTasksWithDays()
        {
            ResetWithBpmDb();
            Db.Add("BPMInstTasks", new { TaskID = 901, ProcessName = "请假流程", UsedHour = 36 });

            var items = new MostSpentTimeTaskReport().GetReportData("2026-01-01", "");
            Assert.Contains(items, i => i.TaskID == 901 && i.UsedDay == 1.5m);
            Assert.Contains("FROM BPMDB..BPMInstTasks t WITH(NOLOCK) ,System_Users u WITH(NOLOCK) WHERE t.State='Approved'", Db.Journal());
        }

        [Fact]
        public void AbnormalOperationReport_ListsRecededStepsWithStateName()
        {
            ResetWithBpmDb();
            Db.Add("BPMInstTasks", new { ProcessName = "请假流程", SerialNum = "QJ001", NodeName = "部门经理审批", TaskState = "Rejected " });

            var items = new AbnormalOperationReport().GetReportData("", "", "请假流程");
            Assert.Contains(items, i => i.SerialNum == "QJ001" && i.TaskStateName == "已拒绝");
            Assert.Contains("FROM BPMDB..BPMInstProcSteps s WITH(NOLOCK) ,System_Users u WITH(NOLOCK) WHERE s.ProcessName=@processName AND s.SelAction = 'sysRecedeRestart'", Db.Journal());
            Assert.Contains("@ProcessName=请假流程", Db.Journal());
        }

        [Fact]
        public void ProcStepReports_RunTheirProcs()
        {
            ResetWithBpmDb();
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
        public void ProcessHabit_SavesReadsAndDeletesFavouriteProcesses()
        {
            ResetWithBpmDb();
            Db.Add("HabitProcessConfig", new { ID = 31, UserID = "8", ProcessName = "请假流程" });
            Db.Add("BPMInstDrafts", new { DraftID = "d1", Comments = "同意" });
            var habit = new ProcessHabit();

            Assert.Equal("", habit.SetCommonProcess("8", "请假流程", "请假", "5.0"));
            Assert.Contains("INSERT INTO BPMDB..HabitProcessConfig ([BpmVersion],[UserID],[ProcessName],[ProcessDescription],[CreateAt]) VALUES (@BpmVersion,@UserID,@ProcessName,@ProcessDescription,GETDATE()); END END | @BpmVersion=5.0; @UserID=8; @ProcessName=请假流程; @ProcessDescription=请假", Db.Journal());

            Assert.Equal("请假流程", habit.GetHabitProcess("8", 12).Rows[0]["ProcessName"]);
            Assert.Contains("SELECT TOP 12 * FROM BPMDB..HabitProcessConfig WHERE UserID = @UserID", Db.Journal());

            habit.DelCommonProcess(new List<string> { "31", "32" });
            Assert.Contains("DELETE BPMDB..HabitProcessConfig WHERE ID IN (@ID0,@ID1) | @ID0=31; @ID1=32", Db.Journal());

            Assert.Equal("同意", habit.GetDraftsComments("d1"));
        }

        [Fact]
        public void UserQuickWords_AddsAndListsTheUsersPhrases()
        {
            ResetWithBpmDb();
            Db.Add("BPM_Sys_UserQuickWords", new { ID = 1, Content = "同意", CreateUserID = 8 });
            Db.Add("BPM_Sys_UserQuickWords", new { ID = 2, Content = "不同意", CreateUserID = 9 });
            var words = new UserQuickWords();

            Assert.Equal(100, words.Add("请补充材料", 8).Code);
            Assert.Contains("insert into BPMDB..BPM_Sys_UserQuickWords(Content,OrderID,CreateUserID)values(@Content,0,@CreateUserID) | @Content=请补充材料; @CreateUserID=8", Db.Journal());

            Assert.Equal(new[] { "同意" }, words.Query(8).Select(w => w.Content).ToArray());
        }

        [Fact]
        public void Business2BPM_AddsProcessesWithTheBusinessHandler_AndLocksOperations()
        {
            ResetWithBpmDb();
            Db.Add("WF_BusinessConfig", new { ParamValue = 1, BPMName = "请假流程", ParamValueID = 3 });
            var config = new Business2BPM();

            Assert.Equal(100, config.AddBPMName(1001, "请假流程§销假流程").Code);
            string journal = Db.Journal();
            Assert.Contains("Insert Into WF_Business2BPM(BusinessCode,BPMName,DllName,FullClassName) Select BusinessCode,'请假流程',DllName,FullClassName From WF_Business Where BusinessCode=@BusinessCode", journal);
            Assert.Contains("Select BusinessCode,'销假流程',DllName,FullClassName From WF_Business Where BusinessCode=@BusinessCode | @BusinessCode=1001", journal);

            Assert.False(config.AllowOperate(901, 3));
            Assert.True(config.AllowOperate(901, 4));
            Assert.Contains("select ParamValue from WF_BusinessConfig where BPMName like (select ProcessName from BPMDB..BPMInstTasks where TaskID=901) and ParamValueID=3", Db.Journal());
        }
    }
}
