/*
 * Fetches step time figures, with the handling user's name and account, by running the stored
 * procedure BPM_ProcStepOperatorUsedTime_Query with a process name and date range, and optionally
 * a department string. The result table is wrapped as ProcStepOperatorUsedTimeReportDataItem rows,
 * which derive a day figure from the hours the procedure returns.
 */
using COSystemLib.Base;

namespace PrideNex.Report
{
    public class ProcStepOperatorUsedTimeReport : NSDAOBase
    {
        public NSList<ProcStepOperatorUsedTimeReportDataItem> GetReportData(string beginDate, string endDate,string processName)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@ProcessName", System.Data.SqlDbType.NVarChar, 56, processName);
            pl.addParameter("@BeginDate", System.Data.SqlDbType.VarChar, 20, beginDate);
            pl.addParameter("@EndDate", System.Data.SqlDbType.VarChar, 20, endDate);
            System.Data.DataTable dt = new System.Data.DataTable();
            COSystemLib.DataSource.RunProc("BPM_ProcStepOperatorUsedTime_Query", pl, dt);
            return new NSList<ProcStepOperatorUsedTimeReportDataItem>(dt);
        }

        public NSList<ProcStepOperatorUsedTimeReportDataItem> GetReportData(string beginDate, string endDate, string processName,string depID)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@ProcessName", System.Data.SqlDbType.NVarChar, 56, processName);
            pl.addParameter("@BeginDate", System.Data.SqlDbType.VarChar, 20, beginDate);
            pl.addParameter("@EndDate", System.Data.SqlDbType.VarChar, 20, endDate);
            // The department string goes to the procedure as a single VarChar(4000) value, not
            // split into separate parameters the way the SQL-built reports do it.
            pl.addParameter("@DepID", System.Data.SqlDbType.VarChar, 4000, depID);
           
            System.Data.DataTable dt = new System.Data.DataTable();
            COSystemLib.DataSource.RunProc("BPM_ProcStepOperatorUsedTime_Query", pl, dt);
            return new NSList<ProcStepOperatorUsedTimeReportDataItem>(dt);
        }
    }

    public class ProcStepOperatorUsedTimeReportDataItem : NSEntityBase
    {
        private int _taskId;
        private string _serialNum;
        private string _processName;
        private string _stepName;
        private int _usedHour;
        private string _userName;
        private string _account;
        /// <summary>
        /// -1 marks UsedDay as not yet computed. The public setter can store any value, and storing
        /// -1 makes the next read recompute.
        /// </summary>
        private decimal _usedDay= new decimal(-1);
        public int TaskId
        {
            get { return _taskId; }
            set { _taskId = value; }
        }
        public string SerialNum
        {
            get { return _serialNum; }
            set { _serialNum = value; }
        }
        public string ProcessName
        {
            get { return _processName; }
            set { _processName = value; }
        }
        public string StepName
        {
            get { return _stepName; }
            set { _stepName = value; }
        }
        public int UsedHour
        {
            get { return _usedHour; }
            set { _usedHour = value; }
        }
        
        /// <summary>
        /// On first read: UsedHour × 100 / 24 / 100, rounded to two places, so 48 hours gives 2 and
        /// 5 hours gives 0.21.
        /// </summary>
        public decimal UsedDay
        {
            get
            {
                if (this._usedDay == -1)
                {
                    this._usedDay = decimal.Round((((decimal)this.UsedHour )* 100 / 24 / 100), 2);
                }
                return _usedDay;
            }
            set { _usedDay = value; }
        }
        public string UserName
        {
            get { return _userName; }
            set { _userName = value; }
        }
        public string Account
        {
            get { return _account; }
            set { _account = value; }
        }
    }
}
