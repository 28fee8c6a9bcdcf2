/*
 * Counts tasks per process: how many are Approved, Running, Aborted and Rejected, out of a total,
 * optionally limited by creation day and the owner's department. The department overload also
 * counts recede-and-restart steps. Each overload builds SQL, binds parameters, runs
 * DataSource.Query and wraps the table as TaskStateReportDataItem rows, whose percentage
 * properties are derived from the counts on first read.
 */
using COSystemLib.Base;

namespace PrideNex.Report
{
    public class TaskStateReport : NSDAOBase
    {
        private static string GetDepartmentFilter(string depID, ParameterList pl)
        {
            if (string.IsNullOrEmpty(depID))
                return "";
            string[] ids = depID.Split(',');
            string[] names = new string[ids.Length];
            for (int i = 0; i < ids.Length; i++)
            {
                names[i] = "@DepID" + i;
                pl.addParameter(names[i], System.Data.SqlDbType.VarChar, 4000, ids[i].Trim().Trim('\''));
            }
            return " AND u.DepartmentID IN (" + string.Join(",", names) + ")";
        }
        public NSList<TaskStateReportDataItem> GetReportData(string beginDate, string endDate)
        {
            // COUNT over a CASE with no ELSE counts only matching rows, since the other rows yield
            // NULL. TotalCount counts every non-deleted task, including states outside the four
            // listed, so the four counts can add up to less than the total. Rows are ordered by
            // total, largest first.
            string sql = @" SELECT 
    ProcessName
    , COUNT(case when State='Approved' then State end ) AS ApprovedCount
    , COUNT(case when State='Running' then State end ) AS RunningCount
    , COUNT(case when State='Aborted' then State end ) AS AbortedCount
    , COUNT(case when State='Rejected' then State end ) AS RejectedCount
    , COUNT(1) AS TotalCount

FROM " + COSystemLib.BPMWorkFlow.BPMDBSetting.DBNameSql + @"BPMInstTasks t WHERE State <>'Deleted' And (DATEDIFF(DAY,CreateAt,@BeginDate)<=0 or @BeginDate='') AND (DATEDIFF(DAY,CreateAt,@EndDate)>=0 or @EndDate='' ) And t.OwnerAccount<>'admin'
GROUP BY ProcessName
ORDER BY COUNT(1) DESC";
            ParameterList pl = new ParameterList();
            pl.addParameter("@BeginDate", System.Data.SqlDbType.VarChar, 20, beginDate);
            pl.addParameter("@EndDate", System.Data.SqlDbType.VarChar, 20, endDate);
            System.Data.DataTable dt = new System.Data.DataTable();
            COSystemLib.DataSource.Query(sql, pl, dt);
            return new NSList<TaskStateReportDataItem>(dt);
        }
        public NSList<TaskStateReportDataItem> GetReportData(string beginDate, string endDate,string depID)
        {
            ParameterList pl = new ParameterList();
            // Called once although the fragment appears twice in the SQL; both copies name the
            // same @DepIDn parameters bound here, and both rely on an alias u.
            string depFilter = GetDepartmentFilter(depID, pl);
            // RecedeRestartCount comes from a correlated subquery. It counts sysRecedeRestart
            // human steps not handled by admin, on tasks of the same process that pass the same
            // date, owner and department tests, so it counts steps rather than tasks. This query
            // has no ORDER BY, so row order is left to the database.
            string sql = @"SELECT  
    distinct (t.ProcessName)
    , COUNT(case when t.State='Approved' then t.State end ) AS ApprovedCount
    , COUNT(case when t.State='Running' then t.State end ) AS RunningCount
    , COUNT(case when t.State='Aborted' then t.State end ) AS AbortedCount
    , COUNT(case when t.State='Rejected' then t.State end ) AS RejectedCount
,(select COUNT(case when SelAction='sysRecedeRestart' then SelAction end )  from  "+ COSystemLib.BPMWorkFlow.BPMDBSetting.DBNameSql + @"BPMInstTasks a left join "+ COSystemLib.BPMWorkFlow.BPMDBSetting.DBNameSql + @"BPMInstProcSteps b WITH(NOLOCK) on a.TaskID=b.TaskID where SelAction='sysRecedeRestart' AND HumanStep=1 AND HandlerAccount != 'admin' and a.ProcessName=t.ProcessName and a.State <>'Deleted' AND a.OwnerAccount != 'admin' and (DATEDIFF(DAY,CreateAt,@BeginDate)<=0 or @BeginDate='') AND (DATEDIFF(DAY,CreateAt,@EndDate)>=0 or @EndDate='') and exists (select 1 from System_Users u WITH(NOLOCK) where u.Account = a.OwnerAccount" + depFilter + @")) as RecedeRestartCount
    , COUNT(1) AS TotalCount

FROM " + COSystemLib.BPMWorkFlow.BPMDBSetting.DBNameSql + @"BPMInstTasks t,System_Users u WITH(NOLOCK) WHERE t.State <>'Deleted' And (DATEDIFF(DAY,CreateAt,@BeginDate)<=0 or @BeginDate='') AND (DATEDIFF(DAY,CreateAt,@EndDate)>=0 or @EndDate='' ) And t.OwnerAccount<>'admin' AND t.OwnerAccount = u.Account " + depFilter + @"
GROUP BY t.ProcessName";
            pl.addParameter("@BeginDate", System.Data.SqlDbType.VarChar, 20, beginDate);
            pl.addParameter("@EndDate", System.Data.SqlDbType.VarChar, 20, endDate);
            System.Data.DataTable dt = new System.Data.DataTable();
            COSystemLib.DataSource.Query(sql, pl, dt);
            return new NSList<TaskStateReportDataItem>(dt);
        }
    }
	/// <summary>
	/// One summary row: raw counts from the query, plus percentages worked out from them.
	/// </summary>
	public class TaskStateReportDataItem : NSEntityBase
    {
		private string _processName;
		private int _approvedCount;
		private int _runningCount;
		private int _abortedCount;
		private int _rejectedCount;
        private int _recederestartCount;
		private int _totalCount;

        /// <summary>
        /// -1 marks a percentage as not yet computed; each one is worked out on first read and then
        /// kept.
        /// </summary>
        private decimal _approvedPrecent = new decimal(-1);
        private decimal _runningPrecent = new decimal(-1);
        private decimal _abortedPrecent = new decimal(-1);
        private decimal _rejectedPrecent = new decimal(-1);
        private decimal _recederestartPrecent = new decimal(-1);
		
		public string ProcessName
{
  	get{ return _processName;}
  	set{ _processName=value;}
}
		public int ApprovedCount
{
  	get{ return _approvedCount;}
  	set{ _approvedCount=value;}
}
		public int RunningCount
{
  	get{ return _runningCount;}
  	set{ _runningCount=value;}
}
		public int AbortedCount
{
  	get{ return _abortedCount;}
  	set{ _abortedCount=value;}
}
		public int RejectedCount
{
  	get{ return _rejectedCount;}
  	set{ _rejectedCount=value;}
}
        	/// <summary>
        	/// Only the department overload's query returns a RecedeRestartCount column.
        	/// </summary>
        	public int RecedeRestartCount
{
            get { return _recederestartCount; }
  	set{ _recederestartCount=value;}
}
		public int TotalCount
{
  	get{ return _totalCount;}
  	set{ _totalCount=value;}
}
        
        /// <summary>
        /// Percentage to two places: count × 10000 / total / 100, so 3 approved out of 8 gives
        /// 37.5. A zero total gives 0 instead of dividing. The result is cached, so later changes
        /// to the counts are not reflected.
        /// </summary>
        public decimal ApprovedPrecent
        {
        get
        {
            if (this._approvedPrecent == -1)
            {
                this._approvedPrecent = TotalCount == 0 ? 0 : decimal.Round((((decimal)this.ApprovedCount) * 10000 / (decimal)TotalCount / 100), 2);
            }
            return _approvedPrecent;
        }
        private set{ _approvedPrecent=value;}
        }
        
        public decimal RunningPrecent
        {
        get
        {
            if (this._runningPrecent == -1)
            {
                this._runningPrecent = TotalCount == 0 ? 0 : decimal.Round((((decimal)this.RunningCount) * 10000 / (decimal)TotalCount / 100), 2);
            }
            return _runningPrecent;
        }
        private set{ _runningPrecent=value;}
        }
        
        public decimal AbortedPrecent
        {
        get
        {
            if (this._abortedPrecent == -1)
            {
                this._abortedPrecent = TotalCount == 0 ? 0 : decimal.Round((((decimal)this.AbortedCount) * 10000 / (decimal)TotalCount / 100), 2);
            }
            return _abortedPrecent;
        }
        private set{ _abortedPrecent=value;}
        }
        
        public decimal RejectedPrecent
        {
        get
        {
            if (this._rejectedPrecent == -1)
            {
                this._rejectedPrecent = TotalCount == 0 ? 0 : decimal.Round((((decimal)this.RejectedCount) * 10000 / (decimal)TotalCount / 100), 2);
            }
            return _rejectedPrecent;
        }
        private set { _rejectedPrecent = value; }
        }

        /// <summary>
        /// Recede-restart percentage, worked out like the others from RecedeRestartCount over
        /// TotalCount. The top counts steps and the bottom counts tasks, so tasks restarted more
        /// than once can push it past 100.
        /// </summary>
        public decimal RecedeRestart
        {
            get
            {
                if (this._recederestartPrecent == -1)
                {
                    this._recederestartPrecent = TotalCount == 0 ? 0 : decimal.Round((((decimal)this.RecedeRestartCount) * 10000 / (decimal)TotalCount / 100), 2);
                }
                return _recederestartPrecent;
            }
            private set { _recederestartPrecent = value; }
        }
	}

}
