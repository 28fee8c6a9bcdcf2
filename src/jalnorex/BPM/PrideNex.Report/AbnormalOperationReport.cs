/*
 * Builds and runs SQL reports of recede-and-restart events: workflow steps where a human handler
 * other than admin chose the sysRecedeRestart action. Each such step becomes one row, joined to
 * its task and to the task owner's user record. Each GetReportData overload builds a query string
 * with the BPM database prefix from BPMDBSetting, binds its values into a ParameterList, runs it
 * through DataSource.Query into a DataTable and wraps the table in an NSList of
 * AbnormalOperationReportDataItem. Later overloads add department, task-state and user filters.
 * AbnormalOperationReportDataItem holds one row and turns the raw task state into a display label
 * on demand.
 */
using System;
using COSystemLib.Base;

namespace PrideNex.Report
{
    public class AbnormalOperationReport : NSDAOBase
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
        public NSList<AbnormalOperationReportDataItem> GetReportData(string beginDate,string endDate,string processName)
        {
            // The inner query picks human steps whose action is sysRecedeRestart, skips those
            // handled by admin and takes the handler's name from System_Users. The outer query
            // joins each step to its task and to the task owner, so a task restarted several times
            // appears once per restart. Both date bounds cover whole days: DATEDIFF(DAY, CreateAt,
            // @BeginDate) <= 0 keeps rows created on or after the begin day, the end test keeps
            // anything created on the end day, and an empty string switches that bound off.
            string sql = @" SELECT s.FinishAt as RecedeDateTime
                    , t.SerialNum,s.NodeName, s.UserName AS RecedeUserName, u.UserName AS CreateUserName,t.State as TaskState FROM " + COSystemLib.BPMWorkFlow.BPMDBSetting.DBNameSql + @"BPMInstTasks t,
( SELECT s.TaskID,s.NodeName,s.FinishAt,s.HandlerAccount,u.UserName  FROM " + COSystemLib.BPMWorkFlow.BPMDBSetting.DBNameSql + @"BPMInstProcSteps s WITH(NOLOCK) ,System_Users u WITH(NOLOCK)
 WHERE s.ProcessName=@processName
    AND s.SelAction = 'sysRecedeRestart' AND s.HumanStep=1 
AND s.HandlerAccount = u.Account AND HandlerAccount <> 'admin' )s,
System_Users u WITH(NOLOCK)
 WHERE t.TaskID = s.TaskID AND t.OwnerAccount = u.Account 
And (DATEDIFF(DAY,CreateAt,@BeginDate)<=0 or @BeginDate='') AND (DATEDIFF(DAY,CreateAt,@EndDate)>=0 or @EndDate='')    
AND OwnerAccount <> 'admin' AND t.State <>'Deleted'";
            ParameterList pl = new ParameterList();
            // This overload always filters by process name; it has no "-1" shortcut like the other
            // overloads.
            pl.addParameter("@ProcessName", System.Data.SqlDbType.NVarChar, 56, processName);
            pl.addParameter("@BeginDate", System.Data.SqlDbType.VarChar, 20, beginDate);
            pl.addParameter("@EndDate", System.Data.SqlDbType.VarChar, 20, endDate);
            System.Data.DataTable dt = new System.Data.DataTable();
            COSystemLib.DataSource.Query(sql, pl, dt);
            // The SELECT aliases RecedeDateTime, SerialNum, NodeName, RecedeUserName,
            // CreateUserName and TaskState match property names of the data item; this overload
            // returns no department column.
            return new NSList<AbnormalOperationReportDataItem>(dt);
        }
        /// <summary>
        /// Adds the owner's department: System_Department is joined on the owner's DepartmentID to
        /// supply CreateUserDepartment from AncestorName, and depID narrows owners through
        /// GetDepartmentFilter. A processName of "-1" drops the process condition from the inner
        /// WHERE.
        /// </summary>
        public NSList<AbnormalOperationReportDataItem> GetReportData(string beginDate, string endDate, string processName,string depID)
        {
            ParameterList pl = new ParameterList();
            // Runs before the SQL is built and shares pl with the parameters added below, because
            // it both returns the text and adds the @DepID parameters that text names.
            string depFilter = GetDepartmentFilter(depID, pl);
            string sql = @" SELECT s.FinishAt as RecedeDateTime
                    , t.SerialNum,s.NodeName, s.UserName AS RecedeUserName,o.AncestorName AS CreateUserDepartment, u.UserName AS CreateUserName,t.State as TaskState FROM " + COSystemLib.BPMWorkFlow.BPMDBSetting.DBNameSql + @"BPMInstTasks t,
( SELECT s.TaskID,s.NodeName,s.FinishAt,s.HandlerAccount,u.UserName  FROM " + COSystemLib.BPMWorkFlow.BPMDBSetting.DBNameSql + @"BPMInstProcSteps s WITH(NOLOCK) ,System_Users u WITH(NOLOCK)
 WHERE "+(processName=="-1"?"":"s.ProcessName=@processName AND")+@"
    s.SelAction = 'sysRecedeRestart' AND s.HumanStep=1 
AND s.HandlerAccount = u.Account AND HandlerAccount <> 'admin' )s,
System_Department o WITH(NOLOCK),System_Users u WITH(NOLOCK)
 WHERE o.DepartmentID = u.DepartmentID And t.TaskID = s.TaskID AND t.OwnerAccount = u.Account  "+depFilter+@"
 And (DATEDIFF(DAY,CreateAt,@BeginDate)<=0 or @BeginDate='') AND (DATEDIFF(DAY,CreateAt,@EndDate)>=0 or @EndDate='')    
AND OwnerAccount <> 'admin' AND t.State <>'Deleted'";

            // Uses the same "-1" test as the SQL text, so the parameter is added only when the
            // query refers to it.
            if (processName != "-1")
            {
                pl.addParameter("@ProcessName", System.Data.SqlDbType.NVarChar, 56, processName);
            }
            pl.addParameter("@BeginDate", System.Data.SqlDbType.VarChar, 20, beginDate);
            pl.addParameter("@EndDate", System.Data.SqlDbType.VarChar, 20, endDate);
            System.Data.DataTable dt = new System.Data.DataTable();
            COSystemLib.DataSource.Query(sql, pl, dt);
            return new NSList<AbnormalOperationReportDataItem>(dt);
        }
        /// <summary>
        /// Same as the department overload plus a task-state filter: a taskStateName of "-1" leaves
        /// states open, and any other value must equal t.State exactly, for example "Running".
        /// </summary>
        public NSList<AbnormalOperationReportDataItem> GetReportData(string beginDate, string endDate, string processName,string taskStateName, string depID)
        {
            ParameterList pl = new ParameterList();
            string depFilter = GetDepartmentFilter(depID, pl);
            string sql = @" SELECT s.FinishAt as RecedeDateTime
                    , t.SerialNum,s.NodeName, s.UserName AS RecedeUserName,o.AncestorName AS CreateUserDepartment, u.UserName AS CreateUserName,t.State as TaskState FROM " + COSystemLib.BPMWorkFlow.BPMDBSetting.DBNameSql + @"BPMInstTasks t,
( SELECT s.TaskID,s.NodeName,s.FinishAt,s.HandlerAccount,u.UserName  FROM " + COSystemLib.BPMWorkFlow.BPMDBSetting.DBNameSql + @"BPMInstProcSteps s WITH(NOLOCK) ,System_Users u WITH(NOLOCK)
 WHERE " + (processName == "-1" ? "" : "s.ProcessName=@processName AND") + @"
    s.SelAction = 'sysRecedeRestart' AND s.HumanStep=1 
AND s.HandlerAccount = u.Account AND HandlerAccount <> 'admin' )s,
System_Department o WITH(NOLOCK),System_Users u WITH(NOLOCK)
 WHERE o.DepartmentID = u.DepartmentID And t.TaskID = s.TaskID AND t.OwnerAccount = u.Account  " + depFilter + @"
 And (DATEDIFF(DAY,CreateAt,@BeginDate)<=0 or @BeginDate='') AND (DATEDIFF(DAY,CreateAt,@EndDate)>=0 or @EndDate='')    
AND OwnerAccount <> 'admin' AND t.State <>'Deleted'" + (taskStateName == "-1" ? " " : " AND t.State=@TaskStateName");


            if (processName != "-1")
            {
                pl.addParameter("@ProcessName", System.Data.SqlDbType.NVarChar, 56, processName);
            }
            // Kept in step with the ternary that appends "AND t.State=@TaskStateName"; both must
            // use the same "-1" test.
            if (taskStateName != "-1")
            {
                pl.addParameter("@TaskStateName", System.Data.SqlDbType.NVarChar, 56, taskStateName);
            }
            pl.addParameter("@BeginDate", System.Data.SqlDbType.VarChar, 20, beginDate);
            pl.addParameter("@EndDate", System.Data.SqlDbType.VarChar, 20, endDate);
            System.Data.DataTable dt = new System.Data.DataTable();
            COSystemLib.DataSource.Query(sql, pl, dt);
            return new NSList<AbnormalOperationReportDataItem>(dt);
        }
        /// <summary>
        /// Department overload with two optional user filters. FqUserID matches the task owner's
        /// UserID, and ThUserID matches the UserID of the step handler, which the inner query
        /// exposes as ReturnUserID. A null or empty value leaves that filter out.
        /// </summary>
        public NSList<AbnormalOperationReportDataItem> GetReportData(string beginDate, string endDate, string processName, string depID, string FqUserID, string ThUserID)
        {
            ParameterList pl = new ParameterList();
            string depFilter = GetDepartmentFilter(depID, pl);
            // Collects the optional user conditions; they are appended after the fixed WHERE
            // clause, so each must begin with And.
            string sqlWhere = "";
            if (!string.IsNullOrEmpty(FqUserID))
                sqlWhere = sqlWhere + " And  u.UserID=@FqUserID";
            if (!string.IsNullOrEmpty(ThUserID))
                sqlWhere = sqlWhere + " And s.ReturnUserID=@ThUserID";
           
            
            
            string sql = @" SELECT s.FinishAt as RecedeDateTime
                    , t.SerialNum,s.NodeName, s.UserName AS RecedeUserName,o.AncestorName AS CreateUserDepartment, u.UserName AS CreateUserName,t.State as TaskState FROM " + COSystemLib.BPMWorkFlow.BPMDBSetting.DBNameSql + @"BPMInstTasks t,
( SELECT s.TaskID,s.NodeName,s.FinishAt,s.HandlerAccount,u.UserName,U.UserID as ReturnUserID   FROM " + COSystemLib.BPMWorkFlow.BPMDBSetting.DBNameSql + @"BPMInstProcSteps s WITH(NOLOCK) ,System_Users u WITH(NOLOCK)
 WHERE " + (processName == "-1" ? "" : "s.ProcessName=@processName AND") + @"
    s.SelAction = 'sysRecedeRestart' AND s.HumanStep=1 
AND s.HandlerAccount = u.Account AND HandlerAccount <> 'admin' )s,
System_Department o WITH(NOLOCK),System_Users u WITH(NOLOCK)
 WHERE o.DepartmentID = u.DepartmentID And t.TaskID = s.TaskID AND t.OwnerAccount = u.Account  " + depFilter + @"
 And (DATEDIFF(DAY,CreateAt,@BeginDate)<=0 or @BeginDate='') AND (DATEDIFF(DAY,CreateAt,@EndDate)>=0 or @EndDate='')    
AND OwnerAccount <> 'admin' AND t.State <>'Deleted'" + sqlWhere;

            if (processName != "-1")
            {
                pl.addParameter("@ProcessName", System.Data.SqlDbType.NVarChar, 56, processName);
            }
            // These checks repeat the IsNullOrEmpty tests used for sqlWhere, so each @FqUserID or
            // @ThUserID reference gets a bound value.
            if (!string.IsNullOrEmpty(FqUserID))
            {
                pl.addParameter("@FqUserID", System.Data.SqlDbType.NVarChar, 100, FqUserID);
            }
            if (!string.IsNullOrEmpty(ThUserID))
            {
                pl.addParameter("@ThUserID", System.Data.SqlDbType.NVarChar, 100, ThUserID);
            }
            pl.addParameter("@BeginDate", System.Data.SqlDbType.VarChar, 20, beginDate);
            pl.addParameter("@EndDate", System.Data.SqlDbType.VarChar, 20, endDate);
            System.Data.DataTable dt = new System.Data.DataTable();
            COSystemLib.DataSource.Query(sql, pl, dt);
            return new NSList<AbnormalOperationReportDataItem>(dt);
        }
        /// <summary>
        /// Combines every filter: process ("-1" for all), task state ("-1" for all), department
        /// list, task owner UserID and step handler UserID. The state condition comes before the
        /// user conditions in the text, and each parameter is added under the same test that put
        /// its reference there.
        /// </summary>
        public NSList<AbnormalOperationReportDataItem> GetReportData(string beginDate, string endDate, string processName, string taskStateName, string depID, string FqUserID, string ThUserID)
        {
            ParameterList pl = new ParameterList();
            string depFilter = GetDepartmentFilter(depID, pl);
            string sqlWhere = "";
            if (!string.IsNullOrEmpty(FqUserID))
                sqlWhere = sqlWhere + " And  u.UserID=@FqUserID";
            if (!string.IsNullOrEmpty(ThUserID))
                sqlWhere = sqlWhere + " And s.ReturnUserID=@ThUserID";
            string sql = @" SELECT s.FinishAt as RecedeDateTime
                    , t.SerialNum,s.NodeName, s.UserName AS RecedeUserName,o.AncestorName AS CreateUserDepartment, u.UserName AS CreateUserName,t.State as TaskState FROM " + COSystemLib.BPMWorkFlow.BPMDBSetting.DBNameSql + @"BPMInstTasks t,
( SELECT s.TaskID,s.NodeName,s.FinishAt,s.HandlerAccount,u.UserName,U.UserID as ReturnUserID  FROM " + COSystemLib.BPMWorkFlow.BPMDBSetting.DBNameSql + @"BPMInstProcSteps s WITH(NOLOCK) ,System_Users u WITH(NOLOCK)
 WHERE " + (processName == "-1" ? "" : "s.ProcessName=@processName AND") + @"
    s.SelAction = 'sysRecedeRestart' AND s.HumanStep=1 
AND s.HandlerAccount = u.Account AND HandlerAccount <> 'admin' )s,
System_Department o WITH(NOLOCK),System_Users u WITH(NOLOCK)
 WHERE o.DepartmentID = u.DepartmentID And t.TaskID = s.TaskID AND t.OwnerAccount = u.Account  " + depFilter + @"
 And (DATEDIFF(DAY,CreateAt,@BeginDate)<=0 or @BeginDate='') AND (DATEDIFF(DAY,CreateAt,@EndDate)>=0 or @EndDate='')    
AND OwnerAccount <> 'admin' AND t.State <>'Deleted'" + (taskStateName == "-1" ? " " : " AND t.State=@TaskStateName")+sqlWhere;


            if (processName != "-1")
            {
                pl.addParameter("@ProcessName", System.Data.SqlDbType.NVarChar, 56, processName);
            }
            if (taskStateName != "-1")
            {
                pl.addParameter("@TaskStateName", System.Data.SqlDbType.NVarChar, 56, taskStateName);
            }
            if (!string.IsNullOrEmpty(FqUserID))
            {
                pl.addParameter("@FqUserID", System.Data.SqlDbType.NVarChar, 100, FqUserID);
            }
            if (!string.IsNullOrEmpty(ThUserID))
            {
                pl.addParameter("@ThUserID", System.Data.SqlDbType.NVarChar, 100, ThUserID);
            }
            pl.addParameter("@BeginDate", System.Data.SqlDbType.VarChar, 20, beginDate);
            pl.addParameter("@EndDate", System.Data.SqlDbType.VarChar, 20, endDate);
            System.Data.DataTable dt = new System.Data.DataTable();
            COSystemLib.DataSource.Query(sql, pl, dt);
            return new NSList<AbnormalOperationReportDataItem>(dt);
        }
    }
	/// <summary>
	/// One report row. The properties only hold query columns, except that TaskState trims its
	/// input and TaskStateName is derived from TaskState.
	/// </summary>
	public class AbnormalOperationReportDataItem:NSEntityBase
    {
		private string _serialNum;
		private string _recedeUserName;
    	private string _createUserName;
        private string _createUserDepartment;
    	private string _nodeName;
        private string _taskState;
        /// <summary>
        /// Cache for TaskStateName; null means the label has not been worked out yet.
        /// </summary>
        private string _taskStateName;
        private string _recedeDateTime;

        /// <summary>
        /// Holds the FinishAt of the restart step, kept as a string.
        /// </summary>
        public string RecedeDateTime
        {
            get { return _recedeDateTime; }
            set { _recedeDateTime = value; }
        }
        public string SerialNum
        {
          	get{ return _serialNum;}
          	set{ _serialNum=value;}
        }
        public string RecedeUserName
        {
          	get{ return _recedeUserName;}
          	set{ _recedeUserName=value;}
        }
        public string CreateUserName
        {
          	get{ return _createUserName;}
          	set{ _createUserName=value;}
        }
        public string CreateUserDepartment {
            get { return _createUserDepartment; }
            set { _createUserDepartment = value; }
        }
        public string NodeName
        {
          	get{ return _nodeName;}
          	set{ _nodeName=value;}
        }
        /// <summary>
        /// Trims on assignment so that whitespace around the stored state does not stop the switch
        /// in TaskStateName from matching.
        /// </summary>
        public string TaskState
        {
          	get{ return _taskState;}
          	set{ _taskState=value.Trim();}
        }
        /// <summary>
        /// Worked out on first read from TaskState and then cached. Approved, Running, Aborted and
        /// Rejected map to their labels, and any other state maps to an empty string. The cache is
        /// not cleared when TaskState is set again, so TaskState must be set before the first read.
        /// </summary>
        public string TaskStateName
        {
            get { 
                if(this._taskStateName==null)
                {
                switch(this.TaskState)
                {
                    case "Approved":
                        this._taskStateName="已批准";
                        break;
                    case "Running":
                        this._taskStateName="处理中";
                        break;
                    case "Aborted":
                        this._taskStateName="已撤销";
                        break;
                    case "Rejected":
                    this._taskStateName = "已拒绝";
                        break;
                    default :
                        this._taskStateName="";
                        break;
                }
                }
                return _taskStateName;
            }
            private set { _taskStateName = value; }
        }
    }
}
