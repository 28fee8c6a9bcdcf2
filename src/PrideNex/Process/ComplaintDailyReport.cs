/*
 * Supplies data for the complaint daily report process without overriding any workflow hook. The
 * methods that take dates and IDs call report procedures through DataSource.RunProc. The
 * parameterless methods read rows saved for the current task from BPM tables with a
 * TaskID-filtered query. Each method builds its own parameter list, ignores any return code from
 * the call and returns the filled DataTable directly.
 */
using System;
using System.Data;
using COSystemLib.BPMWorkFlow;
using COSystemLib.Base;
using System.Web;

namespace PrideNex.Process
{
	/// <summary>
    /// ［bpm］   客户投诉日报表流程
	/// </summary>
	public class ComplaintDailyReport:CustomBPMHandler 
	{
        #region 方法重载
        public ComplaintDailyReport()
        {
            // The first two constructors assign the same process name; keep them in step.
            this.processName = "信息上报流程";
        }

        /// <summary>
        /// 构造
        /// </summary>
        /// <param name="taskid"></param>
        public ComplaintDailyReport(int taskid)
            : base(taskid)
        {
            this.processName = "信息上报流程";
        }

        /// <summary>
        /// Leaves the process name to the base constructor.
        /// </summary>
        public ComplaintDailyReport(int taskid, string processName)
            : base(taskid, processName)
        {
        }

        /// <summary>
        /// 获得管理处的数据
        /// </summary>
        public DataTable GetAreaDetail(string BeginDate, string EndDate, long userID, long GroupID)
        {
            ParameterList Pl = new ParameterList();
            Pl.addParameter("@BeginDate", SqlDbType.VarChar, 20, BeginDate);
            Pl.addParameter("@EndDate", SqlDbType.VarChar, 20, EndDate);
            // UserID is declared Int while GroupID is BigInt, although both arrive as long.
            Pl.addParameter("@UserID", SqlDbType.Int, 20, userID);
            Pl.addParameter("@GroupID", SqlDbType.BigInt, 20, GroupID);
            DataTable dt = new DataTable();
            // The ReturnCode from RunProc is not captured, so the caller sees only the rows placed
            // in dt.
            COSystemLib.DataSource.RunProc("BPM_ComplaintDailySummaryByArea", Pl, dt);
            return dt;
        }
        /// <summary>
        /// 获得管理处的数据 增加GroupType判断
        /// </summary>
        public DataTable GetAreaDetail(string BeginDate, string EndDate, long userID, long GroupID,int GroupType)
        {
            // Calls the same procedure as the four-argument overload but adds @GroupType; the
            // shorter overload sends no @GroupType at all.
            ParameterList Pl = new ParameterList();
            Pl.addParameter("@BeginDate", SqlDbType.VarChar, 20, BeginDate);
            Pl.addParameter("@EndDate", SqlDbType.VarChar, 20, EndDate);
            Pl.addParameter("@UserID", SqlDbType.Int, 20, userID);
            Pl.addParameter("@GroupID", SqlDbType.BigInt, 20, GroupID);
            Pl.addParameter("@GroupType", SqlDbType.Int, 0, GroupType); 
            DataTable dt = new DataTable();
            COSystemLib.DataSource.RunProc("BPM_ComplaintDailySummaryByArea", Pl, dt);
            return dt;
        }

        /// <summary>
        /// 查询今日报修及投诉信息
        /// </summary>
        /// <param name="BeginDate"></param>
        /// <param name="EndDate"></param>
        /// <param name="UserID"></param>
        /// <returns></returns>
        public DataTable GetToadyComplaintInfo(string BeginDate, string EndDate, long UserID)
        {
            ParameterList Pl = new ParameterList();
            Pl.addParameter("@BeginDate", SqlDbType.VarChar, 20, BeginDate);
            Pl.addParameter("@EndDate", SqlDbType.VarChar, 20, EndDate);
            Pl.addParameter("@UserID", SqlDbType.Int, 20, UserID);
            DataTable dt = new DataTable();
            // Same pattern as GetAreaDetail, with only the date range and user sent.
            COSystemLib.DataSource.RunProc("BPM_ComplaintDailySummaryInfo", Pl, dt);
            return dt;
        }

        /// <summary>
        /// 物业费获得管理处的数据
        /// </summary>
        /// <param name="BeginDate"></param>
        /// <param name="EndDate"></param>
        /// <param name="AreaID"></param>
        /// <returns></returns>
        public DataTable GetAreaFee(string BeginDate, string EndDate, string AreaID, long UserID)
        {
            ParameterList Pl = new ParameterList();
            // The date strings are declared as DateTime parameters here, whereas the other
            // procedure calls send dates as varchar(20).
            Pl.addParameter("@BeginDate", SqlDbType.DateTime, 20, BeginDate);
            Pl.addParameter("@EndDate", SqlDbType.DateTime, 20, EndDate);
            // AreaID is a single string of up to 200 characters.
            Pl.addParameter("@AreaID", SqlDbType.VarChar, 200, AreaID);
            Pl.addParameter("@UserID", SqlDbType.Int, 20, UserID);
            DataTable dt = new DataTable();
            COSystemLib.DataSource.RunProc("BPM_ComplaintDailyFeeByArea", Pl, dt);
            return dt;
        }
        /// <summary>
        /// 获得表格数据
        /// </summary>
        /// <returns></returns>
        public DataTable GetFormAreaDetail()
        {
            // Only the configured database name is spliced into the SQL. The '..' form uses that
            // database's default schema, and the task ID is bound as a parameter.
            string strSql = "select * from " + BPMDBSetting.DBName + "..BPM_ComplaintDailyReport_AreaDetail where TaskID=@TaskID";
            ParameterList Pl = new ParameterList();
            // Rows are filtered by the task ID held by the base class, so the result depends on
            // which task this instance was built for.
            Pl.addParameter("@TaskID", SqlDbType.Int, 0, base.TaskID);
            DataTable dt = new DataTable();
            COSystemLib.DataSource.Query(strSql, Pl, dt);
            return dt;
        }

        /// <summary>
        /// Reads the saved today-major-events rows for this task, using the same database prefix
        /// and TaskID filter as GetFormAreaDetail.
        /// </summary>
        public DataTable GetTodayMajorEvents()
        {
            string strSql = "select * from " + BPMDBSetting.DBName +
                            "..BPM_ComplaintDailyReport_TodayMajorEvents where TaskID=@TaskID";
            ParameterList Pl = new ParameterList();
            Pl.addParameter("@TaskID", SqlDbType.Int, 0, base.TaskID);
            DataTable dt = new DataTable();
            COSystemLib.DataSource.Query(strSql, Pl, dt);
            return dt;
        }

        /// <summary>
        /// Same query shape, applied to the leave-major-events table.
        /// </summary>
        public DataTable GetLeaveMajorEvents()
        {
            string strSql = "select * from " + BPMDBSetting.DBName +
                            "..BPM_ComplaintDailyReport_LeaveMajorEvents where TaskID=@TaskID";
            ParameterList Pl = new ParameterList();
            Pl.addParameter("@TaskID", SqlDbType.Int, 0, base.TaskID);
            DataTable dt = new DataTable();
            COSystemLib.DataSource.Query(strSql, Pl, dt);
            return dt;
        }
        /// <summary>
        /// 获得不满意备注
        /// </summary>
        /// <returns></returns>
        public DataTable GetUnSatisfyRemark()
        {
            // Same query shape again, for the remark rows stored against this task.
            string strSql = "select * from " + BPMDBSetting.DBName + "..BPM_ComplaintDailyReport_UnSatisfyRemark where TaskID=@TaskID";
            ParameterList Pl = new ParameterList();
            Pl.addParameter("@TaskID", SqlDbType.Int, 0, base.TaskID);
            DataTable dt = new DataTable();
            COSystemLib.DataSource.Query(strSql, Pl, dt);
            return dt;
        }

        #endregion

    }
}
