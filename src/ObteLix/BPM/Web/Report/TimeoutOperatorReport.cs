/*
 * Runs the stored procedure BPM_TimeoutOperator_Query into a DataTable and passes that table to
 * NSList to build TimeoutOperatorReportDateItem rows. Each row carries a user name, an account, a
 * process name and two timeout task counts. The two GetReportData overloads use the same procedure
 * and differ only in whether a parameter list is sent.
 */
using COSystemLib.Base;
using System.Data;
using COSystemLib;
namespace PrideNex.Report
{
    public class TimeoutOperatorReport:NSDAOBase
    {
        /// <summary>
        /// Passes a null parameter list, so the procedure runs without any department or date
        /// values.
        /// </summary>
        public NSList<TimeoutOperatorReportDateItem> GetReportData()
        {
            DataTable dt = new DataTable();
            DataSource.RunProc("BPM_TimeoutOperator_Query", null, dt);
            return new NSList<TimeoutOperatorReportDateItem>(dt);
        }

        public NSList<TimeoutOperatorReportDateItem> GetReportData(string beginDate,string endDate,string depID)
        {
            ParameterList paraList = new ParameterList();
            // All three filter values reach the procedure as VarChar strings, not dates, with room
            // for 4000 characters of department value and 20 per date, so the caller and the
            // procedure must agree on the date text format.
            paraList.addParameter("@DepID", SqlDbType.VarChar, 4000, depID);
            paraList.addParameter("@BeginDate", SqlDbType.VarChar, 20, beginDate);
            paraList.addParameter("@EndDate", SqlDbType.VarChar, 20, endDate);
            DataTable dt = new DataTable();
            DataSource.RunProc("BPM_TimeoutOperator_Query", paraList, dt);
            return new NSList<TimeoutOperatorReportDateItem>(dt);
        }
    }

    public class TimeoutOperatorReportDateItem : NSEntityBase
    {
        private string _userName;
        private string _account;
        private string _processName;
        private int _timeoutTaskCount;
        private int _totalTimeoutTaskCount;

        public string UserName
        {
            get
            {
                return _userName;
            }
            set
            {
                _userName = value;
            }
        }

        public string Account
        {
            get
            {
                return _account;
            }
            set
            {
                _account = value;
            }
        }

        public string ProcessName
        {
            get
            {
                return _processName;
            }
            set
            {
                _processName = value;
            }
        }

        public int TimeoutTaskCount
        {
            get
            {
                return _timeoutTaskCount;
            }
            set
            {
                _timeoutTaskCount = value;
            }
        }

        public int TotalTimeoutTaskCount
        {
            get
            {
                return _totalTimeoutTaskCount;
            }
            set
            {
                _totalTimeoutTaskCount = value;
            }
        }
    }
}
