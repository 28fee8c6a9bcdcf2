/*
 * Validates and carries out an employee's conversion from probation to regular status inside a BPM
 * flow. Each event handler parses a JSON payload for taskid and reports through the ref pair
 * RCode/RMsg: "0000" on success, or the negative code as text plus its summary on failure.
 * BeforePost and Approved run CheckZhuanZheng, reading the BPM_转正 data from the JSON when present
 * and otherwise from the BPM database; Approved then posts business code 1002 through
 * Business2BPM. Rejected, RecedeRestart, Abort and TaskDelete send an action name to
 * HR_BMP_Business2BPM through GOBPM.
 */
using System;
using System.Data;
using System.Collections;

using COSystemLib;
using COSystemLib.Ado;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;
using UsersDL = COSystemLib.Ado.SystemUsers;

using Newtonsoft.Json.Linq;

namespace PrideNex.Process
{
    /// <summary>
    /// Holds no fields; every method works only from its arguments, the database and the current
    /// user.
    /// </summary>
    public class UserZhuanZheng
    {
        /// <summary>
        /// Pre-send check. RMsg is set only on failure, so success is recognised by RCode "0000"
        /// alone.
        /// </summary>
        public void BeforePost(string DataJson, ref string RCode, ref string RMsg)
        {
            JObject jd = JObject.Parse(DataJson);
            // The JSON must hold a stepid key in lowercase, otherwise ToString is called on null
            // and throws.
            int taskid = PublicFuction.CNullToInt(jd["taskid"]);
            string stepid = jd["stepid"].ToString();
             
            //校验转正的信息
            ReturnCode rc = new ReturnCode();
            // When the payload carries the BPM_转正 section it is checked directly; otherwise the
            // stored BPM_转正 row for the task is read and checked.
            if (jd["BPM_转正"] != null)
            {
                rc = CheckZhuanZheng(jd, taskid);
            }
            else
            {
                rc = CheckZhuanZheng(taskid);
            }

            if (rc.Code < 0)
            {
                RCode = rc.Code.ToString();
                RMsg = rc.Summary;
                return;
            }

            RCode = "0000";
        }
           
        /// <summary>
        /// Repeats the BeforePost validation before posting the business step, so a failed check
        /// returns before Business2BPM is called.
        /// </summary>
        public void Approved(string DataJson, ref string RCode, ref string RMsg)
        {
            JObject jd = JObject.Parse(DataJson);
            int taskid = PublicFuction.CNullToInt(jd["taskid"]);
            string stepid = jd["stepid"].ToString();
             
            //校验转正的信息
            ReturnCode rc = new ReturnCode();
            if (jd["BPM_转正"] != null)
            {
                rc = CheckZhuanZheng(jd, taskid);
            }
            else
            {
                rc = CheckZhuanZheng(taskid);
            }

            if (rc.Code < 0)
            {
                RCode = rc.Code.ToString();
                RMsg = rc.Summary;
                return;
            }


            //人事流程业务处理
            rc = this.Business2BPM(taskid.ToString(), stepid, "1002", "1");
            // Business code 1002 with status 1 went to HR_BMP_Business2BPM; a negative result is
            // handed back as the failure code and summary.
            if (rc.Code < 0)
            {
                RCode = rc.Code.ToString();
                RMsg = rc.Summary;
                return;
            }

            RCode = "0000";
        }
           
        /// <summary>
        /// The step id is read under the key StepID with capitals, unlike BeforePost; a payload
        /// without that key makes ToString throw. Only the task id reaches GOBPM.
        /// </summary>
        public void Rejected(string DataJson, ref string RCode, ref string RMsg)
        {
            ReturnCode rc = new ReturnCode();

            JObject jd = JObject.Parse(DataJson);
            int taskid = PublicFuction.CNullToInt(jd["taskid"]);
            string stepid = jd["StepID"].ToString();


            Hashtable ht = new Hashtable();

            ht.Add("@TaskID", taskid);
            ht.Add("@ActionName", "Reject");
            // GOBPM adds @UserID and returns a ReturnCode instead of throwing, so the failure is
            // reported through RCode and RMsg.
            rc = GOBPM(ht);

            if (rc.Code < 0)
            {
                RCode = rc.Code.ToString();
                RMsg = rc.Summary;
                return;
            }

            RCode = "0000";
        }
           
        /// <summary>
        /// Same shape as Rejected, sending the action name RecedeRestart.
        /// </summary>
        public void RecedeRestart(string DataJson, ref string RCode, ref string RMsg)
        {
            ReturnCode rc = new ReturnCode();

            JObject jd = JObject.Parse(DataJson);
            int taskid = PublicFuction.CNullToInt(jd["taskid"]);
            string stepid = jd["StepID"].ToString();


            Hashtable ht = new Hashtable();

            ht.Add("@TaskID", taskid);
            ht.Add("@ActionName", "RecedeRestart");
            rc = GOBPM(ht);

            if (rc.Code < 0)
            {
                RCode = rc.Code.ToString();
                RMsg = rc.Summary;
                return;
            }

            RCode = "0000";
        }
           
        /// <summary>
        /// Same shape as Rejected, sending the action name Abort.
        /// </summary>
        public void Abort(string DataJson, ref string RCode, ref string RMsg)
        {
            ReturnCode rc = new ReturnCode();

            JObject jd = JObject.Parse(DataJson);
            int taskid = PublicFuction.CNullToInt(jd["taskid"]);
            string stepid = jd["StepID"].ToString();


            Hashtable ht = new Hashtable();

            ht.Add("@TaskID", taskid);
            ht.Add("@ActionName", "Abort");
            rc = GOBPM(ht);

            if (rc.Code < 0)
            {
                RCode = rc.Code.ToString();
                RMsg = rc.Summary;
                return;
            }

            RCode = "0000";
        }
           
        /// <summary>
        /// Same shape as Rejected; the action name sent is Delete, not TaskDelete.
        /// </summary>
        public void TaskDelete(string DataJson, ref string RCode, ref string RMsg)
        {
            ReturnCode rc = new ReturnCode();

            JObject jd = JObject.Parse(DataJson);
            int taskid = PublicFuction.CNullToInt(jd["taskid"]);
            string stepid = jd["StepID"].ToString();


            Hashtable ht = new Hashtable();

            ht.Add("@TaskID", taskid);
            ht.Add("@ActionName", "Delete");
            rc = GOBPM(ht);

            if (rc.Code < 0)
            {
                RCode = rc.Code.ToString();
                RMsg = rc.Summary;
                return;
            }

            RCode = "0000";
        }
           
        /// <summary>
        /// 校验转正信息
        /// </summary>
        /// <param name="Data"></param>
        /// <param name="TaskID"></param>
        /// <returns></returns>
        public ReturnCode CheckZhuanZheng(JObject Data, int TaskID)
        {
            ReturnCode rc = new ReturnCode();
            // Starts at 100, the success code used across these checks; each step below replaces
            // rc with its own result.
            rc.Code = 100;

            // BPM_转正 may be a nested object or a string holding JSON: ToString on a string value
            // returns its raw text, which is parsed again here.
            JObject jdZZ = JObject.Parse(Data["BPM_转正"].ToString());
            string UserID = "";
            string Account = "";
            string WorkDate = "";

            string strWhere = "";
            string IsprobationPost = "";//是否试岗转正

            DateTime? ForceDate = null;

            // Missing keys leave the values empty; CheckUserIsExists rejects the case where both
            // UserID and Account are empty.
            if (jdZZ["UserID"] != null)
            {
                UserID = jdZZ["UserID"].ToString();
            }

            if (jdZZ["Account"] != null)
            {
                Account = jdZZ["Account"].ToString();
            }

            if (jdZZ["ForceDate"] != null)
            {
                WorkDate = jdZZ["ForceDate"].ToString();
            }

            // 1.校验员工信息
            rc = CheckUserIsExists(UserID, Account);
            if (rc.Code < 0)
            {
                return rc;
            }


            // 2.校验员工是否有正在走的流程（除转正外）
            rc = IsExistsRunningBPM(UserID, Account, TaskID);
            // Any other open HR business flow for the same employee, other than this task, blocks
            // the conversion.
            if (rc.Code < 0)
            {
                return rc;
            }

            if (jdZZ["isprobationPost"] != null)
            {
                IsprobationPost = jdZZ["isprobationPost"].ToString();
            }

            //试岗转正人员不用校验试用期
            if (IsprobationPost == "1")
            {
                // A trial-post conversion (isprobationPost "1") ends here with the passing result
                // of IsExistsRunningBPM, skipping the probation and date checks.
                return rc;
            }

            //3.校验员工的试用信息，只有试用期员工可以转正
            strWhere = " AND (A.UserID='" + EscapeSql(UserID) + "' OR A.Account='" + EscapeSql(Account) + "') AND A.IsDifficulty in(1) ";
            DataTable dt = new DataTable();
            // The user must match by UserID or Account and have IsDifficulty 1; quotes in both
            // values are doubled by EscapeSql before they are joined into the filter.
            dt = new SystemUsers().QuerySmartAdv(strWhere);
            if (dt.Rows.Count == 0) //试用信息为空
            {
                rc.Code = -100;
                rc.Summary = "员工状态不为试用，不能转正！";
                return rc;
            }

            // 2.校验时间格式
            if (WorkDate == "")
            {
                // An empty ForceDate defaults to today as yyyy-MM-dd, so WorkDate is never empty
                // at the check below and the last-change comparison always runs.
                WorkDate = DateTime.Now.ToString("yyyy-MM-dd");
            }
            try
            {
                // Parsed with the current culture only to test the format; the original text, not
                // the parsed value, goes on to CheckUserDate.
                ForceDate = DateTime.Parse(WorkDate);
            }
            catch
            {
                rc.Code = -100;
                rc.Summary = "转正时间格式不正确！";
                return rc;
            }

            // 4.校验转正生效时间
            DataTable dtWork = new DataTable();

            if (WorkDate != "")
            {
                string strRes = CheckUserDate(UserID, Account, WorkDate);
                // "-200" means a change record exists with ForceDate later than WorkDate, so the
                // conversion would come before the employee's latest change.
                if (strRes == "-200")
                {
                    rc.Code = -100;
                    rc.Summary = "转正时间小于最后一次变动时间，不能转正！";
                    return rc;
                }
            }

            // Reaching here returns the passing result of IsExistsRunningBPM, code 100.
            return rc;
        }

        /// <summary>
        /// 校验转正信息
        /// </summary>
        /// <param name="TaskID"></param>
        /// <returns></returns>
        public ReturnCode CheckZhuanZheng(int TaskID)
        {
            ReturnCode rc = new ReturnCode();
            rc.Code = 100;

            // Loads the stored BPM_转正 row joined to BPMInstTasks; only the first row is used.
            DataTable dtZZ = GetBPMTable("BPM_转正", TaskID);

            string UserID = "";
            string Account = "";
            string WorkDate = "";
            string strWhere = "";
            string SerialNum = "";//业务单据编码
            string IsprobationPost = "";//是否试岗转正

            if (dtZZ.Rows.Count == 0)
            {
                // No stored row means nothing to validate, so the task passes with code 100.
                return rc;
            }

            if (dtZZ.Rows.Count > 0)
            {
                WorkDate = dtZZ.Rows[0]["ForceDate"].ToString();

                UserID = dtZZ.Rows[0]["UserID"].ToString();

                Account = dtZZ.Rows[0]["Account"].ToString();

                SerialNum = dtZZ.Rows[0]["SerialNum"].ToString();

                // Values come from DataRow.ToString, so a database NULL becomes an empty string,
                // matching the empty-string checks that follow.
                IsprobationPost = dtZZ.Rows[0]["IsprobationPost"].ToString(); //是否试岗转正	
            }

            DateTime? dtForceDate = null;//空值类型

            // 1.校验员工信息
            rc = CheckUserIsExists(UserID, Account);
            if (rc.Code < 0)
            {
                return rc;
            }


            // 2.校验员工是否有正在走的流程（除转正外）
            rc = IsExistsRunningBPM(UserID, Account, TaskID);
            if (rc.Code < 0)
            {
                return rc;
            }

            //试岗转正人员不用校验试用期
            if (IsprobationPost == "1")
            {
                // Trial-post conversions skip the probation and date checks, as in the JSON
                // overload.
                return rc;
            }

            //3.校验员工的试用信息，只有试用期员工可以转正
            strWhere = " AND (A.UserID='" + EscapeSql(UserID) + "' OR A.Account='" + EscapeSql(Account) + "') AND A.IsDifficulty in(1) ";
            DataTable dt = new DataTable();
            dt = new SystemUsers().QuerySmartAdv(strWhere);
            if (dt.Rows.Count == 0) //试用信息为空
            {
                rc.Code = -100;
                // Messages in this overload carry the stored SerialNum so the failing document can
                // be identified.
                rc.Summary = "流水号：" + SerialNum + ",员工状态不为试用，不能转正！";
                return rc;
            }


            // 2.校验时间格式
            if (WorkDate == "")
            {
                WorkDate = DateTime.Now.ToString("yyyy-MM-dd");
            }
            try
            {
                dtForceDate = DateTime.Parse(WorkDate);
            }
            catch
            {
                rc.Code = -100;
                rc.Summary = "流水号：" + SerialNum + ",转正时间格式不正确！";
                return rc;
            }

            // 4.校验转正生效时间
            DataTable dtWork = new DataTable();

            if (WorkDate != "")
            {
                string strRes = CheckUserDate(UserID, Account, WorkDate);
                // "-200" comes back when any change for the employee takes effect after WorkDate.
                if (strRes == "-200")
                {
                    rc.Code = -100;
                    rc.Summary = "流水号：" + SerialNum + ",转正时间小于最后一次变动时间，不能转正！";
                    return rc;
                }
            }

            return rc;
        }

        /// <summary>
        /// Reads every column of the named table in the BPM database joined to BPMInstTasks for one
        /// task. The database name and table name are placed in the SQL text by string.Format, so
        /// TableName has to be a plain table name; TaskID is an int and formats as digits.
        /// </summary>
        public DataTable GetBPMTable(string TableName, int TaskID)
        {
            DataTable dtBPM = new DataTable();

            string Sql = string.Format(@" 
            SELECT * FROM {0}..{1} A with(nolock) 
            Inner Join {0}..BPMInstTasks B with(nolock) ON A.TaskID=B.TaskID
            Where A.TaskID={2} ", BPMDBSetting.DBName, TableName, TaskID);

            // No parameters are passed; the task id is already part of the text.
            DataSource.Query(Sql, null, dtBPM);

            return dtBPM;
        }

        /// <summary>
        /// Returns -100 when both identifiers are empty or the chosen one matches no user,
        /// otherwise 100. UserID wins: Account is looked up only when UserID is empty, so a valid
        /// UserID with a different Account still passes.
        /// </summary>
        public ReturnCode CheckUserIsExists(string UserID, string Account)
        {
            ReturnCode rc = new ReturnCode();
            rc.Code = 100;

            string strWhere = "";

            if (UserID == "" && Account == "")
            {
                rc.Code = -100;
                rc.Summary = "员工不存在，请重新选择！";
                return rc;
            }

            if (!string.IsNullOrEmpty(UserID))
            {
                DataTable dt = new DataTable();

                strWhere = " AND (A.UserID='" + EscapeSql(UserID) + "')";
                dt = new SystemUsers().QuerySmartAdv(strWhere);
                if (dt.Rows.Count == 0) //信息为空
                {
                    rc.Code = -100;
                    rc.Summary = string.Format("UserID[{0}]员工不存在，请重新选择！", UserID);
                    return rc;
                }
            }
            else if (!string.IsNullOrEmpty(Account))
            {
                DataTable dt = new DataTable();
                strWhere = " AND (A.Account='" + EscapeSql(Account) + "')";
                dt = new SystemUsers().QuerySmartAdv(strWhere);
                if (dt.Rows.Count == 0) //信息为空
                {
                    rc.Code = -100;
                    rc.Summary = string.Format("帐号[{0}]员工不存在，请重新选择！", Account);
                    return rc;
                }
            }

            return rc;
        }

        /// <summary>
        /// Returns the string "-200" when HR_ChangeDetail_View has any change for the employee with
        /// ForceDate after WorkDate, else "100". UserID is used when non-empty; otherwise Account
        /// is matched through System_Users. With both empty no query runs and "100" is returned.
        /// </summary>
        public string CheckUserDate(string UserID, string Account, string WorkDate)
        {
            DataTable dt = new DataTable();

            string strSql = "SELECT 1 FROM dbo.HR_ChangeDetail_View A ";

            if (UserID != "")
            {
                // WorkDate goes in as a quoted literal, so SQL Server converts it to the column
                // type for the comparison; the yyyy-MM-dd default set by the callers is such a
                // literal.
                strSql += " WHERE A.UserID='" + EscapeSql(UserID) + "' AND A.ForceDate>'" + EscapeSql(WorkDate) + "'";

                DataSource.Query(strSql, null, dt);
            }
            else if (Account != "")
            {
                strSql += " LEFT JOIN dbo.System_Users B WITH(NOLOCK) ON A.UserId=B.UserID WHERE B.Account='" + EscapeSql(Account) + "' AND A.ForceDate>'" + EscapeSql(WorkDate) + "'";

                DataSource.Query(strSql, null, dt);
            }

            if (dt.Rows.Count > 0)
            {
                return "-200";
            }

            return "100";
        }

        /// <summary>
        /// 校验员工是否有正在走的流程
        /// </summary>
        /// <param name="UserID"></param>
        /// <param name="Account"></param>
        /// <param name="TaskID"></param>
        /// <returns></returns>
        public ReturnCode IsExistsRunningBPM(string UserID, string Account, int TaskID)
        {
            ReturnCode rc = new ReturnCode();
            rc.Code = 100;

            // Open rows (Status 0) for business codes 1001 to 1006 in WF_BusinessUserBPM count as
            // running HR flows; the BPM task table supplies SerialNum and the starter account,
            // whose name comes from System_Users.
            string strWhere = @"SELECT C.SerialNum,C.OwnerAccount,U.UserName
                FROM dbo.WF_BusinessUserBPM A WITH(NOLOCK)
                LEFT JOIN dbo.System_Users B WITH(NOLOCK) ON A.UserID=B.UserID
                LEFT JOIN " + BPMDBSetting.DBName + @"..BPMInstTasks C WITH(NOLOCK) ON A.TaskID=C.TaskID
                LEFT JOIN dbo.System_Users U WITH(NOLOCK) ON C.OwnerAccount=U.Account
                WHERE A.BusinessCode IN('1001','1002','1003','1004','1005','1006') AND A.Status=0 ";


            // The current task is left out so the conversion flow does not block itself; TaskID is
            // an int and is joined in as digits.
            string strTask = " AND A.TaskID<>'" + TaskID + "'";

            // UserID is preferred; when it is empty the match uses the Account of the joined user.
            if (!string.IsNullOrEmpty(UserID))
            {
                strTask += " AND A.UserID='" + EscapeSql(UserID) + "'";
            }
            else
            { strTask += " AND B.Account='" + EscapeSql(Account) + "'"; }

            strWhere = strWhere + strTask;

            DataTable dtOA = new DataTable();
            DataSource.Query(strWhere, null, dtOA);
            if (dtOA.Rows.Count > 0)
            {
                // Only the first matching flow is named in the message.
                string SerialNum = dtOA.Rows[0]["SerialNum"].ToString();
                string UserName = dtOA.Rows[0]["UserName"].ToString();

                rc.Code = -100;
                rc.Summary = "该员工有正在走的人事流程，不能发起流程！流水号：" + SerialNum + ",发起人：" + UserName + "。";
                return rc;
            }

            return rc;
        }

        /// <summary>
        /// 人事流程业务执行
        /// </summary>
        /// <param name="TaskID"></param>
        /// <param name="StepID"></param>
        /// <param name="BusinessCode"></param>
        /// <param name="Status"></param>
        public ReturnCode Business2BPM(string TaskID, string StepID, string BusinessCode, string Status)
        {
            // The log line records all four inputs under operation code 10400510; the ReturnCode
            // from logging is replaced by the procedure result below.
            string logInfo = "人事流程业务执行,TaskID：" + TaskID + ",StepID:" + StepID + ",BusinessCode:" + BusinessCode + ",Status:" + Status;
            ReturnCode rc = new SystemOperationLog().@add(logInfo, "10400510");


            ParameterList pl = new ParameterList();
            // TaskID and StepID are bound only when CNullToInt gives a value above zero; otherwise
            // that parameter is left out of the call.
            if (PublicFuction.CNullToInt(TaskID) > 0)
                pl.addParameter("@TaskID", SqlDbType.BigInt, 0, TaskID);

            if (PublicFuction.CNullToInt(StepID) > 0)
                pl.addParameter("@StepID", SqlDbType.BigInt, 0, StepID);

            pl.addParameter("@BusinessCode", SqlDbType.BigInt, 0, BusinessCode);
            pl.addParameter("@Status", SqlDbType.BigInt, 0, Status);
            pl.addParameter("@UserID", SqlDbType.BigInt, 0, UsersDL.UserID);

            DataTable dt = new DataTable();
            rc = DataSource.RunProc("HR_BMP_Business2BPM", pl, dt);
            // Data2Code receives the result table and rc by reference and can change the code that
            // is returned.
            PublicFunction.Data2Code(dt, ref rc);
            return rc;
        }

        /// <summary>
        /// 执行流程操作
        /// </summary>
        /// <param name="ht"></param>
        public ReturnCode GOBPM(Hashtable ht)
        {
            // Unlike the GOBPM of the yearly evaluation handler, this one returns the ReturnCode
            // instead of throwing and does not call Data2Code.
            if (ht["@UserID"] == null) ht.Add("@UserID", UsersDL.UserID);

            ParameterList pl = PublicFunction.Hashtable2Pl(ht);

            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            rc.Code = 100;

            try
            {
                rc = DataSource.RunProc("HR_BMP_Business2BPM", pl, dt);

                if (dt != null && dt.Rows.Count > 0)
                {
                    string rcInfo = dt.Rows[0][0].ToString();

                    // "code|summary" in the first cell overrides RunProc's result, so "-100|text"
                    // gives Code -100 and Summary "text"; a leading pipe or no pipe keeps
                    // RunProc's result.
                    if (rcInfo.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(rcInfo.Split('|')[0]);
                        rc.Summary = rcInfo.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                // Exceptions become code -999 with the message from GetReplacedMessage, which the
                // event handlers pass on as RCode "-999".
                rc.Code = -999;
            }

            return rc;
        }

        /// <summary>
        /// Doubles single quotes so a value stays inside the '...' literal it is placed in; null
        /// becomes an empty string.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }
    }
}
