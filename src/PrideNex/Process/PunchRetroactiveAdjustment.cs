/*
 * Handles the punch-card correction process. Its job is to rerun HR attendance for the affected
 * employees and months once corrections are approved, deleted or aborted. Business2BPM is the
 * shared path: it calls the HR stored procedure with the task, action and current user, then
 * always calls Reset. Reset replays attendance for each pending reset row that belongs to the task
 * and marks that row as synced. Before a step is approved, CheckRetroactive checks the employees
 * on the form, or in the BPM tables for batch approvals. It reports a problem by throwing an
 * exception, never by returning false.
 */
using System;
using System.Web;
using System.Xml;
using System.Data;


using COSystemLib;
using COSystemLib.BPMWorkFlow;
using COSystemLib.Base;

using COSystemLib.Log;
using COSystemLib.Ado;
using System.Web.SessionState;



namespace PrideNex.Process
{
    /// <summary>
    /// 打卡补签调整流程
    /// 重跑HR考勤明细，释义：调整后流程审批完成，处理打卡时间后，
    /// 需要重新生成对应员工月份的考勤，保证数据的准确性
    /// </summary>
    public class PunchRetroactiveAdjustment : CustomBPMHandler
    {
        public PunchRetroactiveAdjustment() { this.processName = "打卡补签调整流程"; }
        public PunchRetroactiveAdjustment(int taskid) : base(taskid) { this.processName = "打卡补签调整流程"; }
        public PunchRetroactiveAdjustment(int taskid, string processName) : base(taskid, processName) { this.processName = "打卡补签调整流程"; }

        #region 涉及流程退回啊，任务删除调用
        public override string Abort(bool fromBPM)
        {
            // The procedure's result is ignored and an empty string is always returned, so a
            // failed procedure does not block the abort.
            this.Business2BPM(TaskID.ToString(), "", "Abort");

            return String.Empty;
        }

        public override bool BeforeDelete(bool fromBPM)
        {
            // Always returns true, so deletion continues whatever the procedure reports.
            this.Business2BPM(TaskID.ToString(), "", "BeforeDelete");
            return true;
        }

        public override string TaskDelete(bool fromBPM)
        {
            // The action name sent here is "Delete", not the override's name.
            this.Business2BPM(TaskID.ToString(), "", "Delete");

            return String.Empty;
        }

        #endregion

        /// <summary>
        /// 执行自定义业务代码
        /// </summary>
        /// <param name="TaskID">流程持久化编号</param>
        /// <param name="StepID">步骤持久化编号</param>
        /// <param name="Method">当前步骤Method属性</param>
        /// <param name="IsFinished">该环节是否已经结束。0-否；1-是。</param>
        /// <param name="doc">当前步骤的表单Xml</param>
        /// <param name="isSaved">当前提交是否保存行为</param> 
        /// <returns></returns>
        // IsFinished:0-否；1-是
        // isSaved:0-通过或者退回重做：被驳回；1-保存

        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {

            ReturnCode aRet = new ReturnCode();
            try
            {

                // Only a finished step runs the procedure. With an empty action name, @ActionName
                // is left out of the call.
                if (StepID != "" && IsFinished == "1")//已结束任务
                {
                    aRet = this.Business2BPM(TaskID, StepID, "");
                    if (aRet.Code < 0) return aRet.Summary;

                }

            }
            catch (Exception ex)
            {
                aRet.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
                aRet.Code = -999;
                return aRet.Summary;
            }
            return "";
        }

        #region 审批节点审批通过执行同意操作：
        public override string Approved()
        {
            // The current StepID is looked up from the BPM instance because Approved receives no
            // step argument. If no row is found, nothing runs.
            DataTable dt = new BPMUtility().GetBPMInfo(TaskID);
            if (dt.Rows.Count > 0)
            {
                this.Business2BPM(TaskID.ToString(), dt.Rows[0]["StepID"].ToString(), "");
            }
            return String.Empty;

        }

        #endregion

        public bool CheckUserIsExists(string UserID)
        {
            string sWhere = "";
            // Throws instead of returning false, so callers stop at the first missing employee.
            if (string.IsNullOrEmpty(UserID)) { throw new Exception("员工不存在，请重新选择！"); }
            DataTable dt = new DataTable();
            // Single quotes are doubled so that the ID stays inside the SQL string literal passed
            // to QuerySmartAdv.
            sWhere = " AND (A.UserID='" + UserID.Replace("'", "''") + "')";
            dt = new SystemUsers().QuerySmartAdv(sWhere);
            if (dt.Rows.Count == 0)
            {
                throw new Exception(string.Format("UserID[{0}]员工不存在，请重新选择！", UserID));
            }
            return true;
        }

        public override bool BeforeStepApproved(bool isBatchApproved, string Method, XmlDocument doc)
        {
            // Method values are compared case-insensitively. Methods other than "post" and
            // "process" skip validation.
            if (Method.ToLower().Equals("post"))
            {
                CheckRetroactive(doc, TaskID);
            }
            else if (Method.ToLower().Equals("process"))
            {
                if (!isBatchApproved)
                {
                    CheckRetroactive(doc, TaskID);
                }
                else
                {
                    // Batch approval has no form document, so the saved BPM tables are checked
                    // instead, and only when a task exists.
                    if (TaskID != 0)
                    {
                        CheckRetroactive(TaskID);
                    }
                }
            }
            return true;
        }

        public DataTable GetBPMTable(string TableName, int TaskID)
        {
            DataTable dt = new DataTable();
            // The database name and the table name are formatted straight into the SQL. TaskID is
            // an int, so it appears as a plain number, and the join to BPMInstTasks keeps only
            // rows belonging to a real task.
            string sUserRole = string.Format(@" 
            SELECT * FROM {0}..{1} A with(nolock) 
            Inner Join {0}..BPMInstTasks B with(nolock) ON A.TaskID=B.TaskID
            Where A.TaskID={2} ",
                        BPMDBSetting.DBName, TableName, TaskID);
            DataSource.Query(sUserRole, null, dt);

            return dt;
        }

        public bool CheckRetroactive(XmlDocument doc, int TaskID)
        {
            // 单据Xml
            XmlNode UserID = doc.SelectSingleNode("XForm/FormData/BPM_请假单/请假人UserID");//请假人模板UserID
            XmlNodeList nodeList = doc.SelectNodes("XForm/FormData/BPM_请假单_明细/请假人UserID"); //请假人明细UserID
            //变量
            string sUserID = "";
            string number = "";
            //解析
            if (UserID != null)
            {
                sUserID = UserID.InnerText;
            }

            // When the header employee is filled in, only that employee is checked and the detail
            // rows are not looked at.
            if (sUserID != "") { CheckUserIsExists(sUserID); }

            if (string.IsNullOrEmpty(sUserID) && (nodeList == null || nodeList.Count == 0))
            {

                throw new Exception("员工不存在，请重新选择！");

            }
            //多行验证
            if (string.IsNullOrEmpty(sUserID) && nodeList != null && nodeList.Count > 0)
            {
                for (int j = 0; j < nodeList.Count; j++)
                {
                    number = nodeList[j].InnerText;
                    if (string.IsNullOrEmpty(number))
                    {

                        throw new Exception("第" + (j + 1) + "行请选择员工！");

                    }
                    CheckUserIsExists(number);
                }

            }

            return true;
        }

        public bool CheckRetroactive(int TaskID)
        {
            // Mirrors the form-based check using the saved header and detail tables. An empty
            // header table counts the same as an empty UserID.
            DataTable dtMan = GetBPMTable("BPM_请假单", TaskID);
            DataTable dtLoad = GetBPMTable("BPM_请假单_明细", TaskID);
            //变量
            string sUserID = "";
            string number = "";
            //取值
            if (dtMan.Rows.Count > 0)
            {
                sUserID = dtMan.Rows[0]["请假人UserID"].ToString();
            }
            //模板验证
            if (sUserID != "") { CheckUserIsExists(sUserID); }
            if (string.IsNullOrEmpty(sUserID) && dtLoad.Rows.Count == 0)
            {

                throw new Exception("员工不存在，请重新选择！");


            }
            //MXB验证
            if (string.IsNullOrEmpty(sUserID) && dtLoad.Rows.Count > 0)
            {
                for (int j = 0; j < dtLoad.Rows.Count; j++)
                {
                    number = dtLoad.Rows[j]["请假人UserID"].ToString();

                    if (string.IsNullOrEmpty(number))
                    {
                        throw new Exception("第" + (j + 1) + "行请选择员工！");
                    }
                    CheckUserIsExists(number);
                }

            }

            return true;
        }

        //流程所有从BPM操作环节函数（流程结束，流程退回,流程删除等），执行指定的HR后台存储过程
        public ReturnCode Business2BPM(string TaskID, string StepID, string ActionName)
        {
            ParameterList myParam = new ParameterList();
            #region 调用传参
            // An empty TaskID leaves @TaskID out of the procedure call.
            if (!string.IsNullOrEmpty(TaskID)) myParam.addParameter("@TaskID", SqlDbType.VarChar, 20, TaskID);
            if (ActionName != "")
            {
                myParam.addParameter("@ActionName", SqlDbType.VarChar, 20, ActionName);
            }
            // Reads the user from the current HTTP session, so an HTTP context is required, and
            // "-1" is sent when no user is logged in.
            myParam.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "-1");
            #endregion
            ReturnCode rc = DataSource.RunProc("HR_BPM_PunchRetroactiveAdjustment", myParam);
            // The attendance rerun happens whatever the procedure returned, using reset rows for
            // this task.
            Reset(TaskID);
            return rc;
        }

        public ReturnCode Reset(string TaskID)
        {
            ReturnCode rc = new ReturnCode();
            string sql = @" Select A.* 
 FROM HR_WorkCheck_Reset A WITH(NOLOCK) 
 WHERE TaskID=@TaskID";
            ParameterList qp = new ParameterList();
            qp.addParameter("@TaskID", SqlDbType.VarChar, 20, TaskID);
            DataTable dt = new DataTable();
            DataSource.Query(sql, qp, dt);
            if (dt.Rows.Count > 0)
            {
                for (int i = 0, dtCount = dt.Rows.Count; i < dtCount; i++)
                {
                    DataRow dr = dt.Rows[i];
                    // CheckMonth is stored as a yyyymm integer. For example 202403 / 100 = 2024
                    // and 202403 % 100 = 3, which gives "2024-3" with no zero padding.
                    string CheckMonth = PublicFuction.CNullToInt(dr["CheckMonth"]) / 100 + "-" + PublicFuction.CNullToInt(dr["CheckMonth"]) % 100;
                    DateTime BeginDate = PublicFuction.CNullToDate(dr["BeginDate"]);
                    DateTime EndDate = PublicFuction.CNullToDate(dr["EndDate"]);
                    //开始日期小于等于现在的，才处理
                    if (BeginDate <= DateTime.Now)
                    {
                        // The rerun and the IsSync update are sent as one batch, so the row is
                        // marked synced with the current time right after its attendance is
                        // rebuilt.
                        sql = @"EXEC HR_WorkCheck_Express @UserID=@UserID,@Month=@Month,@LoadBegin=@LoadBegin, 
 @LoadEnd=@LoadEnd,@CreateUserID=@CreateUserID 
 UPDATE HR_WorkCheck_Reset SET IsSync=1,SyncDate=GetDate() WHERE ID=@ID 
";
                        string sLoadBegin = BeginDate.ToString("yyyy-MM-dd");
                        // The end date is clamped to today, so future days are never loaded. Rows
                        // whose begin date is still in the future are skipped entirely.
                        string sLoadEnd = EndDate <= DateTime.Now ? EndDate.ToString("yyyy-MM-dd") : DateTime.Now.ToString("yyyy-MM-dd");
                        ParameterList dp = new ParameterList();
                        dp.addParameter("@UserID", SqlDbType.BigInt, 0, dr["UserID"].ToString());
                        dp.addParameter("@Month", SqlDbType.VarChar, 0, CheckMonth);
                        dp.addParameter("@LoadBegin", SqlDbType.VarChar, 0, sLoadBegin);
                        dp.addParameter("@LoadEnd", SqlDbType.VarChar, 0, sLoadEnd);
                        dp.addParameter("@CreateUserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
                        dp.addParameter("@ID", SqlDbType.BigInt, 0, dr["ID"].ToString());
                        rc = DataSource.Execute(sql, dp);
                    }
                }
            }
            // Returns the code of the last row that was processed, or a new ReturnCode when no row
            // qualified.
            return rc;
        }
    }
}
