using System;
using System.Collections;
using System.Linq;
using PrideNex.Process;
using PrideNex.Report;
using Xunit;

namespace PrideNex.Tests
{
    /// <summary>
    /// 只靠 COSystemLib 的作业（不经 BPM 服务）：超时报表、业务流程查询（BPMGlobal.Business2BPM）、投诉日报、项目拓展推荐信息
    /// </summary>
    public class COSystemLibTests
    {
        public COSystemLibTests()
        {
            Db.Reset();
        }

        [Fact]
        public void TimeoutOperatorReport_ListsOperatorsOfItsProc()
        {
            Db.Add("BPM_TimeoutOperator_Query", new { UserName = "张三", Account = "zhangs", ProcessName = "请假流程", TimeoutTaskCount = 3, TotalTimeoutTaskCount = 5 });

            var items = new TimeoutOperatorReport().GetReportData("2026-01-01", "2026-01-31", "12");
            var item = Assert.Single(items);
            Assert.Equal("zhangs", item.Account);
            Assert.Equal(3, item.TimeoutTaskCount);
            Assert.Equal(5, item.TotalTimeoutTaskCount);
            Assert.Contains("Proc: BPM_TimeoutOperator_Query | @DepID=12; @BeginDate=2026-01-01; @EndDate=2026-01-31", Db.Journal());
        }

        [Fact]
        public void TimeoutTaskDetailReport_ListsOverdueTasks()
        {
            Db.Add("BPM_TimeoutTaskDetail_Query", new { TaskID = 901, ProcessName = "请假流程", NodeName = "部门经理", TimeoutHour = 30, TimeoutDay = 1.25m, ReceiveAt = new DateTime(2026, 1, 5, 9, 0, 0) });

            var item = Assert.Single(new TimeoutTaskDetailReport().GetReportData("12"));
            Assert.Equal(901, item.TaskId);
            Assert.Equal("部门经理", item.NodeName);
            Assert.Equal(1.25m, item.TimeoutDay);
            Assert.Contains("Proc: BPM_TimeoutTaskDetail_Query | @DepID=12", Db.Journal());
        }

        [Fact]
        public void Business2BPM_QueriesTheProcessesOfABusiness()
        {
            Db.Add("HR_BPM_Query", new { TaskID = 31, ProcessName = "入职流程" });
            Db.Add("WF_BusinessUserBPM", new { ID = 1, BusinessCode = 1006, BusinessID = 77, TaskID = 31 });
            Db.Add("WF_BusinessUserBPM", new { ID = 2, BusinessCode = 1006, BusinessID = 78, TaskID = 32 });
            var b2b = new PrideNex.BPMGlobal.Business2BPM();

            var hr = b2b.QueryBPM(new Hashtable { { "@BusinessCode", "1006" }, { "@UserID", "8" } });
            Assert.Equal("入职流程", hr.Rows[0]["ProcessName"]);
            Assert.Contains("Proc: HR_BPM_Query | @BusinessCode=1006; @UserID=8; @ID=0; @IsBack=0", Db.Journal());

            var user = b2b.QueryUserBPM(1006, 77);
            Assert.Equal("31", Assert.Single(user.Rows.Cast<System.Data.DataRow>())["TaskID"]);
        }

        [Fact]
        public void ComplaintDailyReport_ReadsAreaSummaryAndTheFormRowsOfTheTask()
        {
            Db.Add("BPM_ComplaintDailySummaryByArea", new { AreaName = "一区", ComplaintCount = 4 });
            Db.Add("BPM_ComplaintDailyReport_AreaDetail", new { TaskID = 55, AreaName = "一区" });
            Db.Add("BPM_ComplaintDailyReport_AreaDetail", new { TaskID = 56, AreaName = "二区" });
            var report = new ComplaintDailyReport(55);

            Assert.Equal("4", report.GetAreaDetail("2026-01-01", "2026-01-01", 8, 3).Rows[0]["ComplaintCount"]);
            Assert.Contains("Proc: BPM_ComplaintDailySummaryByArea | @BeginDate=2026-01-01; @EndDate=2026-01-01; @UserID=8; @GroupID=3", Db.Journal());

            var rows = report.GetFormAreaDetail();
            Assert.Equal("一区", Assert.Single(rows.Rows.Cast<System.Data.DataRow>())["AreaName"]);
            Assert.Contains("select * from BPMDB..BPM_ComplaintDailyReport_AreaDetail where TaskID=@TaskID | @TaskID=55", Db.Journal());
        }

        [Fact]
        public void ProjectExtend_GetRecInfo_BuildsTheRecommendationJson()
        {
            Db.Add("ProjectExpand_Recommend", new { RecID = 7, ProjectName = "东区地块", ProvinceID = 33, CityID = 3301, Type = "2" });
            Db.Add("ProjectExpand_Recommend", new { RecID = 8, ProjectName = "西区地块", ProvinceID = 33, CityID = 3302, Type = "1" });
            Db.Add("ProjectExpand_RecommendPosition", new { RecID = 7, Longitude = "120.1", Latitude = "30.2", Type = "1", Tips = "入口" });
            Db.Add("System_Area", new { AreaCode = 33, AreaName = "浙江省" });
            Db.Add("System_Area", new { AreaCode = 3301, AreaName = "杭州市" });
            Db.Add("System_ParamValue", new { ParamTypeID = "60501001", ParamValue = "2", ParamValueName = "商业用地" });
            Db.Add("System_ParamValue", new { ParamTypeID = "60501002", ParamValue = "2", ParamValueName = "住宅" });

            string json = new ProjectExtend().GetRecInfo(7);
            Assert.StartsWith("[{\"RecID\":\"7\",\"ProjectName\":\"东区地块\",\"ProvinceID\":\"33\",\"CityID\":\"3301\",\"Type\":\"2\",\"ProvinceName\":\"浙江省\",\"CityName\":\"杭州市\",\"DistrictName\":null,\"LandKindName\":\"商业用地\",\"ProjectTypeName\":null,MapPoints:", json);
            Assert.EndsWith("MapPoints:[{\"Longitude\":\"120.1\",\"Latitude\":\"30.2\",\"Type\":\"1\",\"Tips\":\"入口\"}]}]", json);
        }
    }
}
