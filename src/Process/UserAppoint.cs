/*公司人事任免审批流程，固化方法（节点类型：后台脚本，名称：UserAppoint）
 * 流程节点设计：
与调岗流程类似，是针对人员的
XML流程定义：
 <?xml version="1.0" encoding="utf-16"?>
<ROOT>
  <BackendScript>
    <BackendScript Stage="任务提交和审批前执行" ClassFullName="PrideNex.Process.UserAppoint" MethodName="BeforeStepApproved" Parameter1="" Parameter2="" />
    <BackendScript Stage="任务审批通过后" ClassFullName="PrideNex.Process.UserAppoint" MethodName="Approved" Parameter1="" Parameter2="" />
    <BackendScript Stage="任务数据删除前" ClassFullName="PrideNex.Process.UserAppoint" MethodName="BeforeDelete" Parameter1="" Parameter2="" />
  </BackendScript>
 */

using System;
using System.Data;
using COSystemLib;
using System.Collections;
using COSystemLib.BPMWorkFlow;
using COSystemLib.Ado;
using COSystemLib.Base;
using Newtonsoft.Json.Linq;

namespace PrideNex.Process
{
    /// <summary>
    /// 公司人事任免
    /// </summary>
    public class UserAppoint
    {

        /// <summary>
        /// 任职前，提交前业务检查
        /// </summary>
        /// <param name="DataJson">表单数据，json字符串</param>
        /// <param name="RCode">任务成功的调用结果码</param>
        /// <param name="RMsg">调用结果情况描述</param>
        public void BeforePost(string DataJson, ref string RCode, ref string RMsg)
        {
            // JSON keys are read with the exact case written here: "taskid" and "stepid" in this
            // method and Approved, "StepID" in the other handlers. taskid is converted through
            // CNullToInt.
            JObject Data = JObject.Parse(DataJson);
            int TaskID = PublicFuction.CNullToInt(Data["taskid"]);
            string StepID = Data["stepid"].ToString();
            ReturnCode rm = new ReturnCode();
            // When the posted JSON carries the BPM_人事任免 object, the check runs on that unsaved
            // data; otherwise the saved form is loaded by TaskID.
            if (Data["BPM_人事任免"] != null)
            {
                rm = CheckAppoint(Data,TaskID);
            }
            else
            {
                rm = CheckAppoint(TaskID);
            }

            // Failure copies the negative code and summary into the ref outputs. Success sets
            // RCode to "0000" and leaves RMsg as the caller passed it.
            if (rm.Code < 0)
            {
                RCode = rm.Code.ToString();
                RMsg = rm.Summary;
            }
            else
            {
                RCode = "0000";
            }
        }

        /// <summary>
        /// 完成任务，审批前的业务检查
        /// 这个方法只放审批前的核查就可以，要更新为最终的审批状态可以定义为审批后，否则出错后能正常中断审批
        /// </summary>
        public void Approved(string DataJson, ref string RCode, ref string RMsg)
        {
            // Runs the same validation as BeforePost before any business step, so a failed check
            // leaves the business data untouched.
            JObject Data = JObject.Parse(DataJson);
            int TaskID = PublicFuction.CNullToInt(Data["taskid"]);
            string StepID = Data["stepid"].ToString();
            ReturnCode rm = new ReturnCode();
            if (Data["BPM_人事任免"] != null)
            {
                 rm = CheckAppoint(Data, TaskID);
            }
            else
            {
                rm = CheckAppoint(TaskID);
            }

            // On failure the codes are copied out and no business step runs. Otherwise
            // Business2BPM receives business code "1004" and status "1", and "0000" is set only if
            // that call also succeeds.
            if (rm.Code < 0)
            {
                RCode = rm.Code.ToString();
                RMsg = rm.Summary;
            }
            else
            {

                //业务BPM流程Business2BPM
                rm = Business2BPM(TaskID.ToString(), StepID, "1004", "1");
                if (rm.Code < 0)
                {
                    RCode = rm.Code.ToString();
                    RMsg = rm.Summary;
                    return;
                }
                RCode = "0000";
            }
        }

        /// <summary>
        /// 审批不通过后执行
        /// </summary>
        /// <param name="DataJson">表单数据，json字符串</param>
        /// <param name="RCode">任务成功的调用结果码</param>
        /// <param name="RMsg">调用结果情况描述</param>
        public void Rejected(string DataJson, ref string RCode, ref string RMsg)
        {

            // No validation runs on rejection. The task id and action "Reject" are packed into a
            // Hashtable for GOBPM, which adds the current user and runs the stored procedure.
            ReturnCode rm = new ReturnCode();

            JObject Data = JObject.Parse(DataJson);
            int TaskID = PublicFuction.CNullToInt(Data["taskid"]);
            string StepID = Data["StepID"].ToString();

            System.Collections.Hashtable ht = new Hashtable();
            // GOBPM is given only these keys plus @UserID; no business code or status is sent,
            // unlike Business2BPM.
            ht.Add("@TaskID", TaskID);
            ht.Add("@ActionName", "Reject");

            //执行我司的GOBPM方法
            rm = GOBPM(ht);
            // Failure hands back the code and summary that GOBPM parsed from the procedure's first
            // result cell.
            if (rm.Code < 0)
            {
                RCode = rm.Code.ToString();
                RMsg = rm.Summary;
            }
            else
            {
                RCode = "0000";
            }
        }


        /// <summary>
        /// 重启前document，完成任务，审批不通过后，执行退回，退回前的BPM重启
        /// </summary>
        /// <param name="DataJson">Method|IsFinished|Assess</param>
        /// <param name="RCode">任务成功的调用结果码</param>
        /// <param name="RMsg">调用结果情况描述</param>
        public void RecedeRestart(string DataJson, ref string RCode, ref string RMsg)
        {
            // Same pattern as Rejected; only the action name "RecedeRestart" differs.
            ReturnCode rm = new ReturnCode();

            JObject Data = JObject.Parse(DataJson);
            int TaskID = PublicFuction.CNullToInt(Data["taskid"]);
            string StepID = Data["StepID"].ToString();

            System.Collections.Hashtable ht = new Hashtable();
            ht.Add("@TaskID", TaskID);
            ht.Add("@ActionName", "RecedeRestart");

            //执行我司的GOBPM方法
            rm = GOBPM(ht);
            if (rm.Code < 0)
            {
                RCode = rm.Code.ToString();
                RMsg = rm.Summary;
            }
            else
            {
                RCode = "0000";
            }
        }

        /// <summary>
        /// 执行任务作废
        /// </summary>
        /// <param name="DataJson">Method|IsFinished|Assess</param>
        /// <param name="RCode">任务成功的调用结果码</param>
        /// <param name="RMsg">调用结果情况描述</param>
        public void Abort(string DataJson, ref string RCode, ref string RMsg)
        {
            // Abort carries action "Abort" through GOBPM, and taskid is the only form value passed
            // on.
            ReturnCode rm = new ReturnCode();

            JObject Data = JObject.Parse(DataJson);
            int TaskID = PublicFuction.CNullToInt(Data["taskid"]);
            string StepID = Data["StepID"].ToString();

            System.Collections.Hashtable ht = new Hashtable();
            ht.Add("@TaskID", TaskID);
            ht.Add("@ActionName", "Abort");

            //执行我司的GOBPM方法
            rm = GOBPM(ht);
            if (rm.Code < 0)
            {
                RCode = rm.Code.ToString();
                RMsg = rm.Summary;
            }
            else
            {
                RCode = "0000";
            }
        }


       /// <summary>
        /// 执行任务删除
       /// </summary>
        /// <param name="DataJson">Method|IsFinished|Assess</param>
        /// <param name="RCode">任务成功的调用结果码</param>
        /// <param name="RMsg">调用结果情况描述</param>
        public void TaskDelete(string DataJson, ref string RCode, ref string RMsg)
        {
            // Delete uses action "Delete". As with the other GOBPM handlers, RCode is "0000"
            // unless the parsed code is negative.
            ReturnCode rm = new ReturnCode();

            JObject Data = JObject.Parse(DataJson);
            int TaskID = PublicFuction.CNullToInt(Data["taskid"]);
            string StepID = Data["StepID"].ToString();

            System.Collections.Hashtable ht = new Hashtable();
            ht.Add("@TaskID", TaskID);
            ht.Add("@ActionName", "Delete");
   
            //执行我司的GOBPM方法
            rm = GOBPM(ht);

            if (rm.Code < 0)
            {
                RCode = rm.Code.ToString();
                RMsg = rm.Summary;
            }
            else
            {
                RCode = "0000";
            }
            
        }

        #region 人事任免
        /// <summary>
        /// CheckAppoint任免检查Data来自json文件
        /// </summary>
        /// <param name="Data">Data来自json文件</param>
        public  ReturnCode CheckAppoint(JObject Data, int TaskID)
        {
            #region 检查Data
            // Code 100 is the success value every check below starts from. Each failing check sets
            // -100 and a message and returns at once.
            ReturnCode rm = new ReturnCode();
            rm.Code = 100;
            // The form value is serialised and parsed again, so it must be a JSON object. Missing
            // keys below leave their strings empty.
            JObject Appoint = JObject.Parse(Data["BPM_人事任免"].ToString());
            string UserID = "";
            string Account = "";
            string ForceDate = "";
            string whereStr = "";
            DateTime? ForceDates = null;
            if (Appoint["UserID"] != null)
            {
                UserID = Appoint["UserID"].ToString();
            }
            if (Appoint["Account"] != null)
            {
                Account = Appoint["Account"].ToString();
            }
            if (Appoint["ForceDate"] != null)
            {
                ForceDate = Appoint["ForceDate"].ToString();
            }
            // Checks run in a fixed order and stop at the first failure: user exists, no other HR
            // process open, status allows appointment, date parses, no later change record.
            rm = CheckUserIsExists(UserID, Account);
            if (rm.Code < 0)
            {
                return rm;
            }
            else
            {
                // Another task's open HR business for this user blocks the appointment; the
                // current TaskID is excluded.
                rm = IsExistsRunningBPM( UserID, Account, TaskID);
                if (rm.Code < 0)
                {
                    return rm;
                }
                else
                {
                    
                    // Matches the user by id or by account and accepts only IsDifficulty 1 or 2.
                    // The message below treats any other value as neither probation nor regular
                    // status.
                    whereStr = " AND (A.UserID='" + UserID.Replace("'", "''") + "' OR A.Account='" + Account.Replace("'", "''") + "') AND A.IsDifficulty in(1,2) ";
                    DataTable dt = new DataTable();
                    dt = new COSystemLib.Ado.SystemUsers().QuerySmartAdv(whereStr);
                    if (dt.Rows.Count == 0)
                    {
                        rm.Code = -100;
                        rm.Summary = "员工状态不为试用或正常，不能进行任免！";
                        return rm;
                    }
                    else
                    {
                        //变动日期为空时默认是今天
                        if (ForceDate == "")
                        {
                            // An empty date is replaced by today's date in yyyy-MM-dd form before
                            // parsing.
                            ForceDate = DateTime.Now.ToString("yyyy-MM-dd");
                        }
                        try
                        {
                            // Parsing only validates the text. Any string Convert.ToDateTime
                            // rejects under the current culture returns -100.
                            ForceDates = Convert.ToDateTime(ForceDate);
                        }
                        catch
                        {
                            rm.Code = -100;
                            rm.Summary = "变动时间格式不正确！";
                            return rm;
                        }
                        DataTable dts = new DataTable();
                        

                        //检查有无新的human_change记录
                        string RecordID = "";
                        if (ForceDate!="")
                        {
                            // CheckUserDate returns "-200" when a change record for the user has a
                            // ForceDate later than this one. With a last change on day D, a
                            // ForceDate of D passes while D-1 fails, because the SQL compare is
                            // strictly greater.
                            RecordID = CheckUserDate(UserID, Account, ForceDate);
                            if (RecordID == "-200")
                            {
                                rm.Code = -100;
                                rm.Summary = "变动时间小于最后一次变动时间，不能进行任免！";
                                return rm;
                            }
                        }
                        // Reaching here, rm still holds the Code 100 result from
                        // IsExistsRunningBPM.
                        return rm;
                    }
                }

               
                
            }
            #endregion
        }

        /// <summary>
        /// CheckAppoint任免检查，通过TaskID从后台取Data数据
        /// </summary>
        /// <param name="TaskID">任务ID，Data来自后台业务数据</param>
        public ReturnCode CheckAppoint(int TaskID)
        {
            #region 检查Data
            ReturnCode rm = new ReturnCode();
            rm.Code = 100;
            // Same rules as the JSON overload, but fed from the saved form joined to its task, so
            // messages can start with the task's serial number.
            System.Data.DataTable dtAppoint = GetBPMTable("BPM_人事任免", TaskID);
            string UserID = "";
            string Account = "";
            string ForceDate = "";
            string whereStr = "";
            DateTime? ForceDates = null;
            string SerialNum = "";
            // No saved form row returns Code 100, so a task without appointment data passes.
            if (dtAppoint.Rows.Count == 0)
            {
                return rm;
            }
            if (dtAppoint.Rows.Count > 0)
            {
                // Only the first row is used, and its values become strings for the checks below.
                ForceDate = dtAppoint.Rows[0]["ForceDate"].ToString();
                UserID = dtAppoint.Rows[0]["UserID"].ToString();
                Account = dtAppoint.Rows[0]["Account"].ToString();
                SerialNum = dtAppoint.Rows[0]["SerialNum"].ToString();
            }
            rm = CheckUserIsExists(UserID, Account);
            if (rm.Code < 0)
            {
                return rm;
            }
            else
            {
                rm = IsExistsRunningBPM(UserID, Account, TaskID);
                if (rm.Code < 0)
                {
                    return rm;
                }
                else
                {
                    whereStr = " AND (A.UserID='" + UserID.Replace("'", "''") + "' OR A.Account='" + Account.Replace("'", "''") + "') AND A.IsDifficulty in(1,2) ";
                    DataTable dts = new DataTable();
                    dts = new COSystemLib.Ado.SystemUsers().QuerySmartAdv(whereStr);
                    if (dts.Rows.Count == 0)
                    {
                        rm.Code = -100;
                        rm.Summary = "流水号：" + SerialNum + ",员工状态不为试用或正常，不能进行任免！";
                        return rm;
                    }
                    else
                    {
                        //变动日期为空时默认是今天
                        if (ForceDate == "")
                        {
                            ForceDate = DateTime.Now.ToString("yyyy-MM-dd");
                        }
                        try
                        {
                            ForceDates = Convert.ToDateTime(ForceDate);
                        }
                        catch
                        {
                            rm.Code = -100;
                            rm.Summary ="流水号："+SerialNum +",变动时间格式不正确！";
                            return rm;
                        }
                        DataTable dt = new DataTable();
                        
                        //检查有无新的human_change记录
                        string RecordID = "";
                        if (ForceDate != "")
                        {
                            RecordID = CheckUserDate(UserID, Account, ForceDate);
                            if (RecordID == "-200")
                            {
                                rm.Code = -100;
                                rm.Summary = "流水号：" + SerialNum + ",变动时间小于最后一次变动时间,不能进行任免！";
                                return rm;
                            }
                        }
                        return rm;
                    }
                }
            }
            #endregion
        }
        /// <summary>
        /// 根据TaskID拿到对应表里的对象表加入流程表的数据
        /// </summary>
        /// <param name="TableName">表名</param>
        /// <param name="TaskID">要更新的TaskID</param>
        /// <returns></returns>
        public System.Data.DataTable GetBPMTable(string TableName, int TaskID)
        {
            // Joins the named table to BPMInstTasks in the BPM database given by
            // BPMDBSetting.DBName. The table name and TaskID are written into the SQL text, and
            // NOLOCK lets the read see uncommitted rows.
            System.Data.DataTable dt = new System.Data.DataTable();
            string strsql = string.Format(@" 
            SELECT * FROM {0}..{1} A with(nolock) 
            Inner Join {0}..BPMInstTasks B with(nolock) ON A.TaskID=B.TaskID
            Where A.TaskID={2} ", COSystemLib.BPMWorkFlow.BPMDBSetting.DBName, TableName, TaskID);
            COSystemLib.DataSource.Query(strsql,null,dt);
            return dt;
        }

        /// <summary>
        /// 检查员工是否存
        /// </summary>
        /// <param name="UserID"></param>
        /// <returns></returns>
        public COSystemLib.Base.ReturnCode CheckUserIsExists(string UserID,string Account)
        {
            // Reports a missing user through Code -100 and a message rather than an exception;
            // Code 100 means found.
            COSystemLib.Base.ReturnCode rm = new COSystemLib.Base.ReturnCode();
            rm.Code = 100;
            string StrWhere = "";
            // Both identifiers empty fails at once, before any query.
            if (UserID == "" && Account=="")
            {
                rm.Code = -100;
                rm.Summary = "员工不存在，请重新选择！";
                return rm;
            }
            // UserID takes precedence, and Account is looked up only when UserID is empty, so an
            // id and account pair is checked by id alone.
            if (!string.IsNullOrEmpty(UserID))
            {
                DataTable dt = new DataTable();

                StrWhere = " AND (A.UserID='" + UserID.Replace("'", "''") + "')";
                dt = new COSystemLib.Ado.SystemUsers().QuerySmartAdv(StrWhere);
                if (dt.Rows.Count == 0)
                {
                    rm.Code = -100;
                    rm.Summary = string.Format("UserID[{0}]员工不存在，请重新选择！", UserID);
                    return rm;
                }
            }
            else if (!string.IsNullOrEmpty(Account))
            {
                DataTable dt = new DataTable();

                StrWhere = " AND (A.Account='" + Account.Replace("'", "''") + "')";
                dt = new COSystemLib.Ado.SystemUsers().QuerySmartAdv(StrWhere);
                if (dt.Rows.Count == 0)
                {
                    rm.Code = -100;
                    rm.Summary = string.Format("帐号[{0}]员工不存在，请重新选择！", Account);
                    return rm;
                }
            }
            return rm;
        }

        /// <summary>
        /// 检查某个员工在变动记录中的工作时间是否小于最迟记录的工作时间
        /// </summary>
        /// <param name="UserID">员工ID</param>
        public string CheckUserDate(string UserID, string Account, string WorkDate)
        {
            // Returns the string "-200" when a later change exists and "100" otherwise. With both
            // identifiers empty no query runs and "100" results.
            DataTable dt = new DataTable();
            string strSql = "SELECT 1 FROM dbo.HR_ChangeDetail_View A ";
            ParameterList pl = new ParameterList();
            // By id the view is filtered directly; by account it is first joined to System_Users
            // to resolve the account.
            if (UserID != "")
            {
                strSql = strSql + " WHERE A.UserID=@UserID AND A.ForceDate>@WorkDate";
                pl.addParameter("@UserID", SqlDbType.VarChar, 0, UserID ?? "");
                pl.addParameter("@WorkDate", SqlDbType.VarChar, 0, WorkDate ?? "");
                COSystemLib.DataSource.Query(strSql, pl, dt);
            }
            else if (Account != "")
            {
                strSql = strSql + " LEFT JOIN dbo.System_Users B WITH(NOLOCK) ON A.UserId=B.UserID WHERE B.Account=@Account AND A.ForceDate>@WorkDate";
                pl.addParameter("@Account", SqlDbType.VarChar, 0, Account ?? "");
                pl.addParameter("@WorkDate", SqlDbType.VarChar, 0, WorkDate ?? "");
                COSystemLib.DataSource.Query(strSql, pl, dt);
            }
            
            if (dt.Rows.Count > 0)
            {
                return "-200";
            }
            return "100";
        }
        #endregion


        /// <summary>
        /// 业务流程方面的检查,检查是否在流程中存在
        /// </summary>
        /// <param name="UserID">员工ID</param>
        /// <param name="Account">员工帐号</param>
        /// <param name="TaskID">当前任务ID</param>
        /// <returns>return ReturnCode</returns>
        public COSystemLib.Base.ReturnCode IsExistsRunningBPM(string UserID,string Account,int TaskID)
        {
            // Returns -100 with the first conflicting serial number and its owner's name, or Code
            // 100 when nothing matches.
            COSystemLib.Base.ReturnCode rm = new COSystemLib.Base.ReturnCode();
            rm.Code = 100;
            //检查是否存在员工，存在其他流程的流水号
            string sqlStr = @"SELECT C.SerialNum,C.OwnerAccount,U.UserName
                FROM dbo.WF_BusinessUserBPM A WITH(NOLOCK)
                LEFT JOIN dbo.System_Users B WITH(NOLOCK) ON A.UserID=B.UserID
                LEFT JOIN " + COSystemLib.BPMWorkFlow.BPMDBSetting.DBName + @"..BPMInstTasks C WITH(NOLOCK) ON A.TaskID=C.TaskID
                LEFT JOIN dbo.System_Users U WITH(NOLOCK) ON C.OwnerAccount=U.Account
                WHERE A.BusinessCode IN('1001','1002','1003','1004','1005','1006') AND A.Status=0 ";
            // Rows of the listed business codes with Status 0 block the user unless they belong to
            // the current task, which is excluded so a task can be revalidated.
            string sqlStrWhere = " AND A.TaskID<>'" + TaskID + "'";
            ParameterList pl = new ParameterList();
            // UserID is used when present; otherwise Account is matched through System_Users.
            if (!string.IsNullOrEmpty(UserID))
            {
                sqlStrWhere = sqlStrWhere + " AND A.UserID=@UserID";
                pl.addParameter("@UserID", SqlDbType.VarChar, 0, UserID);
            }
            else
            {
                sqlStrWhere = sqlStrWhere + " AND B.Account=@Account";
                pl.addParameter("@Account", SqlDbType.VarChar, 0, Account ?? "");
            }
            sqlStr =sqlStr+ sqlStrWhere;
            
            DataTable dt = new DataTable();
            COSystemLib.DataSource.Query(sqlStr, pl,dt);
            if (dt.Rows.Count > 0)
            {
                // Only the first matching row is reported. UserName comes from matching the task's
                // OwnerAccount to System_Users, so it names the task owner.
                string SerialNum = dt.Rows[0]["SerialNum"].ToString();
                string UserName = dt.Rows[0]["UserName"].ToString();
                rm.Code = -100;
                rm.Summary = "该员工有正在走的人事流程，不能发起流程！流水号：" + SerialNum+",发起人："+UserName+"。";
                return rm;
            }
            return rm;
        }


        /// <summary>
        /// 业务执行Business2BPM
        /// </summary>
        public ReturnCode Business2BPM(string TaskID, string StepID, string BusinessCode, string Status)
        {
            // A log entry with the call's ids and codes is written before the procedure runs; its
            // ReturnCode is then replaced by the procedure result.
            string logMsg = "人事流程业务执行,TaskID：" + TaskID + ",StepID:" + StepID + ",BusinessCode:" + BusinessCode +",Status:"+Status;
            //记录自定义业务日志
            ReturnCode rm = new SystemOperationLog().add(logMsg, "10400510");
            ParameterList paras = new ParameterList();
            // TaskID and StepID are sent only when they convert to positive numbers. BusinessCode
            // and Status are always sent as BigInt, so they must be numeric strings.
            if (PublicFuction.CNullToInt(TaskID) > 0)
                paras.addParameter("@TaskID", SqlDbType.BigInt, 0, TaskID);
            if (PublicFuction.CNullToInt(StepID) > 0)
                paras.addParameter("@StepID", SqlDbType.BigInt, 0, StepID);
            paras.addParameter("@BusinessCode", SqlDbType.BigInt, 0, BusinessCode);
            paras.addParameter("@Status", SqlDbType.BigInt, 0,Status);

            // The current user's id is sent on every call.
            paras.addParameter("@UserID", SqlDbType.BigInt, 0, COSystemLib.Ado.SystemUsers.UserID);

            //调用存储过程 Business2BPM
            DataTable dt = new DataTable();
            // Data2Code receives rm by reference together with the result table, so the returned
            // rm can differ from what RunProc gave.
            rm = COSystemLib.DataSource.RunProc("HR_BMP_Business2BPM", paras, dt);
            COSystemLib.Base.PublicFunction.Data2Code(dt, ref rm);
            return rm;
        }


        /// <summary>
        /// 所有任务，执行我司的GOBPM
        /// </summary>
        /// <param name="ht">传入参数</param>
        /// <returns>调用成功的返回对象</returns>
        public ReturnCode GOBPM(Hashtable ht)
        {
            //追加用户ID参数
            if (ht["@UserID"] == null)
                ht.Add("@UserID", COSystemLib.Ado.SystemUsers.UserID);

            // Converts every Hashtable entry into a procedure parameter, including the @UserID
            // that is added only when the caller gave none.
            ParameterList pl = COSystemLib.Base.PublicFunction.Hashtable2Pl(ht);
            DataTable dt = new DataTable();

            //获得存储过程返回码
            ReturnCode rm = new ReturnCode();
            rm.Code = 100;
            //GOBPM流程
            try
            {
                // Uses the same procedure as Business2BPM; the first cell of the first result row
                // can override RunProc's code.
                rm = COSystemLib.DataSource.RunProc("HR_BMP_Business2BPM", pl, dt);
           
                if (dt != null && dt.Rows.Count > 0)
                {
                    // The first cell is split at pipes: "-100|text" gives Code -100 and Summary
                    // "text". A pipe in first position, or none at all, leaves RunProc's code, and
                    // text after a second pipe is dropped.
                    string str = dt.Rows[0][0].ToString();//约定返回rm.Code|rm.Summary
                    if (str.IndexOf("|") > 0)
                    {
                        rm.Code = PublicFuction.CNullToInt(str.Split('|')[0]);
                        rm.Summary = str.Split('|')[1];
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception becomes Code -999 with the message passed through
                // GetReplacedMessage, so the handlers report it through RCode instead of throwing.
                rm.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(e.Message);
                rm.Code = -999;
            }
            return rm;
        }
    }
}
