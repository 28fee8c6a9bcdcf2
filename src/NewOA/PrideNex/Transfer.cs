/*
 * Validates and executes personnel-transfer workflow events for a BPM caller. Each public entry
 * point takes a JSON string and reports through the ref parameters RCode ("0000" on success,
 * otherwise the negative code as text) and RMsg. BeforePost and Approved run CheckTransfer, using
 * the "BPM_人员调动" form embedded in the JSON when present and otherwise the form row stored for the
 * task; Approved then records the business step through Business2BPM. Rejected, RecedeRestart,
 * Abort and TaskDelete send an action name to HR_BMP_Business2BPM through GOBPM. CheckTransfer
 * chains helper checks in a fixed order and returns at the first negative ReturnCode.
 */
using BPM.Client;
using COSystemLib;
using COSystemLib.Ado;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using XFormDesigner.Framework;

namespace PrideNex.Process
{
    /// <summary>
    /// Holds no fields; every method works only from its arguments, the logged-in
    /// SystemUsers.UserID and the database.
    /// </summary>
    public class Transfer
    {
        /// <summary>
        /// 发起前调用
        /// </summary>
        public void BeforePost(string DataJson, ref string RCode, ref string RMsg)
        {
            // The key "stepid" must be present, or ToString throws on the null token. It is read
            // in lower case here and in Approved, while the action methods below read "StepID",
            // and JObject lookups are case-sensitive.
            JObject obj = JObject.Parse(DataJson);

            ///任务ID,必须
            int taskid = PublicFuction.CNullToInt(obj["taskid"]);
            ///环节ID,必须
            string stepid = obj["stepid"].ToString();
            ReturnCode r = new ReturnCode();
            // When the caller embeds the form under "BPM_人员调动", that form is validated directly;
            // otherwise the saved form row for taskid is read from the BPM database.
            if (obj["BPM_人员调动"] != null)
            {
                r = CheckTransfer(obj, taskid);
            }
            else
            {
                r = CheckTransfer(taskid);
            }
            // On failure RCode gets the negative code as text; on success RCode becomes "0000" and
            // RMsg is left as passed in.
            if (r.Code < 0)
            {
                RCode = r.Code.ToString();
                RMsg = r.Summary;
                return;
            }
            RCode = "0000";
            return;

        }

        /// <summary>
        /// 任务审核
        /// </summary>
        public void Approved(string DataJson, ref string RCode, ref string RMsg)
        {
            JObject obj = JObject.Parse(DataJson);

            ///任务ID,必须
            int taskid = PublicFuction.CNullToInt(obj["taskid"]);
            ///环节ID,必须
            string stepid = obj["stepid"].ToString();
            // Same validation branch as BeforePost; the approval is recorded only if it passes.
            ReturnCode r = new ReturnCode();
            if (obj["BPM_人员调动"] != null)
            {
                r = CheckTransfer(obj, taskid);
            }
            else
            {
                r = CheckTransfer(taskid);
            }
            if (r.Code < 0)
            {
                RCode = r.Code.ToString();
                RMsg = r.Summary;
            }
            else
            {
                // Records the approval as business code "1003" with status "1" for this task and
                // step. A negative code from that call is reported the same way as a validation
                // failure.
                r = this.Business2BPM(taskid.ToString(), stepid, "1003", "1");
                if (r.Code < 0)
                {
                    RCode = r.Code.ToString();
                    RMsg = r.Summary;
                    return;
                }
                RCode = "0000";
            }
            return;
        }

        /// <summary>
        /// 任务拒绝
        /// </summary>
        public void Rejected(string DataJson, ref string RCode, ref string RMsg)
        {
            // Does no validation; it only sends ActionName "Reject" for the task, and GOBPM adds
            // @UserID. Failures come back as a ReturnCode rather than an exception, so the code
            // and summary are copied into RCode and RMsg.
            ReturnCode enmRt = new ReturnCode();
            JObject obj = JObject.Parse(DataJson);

            ///任务ID,必须
            int taskid = PublicFuction.CNullToInt(obj["taskid"]);
            ///环节ID,必须
            string stepid = obj["StepID"].ToString();

            Hashtable htaParameters = new Hashtable();
            htaParameters.Add("@TaskID", taskid);
            htaParameters.Add("@ActionName", "Reject");
            enmRt = GOBPM(htaParameters);
            if (enmRt.Code < 0)
            {
                RCode = enmRt.Code.ToString();
                RMsg = enmRt.Summary;
            }
            else
            {
                RCode = "0000";
            }

            return;
        }
        /// <summary>
        /// Same pattern as Rejected, with ActionName "RecedeRestart".
        /// </summary>
        public void RecedeRestart(string DataJson, ref string RCode, ref string RMsg)
        {
            ReturnCode enmRt = new ReturnCode();
            JObject obj = JObject.Parse(DataJson);

            ///任务ID,必须
            int taskid = PublicFuction.CNullToInt(obj["taskid"]);
            ///环节ID,必须
            string stepid = obj["StepID"].ToString();

            Hashtable htaParameters = new Hashtable();
            htaParameters.Add("@TaskID", taskid);
            htaParameters.Add("@ActionName", "RecedeRestart");
            enmRt = GOBPM(htaParameters);
            if (enmRt.Code < 0)
            {
                RCode = enmRt.Code.ToString();
                RMsg = enmRt.Summary;
            }
            else
            {
                RCode = "0000";
            }

            return;
        }
        /// <summary>
        /// Same pattern as Rejected, with ActionName "Abort".
        /// </summary>
        public void Abort(string DataJson, ref string RCode, ref string RMsg)
        {
            ReturnCode enmRt = new ReturnCode();
            JObject obj = JObject.Parse(DataJson);

            ///任务ID,必须
            int taskid = PublicFuction.CNullToInt(obj["taskid"]);
            ///环节ID,必须
            string stepid = obj["StepID"].ToString();

            Hashtable htaParameters = new Hashtable();
            htaParameters.Add("@TaskID", taskid);
            htaParameters.Add("@ActionName", "Abort");
            enmRt = GOBPM(htaParameters);
            if (enmRt.Code < 0)
            {
                RCode = enmRt.Code.ToString();
                RMsg = enmRt.Summary;
            }
            else
            {
                RCode = "0000";
            }

            return;
        }
        /// <summary>
        /// Sends ActionName "Delete", the same name the TR handler uses, but to HR_BMP_Business2BPM
        /// rather than the TR-specific procedure.
        /// </summary>
        public void TaskDelete(string DataJson, ref string RCode, ref string RMsg)
        {
            ReturnCode enmRt = new ReturnCode();
            JObject obj = JObject.Parse(DataJson);

            ///任务ID,必须
            int taskid = PublicFuction.CNullToInt(obj["taskid"]);
            ///环节ID,必须
            string stepid = obj["StepID"].ToString();

            Hashtable htaParameters = new Hashtable();
            htaParameters.Add("@TaskID", taskid);
            htaParameters.Add("@ActionName", "Delete");
            enmRt = GOBPM(htaParameters);
            if (enmRt.Code < 0)
            {
                RCode = enmRt.Code.ToString();
                RMsg = enmRt.Summary;
            }
            else
            {
                RCode = "0000";
            }

            return;
        }

        /// <summary>
        /// Validates a transfer from the form data in the request, in this order. The employee must
        /// exist and must have no other open personnel process. The employee's IsDifficulty must be
        /// 1 or 2. The transfer date must parse and must not precede the latest recorded change.
        /// When the department changes, the target department's headcount limit must allow it.
        /// Returns Code 100 when all checks pass, otherwise Code -100 with a message.
        /// </summary>
        public ReturnCode CheckTransfer(JObject Data, int TaskID)
        {
            ReturnCode enmRt = new ReturnCode();
            // 100 marks success; each helper below also returns 100 when its check passes.
            enmRt.Code = 100;
            // The form may arrive as a nested object or as a JSON string. ToString yields JSON
            // text for the former and the raw string for the latter, and both parse.
            JObject formdata = JObject.Parse(Data["BPM_人员调动"].ToString());
            string UserID = "";
            string Account = "";
            string CTDate = "";
            string strWhere = "";
            DateTime? dateValue=null;
            string dept = "";
            string post = "";
            if(formdata["ToDepartFullName"]!=null)
            {
                dept = formdata["ToDepartFullName"].ToString();
                if(!string.IsNullOrEmpty(dept))
                {
                    string[] _dept = dept.Replace("ObtelixOU://", "").Split('-');
                    dept = _dept[0].ToString();
                }
                else
                {
                    if(formdata["新部门ID"] != null)
                    {
                        dept = formdata["新部门ID"].ToString();
                    }
                }
            
            }
            if (formdata["UserID"] != null)
            {
                UserID = formdata["UserID"].ToString();
            }
            if (formdata["Account"] != null)
            {
                Account = formdata["Account"].ToString();
            }
            if (formdata["调动日期"] != null)
            {
                CTDate = formdata["调动日期"].ToString();
            }
            if (formdata["新岗位ID"] != null)
            {
                post = formdata["新岗位ID"].ToString();
            }
            // A failing helper's ReturnCode is returned as-is, so the caller sees that helper's
            // message.
            enmRt= CheckUserIsExists(UserID, Account);
            if (enmRt.Code < 0)
            {
                return enmRt;
            }

            enmRt = IsExistsRunningBPM(UserID, Account, TaskID);
            if (enmRt.Code < 0)
            {
                return enmRt;
            }
            // EscapeSql doubles quotes because the values are spliced into the filter text. A
            // match on either UserID or Account counts, and only IsDifficulty 1 or 2 passes, which
            // the message below describes as probation or regular status.
            strWhere = " AND (A.UserID='" + EscapeSql(UserID) + "' OR A.Account='" + EscapeSql(Account) + "') AND A.IsDifficulty in(1,2) ";

            //加载员工信息
            DataTable dtbResult = new DataTable();
            dtbResult = new SystemUsers().QuerySmartAdv(strWhere);
            if (dtbResult.Rows.Count == 0)
            {
                enmRt.Code = -100;
                enmRt.Summary = "员工状态不为试用或正常，不能进行变动！";
                return enmRt;
            }
            // An empty date defaults to today as yyyy-MM-dd, so the later date check always runs.
            if (CTDate == "")
            {
                CTDate = System.DateTime.Now.ToString("yyyy-MM-dd");
            }
            //验证日期格式
            try
            {
                // DateTime.Parse uses the current culture and only validates the format here;
                // CheckUserDate receives the string itself, not dateValue.
                dateValue = (Nullable<DateTime>)(DateTime.Parse(CTDate));
            }
            catch
            {
                enmRt.Code = -100;
                enmRt.Summary = "变动时间格式不正确！";
                return enmRt;
            }
            DataTable dtbR = new DataTable();
            if (CTDate != "")
            {
                // CheckUserDate returns "-200" when a change record has a later ForceDate; any
                // other value passes.
                string v= CheckUserDate(UserID, Account, CTDate);
                if (v == "-200")
                {
                    enmRt.Code = -100;
                    enmRt.Summary = "变动时间小于最后一次变动时间,不能进行变动！";
                    return enmRt;
                }
            }
            //验证部门定编和岗位限额
            if (dtbResult.Rows.Count > 0 && dept != "")
            {
                if (dtbResult.Rows[0]["DepartmentID"].ToString() != dept)
                {

                    SystemParamValue systemParam = new SystemParamValue();
                    string Paramval = systemParam.getParamValue("10400561", "1");
                    string IsPostRealName = new SystemParamValue().getParamValue("10400561", "3");
                    string IsWaitng="0";
                    // IsWaitingJoin stays "0" when the user row is not found. An empty post from
                    // the form falls back to the user's current Post from this query.
                    DataTable table = new SystemUsers().Query(" AND A.UserID=" + dtbResult.Rows[0]["UserID"].ToString());
                    if(table.Rows.Count > 0)
                    {
                        IsWaitng =  table.Rows[0]["IsWaitingJoin"].ToString();
                    }
                    if(string.IsNullOrEmpty(post))
                    {
                        post = table.Rows[0]["Post"].ToString();
                    }
                    if (Paramval == "1")
                    {
                        if (new SystemUsers().CheckExcludePost(post))
                        {
                            // When option 3 of parameter 10400561 is "1" and the employee is
                            // waiting to join, the three-argument OverDeptFixed is used, and a
                            // negative Code means the department is full. Otherwise the
                            // two-argument form returns true when the department's fixed headcount
                            // is full.
                            if (IsPostRealName == "1" && IsWaitng == "1")
                            {
                                ReturnCode returnCode = new SystemUsers().OverDeptFixed(dept, dtbResult.Rows[0]["UserID"].ToString(), IsWaitng);
                                if (returnCode.Code < 0)
                                {
                                    enmRt.Code = -100;
                                    enmRt.Summary = "当前部门待入职人员已满,不能再调入员工！";
                                    return enmRt;
                                }
                            }
                            else
                            {
                                if (new SystemUsers().OverDeptFixed(dept, dtbResult.Rows[0]["UserID"].ToString()))
                                {
                                    enmRt.Code = -100;
                                    enmRt.Summary = "当前部门定编人员已满,不能再调入员工！";
                                    return enmRt;
                                }
                            }
                        }
                    }

                }
            }
            // Reached on success, or when dept is empty or unchanged; Code is still 100 from
            // IsExistsRunningBPM.
            return enmRt;

        }
        /// <summary>
        /// Same validation as the JObject overload, but it reads the form from the stored
        /// "BPM_人员调动" row for the task. Messages from its own checks are prefixed with the row's
        /// serial number. With no stored row it returns Code 100 and nothing is checked.
        /// </summary>
        public ReturnCode CheckTransfer(int TaskID)
        {
            ReturnCode enmRt = new ReturnCode();
            enmRt.Code = 100;

            DataTable BF_DT = GetBPMTable("BPM_人员调动", TaskID);
            string UserID = "";
            string Account = "";
            string CTDate = "";
            string strWhere = "";
            string SrialNum = "";
            string dept = "";
            string post = "";
            if (BF_DT.Rows.Count == 0)
            {
                return enmRt;
            }
            if (BF_DT.Rows.Count > 0)
            {
                CTDate = BF_DT.Rows[0]["调动日期"].ToString();
                UserID = BF_DT.Rows[0]["UserID"].ToString();
                Account = BF_DT.Rows[0]["Account"].ToString();
                SrialNum = BF_DT.Rows[0]["SerialNum"].ToString();
                // There is no "新部门ID" fallback here: an empty value splits to one empty segment,
                // leaving dept empty and skipping the quota check.
                dept = BF_DT.Rows[0]["ToDepartFullName"].ToString();
                string[] _dept = dept.Replace("ObtelixOU://", "").Split('-');
                dept = _dept[0].ToString();
                post = BF_DT.Rows[0]["新岗位ID"].ToString();
            }
           
            DateTime? dateValue = null;

            //验证在职状态
            enmRt = CheckUserIsExists(UserID, Account);
            if (enmRt.Code < 0)
            {
                return enmRt;
            }

            enmRt = IsExistsRunningBPM(UserID, Account, TaskID);
            if (enmRt.Code < 0)
            {
                return enmRt;
            }
            strWhere = " AND (A.UserID='" + EscapeSql(UserID) + "' OR A.Account='" + EscapeSql(Account) + "') AND A.IsDifficulty in(1,2) ";

            //加载员工信息
            DataTable dtbResult = new DataTable();
            dtbResult = new SystemUsers().QuerySmartAdv(strWhere);
            if (dtbResult.Rows.Count == 0)
            {
                enmRt.Code = -100;
                enmRt.Summary = "流水号："+SrialNum+",员工状态不为试用或正常，不能进行变动！";
                return enmRt;
            }
            if (CTDate == "")
            {
                CTDate = System.DateTime.Now.ToString("yyyy-MM-dd");
            }
            //验证日期格式
            try
            {
                dateValue = (Nullable<DateTime>)(DateTime.Parse(CTDate));
            }
            catch
            {
                enmRt.Code = -100;
                enmRt.Summary = "流水号：" + SrialNum + ",变动时间格式不正确！";
                return enmRt;
            }
            DataTable dtbR = new DataTable();
            //验证调动时间是否小于历史变动时间
            if (CTDate != "")
            {
                string v = CheckUserDate(UserID, Account, CTDate);
                if (v == "-200")
                {
                    enmRt.Code = -100;
                    enmRt.Summary = "流水号：" + SrialNum + ",变动时间小于最后一次变动时间，不能进行变动！";
                    return enmRt;
                }
            }
            //验证部门定编和岗位限额
            if (dtbResult.Rows.Count > 0 && dept != "")
            {
                if (dtbResult.Rows[0]["DepartmentID"].ToString() != dept)
                {
                    
                    SystemParamValue systemParam = new SystemParamValue();
                    string Paramval = systemParam.getParamValue("10400561", "1");
                    string IsPostRealName = new SystemParamValue().getParamValue("10400561", "3");
                    // An empty form post falls back to the Post from the QuerySmartAdv row, not
                    // from a separate Query as in the other overload. The IsWaitingJoin lookup
                    // runs only inside the quota branch.
                    if (string.IsNullOrEmpty(post))
                    {
                       post = dtbResult.Rows[0]["Post"].ToString();
                    }
                    if (Paramval == "1")
                    {
                        if (new SystemUsers().CheckExcludePost(post))
                        {
                            string IsWaitng = "0";
                            DataTable table = new SystemUsers().Query(" AND A.UserID=" + dtbResult.Rows[0]["UserID"].ToString());
                            if (table.Rows.Count > 0)
                            {
                                IsWaitng = table.Rows[0]["IsWaitingJoin"].ToString();
                            }
                            if (IsPostRealName == "1" && IsWaitng == "1")
                            {
                                ReturnCode returnCode = new SystemUsers().OverDeptFixed(dept, dtbResult.Rows[0]["UserID"].ToString(), IsWaitng);
                                if (returnCode.Code < 0)
                                {
                                    enmRt.Code = -100;
                                    enmRt.Summary = "当前部门待入职人员已满，不能再调入员工！";
                                    return enmRt;
                                }
                            }
                            else
                            {
                                if (new SystemUsers().OverDeptFixed(dept, dtbResult.Rows[0]["UserID"].ToString()))
                                {
                                    enmRt.Code = -100;
                                    enmRt.Summary = "当前部门定编人员已满，不能再调入员工！";
                                    return enmRt;
                                }
                            }
                           
                        }
                    }

                }
            }
            // Code 100 on success, as in the other overload.
            return enmRt;

        }
        /// <summary>
        /// 读取流程表单数据
        /// </summary>
        public DataTable GetBPMTable(string TableName, int TaskID)
        {
            DataTable dt = new DataTable();
            string SQL = string.Format(@" 
            SELECT * FROM {0}..{1} A with(nolock) 
            Inner Join {0}..BPMInstTasks B with(nolock) ON A.TaskID=B.TaskID
            Where A.TaskID={2} ", BPMDBSetting.DBName, TableName, TaskID);
            DataSource.Query(SQL, null, dt);
            return dt;
        }
        /// <summary>
        /// 验证员工是否在职
        /// </summary>
        public ReturnCode CheckUserIsExists(string UserID, string Account)
        {
            ReturnCode enmRt = new ReturnCode();
            enmRt.Code = 100;
            string strWhere = "";
            if (UserID == "" && Account == "")
            {
                enmRt.Code = -100;
                enmRt.Summary = "员工不存在，请重新选择！";
                return enmRt;
            }
            if (!string.IsNullOrEmpty(UserID))
            {
                DataTable dtbR = new DataTable();
                strWhere = " AND (A.UserID='" + EscapeSql(UserID) + "')";
                dtbR = new SystemUsers().QuerySmartAdv(strWhere);
                if (dtbR.Rows.Count == 0)
                {
                    enmRt.Code = -100;
                    enmRt.Summary = "UserID["+ UserID+ "]员工不存在，请重新选择！";
                    return enmRt;
                }
            }
            else if (!string.IsNullOrEmpty(Account))
            {
                DataTable dtbR = new DataTable();
                strWhere = " AND (A.Account='" + EscapeSql(Account) + "')";
                dtbR = new SystemUsers().QuerySmartAdv(strWhere);
                if (dtbR.Rows.Count == 0)
                {
                    enmRt.Code = -100;
                    enmRt.Summary = "帐号["+Account+"]员工不存在，请重新选择！";
                    return enmRt;
                }
            }
            return enmRt;
        }
        /// <summary>
        /// 验证该员工是否存在生效日期晚于所选变动日期的变动记录，存在则返回-200
        /// </summary>
        public string CheckUserDate(string UserID, string Account, string WorkDate)
        {
            DataTable dtbR = new DataTable();
            string strSQL = "SELECT 1 FROM dbo.HR_ChangeDetail_View A ";
            ParameterList parameterList = new ParameterList();
            if (UserID != "")
            {
                strSQL = strSQL + " WHERE A.UserID=@UserID AND A.ForceDate>@WorkDate";
                parameterList.addParameter("@UserID", SqlDbType.NVarChar, 100, UserID ?? "");
                parameterList.addParameter("@WorkDate", SqlDbType.NVarChar, 100, WorkDate ?? "");
                DataSource.Query(strSQL, parameterList, dtbR);
            }
            else if (Account != "")
            {
                // Account is resolved through System_Users; a LEFT JOIN filtered on B.Account in
                // WHERE behaves like an inner join.
                strSQL = strSQL + " LEFT JOIN dbo.System_Users B WITH(NOLOCK) ON A.UserId=B.UserID WHERE B.Account=@Account AND A.ForceDate>@WorkDate";
                parameterList.addParameter("@Account", SqlDbType.NVarChar, 100, Account ?? "");
                parameterList.addParameter("@WorkDate", SqlDbType.NVarChar, 100, WorkDate ?? "");
                DataSource.Query(strSQL, parameterList, dtbR);
            }
            if (dtbR.Rows.Count > 0)
            {
                return "-200";
            }
            return "100";
        }
        /// <summary>
        /// 验证是否存在正在走的人事流程
        /// </summary>
        /// <param name="UserID"></param>
        /// <param name="Account"></param>
        /// <returns></returns>
        public ReturnCode IsExistsRunningBPM(string UserID, string Account, int TaskID)
        {
            ReturnCode enmRt = new ReturnCode();
            enmRt.Code = 100;
            string strSQL = "SELECT C.SerialNum,C.OwnerAccount,U.UserName";
            strSQL = strSQL + @"
                FROM dbo.WF_BusinessUserBPM A WITH(NOLOCK)
                LEFT JOIN dbo.System_Users B WITH(NOLOCK) ON A.UserID=B.UserID
                LEFT JOIN " + BPMDBSetting.DBName + "..BPMInstTasks C WITH(NOLOCK) ON A.TaskID=C.TaskID";
            strSQL = strSQL + @"
                LEFT JOIN dbo.System_Users U WITH(NOLOCK) ON C.OwnerAccount=U.Account";
            strSQL = strSQL + @"
                WHERE A.BusinessCode IN('1001','1002','1003','1004','1005','1006') AND A.Status=0 ";
            // TaskID is an int, so it is concatenated as digits, while UserID or Account is bound
            // as a parameter. Account is used only when UserID is empty.
            string strWhere = " AND A.TaskID<>'" + TaskID + "'";
            ParameterList parameterList = new ParameterList();
            if (!string.IsNullOrEmpty(UserID))
            {
                strWhere = strWhere + " AND A.UserID=@UserID";
                parameterList.addParameter("@UserID", SqlDbType.NVarChar, 100, UserID);
            }
            else
            {
                strWhere = strWhere + " AND B.Account=@Account";
                parameterList.addParameter("@Account", SqlDbType.NVarChar, 100, Account ?? "");
            }
            strSQL = strSQL + strWhere;
            DataTable dtbR = new DataTable();
            DataSource.Query(strSQL, parameterList, dtbR);
            if (dtbR.Rows.Count > 0)
            {
                string SerialNum = dtbR.Rows[0]["SerialNum"].ToString();
                string UserName = dtbR.Rows[0]["UserName"].ToString();
                enmRt.Code = -100;
                enmRt.Summary = "该员工有正在走的人事流程，不能发起流程！流水号："+ SerialNum + ",发起人："+ UserName + "。";
                return enmRt;
            }
            return enmRt;
        }
        /// <summary>
        /// 执行BPM
        /// </summary>
        public ReturnCode Business2BPM(string TaskID, string StepID, string BusinessCode, string Status)
        {
            string _log = "人事流程业务执行,TaskID：" + TaskID + ",StepID:" + StepID + ",BusinessCode:" + BusinessCode + ",Status:" + Status;
            SystemOperationLog systemOperationLog = new SystemOperationLog();
            ReturnCode returnCode = systemOperationLog.add(_log, "10400510");

            ParameterList parameterList = new ParameterList();

            if (COSystemLib.Base.PublicFuction.CNullToInt(TaskID) > 0)
                parameterList.addParameter("@TaskID", SqlDbType.BigInt, 0, TaskID);

            if (COSystemLib.Base.PublicFuction.CNullToInt(StepID) > 0)
                parameterList.addParameter("@StepID", SqlDbType.BigInt, 0, StepID);

            parameterList.addParameter("@BusinessCode", SqlDbType.BigInt, 0, BusinessCode);
            parameterList.addParameter("@Status", SqlDbType.BigInt, 0, Status);
            parameterList.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);

            DataTable dt = new DataTable();
            returnCode = DataSource.RunProc("HR_BMP_Business2BPM", parameterList, dt);
            COSystemLib.Base.PublicFunction.Data2Code(dt, ref returnCode);
 

            return returnCode;
        }

        public ReturnCode GOBPM(Hashtable ht)
        {
            if (ht["@UserID"] == null)
                ht.Add("@UserID", SystemUsers.UserID);

            ParameterList pl = COSystemLib.Base.PublicFunction.Hashtable2Pl(ht);
            DataTable tblReturn = new DataTable();

            ReturnCode enmCheckResult = new ReturnCode();
            enmCheckResult.Code = 100;
            try
            {
                // The RunProc result replaces the initial Code 100. A "code|message" text in the
                // first cell, for example "-3|Busy", then overrides Code and Summary. Exceptions
                // become Code -999.
                enmCheckResult = DataSource.RunProc("HR_BMP_Business2BPM", pl, tblReturn);
                if (tblReturn != null && tblReturn.Rows.Count > 0)
                {
                    string ErrMessage = tblReturn.Rows[0][0].ToString();
                    if (ErrMessage.IndexOf("|") > 0)
                    {
                        enmCheckResult.Code = COSystemLib.Base.PublicFuction.CNullToInt(ErrMessage.Split('|')[0]);
                        enmCheckResult.Summary = ErrMessage.Split('|')[1];
                    }
                }
            }
            catch (Exception exErr)
            {
                enmCheckResult.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(exErr.Message);
                enmCheckResult.Code = -999;
            }
            return enmCheckResult;
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside a quoted literal in the filters above;
        /// for example, ab'c becomes ab''c. A null input returns null.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
