/*
 * Validates a salary-adjustment form and forwards its workflow events to the database. Approved
 * and BeforePost pick one of two checks: if the request JSON carries a BPM_薪资调整 object, its fields
 * are checked directly; otherwise the saved row for the task is read through GetBPMTable. Both
 * checks look up the employee, require a user row with IsDifficulty 1 or 2, parse the effective
 * date and require a new salary level. They also reject the request when CheckUserDate finds a
 * change record with a later date. Approved then calls Business2BPM, while Rejected,
 * RecedeRestart, Abort and TaskDelete send a task id and an action name through GOBPM, and a
 * negative ReturnCode.Code means failure throughout.
 */
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;
using COSystemLib.Ado;
using System;
using System.Data;
using System.Data.SqlClient;
using Newtonsoft.Json.Linq;
using System.Collections;

namespace PrideNex.Process
{
    public class UserSalaryAdjust
    {
        /// <summary>
        /// Doubles single quotes so the value can sit inside a quoted SQL literal, e.g. O'Brien
        /// becomes O''Brien. Null is returned unchanged, and concatenating null gives an empty
        /// string.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
        /// <summary>
        /// Checks the values posted with the request; TaskID does not affect the result. It returns
        /// Code 100 on a pass, or -100 with the message for the first rule that fails.
        /// </summary>
        public COSystemLib.Base.ReturnCode CheckSalaryAdjust(JObject Data, int TaskID)
        {
            COSystemLib.Base.ReturnCode RC = new COSystemLib.Base.ReturnCode();
            RC.Code = 100;
            // Callers check first that the key is present. Its text is reparsed as an object, so a
            // non-object value throws here.
            JObject NewData = JObject.Parse(Data["BPM_薪资调整"].ToString());
            string UserID = "";
            string Account = "";
            string ForceDate = "";
            string NewSalaryLevel = "";
            DateTime? ForceDateTime = null;
            // A missing key leaves the field as an empty string, which the later checks treat as
            // not given.
            if (NewData["UserID"] != null) UserID = NewData["UserID"].ToString();
            if (NewData["Account"] != null) Account = NewData["Account"].ToString();
            if (NewData["ForceDate"] != null) ForceDate = NewData["ForceDate"].ToString();
            if (NewData["NewSalaryLevel"] != null) NewSalaryLevel = NewData["NewSalaryLevel"].ToString();
            // RC is replaced by the lookup's result, so a pass here still carries Code 100.
            RC = CheckUserIsExists(UserID, Account);
            if (RC.Code < 0) return RC;
            // Either UserID or Account matching a row with IsDifficulty 1 or 2 is enough to pass
            // this status check.
            string SQL = " AND (A.UserID='" + EscapeSql(UserID) + "' OR A.Account='" + EscapeSql(Account) + "') AND A.IsDifficulty in(1,2) ";
            DataTable TD = new DataTable();
            TD = new SystemUsers().Query(SQL);
            if (TD.Rows.Count == 0)
            {
                RC.Code = -100;
                RC.Summary = "员工状态不为试用或正常，不能进行调薪！";
                return RC;
            }
            // An empty date defaults to today in yyyy-MM-dd form, so this check always runs
            // against some date.
            if (ForceDate == "") ForceDate = DateTime.Now.ToString("yyyy-MM-dd");
            try
            {
                // DateTime.Parse uses the current culture, and any parse exception becomes a -100
                // result. The original text, not the parsed value, is what CheckUserDate receives.
                ForceDateTime = DateTime.Parse(ForceDate);
            }
            catch
            {
                RC.Code = -100;
                RC.Summary = "调薪时间格式不正确！";
                return RC;
            }
            if (NewSalaryLevel == "")
            {
                RC.Code = -100;
                RC.Summary = "调整薪酬档级不能为空！";
                return RC;
            }
            DataTable TTD1 = new DataTable();
            if (ForceDate != "")
            {
                // "-200" means the employee has a change record whose ForceDate is later than this
                // date.
                string CheckDateTask = CheckUserDate(UserID, Account, ForceDate);
                if (CheckDateTask == "-200")
                {
                    RC.Code = -100;
                    RC.Summary = "调薪时间小于最后一次变动时间，不能调薪！";
                    return RC;
                }
            }
            return RC;
        }
        /// <summary>
        /// Applies the same rules as the JSON overload to the stored form row for TaskID, prefixing
        /// each message with the row's SerialNum. With no stored row there is nothing to check, and
        /// Code 100 is returned.
        /// </summary>
        public COSystemLib.Base.ReturnCode CheckSalaryAdjust(int TaskID)
        {
            COSystemLib.Base.ReturnCode RC = new COSystemLib.Base.ReturnCode();
            RC.Code = 100;
            DataTable TD = GetBPMTable("BPM_薪资调整", TaskID);
            string UserID = "";
            string Account = "";
            string ForceDate = "";
            string NewSalaryLevel = "";
            DateTime? ForceDateTime = null;
            string SerialNum = "";
            if (TD.Rows.Count == 0) return RC;
            if (TD.Rows.Count > 0)
            {
                // Only the first row is read. DBNull columns become empty strings through
                // ToString, so they fall into the same empty-value checks as the JSON path.
                ForceDate = TD.Rows[0]["ForceDate"].ToString();
                UserID = TD.Rows[0]["UserID"].ToString();
                Account = TD.Rows[0]["Account"].ToString();
                NewSalaryLevel = TD.Rows[0]["NewSalaryLevel"].ToString();
                SerialNum = TD.Rows[0]["SerialNum"].ToString();
            }
            CheckUserIsExists(UserID, Account);
            string SQL = " AND (A.UserID='" + EscapeSql(UserID) + "' OR A.Account='" + EscapeSql(Account) + "') AND A.IsDifficulty in(1,2) ";
            DataTable TTD = new DataTable();
            TTD = new SystemUsers().Query(SQL);
            if (TTD.Rows.Count == 0)
            {
                RC.Code = -100;
                RC.Summary = "流水号：" + SerialNum + ",员工状态不为试用或正常，不能进行！";
                return RC;
            }
            if (ForceDate == "") ForceDate = DateTime.Now.ToString("yyyy-MM-dd");
            try
            {
                ForceDateTime = DateTime.Parse(ForceDate);
            }
            catch
            {
                RC.Code = -100;
                RC.Summary = "流水号：" + SerialNum + ",调薪时间格式不正确！";
                return RC;
            }
            if (NewSalaryLevel == "")
            {
                RC.Code = -100;
                RC.Summary = "流水号：" + SerialNum + ",调整薪酬档级不能为空！";
                return RC;
            }
            DataTable TTD1 = new DataTable();
            if (ForceDate != "")
            {
                string CheckDateTask = CheckUserDate(UserID, Account, ForceDate);
                if (CheckDateTask == "-200")
                {
                    RC.Code = -100;
                    RC.Summary = "流水号：" + SerialNum + ",调薪时间小于最后一次变动时间，不能变动！";
                    return RC;
                }
            }
            return RC;
        }
        /// <summary>
        /// Returns every column of the named form table, joined to BPMInstTasks on TaskID, from the
        /// database named by BPMDBSetting.DBName. TableName is placed into the statement text
        /// as-is, and the shown callers pass only the fixed name BPM_薪资调整.
        /// </summary>
        public DataTable GetBPMTable(string TableName, int TaskID)
        {
            DataTable TD = new DataTable();
            string SQL = string.Format(@" 
            SELECT * FROM {0}..{1} A with(nolock) 
            Inner Join {0}..BPMInstTasks B with(nolock) ON A.TaskID=B.TaskID
            Where A.TaskID={2} ", BPMDBSetting.DBName, TableName, TaskID);
            COSystemLib.DataSource.Query(SQL, null, TD);
            return TD;
        }
        /// <summary>
        /// A non-empty UserID takes priority, and Account is then ignored even if it would match.
        /// The result is Code 100, or -100 with a message naming the value that found no user.
        /// </summary>
        public COSystemLib.Base.ReturnCode CheckUserIsExists(string UserID, string Account)
        {
            COSystemLib.Base.ReturnCode RC = new COSystemLib.Base.ReturnCode();
            RC.Code = 100;
            string SQL = "";
            // 如果UserID和账户均为空
            if (UserID == "" && Account == "")
            {
                RC.Code = -100;
                RC.Summary = "员工不存在，请重新选择！";
                return RC;
            }
            else if (!string.IsNullOrEmpty(UserID))
            {
                DataTable TD = new DataTable();
                SQL = " AND (A.UserID='" + EscapeSql(UserID) + "')";
                TD = new SystemUsers().QuerySmartAdv(SQL);
                if (TD.Rows.Count == 0)
                {
                    RC.Code = -100;
                    RC.Summary = string.Format("UserID[{0}]员工不存在，请重新选择！", UserID);
                    return RC;
                }
            }
            else if (!string.IsNullOrEmpty(Account))
            {
                DataTable TD = new DataTable();
                SQL = " AND (A.Account='" + EscapeSql(Account) + "')";
                TD = new SystemUsers().QuerySmartAdv(SQL);
                if (TD.Rows.Count == 0)
                {
                    RC.Code = -100;
                    RC.Summary = string.Format("帐号[{0}]员工不存在，请重新选择！", Account);
                    return RC;
                }
            }
            return RC;
        }
        /// <summary>
        /// Returns "-200" if the change-detail view has any record for the employee with ForceDate
        /// later than WorkDate, and "100" otherwise. If both UserID and Account are empty, no query
        /// runs and "100" is returned.
        /// </summary>
        public string CheckUserDate(string UserID, string Account, string WorkDate)
        {
            DataTable TD = new DataTable();
            string SQL = "SELECT 1 FROM dbo.HR_ChangeDetail_View A ";
            if (UserID != "")
            {
                SQL = SQL + " WHERE A.UserID='" + EscapeSql(UserID) + "' AND A.ForceDate>'" + EscapeSql(WorkDate) + "'";
                COSystemLib.DataSource.Query(SQL, null, TD);
            }
            else if (Account != "")
            {
                // Without a UserID, rows are matched through System_Users by Account. The WHERE on
                // B.Account drops unmatched rows, so this LEFT JOIN acts like an inner join.
                SQL = SQL + " LEFT JOIN dbo.System_Users B WITH(NOLOCK) ON A.UserId=B.UserID WHERE B.Account='" + EscapeSql(Account) + "' AND A.ForceDate>'" + EscapeSql(WorkDate) + "'";
                COSystemLib.DataSource.Query(SQL, null, TD);
            }
            if (TD.Rows.Count > 0) return "-200";
            return "100";
        }
        /// <summary>
        /// Logs the call, then runs HR_BMP_Business2BPM with the given codes and the current
        /// SystemUsers.UserID. TaskID and StepID are sent only when they convert to a positive
        /// number and are left out otherwise.
        /// </summary>
        public ReturnCode Business2BPM(string TaskID, string StepID, string BusinessCode, string Status)
        {
            string ActionString = "人事流程业务执行,TaskID：" + TaskID + ",StepID:" + StepID + ",BusinessCode:" + BusinessCode + ",Status:" + Status;
            ReturnCode rc = new SystemOperationLog().add(ActionString, "10400510"); ;
            ParameterList pl = new ParameterList();
            if (PublicFuction.CNullToInt(TaskID) > 0)
                pl.addParameter("@TaskID", SqlDbType.BigInt, 0, TaskID);
            if (PublicFuction.CNullToInt(StepID) > 0)
                pl.addParameter("@StepID", SqlDbType.BigInt, 0, StepID);
            pl.addParameter("@BusinessCode", SqlDbType.BigInt, 0, BusinessCode);
            pl.addParameter("@Status", SqlDbType.BigInt, 0, Status);
            pl.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            DataTable TD = new DataTable();
            ReturnCode RC = COSystemLib.DataSource.RunProc("HR_BMP_Business2BPM", pl, TD);
            // The procedure can report its outcome as a first-cell text of the form code|message.
            // For example, "-100|text" becomes Code -100 with Summary "text", and any text after a
            // second bar is dropped.
            if (TD != null && TD.Rows.Count > 0)
            {
                string ReturnStr = TD.Rows[0][0].ToString();
                // IndexOf greater than 0 needs at least one character before the bar. Without one,
                // the ReturnCode from RunProc is kept as is.
                if (ReturnStr.IndexOf("|") > 0)
                {
                    RC.Code = PublicFuction.CNullToInt(ReturnStr.Split('|')[0]);
                    RC.Summary = ReturnStr.Split('|')[1];
                }
            }
            return RC;
        }
        /// <summary>
        /// Runs the same procedure with parameters built from the hashtable's keys. Unlike
        /// Business2BPM, it writes no log, and any exception becomes Code -999 with a message from
        /// GetReplacedMessage.
        /// </summary>
        public ReturnCode GOBPM(Hashtable ht)
        {

            // The indexer returns null both for a missing key and for a key mapped to null. In the
            // second case Add throws because the key already exists, and this happens outside the
            // try block.
            if (ht["@UserID"] == null)
                ht.Add("@UserID", SystemUsers.UserID);

            ParameterList pl = PublicFunction.Hashtable2Pl(ht);
            DataTable TD = new DataTable();
            ReturnCode RC = new ReturnCode();
            RC.Code = 100;
            try
            {
                RC = COSystemLib.DataSource.RunProc("HR_BMP_Business2BPM", pl, TD);
                if (TD != null && TD.Rows.Count > 0)
                {
                    string ReturnStr = TD.Rows[0][0].ToString();
                    if (ReturnStr.IndexOf("|") > 0)
                    {
                        RC.Code = PublicFuction.CNullToInt(ReturnStr.Split('|')[0]);
                        RC.Summary = ReturnStr.Split('|')[1];
                    }
                }
            }
            catch (Exception EX)
            {
                RC.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(EX.Message);
                RC.Code = -999;
            }
            return RC;
        }
        /// <summary>
        /// Approval handler that validates the form, then calls Business2BPM with business code
        /// "1005" and status "1". On failure RCode and RMsg get the negative code and its message;
        /// on success only RCode is set, to "0000".
        /// </summary>
        public void Approved(string DataJson, ref string RCode, ref string RMsg)
        {
            JObject Data = JObject.Parse(DataJson);
            int TaskID = PublicFuction.CNullToInt(Data["taskid"]);
            // The key is read in lower case here, and a missing key makes ToString throw before
            // any check runs.
            string StepID = Data["stepid"].ToString();
            ReturnCode rc = new ReturnCode();
            // The presence of the posted form object decides the source, so posted values take
            // precedence over the stored row.
            if (Data["BPM_薪资调整"] != null)
            {
                rc = CheckSalaryAdjust(Data, TaskID);//检查数据是否可以通过
            }
            else
            {
                rc = CheckSalaryAdjust(TaskID);//检查数据是否可以通过
            }
            if (rc.Code < 0)
            {
                RCode = rc.Code.ToString();
                RMsg = rc.Summary;
                return;
            }

            rc = Business2BPM(TaskID.ToString(), StepID, "1005", "1");
            if (rc.Code < 0)
            {
                RCode = rc.Code.ToString();
                RMsg = rc.Summary;
                return;
            }
            RCode = "0000";
        }

        /// <summary>
        /// 流程审批不通过
        /// </summary>
        public void Rejected(string DataJson, ref string RCode, ref string RMsg)
        {
            // Sends only the task id and the Reject action through GOBPM. A missing "StepID" key
            // throws before anything is sent.
            ReturnCode rc = new ReturnCode();
            JObject Data = JObject.Parse(DataJson);
            int TaskID = PublicFuction.CNullToInt(Data["taskid"]);
            string StepID = Data["StepID"].ToString();
            Hashtable htUpdateStatus = new Hashtable();
            htUpdateStatus.Add("@TaskID", TaskID);
            htUpdateStatus.Add("@ActionName", "Reject");
            rc = GOBPM(htUpdateStatus);
            if (rc.Code < 0)
            {
                RCode = rc.Code.ToString();
                RMsg = rc.Summary;
                return;
            }
            RCode = "0000";
        }
        /// <summary>
        /// 流程撤消
        /// </summary>
        public void RecedeRestart(string DataJson, ref string RCode, ref string RMsg)
        {
            // Same flow as Rejected, using the RecedeRestart action.
            ReturnCode rc = new ReturnCode();
            JObject Data = JObject.Parse(DataJson);
            int TaskID = PublicFuction.CNullToInt(Data["taskid"]);
            string StepID = Data["StepID"].ToString();
            Hashtable htUpdateStatus = new Hashtable();
            htUpdateStatus.Add("@TaskID", TaskID);
            htUpdateStatus.Add("@ActionName", "RecedeRestart");
            rc = GOBPM(htUpdateStatus);
            if (rc.Code < 0)
            {
                RCode = rc.Code.ToString();
                RMsg = rc.Summary;
                return;
            }
            RCode = "0000";
        }

        /// <summary>
        /// 流程终止
        /// </summary>
        public void Abort(string DataJson, ref string RCode, ref string RMsg)
        {

            // Same flow as Rejected, using the Abort action.
            ReturnCode rc = new ReturnCode();
            JObject Data = JObject.Parse(DataJson);
            int TaskID = PublicFuction.CNullToInt(Data["taskid"]);
            string StepID = Data["StepID"].ToString();
            Hashtable htUpdateStatus = new Hashtable();
            htUpdateStatus.Add("@TaskID", TaskID);
            htUpdateStatus.Add("@ActionName", "Abort");
            rc = GOBPM(htUpdateStatus);
            if (rc.Code < 0)
            {
                RCode = rc.Code.ToString();
                RMsg = rc.Summary;
                return;
            }
            RCode = "0000";


        }
        /// <summary>
        /// 核心删除
        /// </summary>
        public void TaskDelete(string DataJson, ref string RCode, ref string RMsg)
        {
            // Same flow as Rejected, using the Delete action.
            ReturnCode rc = new ReturnCode();
            JObject Data = JObject.Parse(DataJson);
            int TaskID = PublicFuction.CNullToInt(Data["taskid"]);
            string StepID = Data["StepID"].ToString();
            Hashtable htUpdateStatus = new Hashtable();
            htUpdateStatus.Add("@TaskID", TaskID);
            htUpdateStatus.Add("@ActionName", "Delete");
            rc = GOBPM(htUpdateStatus);

            if (rc.Code < 0)
            {
                RCode = rc.Code.ToString();
                RMsg = rc.Summary;
                return;
            }
            RCode = "0000";
        }
        /// <summary>
        /// Runs the same validation as Approved without calling the procedure, so a pass only sets
        /// RCode to "0000".
        /// </summary>
        public void BeforePost(string DataJson, ref string RCode, ref string RMsg)
        {
            JObject Data = JObject.Parse(DataJson);
            int TaskID = PublicFuction.CNullToInt(Data["taskid"]);
            string StepID = Data["stepid"].ToString();
            ReturnCode rc = new ReturnCode();
            if (Data["BPM_薪资调整"] != null)
            {
                rc = CheckSalaryAdjust(Data, TaskID);//检查数据是否可以通过
            }
            else
            {
                rc = CheckSalaryAdjust(TaskID);//检查数据是否可以通过
            }
            if (rc.Code < 0)
            {
                RCode = rc.Code.ToString();
                RMsg = rc.Summary;
                return;
            }
            RCode = "0000";
        }


    }
}
