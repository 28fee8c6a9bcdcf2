/*
 * Lists the 50 approved, finished tasks that took longest from creation to finish, measured in
 * hours, optionally limited by creation day and by the owner's department. Each overload builds
 * SQL with the BPM database prefix, binds parameters, runs DataSource.Query and wraps the table as
 * MostSpentTimeTaskReportDataItem rows, which derive a day figure from the hour count.
 */
using COSystemLib.Base;

namespace PrideNex.Report
{
    public class MostSpentTimeTaskReport : NSDAOBase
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
        public NSList<MostSpentTimeTaskReportDataItem> GetReportData(string beginDate, string endDate)
        {
            // UsedHour is DATEDIFF in hours, which counts hour boundaries crossed, so 09:59 to
            // 10:01 counts as 1. The sort repeats that expression, and TOP 50 keeps the longest.
            // An empty @BeginDate or @EndDate switches that bound off, and each bound includes its
            // whole day.
            string sql = @" SELECT top 50 t.TaskID
    , t.ProcessName,t.SerialNum,t.OwnerAccount,u.UserName, t.CreateAt,t.FinishAt, DATEDIFF(hour,t.CreateAt,t.FinishAt) AS UsedHour FROM " + COSystemLib.BPMWorkFlow.BPMDBSetting.DBNameSql + @"BPMInstTasks t WITH(NOLOCK) ,System_Users u WITH(NOLOCK) 
 WHERE t.State='Approved' 
 AND FinishAt IS NOT NULL AND t.OwnerAccount = u.Account 
AND t.OwnerAccount<>'admin' And (DATEDIFF(DAY,CreateAt,@BeginDate)<=0 or @BeginDate='') AND (DATEDIFF(DAY,CreateAt,@EndDate)>=0 or @EndDate='' ) AND t.State <>'Deleted' ORDER BY DATEDIFF(hour,t.CreateAt,t.FinishAt) DESC";
            ParameterList pl = new ParameterList();
            pl.addParameter("@BeginDate", System.Data.SqlDbType.VarChar, 20, beginDate);
            pl.addParameter("@EndDate", System.Data.SqlDbType.VarChar, 20, endDate);
            System.Data.DataTable dt = new System.Data.DataTable();
            COSystemLib.DataSource.Query(sql, pl, dt);
            return new NSList<MostSpentTimeTaskReportDataItem>(dt);
        }
        public NSList<MostSpentTimeTaskReportDataItem> GetReportData(string beginDate, string endDate,string depID)
        {
            ParameterList pl = new ParameterList();
            // Runs before the date parameters are added so the department parameters share pl with
            // them.
            string depFilter = GetDepartmentFilter(depID, pl);
            string sql = @" SELECT top 50 t.TaskID
    , t.ProcessName,t.SerialNum,t.OwnerAccount,u.UserName, t.CreateAt,t.FinishAt, DATEDIFF(hour,t.CreateAt,t.FinishAt) AS UsedHour FROM " + COSystemLib.BPMWorkFlow.BPMDBSetting.DBNameSql + @"BPMInstTasks t WITH(NOLOCK) ,System_Users u WITH(NOLOCK) 
 WHERE t.State='Approved' 
 AND FinishAt IS NOT NULL AND t.OwnerAccount = u.Account  "+depFilter+@"
AND t.OwnerAccount<>'admin' And (DATEDIFF(DAY,CreateAt,@BeginDate)<=0 or @BeginDate='') AND (DATEDIFF(DAY,CreateAt,@EndDate)>=0 or @EndDate='' ) AND t.State <>'Deleted' ORDER BY DATEDIFF(hour,t.CreateAt,t.FinishAt) DESC";
            pl.addParameter("@BeginDate", System.Data.SqlDbType.VarChar, 20, beginDate);
            pl.addParameter("@EndDate", System.Data.SqlDbType.VarChar, 20, endDate);
            System.Data.DataTable dt = new System.Data.DataTable();
            COSystemLib.DataSource.Query(sql, pl, dt);
            return new NSList<MostSpentTimeTaskReportDataItem>(dt);
        }
    }
	public class MostSpentTimeTaskReportDataItem : NSEntityBase
    {
		private int _taskID;
		private string _processName;
		private string _serialNum;
		private string _ownerAccount;
		private string _userName;
		private string _createAt;
		private string _finishAt;
		private int _usedHour;
        /// <summary>
        /// -1 marks UsedDay as not yet computed.
        /// </summary>
        private decimal _usedDay= new decimal(-1);
		
		public int TaskID
{
  	get{ return _taskID;}
  	set{ _taskID=value;}
}
		public string ProcessName
{
  	get{ return _processName;}
  	set{ _processName=value;}
}
		public string SerialNum
{
  	get{ return _serialNum;}
  	set{ _serialNum=value;}
}
		public string OwnerAccount
{
  	get{ return _ownerAccount;}
  	set{ _ownerAccount=value;}
}
		public string UserName
{
  	get{ return _userName;}
  	set{ _userName=value;}
}
		public string CreateAt
{
  	get{ return _createAt;}
  	set{ _createAt=value;}
}
		public string FinishAt
{
  	get{ return _finishAt;}
  	set{ _finishAt=value;}
}
		public int UsedHour
{
  	get{ return _usedHour;}
  	set{ _usedHour=value;}
}
        
		/// <summary>
		/// Computed on first read from the hour count and cached: hours × 100 / 24 / 100, rounded
		/// to two places with decimal.Round's default round-half-to-even rule, so 30 hours gives
		/// 1.25 and 1 hour gives 0.04. Setting UsedHour after the first read does not refresh the
		/// value.
		/// </summary>
		public decimal UsedDay
{
  	get
    {
        if (this._usedDay == -1)
        {
            this._usedDay = decimal.Round((((decimal)this._usedHour) * 100 / 24 / 100), 2);
        }
        return _usedDay;
  	}
  	private set{ _usedDay=value;}
    }
	}
	
}
