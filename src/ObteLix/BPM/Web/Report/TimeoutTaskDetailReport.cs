/*
 * Runs the stored procedure BPM_TimeoutTaskDetail_Query into a DataTable and passes the table to
 * NSList to build TimeoutTaskDetailReportDataItem rows. Each item holds task, owner, process,
 * node, department and receive-time values, plus a timeout in hours. TimeoutDay is derived from
 * those hours on first read and then cached. The two GetReportData overloads run the same
 * procedure, with or without a department parameter.
 */
using System;
using COSystemLib.Base;
using System.Data;
using COSystemLib;
namespace PrideNex.Report
{
    public class TimeoutTaskDetailReport:NSDAOBase
    {
        /// <summary>
        /// Sends a null parameter list, so the procedure runs without a department value.
        /// </summary>
        public NSList<TimeoutTaskDetailReportDataItem> GetReportData()
        {
            DataTable dt = new DataTable();
            DataSource.RunProc("BPM_TimeoutTaskDetail_Query", null, dt);
            return new NSList<TimeoutTaskDetailReportDataItem>(dt);
        }

        public NSList<TimeoutTaskDetailReportDataItem> GetReportData(string depID)
        {
            ParameterList paraList = new ParameterList();
            paraList.addParameter("@DepID", SqlDbType.VarChar, 4000, depID);
            DataTable dt = new DataTable();
            DataSource.RunProc("BPM_TimeoutTaskDetail_Query", paraList, dt);
            return new NSList<TimeoutTaskDetailReportDataItem>(dt);
        }
    }

    public class TimeoutTaskDetailReportDataItem : NSEntityBase
    {
        private int _taskId;
        private string _ownerAccount;
        private string _ownerUserName;
        private string _userName;
        private string _acount;
        private string _processName;
        private string _serialNum;
        private string _nodeName;
        private int _timeoutHour;
        /// <summary>
        /// Starts at -1, which the TimeoutDay getter treats as not yet computed.
        /// </summary>
        private decimal _timeoutDay = new decimal(-1);
        private string _departmentName;
        private DateTime _receiveAt;
        private string _description;

        public int TaskId
        {
            get
            {
                return _taskId;
            }
            set
            {
                _taskId = value;
            }
        }

        public string OwnerAccount
        {
            get
            {
                return _ownerAccount;
            }
            set
            {
                _ownerAccount = value;
            }
        }

        public string OwnerUserName
        {
            get
            {
                return _ownerUserName;
            }
            set
            {
                _ownerUserName = value;
            }
        }

        public string Acount
        {
            get
            {
                return _acount;
            }
            set
            {
                _acount = value;
            }
        }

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

        public string SerialNum
        {
            get
            {
                return _serialNum;
            }
            set
            {
                _serialNum = value;
            }
        }

        public string NodeName
        {
            get
            {
                return _nodeName;
            }
            set
            {
                _nodeName = value;
            }
        }

        public int TimeoutHour
        {
            get
            {
                return _timeoutHour;
            }
            set
            {
                _timeoutHour = value;
            }
        }

        public decimal TimeoutDay
        {
            get 
            {
                // The first read computes and stores the value, and later reads return the stored
                // one, so setting TimeoutHour after TimeoutDay has been read does not change it. A
                // result of exactly -1 (TimeoutHour of -24) matches the sentinel and is simply
                // recomputed on each read.
                if(_timeoutDay==-1)
                {
                    // The Decimal constructor here yields 1.00, and multiplying the int hours by
                    // it makes the division by 24 decimal rather than integer. For example, 36
                    // hours gives 36.00 / 24 = 1.5, rounded to two places as 1.50, where integer
                    // division would give 1.
                    _timeoutDay = Decimal.Round(this.TimeoutHour * (new Decimal(100, 0, 0, false,2)) / 24, 2);
                }
                return _timeoutDay; 

            }
            // The private setter stops outside code from assigning the day value, so only
            // TimeoutHour feeds it.
            private set {
                _timeoutDay = value;
            }
        }

        public string DepartmentName { get => _departmentName; set => _departmentName = value; }
        public DateTime ReceiveAt { get => _receiveAt; set => _receiveAt = value; }
        public string Description { get => _description; set => _description = value; }
    }
}
