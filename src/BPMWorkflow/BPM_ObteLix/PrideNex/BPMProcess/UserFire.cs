/*
 * Receives workflow callbacks as JSON strings and reports back through two ref strings, RCode and
 * RMsg. "0000" means success; otherwise RCode holds a negative ReturnCode code and RMsg its
 * summary. Approved validates the departure data, taken either from the JSON's BPM_离职 object or
 * from the BPM_离职 table via GetBPMTable, then runs Business2BPM with business code 1006 and status
 * 1. Rejected, RecedeRestart, Abort and TaskDelete each send only the task ID and an action name
 * through GOBPM. The validators share one shape: they start at Code 100 and return the first
 * failing check with Code -100.
 */
using System;
using System.Collections;
using System.Web;
using System.Web.Services;
using COSystemLib.Base;
using COSystemLib.Ado;
using System.Data;
using System.Data.SqlClient;
using COSystemLib;
using Newtonsoft.Json.Linq;
using COSystemLib.BPMWorkFlow;


namespace PrideNex.Process
{
    public class UserFire
    {
        #region BPM回调，只能捕获一个返回值，所以业务执行要捕获两个返回值时，把返回值组合在一起返回给BPM

        /// <summary>
        /// Returns "0000" at once, with no checks or writes, when system parameter 100803 (default
        /// "2") reads "1" and TaskID is positive. Otherwise it validates and then writes. A failing
        /// step stops the chain and sets RCode and RMsg from that step. On success RMsg is left
        /// untouched.
        /// </summary>
        public void Approved(string DataJson, ref string RCode, ref string RMsg)
        {


            // DataJson must be valid JSON with keys taskid and stepid in lower case. ToString is
            // called on stepid directly, so that key must be present.
            JObject res = JObject.Parse(DataJson);
            int TaskID = PublicFuction.CNullToInt(res["taskid"]);
            string StepID = res["stepid"].ToString();

            ReturnCode rc = new ReturnCode();
            //BPM同步否
            if (new SystemParamValue().getParamValue("100803", "2") == "1" && TaskID > 0)
            {
                
                RCode = "0000";
                return;
            }
            //获取BPM数据
            if (res["BPM_离职"] != null)
            {
                // Form data embedded in the callback JSON takes precedence. Without it, the same
                // checks run against the stored BPM_离职 row for the task.
                rc = CheckFire(res, TaskID);
            }
            else
            {
                rc = CheckFire(TaskID);
            }
            if (rc.Code < 0)
            {
                RCode = rc.Code.ToString();
                RMsg = rc.Summary;
                return;
            }

            //业务
            rc = Business2BPM(TaskID.ToString(), StepID, "1006", "1");
            if (rc.Code < 0)
            {
                RCode = rc.Code.ToString();
                RMsg = rc.Summary;
                return;
            }
            RCode = "0000";
        }
        //驳回
        public void Rejected(string DataJson, ref string RCode, ref string RMsg)
        {
            ReturnCode rc = new ReturnCode();
            // DataJson must contain taskid and StepID; StepID is read but not sent.
            JObject res = JObject.Parse(DataJson);
            int TaskID = PublicFuction.CNullToInt(res["taskid"]);
            string StepID = res["StepID"].ToString();


            Hashtable ht = new Hashtable();
            ht.Add("@TaskID", TaskID);
            // The action name is the only field that distinguishes this call from RecedeRestart,
            // Abort and TaskDelete; all four end in the same procedure through GOBPM.
            ht.Add("@ActionName", "Reject");
            rc = GOBPM(ht);
            if (rc.Code < 0)
            {
                RCode = rc.Code.ToString();
                RMsg = rc.Summary;
            }
            else
            {
                RCode = "0000"; 
            }

        }
        //退回起草人
        public void RecedeRestart(string DataJson, ref string RCode, ref string RMsg)
        {
            ReturnCode rc = new ReturnCode();
            JObject res = JObject.Parse(DataJson);
            int TaskID = PublicFuction.CNullToInt(res["taskid"]);
            string StepID = res["StepID"].ToString();

            Hashtable ht = new Hashtable();
            ht.Add("@TaskID", TaskID);
            ht.Add("@ActionName", "RecedeRestart");
            rc = GOBPM(ht);
            if (rc.Code < 0)
            {
                RCode = rc.Code.ToString();
                RMsg = rc.Summary;

            }
            else
            {
                RCode = "0000"; 
            }

        }
        //废弃
        public void Abort(string DataJson, ref string RCode, ref string RMsg)
        {
            ReturnCode rc = new ReturnCode();
            JObject res = JObject.Parse(DataJson);
            int TaskID = PublicFuction.CNullToInt(res["taskid"]);
            string StepID = res["StepID"].ToString();

            Hashtable ht = new Hashtable();
            ht.Add("@TaskID", TaskID);
            ht.Add("@ActionName", "Abort");
            rc = GOBPM(ht);
            if (rc.Code < 0)
            {
                RCode = rc.Code.ToString();
                RMsg = rc.Summary;

            }
            else
            {
                RCode = "0000"; 
            }
        }
        //删除
        public void TaskDelete(string DataJson, ref string RCode, ref string RMsg)
        {
            ReturnCode rc = new ReturnCode();
            JObject res = JObject.Parse(DataJson);
            int TaskID = PublicFuction.CNullToInt(res["taskid"]);
            string StepID = res["StepID"].ToString();

            Hashtable ht = new Hashtable();
            ht.Add("@TaskID", TaskID);
            ht.Add("@ActionName", "Delete");

            rc = GOBPM(ht);

            if (rc.Code < 0)
            {
                RCode = rc.Code.ToString();
                RMsg = rc.Summary;

            }
            else
            {
                RCode = "0000"; 
            }
        }
        #endregion

        /// <summary>
        /// Checks run in this order: a user is identified and exists, has no other open HR process,
        /// has IsDifficulty 1 or 2, and the date parses and is not earlier than a later recorded
        /// change. Missing UserID, DraftAccount or 离职日期 fields in the form become empty strings.
        /// Data must contain a BPM_离职 value holding JSON text.
        /// </summary>
        public ReturnCode CheckFire(JObject Data, int TaskID)
        {
            ReturnCode rc = new ReturnCode();
            rc.Code = 100;


            //获取BPM数据
            JObject fr = JObject.Parse(Data["BPM_离职"].ToString());
            string UserID = "";//员工ID
            string Account = "";//员工帐号
            string sForceDate = "";//离职日期
            string OwnerAccount = "";//发起人帐号
            DateTime? ForceDate = null;
            #region 验证固定参数
            if (fr["UserID"] != null)
            {
                UserID = fr["UserID"].ToString();
            }
            if (fr["DraftAccount"] != null)
            {
                Account = fr["DraftAccount"].ToString();
            }
            if (fr["离职日期"] != null)
            {
                sForceDate = fr["离职日期"].ToString();
            }
            #endregion

            #region 验证员工是否存在

            rc = CheckUserIsExists(UserID, Account);
            if (rc.Code < 0)
            {
                return rc;
            }

            #endregion

            //验证该员工是否有正在走的人事流程
            rc = IsExistsRunningBPM(UserID, Account, TaskID);
            if (rc.Code < 0)
            {
                return rc;
            }


            #region 验证员工是否走完离职流程（员工状态 Requireds。证书名称 证书编号）
            //验证员工是否走完流程 员工状态
            string strSQL1 = " AND (A.UserID='" + EscapeSql(UserID) + "' OR A.Account='" + EscapeSql(Account) + "') AND A.IsDifficulty in(1,2) ";
            DataTable dt1 = new DataTable();
            // A UserID match or an Account match with IsDifficulty 1 or 2 is enough. With an empty
            // UserID the comparison is against '', so the account alone decides.
            dt1 = new SystemUsers().QuerySmartAdv(strSQL1);
            if (dt1.Rows.Count == 0)
            {
                rc.Code = -100;
                rc.Summary = "员工状态不为试用或正常，不能离职！";
                return rc;
            }
            #endregion


            #region 验证离职时间
            // An empty date defaults to today in yyyy-MM-dd form, so that case always parses.
            if (sForceDate == "")
            {
                sForceDate = DateTime.Now.ToString("yyyy-MM-dd");
            }
            try
            {
                // Any text DateTime.Parse rejects returns Code -100 instead of throwing.
                ForceDate = DateTime.Parse(sForceDate);
            }
            catch
            {
                rc.Code = -100;
                rc.Summary = "离职时间格式不正确！";
                return rc;
            }
            #endregion

            #region 验证异动时间
            DataTable dt = new DataTable();
            string Isok;
            // ForceDate is always set once parsing has succeeded, so this check always runs.
            // CheckUserDate receives the original string, not the parsed value.
            if (ForceDate != null)
            {
                //验证离职时间

                Isok = CheckUserDate(UserID, Account, sForceDate);
                // "-200" means a change record exists whose ForceDate is later than the given
                // date.
                if (Isok == "-200")
                {
                    rc.Code = -100;
                    rc.Summary = "离职时间小于最后一次变动时间，不能离职！";
                    return rc;
                }
            }
            #endregion



            return rc;
        }

        /// <summary>
        /// Runs the same checks as the JSON overload, but on the first row of the BPM_離職 table
        /// joined to BPMInstTasks, and prefixes each failure message with that row's SerialNum.
        /// With no row it returns Code 100, so a task without such a row passes unchecked.
        /// </summary>
        public ReturnCode CheckFire(int TaskID)
        {
            //rc.Code=100 校验通过
            ReturnCode rc = new ReturnCode();
            rc.Code = 100;



            //获取BPM数据
            DataTable fr = GetBPMTable("BPM_离职", TaskID);

            string UserID = "";//员工ID
            string Account = "";//员工帐号
            string sForceDate = "";//离职日期
            string OwnerAccount = "";//发起人帐号
            string SerialNum = "";//流水号
            DateTime? ForceDate = null;
            if (fr.Rows.Count == 0)
            {
                return rc;//不存在不是离职流程
            }
            #region 验证固定参数
            if (fr.Rows.Count > 0)
            {
                // A DBNull column converts to an empty string, which the later checks treat as
                // missing.
                sForceDate = fr.Rows[0]["离职日期"].ToString();
                UserID = fr.Rows[0]["UserID"].ToString();
                Account = fr.Rows[0]["DraftAccount"].ToString();
                SerialNum = fr.Rows[0]["SerialNum"].ToString();
            }
            #endregion

            #region 验证员工是否存在

            rc = CheckUserIsExists(UserID, Account);
            if (rc.Code < 0)
            {
                return rc;
            }

            #endregion

            //验证员工离职是否有流程走了。
            rc = IsExistsRunningBPM(UserID, Account, TaskID);
            if (rc.Code < 0)
            {
                return rc;
            }


            #region 验证员工是否走完离职流程（员工状态 Requireds。证书名称 证书编号）
            //验证员工是否走完流程 员工状态
            string strSQL1 = " AND (A.UserID='" + EscapeSql(UserID) + "' OR A.Account='" + EscapeSql(Account) + "') AND A.IsDifficulty in(1,2) ";
            DataTable dt1 = new DataTable();
            dt1 = new SystemUsers().QuerySmartAdv(strSQL1);
            if (dt1.Rows.Count == 0)
            {
                rc.Code = -100;
                rc.Summary = "流水号：" + SerialNum + ",员工状态不为试用或正常，不能离职！";
                return rc;
            }
            #endregion


            #region 验证离职时间
            if (sForceDate == "")
            {
                sForceDate = DateTime.Now.ToString("yyyy-MM-dd");
            }
            try
            {
                ForceDate = DateTime.Parse(sForceDate);
            }
            catch
            {
                rc.Code = -100;
                rc.Summary = "流水号：" + SerialNum + ",离职时间格式不正确！";
                return rc;
            }
            #endregion

            #region 验证异动时间
            DataTable dt = new DataTable();
            string Isok;

            // sForceDate is never empty here, because a blank value was already replaced with
            // today.
            if (sForceDate != "")
            {
                //验证离职时间

                Isok = CheckUserDate(UserID, Account, sForceDate);
                if (Isok == "-200")
                {
                    rc.Code = -100;
                    rc.Summary = "流水号：" + SerialNum + ",离职时间小于最后一次变动时间，不能离职！";
                    return rc;
                }
            }
            #endregion



            return rc;
        }


        /// <summary>
        /// DBName and TableName are placed into the SQL as names, so TableName must be a table in
        /// the workflow database with a TaskID column. Only TaskID filters the rows. The join adds
        /// that task's BPMInstTasks columns to each row.
        /// </summary>
        public DataTable GetBPMTable(string TableName,int TaskID)
        {
            DataTable dt = new DataTable();
            string strSQL = string.Format(@" 
            SELECT * FROM {0}..{1} A with(nolock) 
            Inner Join {0}..BPMInstTasks B with(nolock) ON A.TaskID=B.TaskID
            Where A.TaskID={2} ", BPMDBSetting.DBName, TableName, TaskID);
            DataSource.Query(strSQL, null, dt);
            return dt;
        }

        #region 验证函数
        /// <summary>
        /// 判断员工信息是否存在
        /// </summary>
        /// <param name="UserID"></param>
        /// <param name="Account"></param>
        /// <returns></returns>
        public ReturnCode CheckUserIsExists(string UserID, string Account)
        {
            ReturnCode rc = new ReturnCode();
            rc.Code = 100;
            string SQL = "";
            if (UserID == "" && Account == "")
            {
                rc.Code = -100;
                rc.Summary = "员工不存在，请重新选择！";
                return rc;
            }

            // A UserID wins when both values are given, and the account is then not checked at
            // all. The failure message names whichever value was looked up.
            if (!string.IsNullOrEmpty(UserID))
            {

                DataTable dt = new DataTable();
                SQL = " AND (A.UserID='" + EscapeSql(UserID) + "')";
                dt = new SystemUsers().QuerySmartAdv(SQL);
                if (dt.Rows.Count == 0)
                {
                    rc.Code = -100;
                    rc.Summary = string.Format("UserID[{0}]员工不存在，请重新选择！", UserID);
                    return rc;
                }
            }
            else if (!string.IsNullOrEmpty(Account))
            {
                DataTable dt = new DataTable();
                SQL = " AND (A.Account='" + EscapeSql(Account) + "')";
                dt = new SystemUsers().QuerySmartAdv(SQL);
                if (dt.Rows.Count == 0)
                {
                    rc.Code = -100;
                    rc.Summary = string.Format("帐号[{0}]员工不存在，请重新选择！", Account);
                    return rc;
                }
            }
            return rc;
        }
        //判断异动日期
        public string CheckUserDate(string UserID, string Account, string WorkDate)
        {
            DataTable dt = new DataTable();
            // Returns "-200" when any change record for the user has a ForceDate later than
            // WorkDate, otherwise "100". With both UserID and Account empty, no query runs and
            // "100" comes back.
            string SQL = "SELECT 1 FROM dbo.HR_ChangeDetail_View A ";
            if (UserID != "")
            {
                SQL = SQL + " WHERE A.UserID='" + EscapeSql(UserID) + "' AND A.ForceDate>'" + EscapeSql(WorkDate) + "'";
                DataSource.Query(SQL, null, dt);
            }
            else if (Account != "")
            {
                // When only the account is known, it is resolved through System_Users. The filter
                // on B.Account keeps only rows where that join matched.
                SQL = SQL + " LEFT JOIN dbo.System_Users B WITH(NOLOCK) ON A.UserId=B.UserID WHERE B.Account='" + EscapeSql(Account) + "' AND A.ForceDate>'" + EscapeSql(WorkDate) + "'";
                DataSource.Query(SQL, null, dt);
            }
            if (dt.Rows.Count > 0)
            {
                return "-200";
            }
            return "100";
        }
        //同个员工只能有一个流程在走
        public ReturnCode IsExistsRunningBPM(string UserID, string Account, int TaskID)
        {
            // Looks for other rows with Status 0 and business codes 1001 to 1006 for the same
            // person, excluding the current TaskID. The first hit's SerialNum and its starter's
            // UserName go into the -100 message. UserID is preferred; with an empty UserID the
            // account is matched through System_Users.
            ReturnCode rc = new ReturnCode();
            rc.Code = 100;
            //一个员工不能存在2个在走的流程
            string SQL = @"SELECT C.SerialNum,C.OwnerAccount,U.UserName
                FROM dbo.WF_BusinessUserBPM A WITH(NOLOCK)
                LEFT JOIN dbo.System_Users B WITH(NOLOCK) ON A.UserID=B.UserID
                LEFT JOIN " + BPMDBSetting.DBName + @"..BPMInstTasks C WITH(NOLOCK) ON A.TaskID=C.TaskID
                LEFT JOIN dbo.System_Users U WITH(NOLOCK) ON C.OwnerAccount=U.Account
                WHERE A.BusinessCode IN('1001','1002','1003','1004','1005','1006') AND A.Status=0 ";
            string whereAdd = " AND A.TaskID<>'" + TaskID + "'";
            if (!string.IsNullOrEmpty(UserID))
            {
                whereAdd += " AND A.UserID='" + EscapeSql(UserID) + "'";
            }
            else
            {
                whereAdd += " AND B.Account='" + EscapeSql(Account) + "'";
            }
            SQL = SQL + whereAdd;
            DataTable dt = new DataTable();
            DataSource.Query(SQL, null, dt);
            if (dt.Rows.Count > 0)
            {
                string OwnerName = dt.Rows[0]["SerialNum"].ToString();
                string StartUserName = dt.Rows[0]["UserName"].ToString();
                rc.Code = -100;
                rc.Summary = "该员工有正在走的人事流程，不能发起流程！流水号：" + OwnerName + ",发起人：" + StartUserName + "。";
                return rc;
            }
            return rc;
        }

        //SQL字符串中的单引号转义
        private static string EscapeSql(string value)
        {
            // Doubles each single quote, so a'b becomes a''b inside a quoted literal; null is
            // returned as null.
            return value == null ? null : value.Replace("'", "''");
        }
        #endregion
        #region 人事BPM流程数据系统自动传入业务

        public ReturnCode Business2BPM(string TaskID, string StepID, string BusinessCode, string Status)
        {
            //写入日志
            string str = "人事流程业务执行,TaskID：" + TaskID + ",StepID:" + StepID + ",BusinessCode:" + BusinessCode + ",Status:" + Status;
            // The call is logged under operation code 10400510 first. The log's ReturnCode is then
            // overwritten by the procedure's, so the logging result never reaches the caller.
            ReturnCode rc = new SystemOperationLog().add(str, "10400510");

            ParameterList pl = new ParameterList();
            // TaskID and StepID are sent only when positive. BusinessCode and Status go out as
            // BigInt, so they must hold whole numbers.
            if (PublicFuction.CNullToInt(TaskID) > 0) pl.addParameter("@TaskID", SqlDbType.BigInt, 0, TaskID);
            if (PublicFuction.CNullToInt(StepID) > 0) pl.addParameter("@StepID", SqlDbType.BigInt, 0, StepID);
            pl.addParameter("@BusinessCode", SqlDbType.BigInt, 0, BusinessCode);
            pl.addParameter("@Status", SqlDbType.BigInt, 0, Status);
            pl.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);

            DataTable dt = new DataTable();
            rc = DataSource.RunProc("HR_BMP_Business2BPM", pl, dt);
            // Data2Code reads the result table into rc. There is no "code|message" parsing and no
            // catch here, so an exception from the procedure reaches Approved.
            PublicFunction.Data2Code(dt, ref rc);
            return rc;
        }
        public ReturnCode GOBPM(Hashtable ht)
        {

            // A missing user is filled in even when SystemUsers.UserID is zero, and there is no
            // TaskID default. Callers must therefore add @TaskID themselves, as all four callback
            // methods do.
            if (ht["@UserID"] == null) ht.Add("@UserID", SystemUsers.UserID);


            ParameterList pl = PublicFunction.Hashtable2Pl(ht);
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            // The starting 100 is replaced by RunProc's result. Only a "code|message" first cell,
            // or an exception (code -999, message passed through GetReplacedMessage), changes it
            // further. Data2Code is not applied here.
            rc.Code = 100;
            try
            {
                //提交调用处理处理完成后，再返回到当前界面打开pending进行处理
                rc = DataSource.RunProc("HR_BMP_Business2BPM", pl, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string code = dt.Rows[0][0].ToString();
                    if (code.IndexOf(@"|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(code.Split('|')[0]);
                        rc.Summary = code.Split('|')[1];
                    }


                }
            }
            catch (Exception ex)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
            }


            return rc;


        }

        #endregion



    }


}
