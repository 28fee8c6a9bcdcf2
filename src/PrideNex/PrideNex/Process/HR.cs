/*
 * Connects HR business rules to the BPM workflow engine as a custom handler. Each workflow action
 * (reject, recede, abort, continue, restart, delete) sends the task ID and an action name through
 * GOBPM to the stored procedure HR_BMP_Business2BPM, and GOBPM turns a negative result into an
 * NSBPMException that stops the action. Before a form is posted or processed, BeforeStepApproved
 * picks a Check* validator from the form's main table name, or from the task's stored business
 * code in batch approval; every validator throws a plain Exception with a user-facing message at
 * the first failed rule. Most validators come in pairs: one reads the submitted XmlDocument, the
 * other reads the saved row through GetBPMTable and puts the serial number in its messages. After
 * a step, DoCustomBusiness maps the form to a business code and Business2BPM runs the same
 * procedure, with Reset recalculating attendance for approved leave forms.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections;
using System.Data;
using COSystemLib.BPMWorkFlow;
using COSystemLib;
using COSystemLib.Base;
using COSystemLib.Ado;
using HumanResourceLib.HumanInfo;
using System.Xml;
using System.Text.RegularExpressions;
using HumanResourceLib.Recruitting;

namespace PrideNex.Process
{
    public class HR : CustomBPMHandler
    {
        /// <summary>
        /// 是否检查重复的请假或加班
        /// </summary>
        private static string IsCheckExists = new SystemParamValue().getParamValue("1040051342", "1");
        /// <summary>
        /// 检查重复的请假或加班时是否不区分考勤类型
        /// </summary>
        private static string IsCheckJiaBan = new SystemParamValue().getParamValue("1040051348", "1");

        /// <summary>
        /// 默认构造函数
        /// </summary>
        public HR()
        {
            // This constructor only clears processName and does not pass a task ID to the base
            // class, so TaskID keeps whatever the base class gives it until a caller assigns one.
            this.processName = "";
        }

        /// <summary>
        /// 提供输入TaskId的构造函数
        /// </summary>
        /// <param name="taskid">任务ID</param>
        public HR(int taskid)
            : base(taskid)
        {
            // The base constructor already receives taskid. It is assigned again here and
            // processName is cleared, so this overload carries a task but no process name, unlike
            // the two-argument overload.
            this.TaskID = taskid;
            this.processName = "";
        }

        /// <summary>
        /// 输入TaskId和ProcessName的构造函数
        /// </summary>
        /// <param name="taskid">任务ID</param>
        /// <param name="processName">流程名称</param>
        public HR(int taskid, string processName)
            : base(taskid, processName)
        {
        }

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string SqlEscape(string value)
        {
            // Doubles every single quote so the text can sit inside a '...' literal in the SQL
            // built by string concatenation, for example a'b becomes a''b. A null input returns
            // null, and concatenating a null string in C# adds nothing, so the literal ends up
            // empty.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// 任务驳回
        /// </summary>
        public override string Reject(bool fromBPM)
        {
            // Every action override from here on follows one pattern: the task ID and an action
            // name go to GOBPM, which runs the procedure and throws on a negative code. The
            // post-action methods ignore GOBPM's result and return an empty string, so they report
            // a failure only through that exception.
            Hashtable ht = new Hashtable();
            ht.Add("@TaskID", this.TaskID);
            ht.Add("@ActionName", "Reject");
            GOBPM(ht);
            return string.Empty;
        }

        /// <summary>
        /// 任务驳回的前置操作
        /// </summary>
        public override bool BeforeReject(bool fromBPM)
        {
            // Pre-action hooks return GOBPM's value. GOBPM either returns true or throws, so a
            // blocked action reaches the engine as an NSBPMException rather than as a false
            // result.
            Hashtable ht = new Hashtable();
            ht.Add("@TaskID", this.TaskID);
            ht.Add("@ActionName", "BeforeReject");
            return GOBPM(ht);
        }

        /// <summary>
        /// 任务退回上一步
        /// </summary>
        public override string RecedeToPrevStep(bool fromBPM)
        {
            // The action name goes to the procedure as @ActionName. It is the only value that
            // tells this call apart from the other actions that send the same task ID.
            Hashtable ht = new Hashtable();
            ht.Add("@TaskID", this.TaskID);
            ht.Add("@ActionName", "RecedeToPrevStep");
            GOBPM(ht);
            return string.Empty;
        }

        /// <summary>
        /// 任务退回上一步前置操作
        /// </summary>
        public override bool BeforeRecedeToPrevStep(bool fromBPM)
        {
            // Same pattern as BeforeReject; a negative code from the procedure stops the step back
            // before the engine performs it.
            Hashtable ht = new Hashtable();
            ht.Add("@TaskID", this.TaskID);
            ht.Add("@ActionName", "BeforeRecedeToPrevStep");
            return GOBPM(ht);
        }

        /// <summary>
        /// 任务退回并重启前置操作
        /// </summary>
        public override bool BeforeRecedeRestart(bool fromBPM)
        {
            // Pre-check for recede and restart; like the other Before* hooks it returns true or
            // throws.
            Hashtable ht = new Hashtable();
            ht.Add("@TaskID", this.TaskID);
            ht.Add("@ActionName", "BeforeRecedeRestart");
            return GOBPM(ht);
        }

        /// <summary>
        /// 任务退回并重启
        /// </summary>
        public override string RecedeRestart(bool fromBPM)
        {
            // Post-action call for recede and restart; the returned empty string carries no
            // status.
            Hashtable ht = new Hashtable();
            ht.Add("@TaskID", this.TaskID);
            ht.Add("@ActionName", "RecedeRestart");
            GOBPM(ht);
            return string.Empty;
        }

        /// <summary>
        /// 任务退回至指定步骤的前置操作
        /// </summary>
        public override bool BeforeRecedeBack(int fromStepID, int[] toStepIDs)
        {
            // result starts true. Once it turns false, the conditional keeps false and stops
            // calling GOBPM for later target steps. An empty toStepIDs array returns true without
            // calling the procedure at all. fromStepID is not sent in this pre-check.
            bool result = true;
            // The length is cached in j. Each target step gets its own Hashtable because
            // Hashtable.Add throws on a duplicate key, so one table cannot be reused with a new
            // @StepID.
            for (int i = 0, j = toStepIDs.Length; i < j; i++)
            {
                Hashtable ht = new Hashtable();
                ht.Add("@TaskID", this.TaskID);
                ht.Add("@StepID", toStepIDs[i]);
                ht.Add("@ActionName", "BeforeRecedeBack");
                // GOBPM throws rather than returning false, so in practice the first target step
                // that the procedure rejects ends the loop with an exception.
                result = false == result ? result : GOBPM(ht);
            }
            return result;
        }

        /// <summary>
        /// 任务退回至指定步骤
        /// </summary>
        public override string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs)
        {
            // result only stops further GOBPM calls after a false. The method returns an empty
            // string whatever happened, so a rejected target reaches the caller only as GOBPM's
            // exception.
            bool result = true;

            for (int i = 0, j = toStepIDs.Length; i < j; i++)
            {
                Hashtable ht = new Hashtable();
                ht.Add("@TaskID", this.TaskID);
                // Both the source step and each target step are sent, with one procedure call per
                // target. With toStepIDs {3, 5} the procedure runs twice: @StepID 3 and then
                // @StepID 5, both with the same @FromStepID.
                ht.Add("@FromStepID", fromStepID);
                ht.Add("@StepID", toStepIDs[i]);
                ht.Add("@ActionName", "RecedeBack");
                result = false == result ? result : GOBPM(ht);
            }

            // The empty string is returned even when some targets were skipped after a false
            // result.
            return string.Empty;
        }

        /// <summary>
        /// 任务中止
        /// </summary>
        public override string Abort(bool fromBPM)
        {
            // Abort passes only the task ID and action name; the user ID is added inside GOBPM.
            Hashtable ht = new Hashtable();
            ht.Add("@TaskID", this.TaskID);
            ht.Add("@ActionName", "Abort");
            GOBPM(ht);
            return string.Empty;
        }

        /// <summary>
        /// 任务中止的前置操作
        /// </summary>
        public override bool BeforeAbort(bool fromBPM)
        {
            // A negative code from the procedure here prevents the abort.
            Hashtable ht = new Hashtable();
            ht.Add("@TaskID", this.TaskID);
            ht.Add("@ActionName", "BeforeAbort");
            return GOBPM(ht);
        }

        /// <summary>
        /// 打回重填后重启
        /// </summary>
        public override string PickBackRestart(bool fromBPM)
        {
            // Restart after the form is sent back for rework; same single procedure call as the
            // other actions.
            Hashtable ht = new Hashtable();
            ht.Add("@TaskID", this.TaskID);
            ht.Add("@ActionName", "PickBackRestart");
            GOBPM(ht);
            return string.Empty;
        }

        /// <summary>
        /// 任务的恢复操作
        /// </summary>
        public override string Continue(bool fromBPM)
        {
            // Unlike the other post-actions, Continue translates a false GOBPM result into its own
            // error code before deciding whether to throw.
            Hashtable ht = new Hashtable();
            ht.Add("@TaskID", this.TaskID);
            ht.Add("@ActionName", "Continue");

            //驳回给用户提示信息
            ReturnCode result = new ReturnCode();

            // GOBPM throws on a negative procedure code, so reaching the next line means it
            // returned a value rather than failing.
            bool goBPMResult = GOBPM(ht);

            if (goBPMResult == false)
            {
                // A false result becomes code -99 with a message that the task cannot be resumed,
                // which the check below turns into an exception.
                result.Code = -99;
                result.Summary = "不能进行恢复操作！";
            }

            // Any negative code except -999 is thrown. -999 is the code GOBPM itself assigns when
            // it catches an exception around the procedure call.
            if (result.Code < 0 && result.Code != -999)
            {
                throw new NSBPMException(result.Summary.ToString());
            }

            return string.Empty;
        }

        //BPM流程恢复前校验
        public override bool BeforeContinue(bool fromBPM)
        {

            // Two checks run before the procedure is asked: a salary-specific one for the salary
            // approval process, then an HR one for every task. Either one throws before GOBPM is
            // called.
            ReturnCode result = new ReturnCode();

            // Reads the task row from BPMInstTasks in the database named by BPMDBSetting.DBName,
            // using the db..table form, to learn which process the task belongs to.
            string strSql = "SELECT a.* FROM " + BPMDBSetting.DBName + "..BPMInstTasks  a WITH(NOLOCK) where a.TaskID = " + this.TaskID;

            DataTable dt = new DataTable();

            DataSource.Query(strSql, null, dt);

            // If the task row is missing, the salary check is skipped and only the HR check below
            // runs.
            if (dt.Rows.Count > 0)
            {
                string processName = dt.Rows[0]["ProcessName"].ToString();

                // Only tasks of the salary approval process check that no task for the same payout
                // batch is already running or approved.
                if (processName == "工资审批流程")
                {
                    //检查工资发放表下是否有在走的工资流程
                    if (isExistsSalaryInBPMDB(this.TaskID) == true)
                    {
                        result.Code = -98;

                        result.Summary = "该工资发放表已经在走或者已走完流程，不允许恢复该流程！";

                        // Throwing here ends the resume before the HR check and the procedure
                        // call.
                        throw new NSBPMException(result.Summary.ToString());
                    }
                }
            }

            //检查该流程下的员工是否有在走的人事流程
            if (isExistsHRInBPMDB(this.TaskID) == true)
            {
                // Runs for every task. A task with no HR business rows gives the inner lookup in
                // isExistsHRInBPMDB no employee, so that check passes.
                result.Code = -99;

                result.Summary = "当前流程下的员工有在走的人事流程，不允许恢复该流程！";

                throw new NSBPMException(result.Summary.ToString());
            }
            
            // Reached only when both checks pass; the procedure then makes the final decision with
            // action BeforeContinue.
            Hashtable ht = new Hashtable();

            ht.Add("@TaskID", this.TaskID);

            ht.Add("@ActionName", "BeforeContinue");

            return GOBPM(ht);
        }

        /// <summary>
        /// 检查恢复的TaskID下是否有正在走的人事流程
        /// </summary>
        /// <param name="TaskIDValue"></param>
        /// <returns></returns>
        public bool isExistsHRInBPMDB(int TaskIDValue)
        {
            // Builds a T-SQL batch that assembles a second query into @SQL and runs it with exec.
            // The BPM database name is spliced into the inner text from BPMDBSetting.DBName, and
            // each fragment is a quoted piece joined with + inside the batch.
            string strSQL = "";
            
            // @SQL is VARCHAR(4000), so the assembled inner query must stay within 4000
            // characters.
            strSQL += " DECLARE @SQL  VARCHAR(4000)  \n";

            // The outer query scans all open business rows and left-joins eight BPM form tables by
            // TaskID, so a row counts if the chosen employee appears in the business row or in any
            // of its form rows.
            strSQL += " SELECT @SQL=' SELECT TOP 1 1 FROM WF_BusinessUserBPM a WITH(NOLOCK) ' ";

            strSQL += " + ' LEFT JOIN " + BPMDBSetting.DBName + "..BPM_录用 b WITH(NOLOCK) ON a.TaskID = b.TaskID ' ";

            strSQL += " + ' LEFT JOIN " + BPMDBSetting.DBName + "..BPM_转正 c WITH(NOLOCK) ON a.TaskID = c.TaskID ' ";

            strSQL += " + ' LEFT JOIN " + BPMDBSetting.DBName + "..BPM_人员调动 d WITH(NOLOCK) ON a.TaskID = d.TaskID ' ";

            strSQL += " + ' LEFT JOIN " + BPMDBSetting.DBName + "..BPM_人事任免 e WITH(NOLOCK) ON a.TaskID = e.TaskID ' ";

            strSQL += " + ' LEFT JOIN " + BPMDBSetting.DBName + "..BPM_薪资调整 f WITH(NOLOCK) ON a.TaskID = f.TaskID ' ";

            strSQL += " + ' LEFT JOIN " + BPMDBSetting.DBName + "..BPM_离职 g WITH(NOLOCK) ON a.TaskID = g.TaskID ' ";

            strSQL += " + ' LEFT JOIN " + BPMDBSetting.DBName + "..BPM_人事变动 h WITH(NOLOCK) ON a.TaskID = h.TaskID ' ";

            strSQL += " + ' LEFT JOIN " + BPMDBSetting.DBName + "..BPM_人事变动_明细 m WITH(NOLOCK) ON a.TaskID = m.TaskID ' ";

            // Derived table n picks one employee for the task being checked. The CASE takes the
            // first positive UserID in the order business row, then form tables b, c, d, e, f, g,
            // m. A business row with UserID 0 and an onboarding row with UserID 42 gives n.UserID
            // 42.
            strSQL += " + ' LEFT JOIN (select top 1 CASE WHEN ISNULL(a.UserID,0) > 0 THEN a.UserID '";
            
            strSQL += " + ' WHEN ISNULL(b.UserID,0) > 0 THEN b.UserID '";
            
            strSQL += " + ' WHEN ISNULL(c.UserID,0) > 0 THEN c.UserID '";
            
            strSQL += " + ' WHEN ISNULL(d.UserID,0) > 0 THEN d.UserID '";
            
            strSQL += " + ' WHEN ISNULL(e.UserID,0) > 0 THEN e.UserID '";
            
            strSQL += " + ' WHEN ISNULL(f.UserID,0) > 0 THEN f.UserID '";
            
            strSQL += " + ' WHEN ISNULL(g.UserID,0) > 0 THEN g.UserID '";
            
            strSQL += " + ' WHEN ISNULL(m.UserID,0) > 0 THEN m.UserID '";
            
            strSQL += " + ' ELSE 0 END AS UserID '";
            
            strSQL += " + ' from WF_BusinessUserBPM a WITH(NOLOCK) '";
            
            strSQL += " + ' LEFT JOIN " + BPMDBSetting.DBName + "..BPM_录用 b WITH(NOLOCK) ON a.TaskID = b.TaskID ' ";

            strSQL += " + ' LEFT JOIN " + BPMDBSetting.DBName + "..BPM_转正 c WITH(NOLOCK) ON a.TaskID = c.TaskID ' ";

            strSQL += " + ' LEFT JOIN " + BPMDBSetting.DBName + "..BPM_人员调动 d WITH(NOLOCK) ON a.TaskID = d.TaskID ' ";

            strSQL += " + ' LEFT JOIN " + BPMDBSetting.DBName + "..BPM_人事任免 e WITH(NOLOCK) ON a.TaskID = e.TaskID ' ";

            strSQL += " + ' LEFT JOIN " + BPMDBSetting.DBName + "..BPM_薪资调整 f WITH(NOLOCK) ON a.TaskID = f.TaskID ' ";

            strSQL += " + ' LEFT JOIN " + BPMDBSetting.DBName + "..BPM_离职 g WITH(NOLOCK) ON a.TaskID = g.TaskID ' ";

            strSQL += " + ' LEFT JOIN " + BPMDBSetting.DBName + "..BPM_人事变动 h WITH(NOLOCK) ON a.TaskID = h.TaskID ' ";

            strSQL += " + ' LEFT JOIN " + BPMDBSetting.DBName + "..BPM_人事变动_明细 m WITH(NOLOCK) ON a.TaskID = m.TaskID ' ";

            // The inner filter limits n to the given task and to business codes 1001 to 1007,
            // which XML2Business assigns to the onboarding, probation, transfer, appointment,
            // salary adjustment, resignation and HR change forms. Joining n on 1=1 attaches that
            // single employee ID to every outer row.
            strSQL += " + ' where a.TaskID = " + TaskIDValue + " and a.BusinessCode in (1001,1002,1003,1004,1005,1006,1007) ) n on 1=1 '";

            // ISNULL maps missing form rows to 0, and each IN (n.UserID) compares one candidate
            // with the chosen employee. If n is empty, n.UserID is NULL, no comparison is true,
            // and the query returns nothing.
            strSQL += " + ' where (ISNULL(a.UserID,0) in( n.UserID) OR ISNULL(b.UserID,0) IN (n.UserID) '";

            strSQL += " + ' OR ISNULL(c.UserID,0) IN (n.UserID) OR ISNULL(d.UserID,0) IN (n.UserID) OR ISNULL(e.UserID,0) IN (n.UserID) '";

            strSQL += " + ' OR ISNULL(f.UserID,0) IN (n.UserID) OR ISNULL(g.UserID,0) IN (n.UserID) OR ISNULL(m.UserID,0) IN (n.UserID) '";

            // Status = 0 is the open state counted as running. The outer query does not exclude
            // the task being checked, so that task's own business row also counts when its Status
            // is 0.
            strSQL += " + ' ) and a.BusinessCode in (1001,1002,1003,1004,1005,1006,1007) and a.Status = 0 ' \n";
            
            // exec runs the assembled text as a separate batch; its result set is what
            // DataSource.Query fills into dt.
            strSQL += " exec(@SQL) ";
            
            DataTable dt = new DataTable();

            DataSource.Query(strSQL, null, dt);

            // Any row means an open HR workflow involves the same employee.
            if (dt.Rows.Count > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// 检查恢复的TaskID下是否有在走的工资
        /// </summary>
        /// <param name="TaskIDValue"></param>
        /// <returns></returns>
        public bool isExistsSalaryInBPMDB(int TaskIDValue)
        {
            // Same dynamic-SQL approach as isExistsHRInBPMDB, but the BPM database name is read
            // inside the batch from System_ParamValue rather than from BPMDBSetting.DBName.
            string strSQL = "";

            // @BPMDB is VARCHAR(20); T-SQL silently truncates a longer value on assignment, so the
            // configured database name must fit in 20 characters.
            strSQL += " DECLARE @BPMDB VARCHAR(20)   \n";

            strSQL += " DECLARE @SQL  VARCHAR(4000)  \n";

            // The parameter row is picked by type 100801 and value ID 2. If it is missing, @BPMDB
            // stays NULL and the concatenated @SQL becomes NULL.
            strSQL += " SELECT @BPMDB = ParamValue FROM System_ParamValue WHERE ParamTypeID = 100801 AND ParamValueID = 2  \n";

            // Looks for salary approval rows that share a payout ID (发放ID) with the given task and
            // checks the state of their tasks.
            strSQL += " SELECT @SQL=' SELECT TOP 1 1 FROM '+@BPMDB+'..BPM_员工工资审批流程 a WITH(NOLOCK) ' ";

            strSQL += " +' LEFT JOIN '+@BPMDB+'..BPMInstTasks b WITH(NOLOCK) ON a.TaskID = b.TaskID '";

            // The quote runs close the outer literal around the task ID so the inner query gets a
            // quoted value. For task 501 the inner text reads: where TaskID = '501' ) AND b.State
            // IN ('Running','Approved').
            strSQL += " +' WHERE a.发放ID in (select 发放ID from '+@BPMDB+'..BPM_员工工资审批流程 WITH(NOLOCK) where TaskID = ''' +'" + TaskIDValue;

            // Running or Approved tasks for any payout ID this task also covers count as blocking.
            // That includes the task being checked if its own state is one of those two.
            strSQL += "'+''' ) AND b.State IN (''Running'',''Approved'')'";

            // The batch runs the built statement; a returned row means the payout batch is already
            // in use.
            strSQL += " exec(@SQL) ";

            DataTable dt = new DataTable();

            DataSource.Query(strSQL, null, dt);

            if (dt.Rows.Count > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// 人事业务前后置校验
        /// </summary>
        /// <param name="ht"></param>
        /// <returns></returns>
        public bool GOBPM(Hashtable ht)
        {
            // Callers may preset @UserID; otherwise the session's UserID is used, or "-1" when the
            // session has none. The fallback reads HttpContext.Current, which is null outside a
            // web request, so without a preset @UserID this method needs a request context.
            if (ht["@UserID"] == null)
                ht.Add("@UserID", System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "-1");

            // The Hashtable keys, such as @TaskID and @ActionName, become the parameter names for
            // the procedure.
            ParameterList para = PublicFunction.Hashtable2Pl(ht);

            DataTable tb = new DataTable();

            COSystemLib.Base.ReturnCode objRC = new ReturnCode();

            try
            {
                // The procedure can report its result in two ways: the ReturnCode from RunProc, or
                // text in the first column of the first row in the form code|message.
                objRC = DataSource.RunProc("HR_BMP_Business2BPM", para, tb);
                if (tb != null && tb.Rows.Count > 0)
                {
                    // Only the first cell of the first row is read; further rows or columns are
                    // ignored here.
                    string result = tb.Rows[0][0].ToString();

                    // IndexOf > 0 needs at least one character before the bar. "-1|Not allowed"
                    // gives code -1 and message "Not allowed", a value starting with "|" is not
                    // split, and text after a second bar is dropped because only pieces 0 and 1
                    // are used.
                    if (result.IndexOf("|") > 0)
                    {
                        objRC.Code = COSystemLib.Base.PublicFuction.CNullToInt(result.Split('|')[0]);

                        objRC.Summary = result.Split('|')[1];
                    }

                    // Data2Code receives objRC by reference after the bar parsing, so anything it
                    // sets replaces the values parsed above.
                    PublicFunction.Data2Code(tb, ref objRC);
                }
            }
            catch (Exception ee)
            {
                // Any exception from the call becomes code -999 with the message passed through
                // GetReplacedMessage, so it is raised below as NSBPMException rather than escaping
                // as the original exception type.
                objRC.Summary = new PublicFrame().GetReplacedMessage(ee.Message);
                objRC.Code = -999;
            }

            // A negative code throws; zero or positive returns true. Because of this the method
            // never returns false, and callers that test its result only ever see true.
            if (objRC.Code < 0)
            {
                throw new NSBPMException(objRC.Summary.ToString());
            }

            // Reaching this line means the procedure accepted the action.
            return true;
        }

        /// <summary>
        /// 任务的审批通过操作
        /// </summary>
        public override string Approved()
        {
			// Approval does not go through GOBPM. It reads the task's current step and business
			// code and calls Business2BPM with status "1", which for business code 1011 also runs
			// Reset.
			DataTable dtBpminfo = new BPMUtility().GetBPMInfo(this.TaskID);
			if (dtBpminfo.Rows.Count > 0)
			{
                // Only the first row of the BPM info is used. If the lookup returns no row,
                // nothing is recorded for the approval.
                this.Business2BPM(this.TaskID.ToString(), dtBpminfo.Rows[0]["StepID"].ToString(), dtBpminfo.Rows[0]["BusinessCode"].ToString(), "1");
			}
            return string.Empty;
        }

        /// <summary>
        /// 任务的删除前置操作方法
        /// </summary>
        public override bool BeforeDelete(bool fromBPM)
        {
            // A negative code from the procedure prevents deletion of the task.
            Hashtable ht = new Hashtable();
            ht.Add("@TaskID", this.TaskID);
            ht.Add("@ActionName", "BeforeDelete");
            return GOBPM(ht);
        }

        /// <summary>
        /// 任务的删除操作
        /// </summary>
        public override string TaskDelete(bool fromBPM)
        {
            // Unlike GOBPM, this builds typed parameters and takes the user from
            // SystemUsers.UserID rather than the web session, so it works outside a request. The
            // procedure's return code is not examined, so a failure reported through the code does
            // not stop the delete.
            ParameterList List = new ParameterList();

            // @TaskID is added only for a positive task ID; with zero the procedure receives just
            // the action name and user.
            if (PublicFuction.CNullToInt(TaskID) > 0)
                List.addParameter("@TaskID", SqlDbType.BigInt, 0, TaskID);

            List.addParameter("@ActionName", SqlDbType.VarChar, 0, "Delete");
            // @UserID is sent as BigInt, so SystemUsers.UserID must hold a number.
            List.addParameter("@UserID", SqlDbType.BigInt, 0, COSystemLib.Ado.SystemUsers.UserID);

            DataSource.RunProc("HR_BMP_Business2BPM", List);
            return string.Empty;
        }         

        #region 内置人事业务校验Begin


        #region 流程处理后置的业务处理
        /// <summary>
        /// 处理业务后置的处理
        /// </summary>
        /// <param name="TaskID"></param>
        /// <param name="StepID"></param>
        /// <param name="Method"></param>
        /// <param name="IsFinished"></param>
        /// <param name="doc"></param>
        /// <param name="isSaved"></param>
        /// <returns></returns>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            // Runs after a step is processed. Every call maps the form to a business code and
            // records it, whatever Method or isSaved say, and the empty return carries no status.
            XML2Business(doc, TaskID, StepID, IsFinished);
            return "";
        }
        #endregion

        #region 流程处理前置的业务处理
        /// <summary>
        /// 工作项处理表单提交前置处理
        /// </summary>
        /// <param name="isBatchApproved">是否批准处理</param>
        /// <param name="Method">方法类型process/post等</param>
        /// <param name="doc">表单Xml数据</param>
        /// <returns>是否继续处理表单提交操作</returns>
        public override bool BeforeStepApproved(bool isBatchApproved, string Method, XmlDocument doc)
        {
            // Two paths: a single form sent as post or process, compared case-insensitively, is
            // validated from its XML, while a batch approval is validated from the saved BPM rows
            // of the task. Any other Method value skips validation. Every validator throws on
            // failure, so this method itself only returns true.
            if(Method.ToLower().Equals("post"))
            {
                string sFormType = "";
                // The main table is the name of the first child element of the first FormData
                // node; for <FormData><BPM_转正>… sFormType becomes BPM_转正.
                XmlNodeList ndlFormData = doc.SelectNodes("//XForm/FormData");
                if (ndlFormData.Count > 0)
                {
                    sFormType = ndlFormData.Item(0).FirstChild.Name; //获取表单主表             
                }
                // On post, most validators get TaskID 0, so their duplicate checks exclude no
                // task. The leave form is the one case that passes the base TaskID.
                switch (sFormType)
                {
                    case "BPM_录用":
                        //录用
                        this.CheckJoin(doc, 0);
                        break;
                    case "BPM_转正":
                        //转正
                        this.CheckZhuanZheng(doc, 0);
                        break;
                    case "BPM_人员调动":
                        //人员调动
                        this.CheckTransfer(doc, 0);
                        break;
                    case "BPM_人事任免":
                        //人事任免
                        this.CheckAppoint(doc, 0);
                        break;
                    case "BPM_薪资调整":
                        //薪资调整(年度涨薪)
                        this.CheckSalaryAdjust(doc, 0);
                        break;
                    // The leave check receives the handler's task ID even on post, so a leave task
                    // being resubmitted does not collide with its own records.
                    case "BPM_请假单":
                        //请假单
                        this.CheckQingJia(doc, base.TaskID);
                        break;
                    case "BPM_离职":
                        //离职
                        if (new SystemParamValue().getParamValue("100803", "2") != "1" || this.TaskID <= 0)            
                        {
                            this.CheckFire(doc);
                        }         
                        break;
                    case "BPM_见习经理实岗见习备案流程表":
                        //实岗
                        this.CheckPostTrain(doc);
                        break;
                    // The attendance review form is validated only on post; the process branch
                    // below has no case for it.
                    case "BPM_KaoQinBiao":
                        //考勤审核
                        this.CheckKaoQin(doc);
                        break;
                    case "BPM_人事变动_明细":
                        //人事变动
                        this.CheckHRChange(doc, 0);
                        break;
                }
            }
            else if(Method.ToLower().Equals("process"))
            {
                // A single, non-batch process call repeats the post checks but passes this task's
                // ID, so the task's own records are excluded from the duplicate checks.
                if (!isBatchApproved)
                {
                    string sFormType = "";
                    XmlNodeList ndlFormData = doc.SelectNodes("//XForm/FormData");
                    if (ndlFormData.Count > 0)
                    {
                        // Same main-table detection as on post.
                        sFormType = ndlFormData.Item(0).FirstChild.Name; //获取表单主表             
                    }
                    switch (sFormType)
                    {
                        case "BPM_录用":
                            //录用
                            this.CheckJoin(doc, this.TaskID);
                            break;
                        case "BPM_转正":
                            //转正
                            this.CheckZhuanZheng(doc, this.TaskID);
                            break;
                        case "BPM_人员调动":
                            //人员调动
                            this.CheckTransfer(doc, this.TaskID);
                            break;
                        case "BPM_人事任免":
                            //人事任免
                            this.CheckAppoint(doc, this.TaskID);
                            break;
                        case "BPM_薪资调整":
                            //薪资调整(年度涨薪)
                            this.CheckSalaryAdjust(doc, this.TaskID);
                            break;
                        case "BPM_请假单":
                            //请假单
                            this.CheckQingJia(doc, this.TaskID);
                            break;
                        case "BPM_离职":
                            //离职
                            if (new SystemParamValue().getParamValue("100803", "2") != "1" || this.TaskID <= 0)
                            {
                                this.CheckFire(doc);
                            }             
                            break;
                        case "BPM_见习经理实岗见习备案流程表":
                            //实岗
                            this.CheckPostTrain(doc);
                            break;
                        case "BPM_人事变动_明细":
                            //人事变动
                            this.CheckHRChange(doc, this.TaskID);
                            break;
                    }
                }
                else
                {
                    // In batch approval the form XML is not used; the business code stored for the
                    // task chooses which TaskID-only overload runs. A TaskID of 0 skips all
                    // checks.
                    if (this.TaskID != 0)
                    {
                        //根据BPM表查询出流程是什么类型
                        string BusinessCode = "";
                        // GetBPMInfo supplies the same BusinessCode column that Approved reads.
                        DataTable dtBpminfo = new BPMUtility().GetBPMInfo(this.TaskID);

                        if (dtBpminfo.Rows.Count > 0)
                        {
                            BusinessCode = dtBpminfo.Rows[0]["BusinessCode"].ToString();
                        }

                        // The codes match those assigned in XML2Business. Code 1010, the
                        // attendance review, has no batch validator, and any code not listed falls
                        // through without checks.
                        switch (BusinessCode)
                        {
                            case "1001":
                                //录用
                                this.CheckJoin(this.TaskID);
                                break;
                            case "1002":
                                //转正
                                this.CheckZhuanZheng(this.TaskID);
                                break;
                            case "1003":
                                //人员调动
                                this.CheckTransfer(this.TaskID);
                                break;
                            case "1004":
                                //人事任免
                                this.CheckAppoint(this.TaskID);
                                break;
                            case "1005":
                                //薪资调整（年度涨薪）
                                this.CheckSalaryAdjust(this.TaskID);
                                break;
                            case "1011":
                                //请假单
                                this.CheckQingJia(this.TaskID);
                                break;
                            case "1006":
                                //离职
                                if (new SystemParamValue().getParamValue("100803", "2") != "1" || this.TaskID <= 0)
                                {
                                    this.CheckFire(this.TaskID);
                                }
                                break;                          
                            // 10350040 is the code XML2Business assigns to the trainee-post filing
                            // form.
                            case "10350040":
                                //实岗
                                this.CheckPostTrain(this.TaskID);
                                break;
                            case "1007":
                                //人事变动BPM_人事变动明细
                                this.CheckHRChange(this.TaskID);
                                break;
                        }
                    }
                }
            }                       
            return true;
        }
        #endregion


        #region 通用方法

        /// <summary>
        /// 检查人员身份证号码是否存在等等
        /// </summary>
        /// <param name="IDCard">身份证号码</param>
        /// <param name="WorkDate">入职时间</param>
        /// <param name="TaskID">任务ID</param>
        /// <returns>返回错误代码</returns>
        public string CheckUserDate(string IDCard, string WorkDate, int TaskID)
        {
            // Returns a code string: "-100" if an onboarding record has this ID card, a join date
            // later than WorkDate and ReportStatus 1 or 2; "-200" if a change record dated after
            // WorkDate belongs to a user whose PostTitle equals the ID card; otherwise "100". The
            // first test that matches wins.
            string strSql = @"SELECT 1 FROM HR_Recruitting_Entrant A  WITH(NOLOCK)
                WHERE A.IDCard='" + SqlEscape(IDCard) + "' AND A.JoinDate > '" + SqlEscape(WorkDate) + "' AND ReportStatus IN(1,2)";
            // A nonzero TaskID excludes that task's own onboarding record, so revalidating an
            // existing task does not match itself.
            if (TaskID != 0)
            {
                strSql += " AND A.TaskID <> '" + TaskID + "'";
            }

            DataTable tbEntrant = new DataTable();
            DataSource.Query(strSql, null, tbEntrant);

            if (tbEntrant.Rows.Count > 0)
            {
                return "-100";
            }

            // The change view is linked to users through PostTitle, the same column that other
            // queries in this class compare with ID card numbers.
            strSql = @"SELECT 1 FROM dbo.HR_ChangeDetail_View A
                    LEFT JOIN dbo.System_Users B WITH(NOLOCK) ON A.UserId=B.UserID
                    WHERE B.PostTitle='" + SqlEscape(IDCard) + "' AND A.ForceDate>'" + SqlEscape(WorkDate) + "'";

            DataTable tbLast = new DataTable();
            DataSource.Query(strSql, null, tbLast);

            if (tbLast.Rows.Count > 0)
            {
                return "-200";
            }
            // "100" is the no-conflict code that callers leave untouched.
            return "100";
        }

        /// <summary>
        /// 检查变动日期是否小于最后变动日期
        /// </summary>
        /// <param name="UserID"></param>
        /// <param name="Account"></param>
        /// <param name="WorkDate"></param>
        /// <returns></returns>
        public string CheckUserDate(string UserID, string Account, string WorkDate)
        {
            // UserID takes priority over Account. If both are empty, no query runs, tbLast stays
            // empty and the result is "100".
            DataTable tbLast = new DataTable();
            string strSQL = @"SELECT 1 FROM dbo.HR_ChangeDetail_View A ";
            // Returns "-200" when any change record of the user is dated after WorkDate; callers
            // report this as the requested date being earlier than the last change.
            if (UserID != "")
            {
                strSQL += @" WHERE A.UserID='" + SqlEscape(UserID) + "' AND A.ForceDate>'" + SqlEscape(WorkDate) + "'";
                DataSource.Query(strSQL, null, tbLast);
            }
            else if (Account != "")
            {
                // The change view is keyed by UserId, so an account is resolved through
                // System_Users first.
                strSQL += @" LEFT JOIN dbo.System_Users B WITH(NOLOCK) ON A.UserId=B.UserID WHERE B.Account='" + SqlEscape(Account) + "' AND A.ForceDate>'" + SqlEscape(WorkDate) + "'";
                DataSource.Query(strSQL, null, tbLast);
            }
            // Any later change record is enough; the count of rows does not matter.
            if (tbLast.Rows.Count > 0)
            {
                return "-200";
            }
            return "100";
        }

        /// <summary>
        /// 判断员工人事变更是否存在
        /// </summary>
        /// <param name="UserID"></param>
        /// <param name="Account"></param>
        /// <param name="strWhere"></param>
        /// <returns></returns>
        public string CheckUserChangDetails(string UserID, string Account, string strWhere)
        {
            DataTable tbLast = new DataTable();
            // The filter is applied inside the MAX(ID) subquery, so the outer row exists whenever
            // at least one of the user's records matches strWhere. The method therefore returns
            // "-200" if any matching record exists, not only when the latest record matches.
            string strSQL = @"select 1 from HR_ChangeDetail_View where ID =(SELECT max(ID) FROM dbo.HR_ChangeDetail_View A ";
            if (UserID != "")
            {
                strSQL = strSQL + @" WHERE A.UserID='" + SqlEscape(UserID) + "' ";

            }
            else if (Account != "")
            {
                strSQL = strSQL + @" LEFT JOIN dbo.System_Users B WITH(NOLOCK) ON A.UserId=B.UserID WHERE B.Account='" + SqlEscape(Account) + "' ";

            }
            // strWhere must begin with AND and use alias A, as in " AND A.TypeId in(4,6) ". It
            // relies on one of the two WHERE clauses above being present.
            if (!string.IsNullOrEmpty(strWhere))
            {
                strSQL += strWhere;
            }
            // Closes the parenthesis opened around the MAX subquery.
            strSQL += " )";
            DataSource.Query(strSQL, null, tbLast);
            if (tbLast.Rows.Count > 0)
            {
                return "-200";
            }
            return "100";
        }

        /// <summary>
        /// 检查员工是否已通过录用审批申请
        /// </summary>
        /// <param name="userID">人员ID</param>
        /// <param name="UserStatus">人员状态</param>
        /// <param name="TaskID">任务ID</param>
        /// <returns></returns>
        public bool CheckUserExists(long userID, string UserStatus, int TaskID)
        {
            // Returns true at the first hit, in this order: an open onboarding business row (code
            // 1001) for the user, an onboarding record with ReportStatus 0, and, when UserStatus
            // is not "1", a current employee record. Any hit blocks a new onboarding.
            string strSQL = "select TOP 1 1 from WF_BusinessUserBPM WITH(NOLOCK) where Status=0 and BusinessCode='1001' and BusinessID=" + userID;
            if (TaskID != 0)
            {
                strSQL += " AND TaskID <> '" + TaskID + "'";
            }

            DataTable tb = new DataTable();

            DataSource.Query(strSQL, null, tb);
  
            if (tb.Rows.Count > 0)
            {
                return true;
            }

            // The same task exclusion is applied to the pending onboarding records, keyed by
            // UserID.
            strSQL = "select TOP 1 1 from HR_Recruitting_Entrant a WITH(NOLOCK) where a.ReportStatus=0 and a.UserID=" + userID;
            if (TaskID != 0)
            {
                strSQL += " AND TaskID <> '" + TaskID + "'";
            }

            DataTable tb1 = new DataTable();

            DataSource.Query(strSQL, null, tb1);


            if (tb1.Rows.Count > 0)
            {
                return true;
            }

            //新增未报到员工再次发起复职流程允许（人员已废弃除外）
            if (!UserStatus.Equals("1"))
            {
                // IsDifficulty 1 and 2 are the states other validators report as probation and
                // normal, so an employed person counts as already hired unless the form's status
                // value is "1".
                strSQL = "select TOP 1 1 from System_Users a WITH(NOLOCK) where a.IsDifficulty in(1,2) and a.UserID=" + userID;

                DataTable tb2 = new DataTable();

                DataSource.Query(strSQL, null, tb2);
                if (tb2.Rows.Count > 0)
                {
                    return true;
                }
            }

            // No open request, pending record or blocking status was found.
            return false;
        }

        /// <summary>
        /// 检查人员身份证号码是否存在等等
        /// </summary>
        /// <param name="IDCard">身份证号码</param>
        /// <param name="WorkDate">入职时间</param>
        /// <param name="TaskID">任务ID</param>
        /// <returns>返回错误代码</returns>
        public string CheckJobSeekerDate(string IDCard, string WorkDate, int TaskID)
        {
            // Same first test as CheckUserDate(IDCard, WorkDate, TaskID) without the
            // change-history step, so it returns only "-100" or "100".
            string strSql = @"SELECT 1 FROM HR_Recruitting_Entrant A WITH(NOLOCK)
                WHERE A.IDCard='" + SqlEscape(IDCard) + "' AND A.JoinDate > '" + SqlEscape(WorkDate) + "' AND ReportStatus IN(1,2)";
            if (TaskID != 0)
            {
                strSql += " AND A.TaskID <> '" + TaskID + "'";
            }
            DataTable tbEntrant = new DataTable();

            DataSource.Query(strSql, null, tbEntrant);

            if (tbEntrant.Rows.Count > 0)
            {
                return "-100";
            }

            return "100";
        }

        /// <summary>
        /// 判断人才库中是否已有该人才已通过录用审批申请
        /// </summary>
        /// <param name="jobSeekerID">人才库ID</param>
        /// <param name="TaskID">任务ID</param>
        /// <returns></returns>
        public bool CheckJobSeekerExists(long jobSeekerID, int TaskID)
        {

            // True if the talent-pool entry already has an open onboarding business row in another
            // task.
            string strSQL = "select TOP 1 1 from WF_BusinessUserBPM WITH(NOLOCK) where Status=0 and BusinessCode='1001' and JobSeekerID=" + jobSeekerID;
            if (TaskID != 0)
            {
                strSQL += " and TaskID <> '" + TaskID + "'";
            }

            DataTable tb = new DataTable();

            COSystemLib.DataSource.Query(strSQL, null, tb);
 
            if (tb.Rows.Count > 0)
            {
                return true;
            }

            // The second query has no task exclusion: any onboarding record for this talent-pool
            // entry whose ReportStatus is not 2 returns true.
            strSQL = "select TOP 1 1 from HR_Recruitting_Entrant a WITH(NOLOCK) where a.ReportStatus<>2 and a.JobSeekerID=" + jobSeekerID;
            DataTable tb1 = new DataTable();

            COSystemLib.DataSource.Query(strSQL, null, tb1);

            if (tb1.Rows.Count > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// 检查近期是否存在指定人才库的人员是否存在
        /// </summary>
        /// <param name="jobSeekerID">人才库ID</param>
        /// <returns></returns>
        public bool IsJobSeekerExists(long jobSeekerID)
        {
            // Only existence is tested; the row is read in full later through GetJobSeeker.
            string strSQL = "select TOP 1 1 from WEB_JobSeeker WITH(NOLOCK) where ID=" + jobSeekerID;

            DataTable tb = new DataTable();

            COSystemLib.DataSource.Query(strSQL, null, tb);

            if (tb.Rows.Count > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 检查是否存在进行中的BPM流程
        /// </summary>
        /// <param name="UserID"></param>
        /// <param name="Account"></param>
        /// <param name="BusinessCode"></param>
        /// <param name="TaskID"></param>
        /// <returns></returns>
        public bool IsExistsBPM(string UserID,string Account,string BusinessCode,int TaskID)
        {
            // Either identifier is enough: the row matches when its UserID equals UserID or its
            // user's Account equals Account. Only open rows (Status 0) of the given business code
            // count.
            string strSQL = "select TOP 1 1 from WF_BusinessUserBPM A WITH(NOLOCK) \n Left Join dbo.System_Users B WITH(NOLOCK) ON A.UserID=B.UserID \n where A.Status=0 and A.BusinessCode='" + SqlEscape(BusinessCode) + "' and (A.UserID='" + SqlEscape(UserID) + "' or B.Account='" + SqlEscape(Account) + @"')";
            // A nonzero TaskID excludes that task, so a task being processed does not find itself.
            if (TaskID != 0)
            {
                strSQL += " AND A.TaskID <> '" + TaskID + "'";
            }

            DataTable tb = new DataTable();

            COSystemLib.DataSource.Query(strSQL, null, tb);

            if (tb.Rows.Count > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 校验操作员是否存在
        /// </summary>
        /// <param name="UserID"></param>
        /// <param name="Account"></param>
        /// <returns></returns>
        public bool CheckUserIsExists(string UserID,string Account)
        {
            // Throws when neither identifier is given. UserID is checked when present and Account
            // only as a fallback. The method returns true or throws, never false.
            string strWhere = "";
            if (UserID == "" && Account == "")
            {
                throw new Exception(@"员工不存在，请重新选择！");
            }
            // An ID that does not exist throws with the ID in the message even when a valid
            // account was also given.
            if (!string.IsNullOrEmpty(UserID))
            {
                DataTable tbUser = new DataTable();
                
                strWhere = " AND (A.UserID='" + SqlEscape(UserID) + "')";

                // QuerySmartAdv takes a WHERE fragment that starts with AND and uses alias A, as
                // every SystemUsers query in this class does.
                tbUser = new SystemUsers().QuerySmartAdv(strWhere);
                if (tbUser.Rows.Count == 0)
                {
                    throw new Exception(string.Format(@"UserID[{0}]员工不存在，请重新选择！", UserID));
                }
            }
            else if (!string.IsNullOrEmpty(Account))
            {
                DataTable tbUser = new DataTable();
                
                strWhere = " AND (A.Account='" + SqlEscape(Account) + "')";

                tbUser = new SystemUsers().QuerySmartAdv(strWhere);
                if (tbUser.Rows.Count == 0)
                {
                    throw new Exception(string.Format(@"帐号[{0}]员工不存在，请重新选择！", Account));
                }
            }
            return true;
        }

        /// <summary>
        /// 多个人员选择校验
        /// </summary>
        /// <param name="UserID"></param>
        /// <param name="Account"></param>
        /// <returns></returns>
        public bool CheckMoreUserIsExists(string UserID, string Account)
        {
            // Comma-separated lists are checked one entry at a time. "12,15" calls
            // CheckUserIsExists for 12 and then for 15 and stops at the first missing user.
            string[] arrUserID;
            if (UserID != "")
            {
                // An empty entry, as in "12,,15", reaches CheckUserIsExists with both values empty
                // and throws the generic not-found message.
                arrUserID = UserID.Split(',');
                for (int ii = 0; ii < arrUserID.Length; ii++)
                {
                    this.CheckUserIsExists(arrUserID[ii],string.Empty);
                }
            }
            else if (Account != "")
            {
                string[] arrAccount;
                arrAccount = Account.Split(',');
                for (int ii = 0; ii < arrAccount.Length; ii++)
                {
                    this.CheckUserIsExists(string.Empty,arrAccount[ii]);
                }
            }
            return true;
        }

        /// <summary>
        /// 检查开始时间
        /// </summary>
        /// <param name="UserID"></param>
        /// <param name="Account"></param>
        /// <param name="WorkDate"></param>
        /// <param name="BeginWorkDate"></param>
        /// <returns></returns>
        public bool CheckBeginDate(string UserID, string Account, string WorkDate, string BeginWorkDate)
        {
            // A confirmation date from the form is compared with WorkDate directly; without one,
            // the stored BeginWorkDate of the user is used. Either way a date earlier than
            // WorkDate throws, for example a confirmation one month before the work date.
            if (BeginWorkDate != "")
            {
                if (BeginWorkDate.CNullToDate() < WorkDate.CNullToDate())
                {
                    throw new Exception(string.Format(@"员工转正日期{0}小于入职日期{1}，请重新选择！", BeginWorkDate, WorkDate));
                }
            }
            else
            {
                // Looking up the user also confirms that the ID or account exists, with the same
                // messages as CheckUserIsExists.
                DataTable tbUser = new DataTable();
                string strWhere = "";
                if (!string.IsNullOrEmpty(UserID))
                {
                    strWhere = " AND (A.UserID='" + SqlEscape(UserID) + "')";

                    tbUser = new SystemUsers().Query(strWhere);
                    if (tbUser.Rows.Count == 0)
                    {
                        throw new Exception(string.Format(@"UserID[{0}]员工不存在，请重新选择！", UserID));
                    }
                }
                else if (!string.IsNullOrEmpty(Account))
                {
                    strWhere = " AND (A.Account='" + SqlEscape(Account) + "')";

                    tbUser = new SystemUsers().Query(strWhere);
                    if (tbUser.Rows.Count == 0)
                    {
                        throw new Exception(string.Format(@"帐号[{0}]员工不存在，请重新选择！", Account));
                    }
                }
                // If neither identifier is given, tbUser stays empty and the method returns true
                // without comparing dates.
                if (tbUser.Rows.Count > 0)
                {
                    BeginWorkDate = tbUser.Rows[0]["BeginWorkDate"].ToString();
                    if (BeginWorkDate != "")
                    {
                        if (BeginWorkDate.CNullToDate() < WorkDate.CNullToDate())
                        {
                            throw new Exception(string.Format(@"员工转正日期{0}小于入职日期{1}，请重新选择！", BeginWorkDate, WorkDate));
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// 检查部门是否已停用
        /// </summary>
        /// <param name="UserID"></param>
        /// <param name="Account"></param>
        /// <param name="JobSeekerID"></param>
        /// <param name="DepartmentID"></param>
        /// <returns></returns>
        public bool CheckDepIsStop(string UserID, string Account, string JobSeekerID, string DepartmentID)
        {
            // Throws when the target department is found with Status 0, which the thrown message
            // reports as stopped. A department ID from the form takes priority; otherwise the
            // department comes from the user, the account or the talent-pool row, in that order.
            DataTable tbDep = new DataTable();

            // With a department ID, SystemDepartment.Query is asked directly; the other branches
            // reach the department through a join.
            if (DepartmentID != "")
            {
                string strWhere = " AND A.DepartmentID='" + SqlEscape(DepartmentID) + "' AND A.Status=0";
                tbDep = new SystemDepartment().Query(strWhere);
            }
            else
            {
                string strSQL;
                // If all four inputs are empty, no query runs and the check passes.
                if (UserID != "")
                {
                    strSQL = @"SELECT TOP 1 1 FROM dbo.System_Users A WITH(NOLOCK) 
 LEFT JOIN dbo.System_Department B WITH(NOLOCK) ON A.DepartmentID=B.DepartmentID 
 WHERE B.Status=0 AND A.UserID='" + SqlEscape(UserID) + "'";
                    DataSource.Query(strSQL, null, tbDep);
                }
                else if (Account != "")
                {
                    strSQL = @"SELECT TOP 1 1 FROM dbo.System_Users A WITH(NOLOCK) 
 LEFT JOIN dbo.System_Department B WITH(NOLOCK) ON A.DepartmentID=B.DepartmentID 
 WHERE B.Status=0 AND A.Account='" + SqlEscape(Account) + "'";
                    DataSource.Query(strSQL, null, tbDep);
                }
                else if (JobSeekerID != "")
                {
                    strSQL = @"SELECT TOP 1 1 FROM dbo.WEB_JobSeeker A WITH(NOLOCK) 
 LEFT JOIN dbo.System_Department B WITH(NOLOCK) ON A.DepartmentID=B.DepartmentID 
 WHERE B.Status=0 AND A.ID='" + SqlEscape(JobSeekerID) + "'";
                    DataSource.Query(strSQL, null, tbDep);
                }
            }
            // Any returned row means the department is stopped; an unknown department returns no
            // row and passes this check.
            if (tbDep.Rows.Count > 0)
            {
                throw new Exception("入职或复职部门已经停用，请重新选择！");
            }
            return true;
        }

        /// <summary>
        /// 获取其中的业务表
        /// </summary>
        /// <param name="TableName"></param>
        /// <param name="TaskID"></param>
        /// <returns></returns>
        public DataTable GetBPMTable(string TableName, int TaskID)
        {
            // Joins the named form table in the BPM database with BPMInstTasks, so each row also
            // carries task columns such as SerialNum, which the batch validators put in their
            // messages. TableName is inserted into the SQL as is.
            DataTable tbBPM = new DataTable();

            string strSQL = string.Format(@" 
            SELECT * FROM {0}..{1} A with(nolock) 
            Inner Join {0}..BPMInstTasks B with(nolock) ON A.TaskID=B.TaskID
            Where A.TaskID={2} ",BPMDBSetting.DBName,TableName, taskID);
            
            DataSource.Query(strSQL, null, tbBPM);
            return tbBPM;
        }

        /// <summary>
        /// 检查该员工是否有人事正在走的流程
        /// </summary>
        /// <param name="UserID"></param>
        /// <param name="Account"></param>
        /// <param name="TaskID"></param>
        /// <returns></returns>
        public bool IsExistsRunningBPM(string UserID, string Account, int TaskID)
        {
            //检查该员工是否有人事正在走的流程
            string strSQL = @"SELECT C.SerialNum,C.OwnerAccount,U.UserName,A.TaskID
                FROM dbo.WF_BusinessUserBPM A WITH(NOLOCK)
                LEFT JOIN dbo.System_Users B WITH(NOLOCK) ON A.UserID=B.UserID
                LEFT JOIN " + BPMDBSetting.DBName + @"..BPMInstTasks C WITH(NOLOCK) ON A.TaskID=C.TaskID
                LEFT JOIN dbo.System_Users U WITH(NOLOCK) ON C.OwnerAccount=U.Account
                WHERE A.BusinessCode IN('1001','1002','1003','1004','1005','1006') AND A.Status=0 ";

            // The task exclusion is always added; with TaskID 0 it reads TaskID<>'0'. Codes 1001
            // to 1006 are checked here, so an open HR change (1007) does not block.
            string strWhere = " AND A.TaskID<>'" + TaskID + "'";
            // A non-empty UserID is used; otherwise Account is compared, even if it is also empty.
            if (!string.IsNullOrEmpty(UserID))
            {
                strWhere += " AND A.UserID='" + SqlEscape(UserID) + "'";
            }
            else
            {
                strWhere += " AND B.Account='" + SqlEscape(Account) + "'";
            }
            strSQL += strWhere;

            DataTable tb = new DataTable();

            COSystemLib.DataSource.Query(strSQL, null, tb);

            // Only the first row is reported. The message gives its task ID, serial number and the
            // owner's name looked up from OwnerAccount; the method returns true or throws.
            if (tb.Rows.Count > 0)
            {
                string SerialNum = tb.Rows[0]["SerialNum"].ToString();
                string UserName = tb.Rows[0]["UserName"].ToString();
                string ginTaskID = tb.Rows[0]["TaskID"].ToString();
                throw new Exception(@"该员工有正在走的人事流程，不能发起流程！TaskID:"+ginTaskID + "," + "流水号：" + SerialNum + ",发起人：" + UserName + "。");
            }
            return true;
        }
        #endregion

        #region 录用审批校验

        /// <summary>
        /// 录用审批校验
        /// </summary>
        /// <param name="doc">Xml文档对象</param>
        /// <param name="TaskID">任务ID</param>
        /// <returns></returns>
        public bool CheckJoin(XmlDocument doc, int TaskID)
        {
            // Reads every field first, then takes one of three paths: a new-employee form (是否新建员工
            // = 1), a talent-pool or existing-user form when person checks apply, or a rehire of
            // an existing user otherwise. After the last two, optional parameters add profile
            // completeness checks. A missing node leaves the default set below.
            XmlNode NodeUserType = doc.SelectSingleNode("XForm/FormData/BPM_录用/UserType");
            XmlNode NodePostStatus = doc.SelectSingleNode("XForm/FormData/BPM_录用/职业现状");
            XmlNode NodeJoinDate = doc.SelectSingleNode("XForm/FormData/BPM_录用/预计到岗时间");
            XmlNode NodeIDCard = doc.SelectSingleNode("XForm/FormData/BPM_录用/身份证号码");
            XmlNode NodeDepFullName = doc.SelectSingleNode("XForm/FormData/BPM_录用/用人部门全称");
            XmlNode NodeDepartment = doc.SelectSingleNode("XForm/FormData/BPM_录用/用人部门");
            XmlNode NodePost = doc.SelectSingleNode("XForm/FormData/BPM_录用/岗位ID");
            XmlNode NodeIsWaitingJoin = doc.SelectSingleNode("XForm/FormData/BPM_录用/IsWaitingJoin");
            XmlNode NodeCreateUser = doc.SelectSingleNode("XForm/FormData/BPM_录用/是否新建员工");
            XmlNode NodeUserName = doc.SelectSingleNode("XForm/FormData/BPM_录用/姓名");
            string JoinDate = "";
            string IDCard = "";
            string strDepFullName = "";
            string Department = "";
            string UserName = "";
            string Post = "";
            // IsWaitingRntry "0" keeps the waiting-join quota branch off, CreateUserIDby "0" sends
            // the form to the existing-person paths, and an empty UserType matches neither 2 nor
            // 3.
            string IsWaitingRntry = "0";
            string CreateUserIDby = "0";
            string UserType = "";

            // Department values have the form <prefix>ID-Name. Removing the prefix and keeping the
            // text before the first '-' leaves the ID, so <prefix>1205-Sales gives 1205.
            if (NodeDepFullName != null)
            {
                strDepFullName = NodeDepFullName.InnerText;
                string[] arrOU = strDepFullName.Replace("ObtelixOU://", "").Split('-');
                strDepFullName = arrOU[0].ToString();
            }
            // The plain department field is reduced the same way and only serves as a fallback for
            // the full-name value.
            if (NodeDepartment != null)
            {
                Department = NodeDepartment.InnerText;
                string[] arrOU = Department.Replace("ObtelixOU://", "").Split('-');
                Department = arrOU[0].ToString();
            }
            // The regex accepts digits with at most one dot, or empty text. A full-name result
            // such as "Sales" is replaced by the plain department field, while "1205" is kept.
            if (strDepFullName != "" && !Regex.IsMatch(strDepFullName, @"^\d*[.]?\d*$"))
            {
                strDepFullName = Department;
            }
            if (NodeJoinDate != null)
            {
                JoinDate = NodeJoinDate.InnerText;
            }
            // An empty arrival date becomes today's date in yyyy-MM-dd, so the date checks below
            // always have a value.
            if (JoinDate == "") JoinDate = System.DateTime.Now.ToString("yyyy-MM-dd");
            if (NodeIDCard != null)
            {
                IDCard = NodeIDCard.InnerText;
            }
            if (NodePost != null)
            {
                Post = NodePost.InnerText;
            }
            if (NodeIsWaitingJoin != null)
            {
                IsWaitingRntry = NodeIsWaitingJoin.InnerText;
            }
            if (NodeCreateUser != null)
            {
                CreateUserIDby = NodeCreateUser.InnerText;
            }
            if (NodeUserName != null)
            {
                UserName = NodeUserName.InnerText;
            }
            if (NodeUserType != null)
            {
                UserType = NodeUserType.InnerText;
            }

            // isCheckPerson decides whether the person checks run, isJobSeeker picks the
            // talent-pool variant, and IsFlagUser holds the code from the date checks, starting at
            // "100", the no-conflict value.
            bool isCheckPerson = false;
            bool isJobSeeker = false;
            string IsFlagUser = "100";

            //如果是新建员工，判断新建员工里是否有该员工信息
            if (CreateUserIDby == "1")
            {
                // New-employee order: blacklist and phone checks, then no existing user or
                // talent-pool entry with this ID card, then the department must not be stopped,
                // then the headcount rules.
                IsBlack(IDCard, UserName);
                //判断该证件号码的员工是否已存在
                CheckExistsUser(IDCard, UserName);
                //检查入职部门
                CheckDepIsStop("", "", "", strDepFullName);
                //判断受限员工在该入职时是否存在定编
                SystemParamValue bll_s_p = new SystemParamValue();
                // Item 1 switches the headcount check on. Item 3, together with the form's
                // IsWaitingJoin flag, chooses the waiting-join quota instead of the boolean
                // over-quota test.
                String IsCheckDecide = bll_s_p.getParamValue("10400561", "1");
                String strIsCompany = new SystemParamValue().getParamValue("10400561", "3");
                if (IsCheckDecide == "1")
                {
                    //排除岗位关系
                    if (new SystemUsers().CheckExcludePost(Post))
                    {
                        // Both conditions must be "1" for the waiting-join branch; any other
                        // combination uses the plain quota test.
                        if (strIsCompany == "1" && IsWaitingRntry == "1")
                        {
                            // The three-argument OverDeptFixed returns a ReturnCode, and a
                            // negative code is reported as the waiting-join quota being full. The
                            // two-argument overload returns true when the quota is full.
                            var rc1 = new SystemUsers().OverDeptFixed(strDepFullName, "", IsWaitingRntry);
                            if (rc1.Code < 0)
                            {
                                throw new Exception("当前部门待入职人员已满，不能再新增员工！");
                            }
                        }
                        else
                        {
                            if (new SystemUsers().OverDeptFixed(strDepFullName, ""))
                            {
                                throw new Exception("当前部门定编人员已满，不能再新增员工！");
                            }
                        }
                    }
                }
            }
            else
            {
                XmlNode NodeUserID;
                // UserType 3 only requires a non-empty UserID and returns at once, skipping every
                // other check, including the profile checks at the end.
                if (UserType.Equals("3"))
                {
                    NodeUserID = doc.SelectSingleNode("XForm/FormData/BPM_录用/UserID");
                    if (NodeUserID.InnerText == "")
                    {
                        throw new Exception("员工不存在，请重新选择！");
                    }
                    return true;
                }
                // UserType 2 is the talent-pool path and always checks the person; for other types
                // the person checks run only when the parameter read below is "1".
                isJobSeeker = UserType.Equals("2");
                if (isJobSeeker)
                {
                    isCheckPerson = true;
                }
                else
                {
                    //组织架构建立逻辑判断
                    SystemParamValue spv = new SystemParamValue();
                    if (spv.getParamValue("1040102505", "1").Equals("1"))
                    {
                        isCheckPerson = true;
                    }
                }

                if (isCheckPerson)
                {
                    // The key node depends on the path: JobSeekerID for the talent pool, UserID
                    // otherwise. If that node is absent, none of the per-person checks run.
                    string nodeName = isJobSeeker ? "JobSeekerID" : "UserID";
                    NodeUserID = doc.SelectSingleNode("XForm/FormData/BPM_录用/" + nodeName);
                    if (NodeUserID != null)
                    {
                        bool isExistsJoin = false;// 判断该证件号码的员工是否已存在
                        string KeyID = NodeUserID.InnerText;

                        if (isJobSeeker)
                        {
                            if (KeyID == "")
                            {
                                throw new Exception("通过人才库发起流程，但是人才库不存在，请重新选择！");
                            }
                            // The entry must exist in WEB_JobSeeker before its department, name
                            // and ID card are used.
                            if (!this.IsJobSeekerExists(KeyID.CNullToInt64()))
                            {
                                throw new Exception("通过人才库发起流程，但是人才库不存在，请重新选择！");
                            }
                            // For a talent-pool form, the department to check is taken from
                            // strDepFullName when present, otherwise from the talent-pool row.
                            CheckDepIsStop("", "", KeyID, strDepFullName);

                            DataTable dtTable = this.GetJobSeeker(KeyID.CNullToInt64());
                            if (dtTable.Rows.Count > 0)
                            {
                                // Only when IdType is "1" does the stored IdCard replace the
                                // form's value for the blacklist and date checks. The name always
                                // comes from the talent-pool row.
                                if (dtTable.Rows[0]["IdType"].ToString() == "1")
                                {
                                    IDCard = dtTable.Rows[0]["IdCard"].ToString();
                                }
                                UserName = dtTable.Rows[0]["Name"].ToString();
                            }

                            // Blacklist and phone checks run with the talent-pool identity, not
                            // the form's entries.
                            IsBlack(IDCard, UserName);

                            //判断受限员工在该入职时是否存在定编
                            SystemParamValue bll_s_p = new SystemParamValue();
                            String IsCheckDecide = bll_s_p.getParamValue("10400561", "1");
                            String strIsCompany = new SystemParamValue().getParamValue("10400561", "3");
                            if (IsCheckDecide == "1")
                            {
                                //排除岗位关系
                                if (new SystemUsers().CheckExcludePost(Post))
                                {
                                    if (strIsCompany == "1" && IsWaitingRntry == "1")
                                    {
                                        var rc1 = new SystemUsers().OverDeptFixed(strDepFullName, "", IsWaitingRntry);
                                        if (rc1.Code < 0)
                                        {
                                            throw new Exception("当前部门待入职人员已满，不能再新增员工！");
                                        }
                                    }
                                    else
                                    {
                                        if (new SystemUsers().OverDeptFixed(strDepFullName, ""))
                                        {
                                            throw new Exception("当前部门定编人员已满，不能再新增员工！");
                                        }
                                    }
                                }
                            }

                            // The talent-pool path checks later onboarding records by ID card and
                            // duplicate onboarding by talent-pool ID, both excluding this task.
                            IsFlagUser = CheckJobSeekerDate(IDCard, JoinDate, TaskID);
                            isExistsJoin = CheckJobSeekerExists(KeyID.CNullToInt64(), TaskID);
                        }
                        else
                        {
                            if (KeyID == "")
                            {
                                throw new Exception("通过员工发起流程，但是员工不存在，请重新选择！");
                            }
                            CheckDepIsStop(KeyID, "", "", strDepFullName);

                            // "-1" matches neither 1 nor 2, so a user not found by the query below
                            // is treated as not currently employed and still gets the quota and
                            // date checks.
                            String UserDifficultyStatusMG = "-1";
                            DataTable dtTable = new SystemUsers().QuerySmartAdv(" AND (A.UserID='" + SqlEscape(KeyID) + "')");
                            if (dtTable.Rows.Count > 0)
                            {
                                // The posttitle column is passed as the ID card, in line with the
                                // other queries that match ID cards against PostTitle.
                                IsBlack(dtTable.Rows[0]["posttitle"].ToString(), dtTable.Rows[0]["UserName"].ToString());
                                UserDifficultyStatusMG = dtTable.Rows[0]["IsDifficulty"].ToString();
                            }

                            string PostStatus = "";
                            if (NodePostStatus != null)
                            {
                                PostStatus = NodePostStatus.InnerText;
                            }

                            //判断受限员工在该入职时是否存在定编
                            SystemParamValue bll_s_p = new SystemParamValue();
                            String IsCheckDecide = bll_s_p.getParamValue("10400561", "1");
                            String strIsCompany = new SystemParamValue().getParamValue("10400561", "3");
                            // The quota and date checks are skipped only when the form's 职业现状 is
                            // "1" and the user's IsDifficulty is 1 or 2. PostStatus "1" with
                            // IsDifficulty "2" skips them; PostStatus "1" with IsDifficulty "3"
                            // still runs them.
                            if (IsCheckDecide == "1" && ((!PostStatus.Equals("1")) || ((!UserDifficultyStatusMG.Equals("1")) && (!UserDifficultyStatusMG.Equals("2")))))
                            {
                                //排除岗位关系
                                if (new SystemUsers().CheckExcludePost(Post))
                                {
                                    if (strIsCompany == "1" && IsWaitingRntry == "1")
                                    {
                                        var rc1 = new SystemUsers().OverDeptFixed(strDepFullName, KeyID, IsWaitingRntry);
                                        if (rc1.Code < 0)
                                        {
                                            throw new Exception("当前部门待入职人员已满，不能再新增员工！");
                                        }
                                    }
                                    else
                                    {
                                        if (new SystemUsers().OverDeptFixed(strDepFullName, KeyID))
                                        {
                                            throw new Exception("当前部门定编人员已满，不能再新增员工！");
                                        }
                                    }
                                }
                            }

                            // Same condition as the quota block, so the date check and the quota
                            // check are skipped together.
                            if ((!PostStatus.Equals("1")) || ((!UserDifficultyStatusMG.Equals("1")) && (!UserDifficultyStatusMG.Equals("2"))))
                            {
                                IsFlagUser = CheckUserDate(IDCard, JoinDate, TaskID);
                            }
                            // Duplicate onboarding is checked on every existing-user path;
                            // PostStatus decides whether a currently employed user counts (see
                            // CheckUserExists).
                            isExistsJoin = CheckUserExists(KeyID.CNullToInt64(), PostStatus, TaskID);
                        }
                        if (isExistsJoin)
                        {
                            throw new Exception("该人员已通过录用审批或正在审批中，不能重复发起！");
                        }

                        string tipCUD = "";
                        // The date-check code becomes a message: "-100" for a later onboarding
                        // record, "-200" for a later change. "100" passes.
                        switch (IsFlagUser)
                        {
                            case "-100":
                                tipCUD = "该员工入职报到中存在已报道和未报到的日期大于入职或者复职日期的记录！";
                                break;
                            case "-200":
                                tipCUD = "该员工最后一条变动日期大于入职或者复职日期！";
                                break;
                        }
                        if (tipCUD != "")
                        {
                            throw new Exception(tipCUD);
                        }
                    }
                }
                else
                {
                    // Rehire path. Checks run in the order blacklist, optional confirmation-date
                    // check, no other running HR task, later-change check, stopped department,
                    // headcount.
                    XmlNode NodeEmpUserID = doc.SelectSingleNode("XForm/FormData/BPM_录用/UserID");
                    XmlNode NodeDraftAccount = doc.SelectSingleNode("XForm/FormData/BPM_录用/DraftAccount");
                    XmlNode NodeAccount = doc.SelectSingleNode("XForm/FormData/BPM_录用/录用人员帐号");
                    XmlNode NodeForceDate = doc.SelectSingleNode("XForm/FormData/BPM_录用/转正日期");
                    string UserID = "";
                    string UserDraftAccount = "";
                    string ForceDate = "";
                    string UserDifficultyStatusMG = "-1";

                    if (NodeEmpUserID != null)
                    {
                        UserID = NodeEmpUserID.InnerText;
                    }
                    // DraftAccount wins when that node exists, even if it is empty; 录用人员帐号 is used
                    // only when the DraftAccount node is missing.
                    if (NodeDraftAccount != null)
                    {
                        UserDraftAccount = NodeDraftAccount.InnerText;
                    }
                    else if (NodeAccount != null)
                    {
                        UserDraftAccount = NodeAccount.InnerText;
                    }
                    if (NodeForceDate != null)
                    {
                        ForceDate = NodeForceDate.InnerText;
                    }
                    string PostStatus = "";
                    if (NodePostStatus != null)
                    {
                        PostStatus = NodePostStatus.InnerText;
                    }
                    // CheckBlack also throws when the user cannot be found, so an unknown person
                    // stops here.
                    CheckBlack(UserID, UserDraftAccount);
                    // The confirmation-date comparison runs only when this parameter item is "1".
                    if (new SystemParamValue().getParamValue("1040051220", "1").Equals("1"))
                    {
                        CheckBeginDate(UserID, UserDraftAccount, JoinDate, ForceDate);
                    }
                    // Throws if the person has any other running HR task of codes 1001 to 1006.
                    IsExistsRunningBPM(UserID, UserDraftAccount, TaskID);

                    // A missing department or post is filled from the user's record, and only in
                    // that case is IsDifficulty read. Otherwise it stays "-1" and the conditions
                    // below treat the person as not employed.
                    if (string.IsNullOrEmpty(strDepFullName) || string.IsNullOrEmpty(Post))
                    {
                        string strWhere = " AND (A.UserID='" + SqlEscape(UserID) + "' OR A.Account='" + SqlEscape(UserDraftAccount) + "') ";
                        DataTable tbUser = new DataTable();
                        tbUser = new SystemUsers().QuerySmartAdv(strWhere);
                        if (tbUser.Rows.Count > 0)
                        {
                            if (string.IsNullOrEmpty(strDepFullName))
                            {
                                strDepFullName = tbUser.Rows[0]["DepartmentID"].CNullToStr();
                            }
                            if (string.IsNullOrEmpty(Post))
                            {
                                Post = tbUser.Rows[0]["Post"].CNullToStr();
                            }
                            UserDifficultyStatusMG = tbUser.Rows[0]["IsDifficulty"].ToString();
                        }
                    }
                    // Same status condition as the other paths; the date check and the quota check
                    // below both depend on it.
                    if ((!PostStatus.Equals("1")) || ((!UserDifficultyStatusMG.Equals("1")) && (!UserDifficultyStatusMG.Equals("2"))))
                    {
                        // The change-date check needs an ID or an account. JoinDate is never empty
                        // here because it was defaulted above.
                        if ((UserID != "" || UserDraftAccount != "") && JoinDate != "")
                        {
                            IsFlagUser = CheckUserDate(UserID, UserDraftAccount, JoinDate);
                        }
                        if (IsFlagUser == "-200")
                        {
                            throw new Exception("该员工最后一条变动日期大于入职或者复职日期！");
                        }
                    }
                    // The department is checked after the date check, so a stopped department is
                    // reported only when the dates pass.
                    CheckDepIsStop(UserID, UserDraftAccount, "", strDepFullName);

                    //判断受限员工在该入职时是否存在定编
                    SystemParamValue bll_s_p = new SystemParamValue();
                    String IsCheckDecide = bll_s_p.getParamValue("10400561", "1");
                    String strIsCompany = new SystemParamValue().getParamValue("10400561", "3");
                    if (IsCheckDecide == "1" && ((!PostStatus.Equals("1")) || ((!UserDifficultyStatusMG.Equals("1")) && (!UserDifficultyStatusMG.Equals("2")))))
                    {
                        //排除岗位关系
                        if (new SystemUsers().CheckExcludePost(Post))
                        {
                            if (strIsCompany == "1" && IsWaitingRntry == "1")
                            {
                                // Both quota calls on this path pass an empty user ID, unlike the
                                // existing-user path, which passes KeyID.
                                var rc1 = new SystemUsers().OverDeptFixed(strDepFullName, "", IsWaitingRntry);
                                if (rc1.Code < 0)
                                {
                                    throw new Exception("当前部门待入职人员已满，不能再新增员工！");
                                }
                            }
                            else
                            {
                                if (new SystemUsers().OverDeptFixed(strDepFullName, ""))
                                {
                                    throw new Exception("当前部门定编人员已满，不能再新增员工！");
                                }
                            }
                        }
                    }
                }
                // Applies only to the existing-user and rehire paths (new-employee and talent-pool
                // forms skip it) and only when the form's UserID has text. checkIsAllFinish
                // returns the missing fields as text, and any text blocks the form.
                if ((new SystemParamValue()).getParamValue("1040051512", "1").CNullToStr().Equals("1")
                    && !isJobSeeker)
                {
                    string userMsgText;
                    NodeUserID = doc.SelectSingleNode("XForm/FormData/BPM_录用/UserID");
                    if (NodeUserID != null && NodeUserID.InnerText != "")
                    {
                        userMsgText = string.Empty;
                        userMsgText = this.checkIsAllFinish(NodeUserID.InnerText);
                        if (userMsgText.Length > 0)
                        {
                            throw new Exception(userMsgText);
                        }
                    }
                }
                // Item 2 of the same parameter turns on the record-history checks below for the
                // same paths.
                if ((new SystemParamValue()).getParamValue("1040051512", "2").CNullToStr().Equals("1")
                    && !isJobSeeker)
                {
                    string jobRightName;
                    string[] Rights;
                    NodeUserID = doc.SelectSingleNode("XForm/FormData/BPM_录用/UserID");
                    // Item 3 is a comma-separated list of BusinessLevel values. When empty, every
                    // user is checked; otherwise only users whose level is in the list. With list
                    // "3,5", level "5" runs the four checks and level "4" skips them.
                    jobRightName = (new SystemParamValue()).getParamValue("1040051512", "3");
                    SystemUsers ge = new SystemUsers();
                    if (NodeUserID != null && NodeUserID.InnerText != "")
                    {
                        string UserID = NodeUserID.InnerText;
                        // findByUser loads the user into ge so that fieldByName can read the
                        // stored BusinessLevel.
                        ge.findByUser(UserID);
                        bool JobRight = false;
                        Rights = jobRightName.Split(',');
                        foreach (string Right in Rights)
                        {
                            if (ge.fieldByName("BusinessLevel").ToString().Equals(Right))
                            {
                                JobRight = true;
                                break;
                            }
                        }
                        // An empty list also yields one empty entry after Split, which is why the
                        // empty case is tested on its own.
                        if ((!string.IsNullOrEmpty(jobRightName) && JobRight)
                            || string.IsNullOrEmpty(jobRightName))
                        {
                            // Each history check needs at least one row, and the first empty one
                            // throws, in the order education, work, certificates, family.
                            if (!this.checkEducation(UserID))
                            {
                                throw new Exception("该员工教育经历为空！");
                            }
                            if (!this.checkWorkExperience(UserID))
                            {
                                throw new Exception("该员工工作经历为空！");
                            }
                            if (!this.checkCertificate(UserID))
                            {
                                throw new Exception("该员工资格证书为空！");
                            }
                            if (!this.checkFamilyInfo(UserID))
                            {
                                throw new Exception("该员工家庭信息为空！");
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// 批量审批录用
        /// </summary>
        /// <param name="TaskID"></param>
        /// <returns></returns>
        public bool CheckJoin(int TaskID)
        {
            // Batch counterpart of the XML onboarding check: the same fields come from the saved
            // row and most messages carry the serial number. The path choice differs: the
            // parameter alone picks the person-check branch or the rehire branch, and UserType 3
            // is recognised only inside the person-check branch.
            DataTable tbJoin = GetBPMTable("BPM_录用",TaskID);
            string IDCard = "";
            string JoinDate = "";
            string UserType = "";
            string PostStatus = "";
            string UserID1 = "";
            string JobSeekerID = "";
            string UserDraftAccount = "";
            string ForceDate = "";
            string SerialNum = "";
            string strDepFullName = "";
            string Post = "";
            string IsWaitingRntry = "0";
            string UserName = "";
            string CreateUserIDby = "0";//是否新建员工


            // No saved row means there is nothing to validate.
            if (tbJoin.Rows.Count == 0)
            {
                return true;
            }
            if (tbJoin.Rows.Count > 0)
            {
                CreateUserIDby = tbJoin.Rows[0]["是否新建员工"].ToString();
                JoinDate = tbJoin.Rows[0]["预计到岗时间"].ToString();
                IDCard = tbJoin.Rows[0]["身份证号码"].ToString();
                UserType = tbJoin.Rows[0]["UserType"].ToString();
                PostStatus = tbJoin.Rows[0]["职业现状"].ToString();
                UserID1 = tbJoin.Rows[0]["UserID"].ToString();
                JobSeekerID = tbJoin.Rows[0]["JobSeekerID"].ToString();
                // DraftAccount is preferred and an empty value falls back to 录用人员帐号. The XML
                // version instead tests for a missing node.
                UserDraftAccount = tbJoin.Rows[0]["DraftAccount"].ToString() == "" ? tbJoin.Rows[0]["录用人员帐号"].ToString() : tbJoin.Rows[0]["DraftAccount"].ToString();
                ForceDate = tbJoin.Rows[0]["转正日期"].ToString();
                SerialNum = tbJoin.Rows[0]["SerialNum"].ToString();//流水号  
                strDepFullName = tbJoin.Rows[0]["用人部门全称"].ToString();//部门全称
                // Only the full-name column is reduced to its ID; there is no fallback to the
                // plain department field as in the XML version.
                string[] arrOU = strDepFullName.Replace("ObtelixOU://", "").Split('-');
                strDepFullName = arrOU[0].ToString();
                if (JoinDate == "") JoinDate = System.DateTime.Now.ToString("yyyy-MM-dd");
                // IsWaitingJoin is read only when the column exists, and an empty value counts as
                // "0".
                if (tbJoin.Columns.Contains("IsWaitingJoin"))
                {
                    IsWaitingRntry = (tbJoin.Rows[0]["IsWaitingJoin"].ToString() == "") ? "0" : tbJoin.Rows[0]["IsWaitingJoin"].ToString();
                }
                Post = tbJoin.Rows[0]["岗位ID"].ToString();
            }
            //如果是新建员工，判断新建员工里是否有该员工信息
            if (CreateUserIDby == "1")
            {
                // UserName is still empty on this path, and IsBlack's name-based blacklist test
                // requires a non-empty name, so only the ID card is checked here.
                IsBlack(IDCard, UserName);
                //判断该证件号码的员工是否已存在
                CheckExistsUser(IDCard, UserName);
                //检查入职部门
                CheckDepIsStop("", "", "", strDepFullName);
                //判断受限员工在该入职时是否存在定编
                SystemParamValue bll_s_p = new SystemParamValue();

                String IsCheckDecide = bll_s_p.getParamValue("10400561", "1");
                String strIsCompany = new SystemParamValue().getParamValue("10400561", "3");
                if (IsCheckDecide == "1")
                {
                    //排除岗位关系
                    if (new SystemUsers().CheckExcludePost(Post))
                    {
                        if (strIsCompany == "1" && IsWaitingRntry == "1")
                        {
                            var rc1 = new SystemUsers().OverDeptFixed(strDepFullName, "", IsWaitingRntry);
                            if (rc1.Code < 0)
                            {
                                throw new Exception("当前部门待入职人员已满，不能再新增员工！");
                            }
                        }
                        else
                        {

                            if (new SystemUsers().OverDeptFixed(strDepFullName, ""))
                            {
                                throw new Exception("当前部门定编人员已满，不能再新增员工！");
                            }
                        }
                    }
                }
            }
            else
            {
                bool isJobSeeker = false;
                string IsFlagUser = "100";
                //组织架构建立逻辑判断
                SystemParamValue spv = new SystemParamValue();
                // true sends the task to the talent-pool or existing-user checks, false to the
                // rehire checks.
                bool IsFlagJobSeeker = spv.getParamValue("1040102505", "1").Equals("1");

                if (IsFlagJobSeeker)
                {
                    // UserType 3 returns after requiring a non-empty UserID, skipping everything
                    // else, including the profile checks.
                    if (UserType.Equals("3"))
                    {

                        if (UserID1 == "")
                        {
                            throw new Exception("流水号：" + SerialNum + ",员工不存在，请重新选择！");
                        }
                        return true;
                    }
                    else
                    {
                        isJobSeeker = UserType.Equals("2");
                    }
                    // If neither a talent-pool ID nor a user ID is present, this branch performs
                    // no checks.
                    if (JobSeekerID != "" || UserID1 != "")
                    {
                        bool isExistsJoin = false;// 判断该证件号码的员工是否已存在

                        if (isJobSeeker)
                        {
                            if (JobSeekerID == "")
                            {
                                throw new Exception("流水号：" + SerialNum + ",通过人才库发起流程，但是人才库不存在，请重新选择！");
                            }
                            else if (!this.IsJobSeekerExists(JobSeekerID.CNullToInt64()))
                            {
                                throw new Exception("流水号：" + SerialNum + ",通过人才库发起流程，但是人才库不存在，请重新选择！");
                            }
                            CheckDepIsStop("", "", JobSeekerID, strDepFullName);

                            // As in the XML version, the stored IdCard is used only for IdType "1"
                            // and the name always comes from the talent-pool row.
                            DataTable dtTable = this.GetJobSeeker(JobSeekerID.CNullToInt64());
                            if (dtTable.Rows.Count > 0)
                            {

                                if (dtTable.Rows[0]["IdType"].ToString() == "1")
                                {
                                    IDCard = dtTable.Rows[0]["IdCard"].ToString();
                                }
                                UserName = dtTable.Rows[0]["Name"].ToString();
                            }

                            IsBlack(IDCard, UserName);

                            //判断受限员工在该入职时是否存在定编
                            SystemParamValue bll_s_p = new SystemParamValue();
                            String IsCheckDecide = bll_s_p.getParamValue("10400561", "1");
                            String strIsCompany = new SystemParamValue().getParamValue("10400561", "3");
                            if (IsCheckDecide == "1")
                            {
                                //排除岗位关系
                                if (new SystemUsers().CheckExcludePost(Post))
                                {
                                    if (strIsCompany == "1" && IsWaitingRntry == "1")
                                    {
                                        var rc1 = new SystemUsers().OverDeptFixed(strDepFullName, "", IsWaitingRntry);
                                        if (rc1.Code < 0)
                                        {
                                            throw new Exception("当前部门待入职人员已满，不能再新增员工！");
                                        }
                                    }
                                    else
                                    {

                                        if (new SystemUsers().OverDeptFixed(strDepFullName, ""))
                                        {
                                            throw new Exception("当前部门定编人员已满，不能再新增员工！");
                                        }
                                    }
                                }
                            }

                            // Both checks exclude this task, so reprocessing it does not match its
                            // own records.
                            IsFlagUser = CheckJobSeekerDate(IDCard, JoinDate, TaskID);
                            isExistsJoin = CheckJobSeekerExists((JobSeekerID.CNullToInt64()), TaskID);
                        }
                        else
                        {
                            if (UserID1 == "")
                            {
                                throw new Exception("流水号：" + SerialNum + ",通过员工发起流程，但是员工不存在，请重新选择！");
                            }
                            CheckDepIsStop(UserID1, "", "", strDepFullName);

                            // The user row supplies the ID card for the blacklist check and
                            // IsDifficulty for the status condition.
                            DataTable dtTable = new SystemUsers().QuerySmartAdv(" AND (A.UserID='" + SqlEscape(UserID1) + "')");

                            String UserDifficultyStatusMG = "-1";
                            if (dtTable.Rows.Count > 0)
                            {
                                IsBlack(dtTable.Rows[0]["posttitle"].ToString(), dtTable.Rows[0]["UserName"].ToString());
                                UserDifficultyStatusMG = dtTable.Rows[0]["IsDifficulty"].ToString();

                            }

                            //判断受限员工在该入职时是否存在定编
                            SystemParamValue bll_s_p = new SystemParamValue();
                            String IsCheckDecide = bll_s_p.getParamValue("10400561", "1");
                            String strIsCompany = new SystemParamValue().getParamValue("10400561", "3");
                            // The quota and date checks are skipped only when PostStatus is "1"
                            // and IsDifficulty is 1 or 2, matching the XML version.
                            if (IsCheckDecide == "1" && ((!PostStatus.Equals("1")) || ((!UserDifficultyStatusMG.Equals("1")) && (!UserDifficultyStatusMG.Equals("2")))))
                            {
                                //排除岗位关系
                                if (new SystemUsers().CheckExcludePost(Post))
                                {
                                    if (strIsCompany == "1" && IsWaitingRntry == "1")
                                    {
                                        var rc1 = new SystemUsers().OverDeptFixed(strDepFullName, UserID1, IsWaitingRntry);
                                        if (rc1.Code < 0)
                                        {
                                            throw new Exception("当前部门待入职人员已满，不能再新增员工！");
                                        }
                                    }
                                    else
                                    {
                                        if (new SystemUsers().OverDeptFixed(strDepFullName, UserID1))
                                        {
                                            throw new Exception("当前部门定编人员已满，不能再新增员工！");
                                        }
                                    }
                                }
                            }

                            if ((!PostStatus.Equals("1")) || ((!UserDifficultyStatusMG.Equals("1")) && (!UserDifficultyStatusMG.Equals("2"))))
                            {
                                IsFlagUser = CheckUserDate(IDCard, JoinDate, TaskID);
                            }
                            // Duplicate onboarding is always checked on this path, with PostStatus
                            // passed on.
                            isExistsJoin = CheckUserExists(UserID1.CNullToInt64(), PostStatus, TaskID);
                        }
                        if (isExistsJoin)
                        {
                            throw new Exception("流水号：" + SerialNum + ",该人员已通过录用审批或正在审批中，不能重复发起！");
                        }

                        string tipCUD = "";
                        switch (IsFlagUser)
                        {
                            case "-100":
                                tipCUD = "流水号：" + SerialNum + ",该员工入职报到中存在已报道和未报到的日期大于入职或者复职日期的记录！";
                                break;
                            case "-200":
                                tipCUD = "流水号：" + SerialNum + ",该员工最后一条变动日期大于入职或者复职日期！";
                                break;
                        }
                        if (tipCUD != "")
                        {
                            throw new Exception(tipCUD);
                        }
                    }
                }
                else
                {
                    // In batch mode the rehire path always queries the user record, so
                    // IsDifficulty is known even when the department and post are present.
                    CheckBlack(UserID1, UserDraftAccount);
                    string checkBeginDate = new SystemParamValue().getParamValue("1040051220", "1");
                    if (checkBeginDate.Equals("1"))
                    {
                        CheckBeginDate(UserID1, UserDraftAccount, JoinDate, ForceDate);
                    }
                    IsExistsRunningBPM(UserID1, UserDraftAccount, TaskID);

                    // "-1" counts as not employed if the user is not found.
                    string UserDifficultyStatusMG = "-1";
                    DataTable tbUser = new DataTable();
                    string strWhere = " AND (A.UserID='" + SqlEscape(UserID1) + "' OR A.Account='" + SqlEscape(UserDraftAccount) + "') ";
                    tbUser = new SystemUsers().QuerySmartAdv(strWhere);
                    if (tbUser.Rows.Count > 0)
                    {
                        if (string.IsNullOrEmpty(strDepFullName))
                        {
                            strDepFullName = tbUser.Rows[0]["DepartmentID"].CNullToStr();
                        }
                        if (string.IsNullOrEmpty(Post))
                        {
                            Post = tbUser.Rows[0]["Post"].CNullToStr();
                        }
                        UserDifficultyStatusMG = tbUser.Rows[0]["IsDifficulty"].ToString();
                    }
                    // The later-change check runs unless the person is currently employed and
                    // PostStatus is "1".
                    if ((!PostStatus.Equals("1")) || ((!UserDifficultyStatusMG.Equals("1")) && (!UserDifficultyStatusMG.Equals("2"))))
                    {
                        if (UserID1 != "" || UserDraftAccount != "")
                        {
                            IsFlagUser = CheckUserDate(UserID1, UserDraftAccount, JoinDate);
                        }
                    }
                    // The "-200" test sits outside the status condition, but IsFlagUser changes
                    // only inside it, so skipping the date check leaves "100" and passes.
                    if (IsFlagUser == "-200")
                    {
                        throw new Exception("流水号：" + SerialNum + ",该员工最后一条变动日期大于入职或者复职日期！");
                    }
                    CheckDepIsStop(UserID1, UserDraftAccount, "", strDepFullName);

                    //判断受限员工在该入职时是否存在定编
                    SystemParamValue bll_s_p = new SystemParamValue();
                    String IsCheckDecide = bll_s_p.getParamValue("10400561", "1");
                    String strIsCompany = new SystemParamValue().getParamValue("10400561", "3");
                    if (IsCheckDecide == "1" && ((!PostStatus.Equals("1")) || ((!UserDifficultyStatusMG.Equals("1")) && (!UserDifficultyStatusMG.Equals("2")))))
                    {
                        //排除岗位关系
                        if (new SystemUsers().CheckExcludePost(Post))
                        {
                            if (strIsCompany == "1" && IsWaitingRntry == "1")
                            {
                                var rc1 = new SystemUsers().OverDeptFixed(strDepFullName, "", IsWaitingRntry);
                                if (rc1.Code < 0)
                                {
                                    throw new Exception("当前部门待入职人员已满，不能再新增员工！");
                                }
                            }
                            else
                            {
                                if (new SystemUsers().OverDeptFixed(strDepFullName, ""))
                                {
                                    throw new Exception("当前部门定编人员已满，不能再新增员工！");
                                }
                            }
                        }
                    }
                }
                // These profile checks key on UserType rather than the path taken, so they apply
                // to both the existing-user and rehire branches.
                if ((new SystemParamValue()).getParamValue("1040051512", "1").CNullToStr().Equals("1")
                    && !UserType.Equals("2"))
                {                    
                    string userMsgText;                   
                    userMsgText = string.Empty;
                    userMsgText = this.checkIsAllFinish(UserID1);
                    if (userMsgText.Length > 0)
                    {
                        throw new Exception(userMsgText);
                    }
                }
                // Same level-list rule as the XML version: an empty list checks every user.
                if ((new SystemParamValue()).getParamValue("1040051512", "2").CNullToStr().Equals("1")
                    && !UserType.Equals("2"))
                {
                    string jobRightName; 
                    string[] Rights;
                    jobRightName = (new SystemParamValue()).getParamValue("1040051512", "3");
                    SystemUsers ge = new SystemUsers();
                    ge.findByUser(UserID1);
                    bool JobRight=false;                            
                    Rights = jobRightName.Split(',');
                    foreach ( string Right in Rights)
                    {
                        if ( ge.fieldByName("BusinessLevel").ToString().Equals(Right) )
                        {
                            JobRight =true;
                            break;
                        }
                    }
                    if ((!string.IsNullOrEmpty(jobRightName) && JobRight)
                        || string.IsNullOrEmpty(jobRightName))
                    {                                
                        if (!this.checkEducation(UserID1))
                        {
                            throw new Exception("该员工教育经历为空！");
                        }
                        if (!this.checkWorkExperience(UserID1))
                        {
                            throw new Exception("该员工工作经历为空！");
                        }
                        if (!this.checkCertificate(UserID1))
                        {
                            throw new Exception("该员工资格证书为空！");
                        }
                        if (!this.checkFamilyInfo(UserID1))
                        {
                            throw new Exception("该员工家庭信息为空！");
                        }
                    }
                }

            }
            return true;
        }


        /// <summary>
        /// 入职申请开启前，校验员工信息的必填项是否都已填写
        /// </summary>
        /// <returns></returns>
        public string checkIsAllFinish(string userid)
        {

            // Builds the list of missing profile fields for one user from the parameter rows of
            // type 10400510 whose value is "1". Each ParamText holds '&'-separated entries of the
            // form Label=Column;Attr=Kind. For ParamText "Edu=EduLevel;t=select&School=School", a
            // user with EduLevel "0" and an empty School gets two lines.
            SystemUsers SU = new SystemUsers();
            StringBuilder retMsg=new StringBuilder();
            string businessCodeID = string.Empty;
            DataTable dtuser = SU.Query(" AND A.UserID='" + SqlEscape(userid) + "'");
            // Every enabled row is processed, so fields can be spread across several parameter
            // rows.
            DataTable sysVal = (new SystemParamValue()).queryParam(" and ParamTypeID='10400510'and ParamValue='1' ");
            string jobRightName;
            // Item 4 lists BusinessLevel values exempt from the education-related fields. The user
            // row is read as Rows[0], so the user must exist.
            jobRightName = (new SystemParamValue()).getParamValue("1040051512","4");           
			
            string[] Rights;
            Rights = jobRightName.Split(',');
            // JobRight starts true and turns false when the user's level is in the list; false
            // skips the edulevel, speciality and school fields, compared without regard to case.
            bool JobRight = true;
            foreach ( string Right in Rights)
            {
                if (  dtuser.Rows[0]["BusinessLevel"] != null
                    && dtuser.Rows[0]["BusinessLevel"].CNullToStr().Equals(Right) )
                {
                    JobRight = false;
                    break;
                }
            }
            // With no enabled rows the result is empty and the caller lets the form pass.
            if ( sysVal.Rows.Count > 0)
            {
                for ( int i=0 ;i< sysVal.Rows.Count;i++)
                {
                    string BusinessCodeALL = sysVal.Rows[i]["ParamText"].CNullToStr();
                    if ( ! string.IsNullOrEmpty(BusinessCodeALL))
                    {
                        // Entries are separated by '&'; within an entry, ';' separates the field
                        // part from the optional kind part.
                        foreach (string BusinessCode in BusinessCodeALL.Split('&'))
                        {
                            // infos[0] must contain '=' or the entry is skipped.
                            string[] infos = BusinessCode.Split(';');
                            string[] Bus = infos[0].Split('=');
                            if (Bus.Length > 1)
                            {
                                string Name = Bus[0];
                                string Field = Bus[1];
                                // The exemption applies by column name, not by label.
                                if ( ! JobRight 
                                    && (Field.ToLower()== "edulevel" 
                                    || Field.ToLower()== "speciality" 
                                    || Field.ToLower()=="school"))
                                {
                                    continue;
                                }
                                // businessCodeID is declared outside the loops, so a kind set by
                                // one entry carries over to later entries that have none, until
                                // another entry sets a new kind.
                                if (infos.Length > 1 && infos[1] != "")//传入流程页面的属性                        
                                    businessCodeID = infos[1].Split('=')[1];
                                // For "select" fields, an empty value or "0" counts as not chosen;
                                // for other kinds only an empty value counts as missing.
                                if (businessCodeID.ToLower() == "select")
                                {
                                    if (string.IsNullOrEmpty(dtuser.Rows[0][Field].CNullToStr())
                                        || dtuser.Rows[0][Field].CNullToStr() == "0")//为未选中
                                    {
                                        retMsg.Append( "员工信息"+Name + "未填写\n");
                                    }
                                }
                                else
                                {
                                    if (string.IsNullOrEmpty(dtuser.Rows[0][Field].CNullToStr()))//为未填写
                                    {
                                        retMsg.Append("员工信息" + Name + "未填写\n");
                                    }
                                }
                            }
                        }
                    }

                }
            }
            // Each missing field adds one line ending in \n; an empty result means all configured
            // fields are filled.
            return retMsg.ToString();
        }

        /// <summary>
        /// 检查员工的教育经历
        /// </summary>
        /// <param name="userid"></param>
        /// <returns></returns>
        public bool checkEducation(string userid)
        {
            // Each of these four helpers returns true when the user has at least one row of that
            // record type, judged only by the row count of findByUserID.
            Education edu = new Education();
            DataTable dtedu = edu.findByUserID(userid);
            if (dtedu.Rows.Count > 0)
            {
                return true;
            }
            else
                return false;
        }
        /// <summary>
        /// 检查员工的工作经历
        /// </summary>
        /// <param name="userid"></param>
        /// <returns></returns>
        public bool checkWorkExperience(string userid)
        {
            // Work history follows the same one-row rule as education.
            Experience exp = new Experience();
            DataTable dtexp = exp.findByUserID(userid);
            if (dtexp.Rows.Count > 0)
            {
                return true;
            }
            else
                return false;
        }
        /// <summary>
        /// 检查员工的资格证书
        /// </summary>
        /// <param name="userid"></param>
        /// <returns></returns>
        public bool checkCertificate(string userid)
        {
            // Certificates follow the same one-row rule.
            Certificate cer = new Certificate();
            DataTable dtcer = cer.findByUserID(userid);
            if (dtcer.Rows.Count > 0)
            {
                return true;
            }
            else
                return false;
        }
        /// <summary>
        /// 检查员工的家庭信息
        /// </summary>
        /// <param name="userid"></param>
        /// <returns></returns>
        public bool checkFamilyInfo(string userid)
        {
            // Family records follow the same one-row rule.
            FamilyInfo fami = new FamilyInfo();
            DataTable dtfami = fami.findByUserID(userid);
            if (dtfami.Rows.Count > 0)
            {
                return true;
            }
            else
                return false;
        }
        #endregion

        #region 转正审批校验

        /// <summary>
        /// 转正审批校验
        /// </summary>
        /// <param name="doc">Xml文档对象</param>
        /// <param name="TaskID">任务ID</param>
        /// <returns></returns>
        public bool CheckZhuanZheng(XmlDocument doc, int TaskID)
        {
            // Probation confirmation. The user must exist and have no other running HR task.
            // Unless isprobationPost is "1", the user must also be on probation (IsDifficulty 1),
            // have no confirmation recorded since their last start record, and have a date not
            // earlier than their latest change.
            XmlNode NodeForceDate = doc.SelectSingleNode("XForm/FormData/BPM_转正/ForceDate");
            XmlNode NodeUserID = doc.SelectSingleNode("XForm/FormData/BPM_转正/UserID");
            XmlNode NodeAccount = doc.SelectSingleNode("XForm/FormData/BPM_转正/Account");
            XmlNode NodeIsprobationPost = doc.SelectSingleNode("XForm/FormData/BPM_转正/isprobationPost");
            string UserID = "";
            string Account = "";
            string ForceDate = "";
            string strWhere = "";
            DateTime? checkDate = null;
            if (NodeUserID != null)
            {
                UserID = NodeUserID.InnerText;
            }
            if (NodeAccount != null)
            {
                Account = NodeAccount.InnerText;
            }
            if (NodeForceDate != null)
            {
                ForceDate = NodeForceDate.InnerText;
            }
            // Both checks run before the isprobationPost shortcut, so they apply to every
            // confirmation form.
            this.CheckUserIsExists(UserID, Account);
            this.IsExistsRunningBPM(UserID, Account, TaskID);
            string isProbationPost = "";
            if (NodeIsprobationPost != null)
            {
                isProbationPost = NodeIsprobationPost.InnerText;
            }
            // isprobationPost "1" ends validation after the existence and running-task checks.
            if (isProbationPost == "1")
            {
                return true;
            }

            // UserID and Account are combined with OR, so either one matching a probation user is
            // enough.
            strWhere = " AND (A.UserID='" + SqlEscape(UserID) + "' OR A.Account='" + SqlEscape(Account) + "') AND A.IsDifficulty in(1) ";
            DataTable tbUser = new DataTable();
            tbUser = new SystemUsers().QuerySmartAdv(strWhere);
            if (tbUser.Rows.Count == 0)
            {
                throw new Exception("员工状态不为试用，不能转正！");
            }

            // IsExistsZhuanZheng throws when a later confirmation record exists and otherwise
            // returns true.
            if (!this.IsExistsZhuanZheng(UserID, Account))
            {
                return false;
            }

            //转正时间
            if (ForceDate == "")
            {
                ForceDate = System.DateTime.Now.ToString("yyyy-MM-dd");
            }
            try
            {
                // DateTime.Parse uses the current culture. A failure becomes the format message;
                // the original string, not the parsed value, goes on to CheckUserDate.
                checkDate = System.DateTime.Parse(ForceDate);
            }
            catch
            {
                throw new Exception("转正时间格式不正确！");
            }
            DataTable tbLast = new DataTable();

            if (ForceDate != "")
            {
                // "-200" means a change record is dated after the requested confirmation date.
                string isCUD = this.CheckUserDate(UserID, Account, ForceDate);
                if (isCUD == "-200")
                {
                    throw new Exception("转正时间小于最后一次变动时间，不能转正！");
                }
            }
            return true;
        }

        /// <summary>
        /// 转正批量审批
        /// </summary>
        /// <param name="TaskID"></param>
        /// <returns></returns>
        public bool CheckZhuanZheng(int TaskID)
        {
            // Batch version over the saved row; same order of checks, with the serial number in
            // messages except the one thrown inside IsExistsZhuanZheng.
            DataTable tbZhuanZheng = GetBPMTable("BPM_转正",TaskID);
            string UserID = "";
            string ForceDate = "";
            string Account = "";
            string SerialNum = "";
            string strWhere = "";
            string IsprobationPost = "";
            // No saved row means nothing to validate.
            if (tbZhuanZheng.Rows.Count == 0)
            {
                return true;
            }

            if (tbZhuanZheng.Rows.Count > 0)
            {                
                ForceDate = tbZhuanZheng.Rows[0]["ForceDate"].ToString();
                UserID = tbZhuanZheng.Rows[0]["UserID"].ToString();
                Account = tbZhuanZheng.Rows[0]["Account"].ToString();
                SerialNum = tbZhuanZheng.Rows[0]["SerialNum"].ToString();
                // IsprobationPost is read from the saved column of that name; "1" returns right
                // after the existence and running-task checks.
                IsprobationPost = tbZhuanZheng.Rows[0]["IsprobationPost"].ToString();
            }

            DateTime? checkDate = null;
            this.CheckUserIsExists(UserID, Account);
            this.IsExistsRunningBPM(UserID, Account, TaskID);

            if (IsprobationPost == "1")
            {
                return true;
            }

            strWhere = " AND (A.UserID='" + SqlEscape(UserID) + "' OR A.Account='" + SqlEscape(Account) + "') AND A.IsDifficulty in(1) ";
            DataTable tbUser = new DataTable();
            tbUser = new SystemUsers().QuerySmartAdv(strWhere);
            if (tbUser.Rows.Count == 0)
            {
                throw new Exception("流水号：" + SerialNum + ",员工状态不为试用，不能转正！");
            }

            if (!this.IsExistsZhuanZheng(UserID, Account))
            {
                return false;
            }

            //转正时间
            if (ForceDate == "")
            {
                ForceDate = System.DateTime.Now.ToString("yyyy-MM-dd");
            }
            try
            {
                checkDate = System.DateTime.Parse(ForceDate);
            }
            catch
            {
                throw new Exception("流水号：" + SerialNum + ",转正时间格式不正确！");
            }
            DataTable tbLast = new DataTable();

            if (ForceDate != "")
            {
                string isCUD = CheckUserDate(UserID, Account, ForceDate);
                if (isCUD == "-200")
                {
                    throw new Exception("流水号：" + SerialNum + ",转正时间小于最后一次变动时间，不能转正！");
                }
            }
            return true;
        }

        /// <summary>
        /// 检查员工是否存在转正记录
        /// </summary>
        /// <param name="UserID"></param>
        /// <param name="Account"></param>
        /// <returns></returns>
        public bool IsExistsZhuanZheng(string UserID, string Account)
        {
            // Finds the user's latest record of type 1 or 5 and throws if any type 2 record has a
            // higher ID. IDs 10 (type 1) and 14 (type 2) throw; 10 (type 2) and 14 (type 5) pass.
            // A user with no type 1 or 5 record never matches, because the inner join finds
            // nothing.
            DataTable tbLast = new DataTable();
            string strSQL;
            if (UserID != "")
            {
                // UserID takes priority; the subquery and the outer filter both restrict to that
                // user.
                strSQL = @"SELECT TOP 1 1 
 FROM HR_ChangeDetail A WITH(NOLOCK) 
 INNER JOIN ( 
 	SELECT MAX(ID) AS ID,UserId 
 	FROM HR_ChangeDetail WITH(NOLOCK) 
 	WHERE TypeId IN (1,5) AND UserId='" + SqlEscape(UserID) + @"' 
 	GROUP BY UserId 
 ) B ON A.ID >B.ID AND A.UserId=B.UserId 
 WHERE A.UserId='" + SqlEscape(UserID) + @"' AND A.TypeId=2 
";

                DataSource.Query(strSQL, null, tbLast);

            }
            else if (Account != "")
            {
                // The account variant resolves the user through System_Users inside the subquery.
                // The outer query needs no user filter because the join on UserId already limits
                // it.
                strSQL = @"SELECT TOP 1 1 
 FROM HR_ChangeDetail A WITH(NOLOCK) 
 INNER JOIN ( 
 	SELECT MAX(H.ID) AS ID,H.UserId 
 	FROM HR_ChangeDetail H WITH(NOLOCK) 
     INNER JOIN System_Users U WITH(NOLOCK) ON H.UserId=U.UserID 
 	WHERE H.TypeId IN (1,5) AND U.Account='" + SqlEscape(Account) + @"' 
 	GROUP BY H.UserId 
 ) B ON A.ID >B.ID AND A.UserId=B.UserId 
 WHERE A.TypeId=2 
";
                DataSource.Query(strSQL, null, tbLast);

            }
            // Returns true or throws; it never returns false.
            if (tbLast.Rows.Count > 0)
            {
                throw new Exception("员工已经存在转正记录，不能再次转正！");
            }
            return true;
        }

        #endregion

        #region 人员调动审批校验

        /// <summary>
        /// 人员调动审批校验
        /// </summary>
        /// <param name="doc">Xml文档对象</param>
        /// <param name="TaskID">任务ID</param>
        /// <returns></returns>
        public bool CheckTransfer(XmlDocument doc, int TaskID)
        {
            // Transfer validation: the user must exist, have no other running HR task, be on
            // probation or normal status (IsDifficulty 1 or 2), and have no change dated after the
            // transfer date. When the target department differs from the current one, the
            // headcount rules are applied to the target.
            XmlNode NodeChangeDate = doc.SelectSingleNode("XForm/FormData/BPM_人员调动/调动日期");
            XmlNode NodeUserID = doc.SelectSingleNode("XForm/FormData/BPM_人员调动/UserID");
            XmlNode NodeAccount = doc.SelectSingleNode("XForm/FormData/BPM_人员调动/Account");
            XmlNode NodeDepartmentID = doc.SelectSingleNode("XForm/FormData/BPM_人员调动/ToDepartFullName");
            XmlNode NodePost = doc.SelectSingleNode("XForm/FormData/BPM_人员调动/新岗位ID");
            string UserID = "";
            string Account = "";
            string ChangeDate = "";
            string strWhere = "";
            DateTime? checkDate = null;
            string DepartmentID = "";
            string Post = "";
            // The target department uses the same <prefix>ID-Name format, reduced to the ID before
            // the first '-'.
            if (NodeDepartmentID != null)
            {
                DepartmentID = NodeDepartmentID.InnerText;
                string[] arrOU = DepartmentID.Replace("ObtelixOU://", "").Split('-');
                DepartmentID = arrOU[0].ToString();
            }
            if (NodeUserID != null)
            {
                UserID = NodeUserID.InnerText;
            }
            if (NodeAccount != null)
            {
                Account = NodeAccount.InnerText;
            }
            if (NodeChangeDate != null)
            {
                ChangeDate = NodeChangeDate.InnerText;
            }
            if (NodePost != null)
            {
                Post = NodePost.InnerText;
            }

            // Both checks come before the status query, so a missing user or a running task is
            // reported first.
            this.CheckUserIsExists(UserID, Account);
            this.IsExistsRunningBPM(UserID, Account, TaskID);


            // The user row found here also provides the current department for the comparison
            // below.
            strWhere = " AND (A.UserID='" + SqlEscape(UserID) + "' OR A.Account='" + SqlEscape(Account) + "') AND A.IsDifficulty in(1,2) ";
            DataTable tbUser = new DataTable();
            tbUser = new SystemUsers().QuerySmartAdv(strWhere);
            if (tbUser.Rows.Count == 0)
            {
                throw new Exception("员工状态不为试用或正常，不能进行变动！");
            }

            // An empty date defaults to today before the parse and the later-change check.
            if (ChangeDate == "")
            {
                ChangeDate = System.DateTime.Now.ToString("yyyy-MM-dd");
            }
            try
            {
                checkDate = System.DateTime.Parse(ChangeDate);
            }
            catch
            {
                throw new Exception("变动时间格式不正确！");
            }
            DataTable tbLast = new DataTable();

            if (ChangeDate != "")
            {
                string isCUD = this.CheckUserDate(UserID, Account, ChangeDate);
                if (isCUD == "-200")
                {
                    throw new Exception("变动时间小于最后一次变动时间，不能进行变动！");
                }
            }

            // Headcount is checked only for a real department change; staying in the same
            // department skips it. The comparison is between the text values of the two IDs.
            if (tbUser.Rows.Count > 0 && DepartmentID != "")
            {
                if (tbUser.Rows[0]["DepartmentID"].ToString() != DepartmentID)
                {
                    //受限员工选择调动员工部门
                    //判断受限员工在该入职时是否存在定编
                    SystemParamValue bll_s_p = new SystemParamValue();
                    String IsCheckDecide = bll_s_p.getParamValue("10400561", "1");
                    String strIsCompany = new SystemParamValue().getParamValue("10400561", "3");

                    String levelSub = "0";
                    // The user is read again with Query to get IsWaitingJoin and, when the form
                    // has no new post, the current post.
                    DataTable dtUsers = new SystemUsers().Query(" AND A.UserID=" + tbUser.Rows[0]["UserID"].ToString());
                    if (dtUsers.Rows.Count > 0)
                    {                                
                        levelSub = dtUsers.Rows[0]["IsWaitingJoin"].ToString();
                    }
                    // The post decides through CheckExcludePost whether the quota applies at all.
                    if (string.IsNullOrEmpty(Post))
                    {
                        Post = dtUsers.Rows[0]["Post"].ToString();
                    }
                    //-已废弃员工不算
                    if (IsCheckDecide == "1")
                    {
                        // Posts for which CheckExcludePost returns false skip the quota entirely.
                        if (new SystemUsers().CheckExcludePost(Post))
                        {
                            // A waiting-join user in a configuration with item 3 set to "1" is
                            // counted against the waiting-join quota; everyone else against the
                            // plain quota. Both calls pass the moving user's ID.
                            if (strIsCompany == "1" && levelSub == "1")
                            {
                                var rc1 = new SystemUsers().OverDeptFixed(DepartmentID, tbUser.Rows[0]["UserID"].ToString(), levelSub);
                                if (rc1.Code < 0)
                                {
                                    throw new Exception("当前部门待入职人员已满，不能再新增员工！");
                                }
                            }
                            else
                            {
                                if (new SystemUsers().OverDeptFixed(DepartmentID, tbUser.Rows[0]["UserID"].ToString()))
                                {
                                    throw new Exception("当前部门定编人员已满，不能再新增员工！");
                                }
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// 人员调动批量审批校验
        /// </summary>
        /// <param name="TaskID"></param>
        /// <returns></returns>
        public bool CheckTransfer(int TaskID)
        {
            // Batch version of the transfer check over the saved row, with the serial number in
            // most messages.
            DataTable bpmSchedule = GetBPMTable("BPM_人员调动",TaskID);
            string UserID = "";
            string ChangeDate = "";
            string Account = "";
            string SerialNum = "";
            string strWhere = "";
            string DepartmentID = "";
            string NodePost = "";
            if (bpmSchedule.Rows.Count == 0)
            {
                return true;
            }

            if (bpmSchedule.Rows.Count > 0)
            {
                ChangeDate = bpmSchedule.Rows[0]["调动日期"].ToString();
                UserID = bpmSchedule.Rows[0]["UserID"].ToString();
                Account = bpmSchedule.Rows[0]["Account"].ToString();
                SerialNum = bpmSchedule.Rows[0]["SerialNum"].ToString();
                // The saved target department is reduced to its ID the same way as in the XML
                // version.
                DepartmentID = bpmSchedule.Rows[0]["ToDepartFullName"].ToString();
                string[] arrOU = DepartmentID.Replace("ObtelixOU://", "").Split('-');
                DepartmentID = arrOU[0].ToString();
                NodePost = bpmSchedule.Rows[0]["新岗位ID"].ToString();
            }

            DateTime? checkDate = null;
            this.CheckUserIsExists(UserID, Account);
            this.IsExistsRunningBPM(UserID, Account, TaskID);

            strWhere = " AND (A.UserID='" + SqlEscape(UserID) + "' OR A.Account='" + SqlEscape(Account) + "') AND A.IsDifficulty in(1,2) ";
            DataTable tbUser = new DataTable();
            tbUser = new SystemUsers().QuerySmartAdv(strWhere);
            if (tbUser.Rows.Count == 0)
            {
                throw new Exception("流水号：" + SerialNum + ",员工状态不为试用或正常，不能进行变动！");
            }


            if (ChangeDate == "")
            {
                ChangeDate = System.DateTime.Now.ToString("yyyy-MM-dd");
            }
            try
            {
                checkDate = System.DateTime.Parse(ChangeDate);
            }
            catch
            {
                throw new Exception("流水号：" + SerialNum + ",变动时间格式不正确！");
            }
            DataTable tbLast = new DataTable();

            if (ChangeDate != "")
            {
                string isCUD = CheckUserDate(UserID, Account, ChangeDate);
                if (isCUD == "-200")
                {
                    throw new Exception("流水号：" + SerialNum + ",变动时间小于最后一次变动时间，不能进行变动！");
                }
            }

            if (tbUser.Rows.Count > 0 && DepartmentID != "")
            {
                if (tbUser.Rows[0]["DepartmentID"].ToString() != DepartmentID)
                {
                    //受限员工选择调动员工部门
                    //判断受限员工在该入职时是否存在定编
                    SystemParamValue bll_s_p = new SystemParamValue();
                    String IsCheckDecide = bll_s_p.getParamValue("10400561", "1");
                    String strIsCompany = new SystemParamValue().getParamValue("10400561", "3");

                    // With no new post in the saved row, the current post from the QuerySmartAdv
                    // result is used.
                    if (string.IsNullOrEmpty(NodePost))
                    {
                        NodePost = tbUser.Rows[0]["Post"].CNullToStr();
                    }
                    //-已废弃员工不算
                    if (IsCheckDecide == "1")
                    {
                        if (new SystemUsers().CheckExcludePost(NodePost))
                        {
                            // In this version IsWaitingJoin is read only after the post has passed
                            // CheckExcludePost.
                            string levelSub = "0";
                            DataTable dtUsers = new SystemUsers().Query(" AND A.UserID=" + tbUser.Rows[0]["UserID"].ToString());
                            if (dtUsers.Rows.Count > 0)
                            {                                
                                levelSub = dtUsers.Rows[0]["IsWaitingJoin"].ToString();
                            }


                            if (strIsCompany == "1" && levelSub == "1")
                            {
                                var rc1 = new SystemUsers().OverDeptFixed(DepartmentID, tbUser.Rows[0]["UserID"].ToString(), levelSub);
                                if (rc1.Code < 0)
                                {
                                    throw new Exception("当前部门待入职人员已满，不能再新增员工！");
                                }
                            }
                            else
                            {
                                if (new SystemUsers().OverDeptFixed(DepartmentID, tbUser.Rows[0]["UserID"].ToString()))
                                {
                                    throw new Exception("当前部门定编人员已满，不能再新增员工！");
                                }
                            }
                        }
                    }
                }
            }
            return true;
        }
        #endregion

        #region 人事任免校验

        /// <summary>
        /// 人事任免审批校验
        /// </summary>
        /// <param name="doc">Xml文档</param>
        /// <param name="TaskID">任务ID</param>
        /// <returns></returns>
        public bool CheckAppoint(XmlDocument doc, int TaskID)
        {
            // Appointment validation: existence, no other running HR task, probation or normal
            // status, and an effective date not earlier than the latest change; an empty date
            // means today.
            XmlNode NodeChangeDate = doc.SelectSingleNode("XForm/FormData/BPM_人事任免/ForceDate");
            XmlNode NodeUserID = doc.SelectSingleNode("XForm/FormData/BPM_人事任免/UserID");
            XmlNode NodeAccount = doc.SelectSingleNode("XForm/FormData/BPM_人事任免/Account");
            string UserID = "";
            string Account = "";
            string ChangeDate = "";
            string strWhere = "";
            DateTime? checkDate = null;
            if (NodeUserID != null)
            {
                UserID = NodeUserID.InnerText;
            }
            if (NodeAccount != null)
            {
                Account = NodeAccount.InnerText;
            }
            if (NodeChangeDate != null)
            {
                ChangeDate = NodeChangeDate.InnerText;
            }
            this.CheckUserIsExists(UserID, Account);
            this.IsExistsRunningBPM(UserID, Account, TaskID);

            // Either identifier may match, so a form with only an account still finds the user.
            strWhere = " AND (A.UserID='" + SqlEscape(UserID) + "' OR A.Account='" + SqlEscape(Account) + "') AND A.IsDifficulty in(1,2) ";
            DataTable tbUser = new DataTable();
            tbUser = new SystemUsers().QuerySmartAdv(strWhere);
            if (tbUser.Rows.Count == 0)
            {
                throw new Exception("员工状态不为试用或正常，不能进行任免！");
            }

            if (ChangeDate == "")
            {
                ChangeDate = System.DateTime.Now.ToString("yyyy-MM-dd");
            }
            try
            {
                checkDate = System.DateTime.Parse(ChangeDate);
            }
            catch
            {
                throw new Exception("变动时间格式不正确！");
            }
            DataTable tbLast = new DataTable();

            if (ChangeDate != "")
            {
                string isCUD = this.CheckUserDate(UserID, Account, ChangeDate);
                if (isCUD == "-200")
                {
                    throw new Exception("变动时间小于最后一次变动时间，不能进行任免！");
                }
            }
            return true;
        }

        /// <summary>
        /// 人事任免批量审批
        /// </summary>
        /// <param name="TaskID"></param>
        /// <returns></returns>
        public bool CheckAppoint(int TaskID)
        {
            // Batch version over the saved row, with the serial number in messages.
            DataTable tbAppoint = GetBPMTable("BPM_人事任免",TaskID);
            string UserID = "";
            string ChangeDate = "";
            string Account = "";
            string SerialNum = "";
            DateTime? checkDate = null;
            string strWhere = "";
            if (tbAppoint.Rows.Count == 0)
            {
                return true;
            }

            if (tbAppoint.Rows.Count > 0)
            {
                ChangeDate = tbAppoint.Rows[0]["ForceDate"].ToString();
                UserID = tbAppoint.Rows[0]["UserID"].ToString();
                Account = tbAppoint.Rows[0]["Account"].ToString();
                SerialNum = tbAppoint.Rows[0]["SerialNum"].ToString();
            }
            
            this.CheckUserIsExists(UserID, Account);
            this.IsExistsRunningBPM(UserID, Account, TaskID);

            strWhere = " AND (A.UserID='" + SqlEscape(UserID) + "' OR A.Account='" + SqlEscape(Account) + "') AND A.IsDifficulty in(1,2) ";
            DataTable tbUser = new DataTable();
            tbUser = new SystemUsers().QuerySmartAdv(strWhere);
            if (tbUser.Rows.Count == 0)
            {
                throw new Exception("流水号：" + SerialNum + ",员工状态不为试用或正常，不能进行任免！");
            }

            if (ChangeDate == "")
            {
                ChangeDate = System.DateTime.Now.ToString("yyyy-MM-dd");
            }
            try
            {
                checkDate = System.DateTime.Parse(ChangeDate);
            }
            catch
            {
                throw new Exception("流水号：" + SerialNum + ",变动时间格式不正确！");
            }
            DataTable tbLast = new DataTable();

            if (ChangeDate != "")
            {
                string isCUD = CheckUserDate(UserID, Account, ChangeDate);
                if (isCUD == "-200")
                {
                    throw new Exception("流水号：" + SerialNum + ",变动时间小于最后一次变动时间，不能进行任免！");
                }
            }
            return true;
        }

        #endregion

        #region 薪资调整审批

        /// <summary>
        /// 薪资调整审批校验
        /// </summary>
        /// <param name="doc">Xml文档</param>
        /// <param name="TaskID">任务ID</param>
        /// <returns></returns>
        public bool CheckSalaryAdjust(XmlDocument doc, int TaskID)
        {
            // Same checks as the appointment form, plus a required new salary level.
            XmlNode NodeChangeDate = doc.SelectSingleNode("XForm/FormData/BPM_薪资调整/ForceDate");
            XmlNode NodeUserID = doc.SelectSingleNode("XForm/FormData/BPM_薪资调整/UserID");
            XmlNode NodeAccount = doc.SelectSingleNode("XForm/FormData/BPM_薪资调整/Account");
            XmlNode NodeNewSalaryLevel = doc.SelectSingleNode("XForm/FormData/BPM_薪资调整/NewSalaryLevel");
            string UserID = "";
            string Account = "";
            string ChangeDate = "";
            string strWhere = "";
            DateTime? checkDate = null;
            string NewSalaryLevel = "";
            if (NodeUserID != null)
            {
                UserID = NodeUserID.InnerText;
            }
            if (NodeAccount != null)
            {
                Account = NodeAccount.InnerText;
            }
            if (NodeChangeDate != null)
            {
                ChangeDate = NodeChangeDate.InnerText;
            }
            if (NodeNewSalaryLevel != null)
            {
                NewSalaryLevel = NodeNewSalaryLevel.InnerText;
            }
            this.CheckUserIsExists(UserID, Account);
            this.IsExistsRunningBPM(UserID, Account, TaskID);

            strWhere = " AND (A.UserID='" + SqlEscape(UserID) + "' OR A.Account='" + SqlEscape(Account) + "') AND A.IsDifficulty in(1,2) ";
            DataTable tbUser = new DataTable();
            tbUser = new SystemUsers().QuerySmartAdv(strWhere);
            if (tbUser.Rows.Count == 0)
            {
                throw new Exception("员工状态不为试用或正常，不能进行！");
            }

            if (ChangeDate == "")
            {
                ChangeDate = System.DateTime.Now.ToString("yyyy-MM-dd");
            }
            try
            {
                checkDate = System.DateTime.Parse(ChangeDate);
            }
            catch
            {
                throw new Exception("调薪时间格式不正确！");
            }
            // The level is tested after the date parse, so an unparseable date is reported before
            // a missing level.
            if ( NewSalaryLevel == "")
            {
                throw new Exception("调整薪酬档级不能为空！");
            }
            DataTable tbLast = new DataTable();

            if (ChangeDate != "")
            {
                string isCUD = CheckUserDate(UserID, Account, ChangeDate);
                if (isCUD == "-200")
                {
                    throw new Exception("调薪时间小于最后一次变动时间，不能变动！");
                }
            }

            return true;
        }

        /// <summary>
        /// 薪资调整批量审批校验
        /// </summary>
        /// <param name="TaskID"></param>
        /// <returns></returns>
        public bool CheckSalaryAdjust(int TaskID)
        {
            // Batch version over the saved row, with the serial number in messages.
            DataTable tbSalaryAdjust = GetBPMTable("BPM_薪资调整",TaskID);
            string UserID = "";
            string ForceDate = "";
            string Account = "";
            string SerialNum = "";
            DateTime? checkDate = null;
            string NewSalaryLevel = "";
            string strWhere = "";
            if (tbSalaryAdjust.Rows.Count == 0)
            {
                return true;
            }
            if (tbSalaryAdjust.Rows.Count > 0)
            {
                ForceDate = tbSalaryAdjust.Rows[0]["ForceDate"].ToString();
                UserID = tbSalaryAdjust.Rows[0]["UserID"].ToString();
                Account = tbSalaryAdjust.Rows[0]["Account"].ToString();
                NewSalaryLevel = tbSalaryAdjust.Rows[0]["NewSalaryLevel"].ToString();
                SerialNum = tbSalaryAdjust.Rows[0]["SerialNum"].ToString();
            }
            this.CheckUserIsExists(UserID, Account);
            this.IsExistsRunningBPM(UserID, Account, TaskID);


            strWhere = " AND (A.UserID='" + SqlEscape(UserID) + "' OR A.Account='" + SqlEscape(Account) + "') AND A.IsDifficulty in(1,2) ";
            DataTable tbUser = new DataTable();
            tbUser = new SystemUsers().QuerySmartAdv(strWhere);
            if (tbUser.Rows.Count == 0)
            {
                throw new Exception("流水号：" + SerialNum + ",员工状态不为试用或正常，不能进行！");
            }

            if (ForceDate == "")
            {
                ForceDate = System.DateTime.Now.ToString("yyyy-MM-dd");
            }
            try
            {
                checkDate = System.DateTime.Parse(ForceDate);
            }
            catch
            {
                throw new Exception("流水号：" + SerialNum + ",调薪时间格式不正确！");
            }

            // The new salary level must be present in the saved row as well.
            if (NewSalaryLevel == "")
            {
                throw new Exception("流水号：" + SerialNum + ",调整薪酬档级不能为空！");
            }
            DataTable tbLast = new DataTable();

            if (ForceDate != "")
            {
                string isCUD = CheckUserDate(UserID, Account, ForceDate);
                if (isCUD == "-200")
                {
                    throw new Exception("流水号：" + SerialNum + ",调薪时间小于最后一次变动时间，不能变动！");
                }
            }
            return true;
        }
        #endregion

        #region 请假审批与加班审批

        /// <summary>
        /// 简单检查当前配置的请假信息
        /// </summary>
        /// <param name="UserID">员工ID</param>
        /// <param name="Account">员工Account</param>
        /// <param name="BeginDate">开始时间</param>
        /// <param name="EndDate">结束时间</param>
        /// <param name="SerialNum">信息</param>
        /// <returns></returns>
        public bool CheckUser(string UserID, string Account, string BeginDate, string EndDate, string SerialNum)
        {
            // Employee check for leave forms; it does nothing when BeginDate is empty. It throws
            // if any listed user started work after the leave start, and, when EndDate is set, if
            // any of them has IsDifficulty 3 and a Children date whose next day is on or before
            // EndDate. SerialNum only prefixes the messages.
            DataTable tbUser = new DataTable();
            string strWhereNew = string.Empty;
            string strWhere = string.Empty;

            // Both queries below share the user filter built from UserID or Account.
            if (BeginDate != "")
            {
                if (UserID != "")
                {
                    // UserID may be a comma list; FormatIN turns it into the contents of an IN
                    // list.
                    strWhere += " AND A.UserID IN (" + UserID.FormatIN() + ") ";
                }
                else
                {
                    // Account is treated as a list only when a comma appears after the first
                    // character; otherwise it is compared as one quoted value.
                    if (Account.IndexOf(",") > 0)
                    {
                        strWhere += string.Format(" AND A.Account in ({0}) ", Account.FormatStrIN());
                    }
                    else
                    {
                        strWhere += " AND A.Account ='" + SqlEscape(Account) + "' ";
                    }
                }
                // Workdate > BeginDate finds users whose start date is later than the leave start.
                strWhereNew = string.Format("{0} AND A.Workdate >'{1}'", strWhere, SqlEscape(BeginDate));
                tbUser = new SystemUsers().QuerySmartAdv(strWhereNew);

                if (tbUser.Rows.Count > 0)
                {
                    throw new Exception(string.Format("{0}员工开始时间小于的入职时间，不能发起流程！", SerialNum));
                }

                if (EndDate != "")
                {
                    // DateAdd(day,1,Children) <= EndDate throws when the leave ends at or after
                    // the day after Children. With Children on day D, a leave ending on D at 18:00
                    // passes and one ending on D+1 at 09:00 throws.
                    strWhereNew = string.Format("{0} And A.IsDifficulty=3 AND DateAdd(day,1,A.Children) <='{1}'", strWhere, SqlEscape(EndDate));
                    DataTable tbUser1 = new SystemUsers().QuerySmartAdv(strWhereNew);
                    if (tbUser1.Rows.Count > 0)
                    {
                        throw new Exception(string.Format("{0}员工已经离职，并且结束时间小于员工的离职时间，不能发起流程！", SerialNum));
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// 请假或加班审批的校验
        /// </summary>
        /// <param name="doc">Xml文档</param>
        /// <param name="TaskID">任务ID</param>
        /// <returns></returns>
        public bool CheckQingJia(XmlDocument doc, int TaskID)
        {
            // Validates a leave, overtime or attendance-adjustment form in two passes: the header,
            // then each detail row, where an empty row value falls back to the header. Each pass
            // checks that users exist, dates are present and ordered, the type is set unless this
            // is a cancellation (是否为销假 = 1), employment dates, audited months, and then the
            // adjustment, holiday and overlap checks or the cancellation checks.
            XmlNode NodeBegin = doc.SelectSingleNode("XForm/FormData/BPM_请假单/开始日期");
            XmlNode NodeEnd = doc.SelectSingleNode("XForm/FormData/BPM_请假单/结束日期");
            XmlNode UserIDs = doc.SelectSingleNode("XForm/FormData/BPM_请假单/请假人UserID");
            XmlNode Accounts = doc.SelectSingleNode("XForm/FormData/BPM_请假单/请假人Account");
            XmlNode ChangeTypeID = doc.SelectSingleNode("XForm/FormData/BPM_请假单/请休假类别ID");
            XmlNode QTypeID = doc.SelectSingleNode("XForm/FormData/BPM_请假单/异常考勤类型ID");
            XmlNode Back = doc.SelectSingleNode("XForm/FormData/BPM_请假单/是否为销假");
            XmlNode QTaskIDNode = doc.SelectSingleNode("XForm/FormData/BPM_请假单/QTaskID");
            XmlNode QingjiaIDNode = doc.SelectSingleNode("XForm/FormData/BPM_请假单/QingjiaID");
            XmlNode IsSkipNode = doc.SelectSingleNode("XForm/FormData/BPM_请假单/是否跳过公休");
            XmlNode IsSkipNode1 = doc.SelectSingleNode("XForm/FormData/BPM_请假单/是否哺乳假");
            XmlNode FdayTypeNode = doc.SelectSingleNode("XForm/FormData/BPM_请假单/请假天数单位");
            XmlNodeList UserIDsNodes = doc.SelectNodes("XForm/FormData/BPM_请假单_明细/请假人UserID");
            XmlNodeList AccountsNodes = doc.SelectNodes("XForm/FormData/BPM_请假单_明细/请假人Account");
            XmlNodeList BeginNodes = doc.SelectNodes("XForm/FormData/BPM_请假单_明细/开始日期");
            XmlNodeList EndNodes = doc.SelectNodes("XForm/FormData/BPM_请假单_明细/结束日期");
            XmlNodeList ChangeTypeIDNodes = doc.SelectNodes("XForm/FormData/BPM_请假单_明细/请休假类别ID");
            XmlNodeList QTypeIDNodes = doc.SelectNodes("XForm/FormData/BPM_请假单_明细/异常考勤类型ID");
            // Defaults apply when a node is missing: not a cancellation, no schedule skipping, not
            // nursing leave, and unit "0", which selects the inclusive overlap test.
            string IsBack = "0";
            if (Back != null)
            {
                IsBack = Back.InnerText;
            }
            string IsSkip = "0";
            if (IsSkipNode != null)
            {
                IsSkip = IsSkipNode.InnerText;
            }
            string IsSkip1 = "0";
            if (IsSkipNode1 != null)
            {
                IsSkip1 = IsSkipNode1.InnerText;
            }
            string FdayType = "0";
            if (FdayTypeNode != null)
            {
                FdayType = FdayTypeNode.InnerText;
            }
            string UserID = "";
            string Account = "";
            string DetailUserID = "";
            string DetailAccount = "";
            string BeginDate = "";
            string EndDate = "";
            string WorkCheckTypeID = "";
            string strWhere = "";
            string QType = "";
            string QTaskID = "";
            string QingjiaID = "";
            DateTime? checkBegin = null;
            DateTime? checkEnd = null;
            string strBeginDate = "";
            string strEndDate = "";
            string QTypeID1 = "";
            string WorkCheckTypeID1 = "";
            DateTime? checkBegin1 = null;
            DateTime? checkEnd1 = null;

            if (UserIDs != null)
            {
                UserID = UserIDs.InnerText;
            }
            if (Accounts != null)
            {
                Account = Accounts.InnerText;
            }
            // Throws only when the header has no person and both detail node lists are null.
            if (UserID == "" && Account == "" && UserIDsNodes == null && AccountsNodes == null)
            {
                throw new Exception("员工不存在，请重新选择！"); ;
            }
            // The header persons may be comma lists; each one must exist.
            if (UserID != "" || Account != "")
            {
                this.CheckMoreUserIsExists(UserID, Account);
            }
            if (QTypeID != null)
            {
                QTypeID1 = QTypeID.InnerText;
            }
            if (ChangeTypeID != null)
            {
                WorkCheckTypeID1 = ChangeTypeID.InnerText;
            }
            if (QTaskIDNode != null)
            {
                QTaskID = QTaskIDNode.InnerText;
            }
            if (QingjiaIDNode != null)
            {
                QingjiaID = QingjiaIDNode.InnerText;
            }
            // A missing header date node is allowed when detail date nodes are present; a present
            // but empty one throws below.
            if (NodeBegin == null && BeginNodes == null)
            {
                throw new Exception("开始时间不能为空！");
            }
            if (NodeEnd == null && EndNodes == null)
            {
                throw new Exception("结束时间不能为空！");
            }
            if (NodeBegin != null)
            {
                BeginDate = NodeBegin.InnerText;
                if (BeginDate == "")
                {
                    throw new Exception("开始时间不能为空！");
                }
                try
                {
                    checkBegin = System.DateTime.Parse(BeginDate);
                }
                catch
                {
                    throw new Exception("开始时间格式不正确！");
                }
                // After the parse the date is normalised to yyyy-MM-dd HH:mm:ss for the SQL
                // comparisons; a date without a time becomes midnight.
                BeginDate = BeginDate.CNullToDate().ToString("yyyy-MM-dd HH:mm:ss");
            }
            if (NodeEnd != null)
            {
                EndDate = NodeEnd.InnerText;
                if (EndDate == "")
                {
                    throw new Exception("结束时间不能为空！");
                }
                try
                {
                    checkEnd = System.DateTime.Parse(EndDate);
                }
                catch
                {
                    throw new Exception("结束时间格式不正确！");
                }
                EndDate = EndDate.CNullToDate().ToString("yyyy-MM-dd HH:mm:ss");
            }
            // Compares the parsed values, so the order check does not depend on the text format.
            if (checkBegin != null && checkEnd != null && checkBegin > checkEnd)
            {
                throw new Exception("开始时间不能大于结束时间！");
            }
            // The header checks run only when both header dates exist; a form with dates only in
            // its detail rows goes straight to the row loop.
            if (BeginDate != "" && EndDate != "")
            {
                DataTable tbYear = new DataTable();
                // The type is required except for cancellations, and "0" counts as missing.
                if (IsBack != "1" && (WorkCheckTypeID1 == "" || WorkCheckTypeID1 == "0"))
                {
                    throw new Exception("考勤类型不能为空！");
                }
                // An empty SerialNum gives messages without a prefix for the header pass.
                this.CheckUser(UserID, Account, BeginDate, EndDate, string.Empty);

                // CheckAudit blocks a period that falls in a month whose attendance audit has
                // status 5 or 6.
                this.CheckAudit(UserID, Account, BeginDate, EndDate);

                // An exception type (异常考勤类型ID) makes this an attendance adjustment and runs
                // CheckChangeType. Without one, the form is a plain leave or overtime request and
                // gets the holiday, overlap and schedule checks.
                if (IsBack != "1" && QTypeID1 != "" && WorkCheckTypeID1 != "")
                {
                    this.CheckChangeType(QTypeID1, BeginDate, EndDate, UserID, Account);
                }
                // These three checks run only for non-cancellation forms without an exception
                // type.
                if (IsBack != "1" && QTypeID1 == "" && WorkCheckTypeID1 != "")
                {
                    this.CheckHoliday(WorkCheckTypeID1, BeginDate, EndDate);

                    // Overlaps are checked twice, against recorded attendance in HR_WorkCheck and
                    // against running leave, overtime or field-work tasks; both exclude this task.
                    if (IsCheckExists == "1")
                    {
                        DataTable tbUser1 = new DataTable();
                        tbUser1 = this.CheckQingJia(BeginDate, EndDate, WorkCheckTypeID1, UserID, Account, TaskID, FdayType);
                        if (tbUser1.Rows.Count > 0)
                        {
                            throw new Exception("员工在" + BeginDate + "到" + EndDate + "期间已经存在请假或者加班，不能发起流程！");
                        }
                        DataTable tbGUser = new DataTable();
                        // The running-task query returns one row per overlapping task, each with
                        // its serial number.
                        tbGUser = this.GetRuningQingJia(BeginDate, EndDate, WorkCheckTypeID1, UserID, Account, TaskID, FdayType);
                        if (tbGUser.Rows.Count > 0)
                        {
                            string SerialNum1 = "";
                            // The serial numbers are joined with commas, so three conflicts give
                            // "A,B,C" in the message.
                            for (int ii = 0; ii < tbGUser.Rows.Count; ii++)
                            {
                                if (ii == 0)
                                {
                                    SerialNum1 += tbGUser.Rows[ii]["SerialNum"].ToString();
                                }
                                else
                                {
                                    SerialNum1 = SerialNum1 + "," + tbGUser.Rows[ii]["SerialNum"].ToString();
                                }
                            }
                            throw new Exception("员工在" + BeginDate + "到" + EndDate + "期间已经存在正在走的请假或者加班流程(" + SerialNum1 + "),不能发起流程！");
                        }
                    }

                    // 是否跳过公休 values 1 or 2 require schedules in the range, and value 2 also
                    // accepts a post-level work-day setting. "-100" means a day without any
                    // schedule; "-200" means no working-type schedule anywhere in the range.
                    if( IsSkip == "1" || IsSkip == "2")
                    {
                        string CUresult = IsExistsUserWorkClass(UserID, Account, BeginDate.CNullToDate().ToString("yyyy-MM-dd"), EndDate.CNullToDate().ToString("yyyy-MM-dd"), IsSkip);
                        if (CUresult == "-100")
                        {
                            throw new Exception("员工在" + BeginDate + "到" + EndDate + "期间内没有排班，不能发起流程！");
                        }
                        else if (CUresult == "-200")
                        {
                            throw new Exception("员工在" + BeginDate + "到" + EndDate + "期间内全部为休息类排班，不能发起流程！");
                        }
                    }
                }
                else if (IsBack == "1")
                {
                    // Cancellation forms check the original record and any running cancellation
                    // instead of overlaps.
                    int TaskIDValue = TaskID;
                    this.CheckBack(UserID, Account, BeginDate, EndDate, TaskIDValue.ToString(), WorkCheckTypeID1, QTaskID, QingjiaID);
                }
            }
            // When 是否哺乳假 is "1", validation ends after the header and the detail rows are not
            // checked.
            if (IsSkip1 == "1")
            {
                return true;
            }
            // Row ii takes its person, dates, type and exception type from the same index of each
            // node list, so the lists must line up; a value missing in a row falls back to the
            // header.
            if (BeginNodes != null)
            {
                for (int ii = 0; ii < BeginNodes.Count; ii++)
                {
                    strWhere = "";
                    strBeginDate = BeginNodes[ii].InnerText;
                    // A person list with entries overwrites the previous row's value for every
                    // row, and an empty entry then falls back to the header.
                    if (UserIDsNodes != null && UserIDsNodes.Count > 0)
                    {
                        DetailUserID = UserIDsNodes[ii].InnerText;
                    }
                    // The fallback gives each row a person even when only the header names one.
                    if (DetailUserID == "")
                    {
                        DetailUserID = UserID;
                    }
                    if (AccountsNodes != null && AccountsNodes.Count > 0)
                    {
                        DetailAccount = AccountsNodes[ii].InnerText;
                    }
                    if (DetailAccount == "")
                    {
                        DetailAccount = Account;
                    }
                    if (DetailUserID != "" || DetailAccount != "")
                    {
                        this.CheckMoreUserIsExists(DetailUserID, DetailAccount);
                    }
                    // Messages number rows from 1, so index 0 is reported as 第1行.
                    if (strBeginDate == "")
                    {
                        throw new Exception("第" + (ii + 1) + "行开始时间不能为空！");
                    }
                    try
                    {
                        checkBegin1 = System.DateTime.Parse(strBeginDate);
                    }
                    catch
                    {
                        throw new Exception("第" + (ii + 1) + "行开始时间格式不正确！");
                    }
                    // Row dates are normalised the same way as the header dates before the SQL
                    // checks.
                    strBeginDate = strBeginDate.CNullToDate().ToString("yyyy-MM-dd HH:mm:ss");
                    if (EndNodes != null)
                    {
                        strEndDate = EndNodes[ii].InnerText;
                        if (strEndDate == "")
                        {
                            throw new Exception("第" + (ii + 1) + "行结束时间不能为空！");
                        }
                        try
                        {
                            checkEnd1 = System.DateTime.Parse(strEndDate);
                        }
                        catch
                        {
                            throw new Exception("第" + (ii + 1) + "行结束时间格式不正确！");
                        }
                        strEndDate = strEndDate.CNullToDate().ToString("yyyy-MM-dd HH:mm:ss");
                    }
                    if (checkBegin1 != null && checkEnd1 != null && checkBegin1 > checkEnd1)
                    {
                        throw new Exception("第" + (ii + 1) + "行开始时间不能大于结束时间！");
                    }
                    // The row label, such as 第2行, is passed as CheckUser's message prefix.
                    this.CheckUser(DetailUserID, DetailAccount, strBeginDate, strEndDate, "第" + (ii + 1) + "行");

                    if (QTypeIDNodes != null && QTypeIDNodes.Count > 0)
                    {
                        QType = QTypeIDNodes[ii].InnerText;
                    }
                    // An empty row exception type falls back to the header's; the header value is
                    // used as is, even when empty.
                    if (QType == "")
                    {
                        QType = QTypeID1;
                    }
                    if (ChangeTypeIDNodes != null && ChangeTypeIDNodes.Count > 0)
                    {
                        WorkCheckTypeID = ChangeTypeIDNodes[ii].InnerText;
                    }
                    // An empty or "0" row type falls back to the header type before the
                    // required-type check.
                    if (WorkCheckTypeID == "" || WorkCheckTypeID == "0")
                    {
                        WorkCheckTypeID = WorkCheckTypeID1;
                    }

                    if (IsBack != "1" && (WorkCheckTypeID == "" || WorkCheckTypeID == "0"))
                    {
                        throw new Exception("考勤类型不能为空！");
                    }
                    // Audited months are checked per row with that row's person and dates.
                    this.CheckAudit(DetailUserID, DetailAccount, strBeginDate, strEndDate);

                    if (IsBack != "1" && QType != "" && WorkCheckTypeID != "")
                    {
                        //判断请假时间是否在年历规定的时间
                        this.CheckChangeType(QType, strBeginDate, strEndDate, DetailUserID, DetailAccount);
                    }
                    if (IsBack != "1" && QType == "" && WorkCheckTypeID != "")
                    {
                        this.CheckHoliday(WorkCheckTypeID, strBeginDate, strEndDate);

                        if (IsCheckExists == "1")
                        {
                            DataTable tbUser1 = new DataTable();
                            tbUser1 = this.CheckQingJia(strBeginDate, strEndDate, WorkCheckTypeID, DetailUserID, DetailAccount, TaskID, FdayType);
                            if (tbUser1.Rows.Count > 0)
                            {
                                throw new Exception("第" + (ii + 1) + "行员工在" + strBeginDate + "到" + strEndDate + "期间已经存在请假或者加班，不能发起流程！");
                            }
                            DataTable tbGUser = new DataTable();
                            tbGUser = this.GetRuningQingJia(strBeginDate, strEndDate, WorkCheckTypeID, DetailUserID, DetailAccount, TaskID, FdayType);
                            if (tbGUser.Rows.Count > 0)
                            {
                                string SerialNum1 = "";
                                for (int ij = 0; ij < tbGUser.Rows.Count; ij++)
                                {
                                    if (ij == 0)
                                    {
                                        SerialNum1 += tbGUser.Rows[ij]["SerialNum"].ToString();
                                    }
                                    else
                                    {
                                        SerialNum1 = SerialNum1 + "," + tbGUser.Rows[ij]["SerialNum"].ToString();
                                    }
                                }
                                throw new Exception("第" + (ii + 1) + "行员工在" + strBeginDate + "到" + strEndDate + "期间已经存在正在走的请假或者加班流程(" + SerialNum1 + ")，不能发起流程！");
                            }
                        }

                        if (IsSkip == "1" || IsSkip == "2")
                        {
                            string CUresult = IsExistsUserWorkClass(DetailUserID, DetailAccount, strBeginDate.CNullToDate().ToString("yyyy-MM-dd"), strEndDate.CNullToDate().ToString("yyyy-MM-dd"), IsSkip);
                            if (CUresult == "-100")
                            {
                                throw new Exception("员工在" + strBeginDate + "到" + strEndDate + "期间内没有排班，不能发起流程！");
                            }
                            else if (CUresult == "-200")
                            {
                                throw new Exception("员工在" + strBeginDate + "到" + strEndDate + "期间内全部为休息类排班，不能发起流程！");
                            }
                        }
                    }
                    else if (IsBack == "1")
                    {
                        int TaskIDValue = TaskID;
                        this.CheckBack(DetailUserID, DetailAccount, strBeginDate, strEndDate, TaskIDValue.ToString(), WorkCheckTypeID, QTaskID, QingjiaID);
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// 检查异常类型是否满足考勤记录
        /// </summary>
        /// <param name="ChangeTypeID"></param>
        /// <param name="BeginDate"></param>
        /// <param name="EndDate"></param>
        /// <param name="UserID"></param>
        /// <param name="Account"></param>
        /// <returns></returns>
        public bool CheckChangeType(string ChangeTypeID, string BeginDate, string EndDate, string UserID, string Account)
        {
            // The exception type must exist, and for every day from BeginDate to EndDate the
            // person must already have an HR_WorkCheck record of that type on that day; the first
            // day without one throws. A three-day range with records on the first two days throws
            // on the third.
            DataTable tbType = new DataTable();
            string SelectSql = "Select TOP 1 * From HR_WorkCheckType A WITH(NOLOCK) Where A.ID='" + SqlEscape(ChangeTypeID) + "'";
            COSystemLib.DataSource.Query(SelectSql, null, tbType);
            if (tbType.Rows.Count == 0)
            {
                throw new Exception("异常类型不存在，不能发起异常考勤调整流程！");
            }
            // The loop starts at the parsed BeginDate, time included, and moves one day at a time
            // while the value is not after EndDate.
            System.DateTime CheckedDate = COSystemLib.Base.PublicFuction.CNullToDate(BeginDate);
            SelectSql = "SELECT Top 1 A.* FROM dbo.HR_WorkCheck A WITH(NOLOCK) ";
            string strWhere = "";
            // A positive numeric UserID filters directly; otherwise Account is matched through the
            // System_Users join that each daily query contains.
            if (COSystemLib.Base.PublicFuction.CNullToInt64(UserID) > 0)
            {
                strWhere = " AND A.UserID=" + COSystemLib.Base.PublicFuction.CNullToInt64(UserID);
            }
            else
            {
                strWhere = " AND B.Account='" + SqlEscape(Account) + "'";
            }
            // One query runs per day, so a range of n days costs up to n round trips.
            while (COSystemLib.Base.PublicFuction.CNullToDate(CheckedDate) <= COSystemLib.Base.PublicFuction.CNullToDate(EndDate))//逐天校验 
            {
                SelectSql = @"SELECT Top 1 A.* FROM dbo.HR_WorkCheck A WITH(NOLOCK) 
                        Left Join System_Users B WITH(NOLOCK) ON A.UserID=B.UserID
                        Where A.CheckDate='" + CheckedDate + @"' AND A.WorkCheckType='" + SqlEscape(ChangeTypeID) + "'";
                SelectSql += strWhere;
                DataTable tbChange = new DataTable();
                COSystemLib.DataSource.Query(SelectSql, null, tbChange);
                // The message names the expected type using WorkCheckName from the type row.
                if (tbChange.Rows.Count == 0)
                {
                    throw new Exception("员工在" + BeginDate + "到" + EndDate + "期间内有不为'" + tbType.Rows[0]["WorkCheckName"].ToString() + "'的考勤，不能发起异常考勤调整流程！");
                }
                // AddDays keeps the time of day, so each query compares CheckDate with the same
                // time as BeginDate, inserted in DateTime's default string form.
                CheckedDate = CheckedDate.AddDays(1);
            }

            return true;
        }

        /// <summary>
        /// 检查节假日
        /// </summary>
        /// <param name="WorkCheckType"></param>
        /// <param name="BeginDate"></param>
        /// <param name="EndDate"></param>
        /// <returns></returns>
        public bool CheckHoliday(string WorkCheckType, string BeginDate, string EndDate)
        {
            // Only types flagged IsHoliday = 1 are checked; any other type returns true at once.
            // For a holiday type, every day in the range must be an HR_WorkDay with WorkTypeID
            // above 1, which the message calls a statutory holiday.
            DataTable tbType = new DataTable();
            string SelectSql = "Select TOP 1 1 From HR_WorkCheckType A WITH(NOLOCK) Where ISNULL(A.IsHoliday,0)=1 AND A.ID='" + SqlEscape(WorkCheckType) + "'";
            COSystemLib.DataSource.Query(SelectSql, null, tbType);
            // No holiday-flagged row means the type is not a holiday type.
            if (tbType.Rows.Count == 0)
            {
                return true;
            }
            System.DateTime CheckedDate = COSystemLib.Base.PublicFuction.CNullToDate(BeginDate);
            // The loop walks whole days from BeginDate to EndDate inclusive, one query per day.
            while (COSystemLib.Base.PublicFuction.CNullToDate(CheckedDate) <= COSystemLib.Base.PublicFuction.CNullToDate(EndDate))//逐天校验 
            {
                // The first day that is not a WorkTypeID > 1 work day ends the check with an
                // exception.
                SelectSql = "SELECT TOP 1 1 FROM  dbo.HR_WorkDay A WITH(NOLOCK) Where A.WorkDate='" + CheckedDate + "' AND A.WorkTypeID>1";
                DataTable tbChange = new DataTable();
                COSystemLib.DataSource.Query(SelectSql, null, tbChange);
                if (tbChange.Rows.Count == 0)
                {
                    throw new Exception("员工在" + BeginDate + "到" + EndDate + "期间内有不为法定节假日的考勤，不能发起节假日考勤的流程！");
                }
                CheckedDate = CheckedDate.AddDays(1);
            }

            return true;
        }

        /// <summary>
        /// 检查这段时间内员工是否有排班
        /// </summary>
        /// <param name="UserID"></param>
        /// <param name="Account"></param>
        /// <param name="BeginDate"></param>
        /// <param name="EndDate"></param>
        /// <param name="IsSkip"></param>
        /// <returns></returns>
        public string IsExistsUserWorkClass(string UserID, string Account, string BeginDate, string EndDate,string IsSkip)
        {
            // Returns "-100" if some day has no schedule row (with IsSkip "2", only when the
            // user's post also has no HR_WorkDayPost entry), "100" for IsSkip "2" when such a post
            // entry exists, "-200" if no schedule in the range has class type 1 or 2, otherwise
            // "100". A range scheduled only with type-3 classes returns "-200".
            DataTable tbType = new DataTable();
            // The post-level lookup runs only for IsSkip "2"; for other values tbType stays empty.
            if( IsSkip == "2")
            {
                // A row here means the user's post has a work-day setting, which replaces per-day
                // schedules in the checks below.
                string strSQL = @"SELECT TOP 1 1 FROM System_Users A WITH(NOLOCK)
								INNER JOIN HR_WorkDayPost B WITH(NOLOCK) ON A.Post=B.PostID
								WHERE 1=1 ";
                if (!string.IsNullOrEmpty(UserID))
                {
                    strSQL += " AND A.UserID='" + SqlEscape(UserID) + "'";
                }
                else
                {
                    strSQL += " AND A.Account='" + SqlEscape(Account) + "'";
                }
                DataSource.Query(strSQL, null, tbType);
            }
            
            // Callers pass yyyy-MM-dd dates, so the loop walks whole days from midnight.
            System.DateTime CheckedDate = COSystemLib.Base.PublicFuction.CNullToDate(BeginDate);
            while (COSystemLib.Base.PublicFuction.CNullToDate(CheckedDate) <= COSystemLib.Base.PublicFuction.CNullToDate(EndDate))//逐天校验 
            {
                string strSQL = @"SELECT TOP 1 1 FROM dbo.HR_UserWorkClass A WITH(NOLOCK) 
 INNER JOIN dbo.System_Users B WITH(NOLOCK) ON A.UserID=B.UserID 
 WHERE  A.WorkDate='" + CheckedDate + @"' ";
                if (!string.IsNullOrEmpty(UserID))
                {
                    strSQL += " AND A.UserID='" + SqlEscape(UserID) + "'";
                }
                else
                {
                    strSQL += " AND B.Account='" + SqlEscape(Account) + "'";
                }
                DataTable tb = new DataTable();
                DataSource.Query(strSQL, null, tb);
                
                // A missing day returns at once for IsSkip "1"; for IsSkip "2" it returns only
                // when the post has no work-day setting.
                if (tb.Rows.Count == 0)
                {
                    if (IsSkip == "2")
                    {
                        if (tbType.Rows.Count == 0)
                        {
                            return "-100";
                        }
                    }
                    else
                    {
                        return "-100";
                    }                    
                }               
                CheckedDate = CheckedDate.AddDays(1);
            }
            // With a post-level setting, the working-class test below is skipped.
            if (IsSkip == "2" && tbType.Rows.Count > 0)
            {
                return "100";
            }

            // 休息类排班不算排班
            string AAstrSQL = @"SELECT TOP 1 1 FROM dbo.HR_UserWorkClass A WITH(NOLOCK) 
 INNER JOIN dbo.System_Users B WITH(NOLOCK) ON A.UserID=B.UserID 
 LEFT JOIN dbo.HR_WorkClass C WITH(NOLOCK) ON C.ID=A.ClassID 
 WHERE  A.WorkDate>='" + SqlEscape(BeginDate) + "' AND A.WorkDate<='" + SqlEscape(EndDate) + @"' AND ISNULL(C.TypeID,0) IN(1,2)";
            // The range check uses the same user filter as the daily loop; a missing class counts
            // as type 0 and is not a working class.
            if (!string.IsNullOrEmpty(UserID))
            {
                AAstrSQL += " AND A.UserID='" + SqlEscape(UserID) + "'";
            }
            else
            {
                AAstrSQL += " AND B.Account='" + SqlEscape(Account) + "'";
            }
            DataTable tb1 = new DataTable();
            DataSource.Query(AAstrSQL, null, tb1);
            // No schedule of class type 1 or 2 in the whole range means every scheduled day is a
            // rest-type schedule.
            if( tb1.Rows.Count == 0)
            {
                return "-200";
            }
            return "100";
        }

        /// <summary>
        /// 检查考勤是否报审
        /// </summary>
        /// <param name="UserID"></param>
        /// <param name="Account"></param>
        /// <param name="BeginDate"></param>
        /// <param name="EndDate"></param>
        /// <returns></returns>
        public bool CheckAudit(string UserID, string Account, string BeginDate, string EndDate)
        {
            // Joins each user's audit records with the closing periods whose range overlaps the
            // leave: the period starts on or before the leave end and ends on or after the leave
            // start. CloseMonth in YYYYMM form is matched with YEAR*100+MONTH of AuditMonth, and
            // only audits in status 5 or 6 block. UserID wins; otherwise Account is used as a
            // list.
            string SelectSql = string.Format(@"SELECT AU.AuditMonth FROM HR_WorkCheck_AuditUser(Nolock) AU  
                LEFT JOIN dbo.System_Users U WITH(NOLOCK) ON AU.UserID=U.UserID,
                (SELECT CloseMonth FROM dbo.HR_MonthClosing  WITH(NOLOCK) WHERE BeginDate<='{0}' AND EndDate>='{1}') S        
                Where S.CloseMonth = YEAR(AU.AuditMonth)*100+MONTH(AU.AuditMonth) {2} 
                 and AU.AuditID In (Select ID From HR_WorkCheckAudit(nolock) Where AuditStatus IN(5,6)) ",
               SqlEscape(EndDate), SqlEscape(BeginDate), string.IsNullOrEmpty(UserID) ? @"AND  U.Account IN(" + Account.FormatStrIN() + @")" : @" AND  U.UserID IN(" + UserID.FormatIN() + ") ");
            DataTable tb = new DataTable();
            DataSource.Query(SelectSql, null, tb);
            if (tb.Rows.Count > 0)
            {
                // Only the first blocked month is reported, formatted as yyyy-MM-dd.
                string startdate = COSystemLib.Base.PublicFuction.CNullToDate(tb.Rows[0]["AuditMonth"]).ToString("yyyy-MM-dd");
                throw new Exception(startdate + "已经报审,不能发起！");
            }
            return true;
        }

        /// <summary>
        /// 检查销假日期和加班日期
        /// </summary>
        /// <param name="UserID"></param>
        /// <param name="Account"></param>
        /// <param name="BeginDate"></param>
        /// <param name="EndDate"></param>
        /// <returns></returns>
        public bool CheckBack(string UserID, string Account, string BeginDate, string EndDate, string TaskID, string WorkCheckTypeID, string QTaskID, string QingjiaID)
        {
            // Cancellation check. With a source record ID (QingjiaID neither empty nor "0"), any
            // running cancellation task for that record in the leave, overtime or field-work
            // cancellation tables, other than this task, throws. Then at least one attendance
            // record must exist for the users in the range. Without a source ID, a record must
            // exist on every single day.
            DataTable tbWorkCheck = new DataTable();
            string SelectSql = "";
            // "0" is treated the same as no source record.
            if (QingjiaID != "" && QingjiaID != "0")
            {
                SelectSql = string.Format(@"SELECT TOP 1 1 FROM HR_BPM_WorkCheckBackQingjia A WITH(NOLOCK) 
                    INNER JOIN {0}..BPMInstTasks B WITH(NOLOCK) ON A.TaskID=B.TaskID AND B.State='Running'
                   WHERE A.QingjiaID='{1}' ", BPMDBSetting.DBName, SqlEscape(QingjiaID));
                if (TaskID != "" && TaskID != "0")
                {
                    SelectSql += " AND A.TaskID <> '" + SqlEscape(TaskID) + "'";
                }

                // UNION merges the three lookups into one statement; each fragment gets its own
                // task exclusion, so the exclusion is repeated three times.
                SelectSql += string.Format(@"union SELECT TOP 1 1 FROM HR_BPM_WorkCheckBackOverTime A WITH(NOLOCK) 
                    INNER JOIN {0}..BPMInstTasks B WITH(NOLOCK) ON A.TaskID=B.TaskID AND B.State='Running'
                   WHERE A.QingjiaID='{1}' ", BPMDBSetting.DBName, SqlEscape(QingjiaID));
                if (TaskID != "" && TaskID != "0")
                {
                    SelectSql += " AND A.TaskID <> '" + SqlEscape(TaskID) + "'";
                }
                SelectSql += string.Format(@"union SELECT TOP 1 1 FROM HR_BPM_WorkCheckBackGoout A WITH(NOLOCK) 
                    INNER JOIN {0}..BPMInstTasks B WITH(NOLOCK) ON A.TaskID=B.TaskID AND B.State='Running'
                   WHERE A.QingjiaID='{1}' ", BPMDBSetting.DBName, SqlEscape(QingjiaID));
                if (TaskID != "" && TaskID != "0")
                {
                    SelectSql += " AND A.TaskID <> '" + SqlEscape(TaskID) + "'";
                }
                DataTable dtCheckBack = new DataTable();
                DataSource.Query(SelectSql, null, dtCheckBack);
                if (dtCheckBack.Rows.Count > 0)
                {
                    throw new Exception(@"对应的请假或加班或外勤记录已经存在正在走的销假或者销加班或者销外勤流程,不能重复发起！");
                }

                if (UserID != "")
                {
                    // UserID is inserted into IN(...) as given, so it must already be a comma list
                    // of numbers.
                    SelectSql = @"SELECT count(ID) as count FROM dbo.HR_WorkCheck A WITH(NOLOCK) Where A.CheckDate>='" + COSystemLib.Base.PublicFuction.CNullToDate(BeginDate).ToString("yyyy-MM-dd") +
                                @"'  and  A.CheckDate<='" + COSystemLib.Base.PublicFuction.CNullToDate(EndDate).ToString("yyyy-MM-dd") + @"'  AND A.UserID in(" +
                                UserID + ") ";
                }
                else
                {
                    SelectSql = @"SELECT count(ID) as count FROM dbo.HR_WorkCheck A WITH(NOLOCK) 
                        LEFT JOIN dbo.System_Users B WITH(NOLOCK) ON A.UserID=B.UserID
                        Where A.CheckDate>='" + COSystemLib.Base.PublicFuction.CNullToDate(BeginDate).ToString("yyyy-MM-dd") + "' and  A.CheckDate<='" + COSystemLib.Base.PublicFuction.CNullToDate(EndDate).ToString("yyyy-MM-dd") + "'  AND B.Account in(" + Account.FormatStrIN() + ") ";
                }
                if (WorkCheckTypeID != "" && WorkCheckTypeID != "0")
                {
                    SelectSql += " AND A.WorkCheckType='" + SqlEscape(WorkCheckTypeID) + "'";
                }
                tbWorkCheck = new DataTable();
                DataSource.Query(SelectSql, null, tbWorkCheck);
                // count(ID) without GROUP BY always returns one row, so the decisive test is the
                // count being zero below.
                if (tbWorkCheck.Rows.Count == 0)
                {
                    throw new Exception("对应的请假或加班记录不存在,不能发起！");
                }
                // Zero matching attendance records in the whole range blocks the cancellation.
                if (COSystemLib.Base.PublicFuction.CNullToInt(tbWorkCheck.Rows[0]["count"]) == 0)
                {
                    throw new Exception("对应的请假或加班记录不存在,不能发起！");
                }
            }
            else
            {
                // Without a source record, every day from BeginDate to EndDate must have a
                // matching record; a gap on any day throws.
                System.DateTime CheckedDate = COSystemLib.Base.PublicFuction.CNullToDate(BeginDate);
                while (COSystemLib.Base.PublicFuction.CNullToDate(CheckedDate) <= COSystemLib.Base.PublicFuction.CNullToDate(EndDate))//逐天校验 
                {
                    if (UserID != "")
                    {
                        SelectSql = @"SELECT TOP 1 1 FROM dbo.HR_WorkCheck A WITH(NOLOCK) Where A.CheckDate='" + COSystemLib.Base.PublicFuction.CNullToDate(CheckedDate).ToString("yyyy-MM-dd") +
                                    "' AND A.UserID in(" +
                                    UserID + ") ";
                    }
                    else
                    {
                        SelectSql = @"SELECT TOP 1 1 FROM dbo.HR_WorkCheck A WITH(NOLOCK) 
                        LEFT JOIN dbo.System_Users B WITH(NOLOCK) ON A.UserID=B.UserID
                        Where A.CheckDate='" + COSystemLib.Base.PublicFuction.CNullToDate(CheckedDate).ToString("yyyy-MM-dd") + "' AND B.Account in(" + Account.FormatStrIN() + ") ";
                    }
                    if (WorkCheckTypeID != "" && WorkCheckTypeID != "0")
                    {
                        SelectSql += " AND A.WorkCheckType='" + SqlEscape(WorkCheckTypeID) + "'";
                    }
                    tbWorkCheck = new DataTable();
                    DataSource.Query(SelectSql, null, tbWorkCheck);
                    if (tbWorkCheck.Rows.Count == 0)
                    {
                        throw new Exception("对应的请假或加班记录不存在,不能发起！");
                    }
                    CheckedDate = CheckedDate.AddDays(1);
                }

            }

            return true;
        }

        /// <summary>
        /// 批量审批校验
        /// </summary>
        /// <param name="TaskID"></param>
        /// <returns></returns>
        public bool CheckQingJia(int TaskID)
        {
            // Batch version over the saved header row and the saved detail table, with the serial
            // number in messages. The header checks run when a person is present, and detail rows
            // fall back to the header type and exception type when their value is empty or "0".
            DataTable tbBPM = GetBPMTable("BPM_请假单",TaskID);
            string UserID = "";
            string Account = "";
            string BeginDate = "";
            string EndDate = "";
            DateTime? checkBegin = null;
            DateTime? checkEnd = null;
            DateTime? checkBegin1 = null;
            DateTime? checkEnd1 = null;
            string SerialNum = "";
            string IsBack = "0";
            string IsSkip = "0";
            string IsSkip1 = "0";
            string FdayType = "0";
            string QTypeID = "";
            string WorkCheckTypeID = "";
            string QTypeID1 = "";
            string WorkCheckTypeID1 = "";
            string QTaskID = "";
            string QingjiaID = "";

            // No saved header row means nothing to validate.
            if (tbBPM.Rows.Count == 0)
            {
                return true;
            }
            if (tbBPM.Rows.Count > 0)
            {
                BeginDate = tbBPM.Rows[0]["开始日期"].ToString();
                EndDate = tbBPM.Rows[0]["结束日期"].ToString();
                UserID = tbBPM.Rows[0]["请假人UserID"].ToString();
                Account = tbBPM.Rows[0]["请假人Account"].ToString();
                IsBack = tbBPM.Rows[0]["是否为销假"].ToString();
                WorkCheckTypeID = tbBPM.Rows[0]["请休假类别ID"].ToString();
                QTypeID = tbBPM.Rows[0]["异常考勤类型ID"].ToString();
                IsSkip = tbBPM.Rows[0]["是否跳过公休"].ToString();
                IsSkip1 = tbBPM.Rows[0]["是否哺乳假"].ToString();
                FdayType = tbBPM.Rows[0]["请假天数单位"].ToString();
                QTaskID = tbBPM.Rows[0]["QTaskID"].ToString();
                QingjiaID = tbBPM.Rows[0]["QingjiaID"].ToString();
                SerialNum = tbBPM.Rows[0]["SerialNum"].ToString();
            }
            // Without a header person, the header checks are skipped and the detail rows must
            // supply the people.
            if (UserID != "" || Account != "")
            {
                this.CheckMoreUserIsExists(UserID, Account);
                if (BeginDate != "")
                {
                    try
                    {
                        checkBegin = System.DateTime.Parse(BeginDate);
                    }
                    catch
                    {
                        throw new Exception("流水号：" + SerialNum + ",开始时间格式不正确！");
                    }
                }
                if (EndDate != "")
                {
                    try
                    {
                        checkEnd = System.DateTime.Parse(EndDate);
                    }
                    catch
                    {
                        throw new Exception("流水号：" + SerialNum + ",结束时间格式不正确！");
                    }
                }
                if (checkBegin != null && checkEnd != null && checkBegin > checkEnd)
                {
                    throw new Exception("流水号：" + SerialNum + ",开始时间不能大于结束时间！");
                }
                // With an empty BeginDate only the existence and parse checks ran; the employment,
                // audit and overlap checks need a start date.
                if (BeginDate != "")
                {
                    this.CheckUser(UserID, Account, BeginDate, EndDate, "流水号：" + SerialNum);

                    this.CheckAudit(UserID, Account, BeginDate, EndDate);

                    // Same branch rules as the XML version: an exception type selects
                    // CheckChangeType, otherwise the holiday, overlap and schedule checks run.
                    if (IsBack != "1" && QTypeID != "" && WorkCheckTypeID != "")
                    {
                        this.CheckChangeType(QTypeID, BeginDate, EndDate, UserID, Account);
                    }
                    if (IsBack != "1" && QTypeID == "" && WorkCheckTypeID != "")
                    {
                        this.CheckHoliday(WorkCheckTypeID, BeginDate, EndDate);

                        if (IsCheckExists == "1")
                        {
                            DataTable tbUser1 = new DataTable();
                            tbUser1 = this.CheckQingJia(BeginDate, EndDate, WorkCheckTypeID, UserID, Account, TaskID, FdayType);
                            if (tbUser1.Rows.Count > 0)
                            {
                                throw new Exception("流水号：" + SerialNum + ",员工在" + BeginDate + "到" + EndDate + "期间已经存在请假或者加班，不能发起流程！");
                            }
                            DataTable tbGUser = new DataTable();
                            tbGUser = this.GetRuningQingJia(BeginDate, EndDate, WorkCheckTypeID, UserID, Account, TaskID, FdayType);
                            if (tbGUser.Rows.Count > 0)
                            {
                                string SerialNum1 = "";
                                for (int ii = 0; ii < tbGUser.Rows.Count; ii++)
                                {
                                    if (ii == 0)
                                    {
                                        SerialNum1 += tbGUser.Rows[ii]["SerialNum"].ToString();
                                    }
                                    else
                                    {
                                        SerialNum1 = SerialNum1 + "," + tbGUser.Rows[ii]["SerialNum"].ToString();
                                    }
                                }
                                throw new Exception("流水号：" + SerialNum + ",员工在" + BeginDate + "到" + EndDate + "期间已经存在正在走的请假或者加班流程(" + SerialNum1 + ")，不能发起流程！");
                            }
                        }
                        if (IsSkip == "1" || IsSkip == "2")
                        {
                            string CUresult = IsExistsUserWorkClass(UserID, Account, BeginDate.CNullToDate().ToString("yyyy-MM-dd"), EndDate.CNullToDate().ToString("yyyy-MM-dd"), IsSkip);
                            if (CUresult == "-100")
                            {
                                throw new Exception("流水号：" + SerialNum + ",员工在" + BeginDate + "到" + EndDate + "期间内没有排班，不能发起流程！");
                            }
                            else if (CUresult == "-200")
                            {
                                throw new Exception("流水号：" + SerialNum + ",员工在" + BeginDate + "到" + EndDate + "期间内全部为休息类排班，不能发起流程！");
                            }
                        }
                    }
                    else if (IsBack == "1")
                    {
                        this.CheckBack(UserID, Account, BeginDate, EndDate, TaskID.ToString(), WorkCheckTypeID, QTaskID, QingjiaID);
                    }
                }
            }
            // As in the XML version, 是否哺乳假 "1" skips the detail rows.
            if (IsSkip1 == "1")
            {
                return true;
            }
            // 多行明细审核
            DataTable tbBPMOrder = GetBPMTable("BPM_请假单_明细",TaskID);
            string UserID1 = "";
            string Account1 = "";
            if (tbBPMOrder.Rows.Count > 0)
            {
                for (int ii = 0; ii < tbBPMOrder.Rows.Count; ii++)
                {
                    UserID1 = tbBPMOrder.Rows[ii]["请假人UserID"].ToString();
                    Account1 = tbBPMOrder.Rows[ii]["请假人Account"].ToString();
                    WorkCheckTypeID1 = tbBPMOrder.Rows[ii]["请休假类别ID"].ToString();
                    QTypeID1 = tbBPMOrder.Rows[ii]["异常考勤类型ID"].ToString();
                    // A row is rejected only when neither the row nor the header names anyone.
                    if (UserID1 == "" && Account1 == "" && UserID == "" && Account == "")
                    {
                        throw new Exception("流水号：" + SerialNum + ",员工不存在，不能提交！");
                    }
                    if (UserID1 == "")
                    {
                        UserID1 = UserID;
                    }
                    if (Account1 == "")
                    {
                        Account1 = Account;
                    }
                    // 检查员工是否存在
                    this.CheckMoreUserIsExists(UserID1, Account1);
                    // Unlike the XML version, "0" also counts as empty for the exception type
                    // here.
                    if (WorkCheckTypeID1 == "" || WorkCheckTypeID1 == "0")
                    {
                        WorkCheckTypeID1 = WorkCheckTypeID;
                    }
                    if (QTypeID1 == "" || QTypeID1 == "0")
                    {
                        QTypeID1 = QTypeID;
                    }

                    BeginDate = tbBPMOrder.Rows[ii]["开始日期"].ToString();
                    if (BeginDate == "")
                    {
                        throw new Exception("流水号：" + SerialNum + ",第" + (ii + 1) + "行开始时间不能为空！");
                    }
                    try
                    {
                        checkBegin1 = System.DateTime.Parse(BeginDate);
                    }
                    catch
                    {
                        throw new Exception("流水号：" + SerialNum + ",第" + (ii + 1) + "行开始时间格式不正确！");
                    }
                    BeginDate = BeginDate.CNullToDate().ToString("yyyy-MM-dd HH:mm:ss");
                    EndDate = tbBPMOrder.Rows[ii]["结束日期"].ToString();
                    if (EndDate == "")
                    {
                        throw new Exception("流水号：" + SerialNum + ",第" + (ii + 1) + "行结束时间格式不能为空！");
                    }
                    try
                    {
                        checkEnd1 = System.DateTime.Parse(EndDate);
                    }
                    catch
                    {
                        throw new Exception("流水号：" + SerialNum + ",第" + (ii + 1) + "行结束时间格式不正确！");
                    }
                    EndDate = EndDate.CNullToDate().ToString("yyyy-MM-dd HH:mm:ss");
                    if (checkBegin1 != null && checkEnd1 != null && checkBegin1 > checkEnd1)
                    {
                        throw new Exception("流水号：" + SerialNum + ",第" + (ii + 1) + "行开始时间不能大于结束时间！");
                    }
                    // Detail rows are prefixed with the serial number only, not with the row
                    // number.
                    this.CheckUser(UserID1, Account1, BeginDate, EndDate, "流水号：" + SerialNum);
                    this.CheckAudit(UserID1, Account1, BeginDate, EndDate);

                    if (IsBack != "1" && QTypeID1 != "" && WorkCheckTypeID1 != "")
                    {
                        this.CheckChangeType(QTypeID1, BeginDate, EndDate, UserID1, Account1);
                    }
                    if (IsBack != "1" && QTypeID1 == "" && WorkCheckTypeID1 != "")
                    {
                        this.CheckHoliday(WorkCheckTypeID1, BeginDate, EndDate);

                        if (IsCheckExists == "1")
                        {
                            DataTable tbUser1 = new DataTable();
                            tbUser1 = this.CheckQingJia(BeginDate, EndDate, WorkCheckTypeID1, UserID1, Account1, TaskID, FdayType);
                            if (tbUser1.Rows.Count > 0)
                            {
                                throw new Exception("流水号：" + SerialNum + ",员工在" + BeginDate + "到" + EndDate + "期间已经存在请假或者加班，不能发起流程！");
                            }
                            DataTable tbGUser = new DataTable();
                            tbGUser = this.GetRuningQingJia(BeginDate, EndDate, WorkCheckTypeID1, UserID1, Account1, TaskID, FdayType);
                            if (tbGUser.Rows.Count > 0)
                            {
                                string SerialNum1 = "";
                                for (int ij = 0; ij < tbGUser.Rows.Count; ij++)
                                {
                                    if (ij == 0)
                                    {
                                        SerialNum1 += tbGUser.Rows[ij]["SerialNum"].ToString();
                                    }
                                    else
                                    {
                                        SerialNum1 = SerialNum1 + "," + tbGUser.Rows[ij]["SerialNum"].ToString();
                                    }
                                }
                                throw new Exception("流水号：" + SerialNum + ",员工在" + BeginDate + "到" + EndDate + "期间已经存在正在走的请假或者加班流程(" + SerialNum1 + "),不能发起流程！");
                            }
                        }

                        if (IsSkip == "1" || IsSkip == "2")
                        {
                            string CUresult = IsExistsUserWorkClass(UserID1, Account1, BeginDate.CNullToDate().ToString("yyyy-MM-dd"), EndDate.CNullToDate().ToString("yyyy-MM-dd"), IsSkip);
                            if (CUresult == "-100")
                            {
                                throw new Exception("流水号：" + SerialNum + ",员工在" + BeginDate + "到" + EndDate + "期间内没有排班，不能发起流程！");
                            }
                            else if (CUresult == "-200")
                            {
                                throw new Exception("流水号：" + SerialNum + ",员工在" + BeginDate + "到" + EndDate + "期间内全部为休息类排班，不能发起流程！");
                            }
                        }
                    }
                    else if (IsBack == "1")
                    {
                        this.CheckBack(UserID1, Account1, BeginDate, EndDate, TaskID.ToString(), WorkCheckTypeID1, QTaskID, QingjiaID);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// 检查重复的请假或者加班
        /// </summary>
        /// <param name="BeginDate"></param>
        /// <param name="EndDate"></param>
        /// <param name="WorkCheckTypeID"></param>
        /// <param name="UserID"></param>
        /// <param name="Account"></param>
        /// <returns></returns>
        public DataTable CheckQingJia(string BeginDate, string EndDate, string WorkCheckTypeID, string UserID, string Account, int TaskID, string qingjiaType)
        {
            // Returns at most one row when an attendance record of the users overlaps the
            // requested period, excluding this task. Records without their own begin or end fall
            // back to CheckDate. In day mode, an existing one-day record on day D overlaps a
            // request that starts on D.
            string SelectSql = string.Empty;
            string strBeginEndDate = string.Empty;
            string sqlStrWhereA = string.Empty;
            DataTable tbBPM = new DataTable();
            string strWhere = string.Empty;

            // Unit "1" treats a missing end as 23:59:59 on CheckDate's day and needs the record to
            // end strictly after the new start; any other unit uses an inclusive overlap on both
            // ends.
            if (qingjiaType.Equals("1"))
            {
                //请假半天以小时为准，根据请假开始结束时间
                strBeginEndDate = sqlStrWhereA;
                // Convert style 23 gives yyyy-mm-dd, so the fallback end reads like 2-digit month
                // and day followed by 23:59:59.
                strBeginEndDate += " AND  isnull(A.BeginDate,A.checkDate)  <='" + SqlEscape(EndDate) + "' AND  isnull(A.EndDate,Convert(varchar(10),A.checkDate,23) + ' 23:59:59') >'" + SqlEscape(BeginDate) + "'";
            }
            else
            {
                //请假半天以小时为准，根据请假开始结束时间
                strBeginEndDate = sqlStrWhereA;
                // Inclusive test: a record ending exactly at the new start still counts as
                // overlapping.
                strBeginEndDate += " AND isnull(A.BeginDate,A.checkDate)   <='" + SqlEscape(EndDate) + "' AND isnull(A.EndDate,A.checkDate) >='" + SqlEscape(BeginDate) + "'";
            }

            SelectSql += "Select Top 1 1 From HR_WorkCheck A WITH(NOLOCK)  ";
            if (UserID != "")
            {
                // UserID is inserted into IN(...) as given, so it must be a comma list of numbers;
                // A.TaskID<> excludes this task.
                SelectSql += " WHERE 1=1 " + strBeginEndDate + " AND A.TaskID<>" + TaskID + " AND A.UserID IN(" + UserID + ")";
            }
            else
            {
                // The escaped account text and ',' go to the database function f_splitstr, whose
                // F1 column feeds the IN list.
                SelectSql += @" LEFT JOIN System_Users U WITH(NOLOCK) ON A.UserID=U.UserID 
                            WHERE 1=1" + strBeginEndDate + " AND A.TaskID<>" + TaskID + " AND U.Account IN(SELECT F1 FROM f_splitstr('" + SqlEscape(Account) + "',','))";
            }
            // The type filter is added only when the static IsCheckJiaBan value is not "1".
            if (IsCheckJiaBan != "1")
            {
                SelectSql += " AND A.WorkCheckType='" + SqlEscape(WorkCheckTypeID) + "'";
            }
            COSystemLib.DataSource.Query(SelectSql + strWhere, null, tbBPM);
            return tbBPM;
        }



        /// <summary>
        /// 检查 正在走的重复的请假或者加班
        /// </summary>
        /// <param name="BeginDate"></param>
        /// <param name="EndDate"></param>
        /// <param name="WorkCheckTypeID"></param>
        /// <param name="UserID"></param>
        /// <param name="Account"></param>
        /// <returns></returns>
        public DataTable GetRuningQingJia(string BeginDate, string EndDate, string WorkCheckTypeID, string UserID, string Account, int TaskID, string qingjiaType)
        {
            // Looks for running tasks (state Running) in the leave, overtime and field-work task
            // tables whose period overlaps the request, excluding this task. Rows carry SerialNum
            // for the error message. The type filter follows the same IsCheckJiaBan rule as the
            // recorded-attendance check.
            string SelectSql = string.Empty;
            string strBeginEndDate = string.Empty;
            string sqlStrWhereA = string.Empty;
            DataTable tbBPM = new DataTable();
            string strWhere = string.Empty;

            if (qingjiaType.Equals("1"))
            {
                //请假半天以小时为准，根据请假开始结束时间   
                strBeginEndDate = sqlStrWhereA;
                // Unit "1" needs the running task to end strictly after the new start; other units
                // accept an end equal to the start.
                strBeginEndDate += "  AND  A.BeginDate  <='" + SqlEscape(EndDate) + "' AND A.EndDate >'" + SqlEscape(BeginDate) + "'";
            }
            else
            {
                //请假半天以小时为准，根据请假开始结束时间
                strBeginEndDate = sqlStrWhereA;
                strBeginEndDate += " AND A.BeginDate  <='" + SqlEscape(EndDate) + "' AND A.EndDate >='" + SqlEscape(BeginDate) + "'";
            }
            // The UNION of the three tables is wrapped as derived table A so that one set of
            // filters applies to all of them; UNION also removes duplicate rows.
            SelectSql = " select * from ( ";
            SelectSql += "SELECT DISTINCT A.BeginDate,A.EndDate,A.TaskID,A.UserID, A.WorkCheckID,B.SerialNum FROM  HR_BPM_WorkCheckQingjia  A WITH(NOLOCK) \n";
            SelectSql += " INNER JOIN " + BPMDBSetting.DBName + "..BPMInstTasks B WITH(NOLOCK) ON A.TaskID=B.TaskID AND B.State IN('Running') \n";
            SelectSql += " union \n";
            SelectSql += "SELECT DISTINCT A.BeginDate,A.EndDate,A.TaskID,A.UserID, A.WorkCheckID,B.SerialNum FROM  HR_BPM_WorkCheckOvertime  A WITH(NOLOCK) \n";
            SelectSql += " INNER JOIN " + BPMDBSetting.DBName + "..BPMInstTasks B WITH(NOLOCK) ON A.TaskID=B.TaskID AND B.State IN('Running') \n";
            SelectSql += " union \n";
            SelectSql += "SELECT DISTINCT A.BeginDate,A.EndDate,A.TaskID,A.UserID, A.WorkCheckID,B.SerialNum FROM  HR_BPM_WorkCheckGoout  A WITH(NOLOCK) \n";
            SelectSql += " INNER JOIN " + BPMDBSetting.DBName + "..BPMInstTasks B WITH(NOLOCK) ON A.TaskID=B.TaskID AND B.State IN('Running') \n";
            SelectSql += " ) A \n";

            // UserID goes into IN(...) unchanged, as in the recorded-attendance check.
            if (UserID != "")
            {
                SelectSql += " WHERE 1=1 " + strBeginEndDate + " AND A.TaskID<>" + TaskID + " AND A.UserID IN(" + UserID + ")";
            }
            else
            {
                // In the account branch the join follows the derived table A before the WHERE
                // clause.
                SelectSql += @" LEFT JOIN System_Users U WITH(NOLOCK) ON A.UserID=U.UserID 
                            WHERE 1=1 " + strBeginEndDate + " AND A.TaskID<>" + TaskID + " AND U.Account IN(SELECT F1 FROM f_splitstr('" + SqlEscape(Account) + "',','))";
            }
            // The running-task tables store the type as WorkCheckID, so the filter uses that
            // column name.
            if (IsCheckJiaBan != "1")
            {
                SelectSql += " AND A.WorkCheckID='" + SqlEscape(WorkCheckTypeID) + "'";
            }
            COSystemLib.DataSource.Query(SelectSql + strWhere, null, tbBPM);
            return tbBPM;
        }
        #endregion

        #region 离职审批

        /// <summary>
        /// 离职审批校验
        /// </summary>
        /// <param name="doc">Xml文档</param>
        /// <returns></returns>
        public bool CheckFire(XmlDocument doc)
        {
            // Resignation check: the person must exist, have no other running HR task, be on
            // probation or normal status, and have a leaving date not earlier than the latest
            // change; an empty date means today.
            XmlNode NodeForceDate = doc.SelectSingleNode("XForm/FormData/BPM_离职/离职日期");
            XmlNode NodeUserID = doc.SelectSingleNode("XForm/FormData/BPM_离职/UserID");
            // The account for resignation is read from DraftAccount.
            XmlNode NodeAccount = doc.SelectSingleNode("XForm/FormData/BPM_离职/DraftAccount");
            string UserID = "";
            string Account = "";
            string ForceDate = "";
            string strWhere = "";
            DateTime? checkDate = null;
            if (NodeUserID != null)
            {
                UserID = NodeUserID.InnerText;
            }
            if (NodeAccount != null)
            {
                Account = NodeAccount.InnerText;
            }
            if (NodeForceDate != null)
            {
                ForceDate = NodeForceDate.InnerText;
            }
            this.CheckUserIsExists(UserID, Account);
            // The running-task check uses the handler's own TaskID, so this task does not find
            // itself.
            this.IsExistsRunningBPM(UserID, Account, base.TaskID);

            // Either identifier may match the status query.
            strWhere = " AND (A.UserID='" + SqlEscape(UserID) + "' OR A.Account='" + SqlEscape(Account) + "') AND A.IsDifficulty in(1,2) ";
            DataTable tbUser = new DataTable();
            tbUser = new SystemUsers().QuerySmartAdv(strWhere);
            if (tbUser.Rows.Count == 0)
            {
                throw new Exception("员工状态不为试用或正常，不能离职！");
            }

            if (ForceDate == "")
            {
                ForceDate = System.DateTime.Now.ToString("yyyy-MM-dd");
            }
            try
            {
                checkDate = System.DateTime.Parse(ForceDate);
            }
            catch
            {
                throw new Exception("离职时间格式不正确！");
            }
            DataTable tbLast = new DataTable();

            if (ForceDate != "")
            {
                string isCUD = this.CheckUserDate(UserID, Account, ForceDate);
                if (isCUD == "-200")
                {
                    // The message also tells the user to ask an administrator to delete pending
                    // change records on the employee screen.
                    throw new Exception("离职时间小于最后一次变动时间，不能离职！\r\n" + "请联系系统管理员在员工信息界面，删除预变动记录！");
                }
            }
            return true;
        }

        /// <summary>
        /// 离职批量审批
        /// </summary>
        /// <param name="TaskID">任务ID</param>
        /// <returns></returns>
        public bool CheckFire(int TaskID)
        {
            // Batch version over the saved row, with the serial number in messages.
            DataTable bpmResign = GetBPMTable("BPM_离职",TaskID);
            string UserID = "";
            string ForceDate = "";
            string Account = "";
            string SerialNum = "";
            string strWhere = "";
            DateTime? checkDate = null;
            if (bpmResign.Rows.Count == 0)
            {
                return true;
            }
            if (bpmResign.Rows.Count > 0)
            {
                ForceDate = bpmResign.Rows[0]["离职日期"].ToString();
                UserID = bpmResign.Rows[0]["UserID"].ToString();
                // As in the XML version, the account comes from DraftAccount.
                Account = bpmResign.Rows[0]["DraftAccount"].ToString();
                SerialNum = bpmResign.Rows[0]["SerialNum"].ToString();
            }
            this.CheckUserIsExists(UserID, Account);
            this.IsExistsRunningBPM(UserID, Account, TaskID);

            strWhere = " AND (A.UserID='" + SqlEscape(UserID) + "' OR A.Account='" + SqlEscape(Account) + "') AND A.IsDifficulty in(1,2) ";
            DataTable tbUser = new DataTable();
            tbUser = new SystemUsers().QuerySmartAdv(strWhere);
            if (tbUser.Rows.Count == 0)
            {
                throw new Exception("流水号：" + SerialNum + ",员工状态不为试用或正常，不能离职！");
            }

            if (ForceDate == "")
            {
                ForceDate = System.DateTime.Now.ToString("yyyy-MM-dd");
            }
            try
            {
                checkDate = System.DateTime.Parse(ForceDate);
            }
            catch
            {
                throw new Exception("流水号：" + SerialNum + ",离职时间格式不正确！");
            }
            DataTable tbLast = new DataTable();

            if (ForceDate != "")
            {
                string isCUD = this.CheckUserDate(UserID, Account, ForceDate);
                if (isCUD == "-200")
                {
                    throw new Exception("流水号：" + SerialNum + ",离职时间小于最后一次变动时间，不能离职！");
                }
            }
            return true;
        }
        #endregion

        #region 人事变动(明细)

        /// <summary>
        /// 人事变动审批校验
        /// </summary>
        /// <param name="doc">Xml文档</param>
        /// <param name="TaskID">任务ID</param>
        /// <returns></returns>
        public bool CheckHRChange(XmlDocument doc, int TaskID)
        {
            // Validates each row of the HR change detail form; the first failing row throws with
            // the employee name. Per row: the user exists, no other running HR task, no change
            // record with IsRun 0, no change of type 4 or 6, status rules by change type, the new
            // department exists, the date is not before the latest change, and at least one value
            // actually changes.
            int ii = 0;
            XmlNodeList NodeHRChange = doc.SelectNodes("XForm/FormData/BPM_人事变动_明细");
            // An absent detail node list means no row is checked.
            if (NodeHRChange != null)
            {
                for (ii = 0; ii < NodeHRChange.Count; ii++)
                {
                    XmlNode NodePost = NodeHRChange.Item(ii).SelectSingleNode("新岗位");
                    XmlNode NodePosition = NodeHRChange.Item(ii).SelectSingleNode("新职位");
                    XmlNode NodeSalaryLevel = NodeHRChange.Item(ii).SelectSingleNode("新薪资等级");
                    XmlNode NodeUserID = NodeHRChange.Item(ii).SelectSingleNode("UserID");
                    XmlNode NodeUserName = NodeHRChange.Item(ii).SelectSingleNode("UserName");
                    XmlNode NodeChangeType = NodeHRChange.Item(ii).SelectSingleNode("变动类型");
                    XmlNode NodeDepartment = NodeHRChange.Item(ii).SelectSingleNode("新部门ID");
                    XmlNode NodeForceDate = NodeHRChange.Item(ii).SelectSingleNode("生效日期");
                    string UserID = "";
                    // Account is never read from the form, so every check in this method
                    // identifies the employee by UserID only.
                    string Account = "";
                    string Post = "";
                    string Position = "";
                    string Salary = "";
                    string Type = "";
                    string UserName = "";
                    string ChangeDate = "";
                    string strWhere = "";
                    string DepartmentID = "";
                    DateTime? checkDate = null;
                    if (NodeUserID != null)
                    {
                        UserID = NodeUserID.InnerText;
                    }
                    if (NodeUserName != null)
                    {
                        UserName = NodeUserName.InnerText;
                    }
                    if (NodePost != null)
                    {
                        Post = NodePost.InnerText;
                    }
                    if (NodePosition != null)
                    {
                        Position = NodePosition.InnerText;
                    }
                    if (NodeSalaryLevel != null)
                    {
                        Salary = NodeSalaryLevel.InnerText;
                    }
                    if (NodeChangeType != null)
                    {
                        Type = NodeChangeType.InnerText;
                    }
                    if (NodeDepartment != null)
                    {
                        DepartmentID = NodeDepartment.InnerText;
                    }
                    if (NodeForceDate != null)
                    {
                        ChangeDate = NodeForceDate.InnerText;
                    }
                    // An empty UserID with the empty Account throws the generic not-found message.
                    this.CheckUserIsExists(UserID, Account);
                    this.IsExistsRunningBPM(UserID, Account, TaskID);

                    // IsRun 0 is reported as a change not yet in effect; any such record blocks a
                    // new change.
                    strWhere = " AND IsNull(A.IsRun,0)=0 ";
                    string checkResult = this.CheckUserChangDetails(UserID, Account, strWhere);
                    if (checkResult == "-200")
                    {
                        throw new Exception("员工" + UserName + "存在一条未生效的变动，不能进行新的变动！");
                    }
                    // Types 4 and 6 are reported as resignation or resignation request.
                    strWhere = " AND  A.TypeId in(4,6) ";
                    checkResult = this.CheckUserChangDetails(UserID, Account, strWhere);
                    if (checkResult == "-200")
                    {
                        throw new Exception("员工" + UserName + "最后的变动为离职或离职申请，不能进行新的变动！");
                    }

                    // Non-confirmation changes need status 1 or 2; confirmation rows (变动类型 转正)
                    // instead need status 1, tested by the next query.
                    strWhere = " AND (A.UserID='" + SqlEscape(UserID) + "') AND A.IsDifficulty in(1,2) ";

                    DataTable tbUser = new DataTable();
                    tbUser = new SystemUsers().Query(strWhere);
                    // 转正除外
                    if (Type != "转正" && tbUser.Rows.Count == 0)
                    {
                        throw new Exception("员工" + UserName + "的状态不为试用或正常，不能进行变动！");
                    }


                    // This query runs for every row, but its result matters only for confirmation
                    // rows.
                    strWhere = " AND (A.UserID='" + SqlEscape(UserID) + "') AND A.IsDifficulty in(1) ";

                    DataTable tbUser1 = new DataTable();
                    tbUser1 = new SystemUsers().QuerySmartAdv(strWhere);
                    if (Type == "转正" && tbUser1.Rows.Count == 0)
                    {
                        throw new Exception("转正员工" + UserName + "的状态不为试用，不能进行变动！");
                    }
                    // A given department must exist in SystemDepartment; an empty value skips the
                    // test.
                    if (!string.IsNullOrEmpty(DepartmentID))
                    {
                        strWhere = " AND A.DepartmentID='" + SqlEscape(DepartmentID) + "'";

                        DataTable tbDep = new DataTable();
                        tbDep = new SystemDepartment().Query(strWhere);
                        if (tbDep.Rows.Count == 0)
                        {
                            throw new Exception("员工" + UserName + "的新部门不存在，不能进行变动！");
                        }
                    }

                    // An empty date defaults to today before the parse and the later-change check.
                    if (ChangeDate == "")
                    {
                        ChangeDate = System.DateTime.Now.ToString("yyyy-MM-dd");
                    }
                    try
                    {
                        checkDate = System.DateTime.Parse(ChangeDate);
                    }
                    catch
                    {
                        throw new Exception("员工" + UserName + "的变动时间格式不正确！");
                    }
                    DataTable tbLast = new DataTable();

                    if (ChangeDate != "")
                    {
                        checkResult = CheckUserDate(UserID, Account, ChangeDate);
                        if (checkResult == "-200")
                        {
                            throw new Exception("员工" + UserName + "的变动时间小于最后一次变动时间，不能进行变动！");
                        }
                    }


                    // Apart from confirmations, a row with no new post, position, salary level or
                    // department is rejected.
                    if (Type != "转正" && (string.IsNullOrEmpty(Post) && string.IsNullOrEmpty(Position) && string.IsNullOrEmpty(Salary) && string.IsNullOrEmpty(DepartmentID)))
                    {
                        throw new Exception("员工" + UserName + "必须选择至少一项变化！");
                    }

                    // A row counts as unchanged only when all four new values are given and each
                    // equals the current post name, position name, salary level name and
                    // department ID; leaving any one empty skips this test. Rows[0] exists here
                    // because non-confirmation rows without a status 1 or 2 user were rejected
                    // above.
                    if (Type != "转正" && !string.IsNullOrEmpty(Post) && tbUser.Rows[0]["PostName"].ToString()
                        == Post && !string.IsNullOrEmpty(Position) && tbUser.Rows[0]["BusinessName"].ToString()
                        == Position && !string.IsNullOrEmpty(Salary) && tbUser.Rows[0]["SalaryLevelName"].ToString()
                        == Salary && !string.IsNullOrEmpty(DepartmentID) && tbUser.Rows[0]["DepartmentID"].ToString()
                        == DepartmentID)
                    {
                        throw new Exception("员工" + UserName + "无变动！");
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// 人事变动批量审批校验
        /// </summary>
        /// <param name="TaskID"></param>
        /// <returns></returns>
        public bool CheckHRChange(int TaskID)
        {
            // Batch version over all saved detail rows, with the serial number in messages; each
            // row is checked the same way as in the XML version.
            DataTable tbHRChange = GetBPMTable("BPM_人事变动_明细",TaskID);
            int ii = 0;
            string UserID = "";
            string Post = "";
            string Position = "";
            string SalaryLevel = "";
            // Account stays empty throughout, so every lookup here goes by UserID.
            string Account = "";
            string SerialNum = "";
            string ChangeDate = "";
            string strWhere = "";
            string Type = "";
            string DepartmentID = "";
            string UserName = "";
            DateTime? checkDate = null;
            if (tbHRChange.Rows.Count == 0)
            {
                return true;
            }

            if (tbHRChange.Rows.Count > 0)
            {
                for (ii = 0; ii < tbHRChange.Rows.Count; ii++)
                {
                    ChangeDate = tbHRChange.Rows[ii]["生效日期"].ToString();
                    UserID = tbHRChange.Rows[ii]["UserID"].ToString();
                    UserName = tbHRChange.Rows[ii]["UserName"].ToString();
                    SerialNum = tbHRChange.Rows[ii]["SerialNum"].ToString();
                    Post = tbHRChange.Rows[ii]["新岗位"].ToString();
                    Position = tbHRChange.Rows[ii]["新职位"].ToString();
                    SalaryLevel = tbHRChange.Rows[ii]["新薪资等级"].ToString();
                    Type = tbHRChange.Rows[ii]["变动类型"].ToString();
                    DepartmentID = tbHRChange.Rows[ii]["新部门ID"].ToString();

                    // An empty saved UserID makes this throw the generic not-found message.
                    this.CheckUserIsExists(UserID, Account);
                    this.IsExistsRunningBPM(UserID, Account, TaskID);

                    strWhere = " AND IsNull(A.IsRun,0)=0 ";
                    string checkResult = this.CheckUserChangDetails(UserID, Account, strWhere);
                    if (checkResult == "-200")
                    {
                        throw new Exception("员工" + UserName + "存在一条未生效的变动，不能进行新的变动！");
                    }

                    strWhere = " AND  A.TypeId in(4,6) ";
                    checkResult = this.CheckUserChangDetails(UserID, Account, strWhere);
                    if (checkResult == "-200")
                    {
                        throw new Exception("员工" + UserName + "最后的变动为离职或离职申请，不能进行新的变动！");
                    }
                    strWhere = " AND (A.UserID='" + SqlEscape(UserID) + "') AND A.IsDifficulty in(1,2) ";

                    DataTable tbUser = new DataTable();
                    tbUser = new SystemUsers().Query(strWhere);
                    // Non-confirmation rows need probation or normal status, confirmation rows
                    // need probation status, as in the XML version.
                    if (Type != "转正" && tbUser.Rows.Count == 0)
                    {
                        throw new Exception("流水号：" + SerialNum + ",员工" + UserName + "的状态不为试用或正常，不能进行变动！"); ;
                    }
                    strWhere = " AND (A.UserID='" + SqlEscape(UserID) + "') AND A.IsDifficulty in(1) ";

                    DataTable tbUser1 = new DataTable();
                    tbUser1 = new SystemUsers().QuerySmartAdv(strWhere);
                    if (Type == "转正" && tbUser1.Rows.Count == 0)
                    {
                        throw new Exception("流水号：" + SerialNum + ",转正员工" + UserName + "的状态不为试用，不能进行变动！");
                    }
                    if (!string.IsNullOrEmpty(DepartmentID))
                    {
                        strWhere = " AND A.DepartmentID='" + SqlEscape(DepartmentID) + "'";

                        DataTable tbDep = new DataTable();
                        tbDep = new SystemDepartment().Query(strWhere);
                        if (tbDep.Rows.Count == 0)
                        {
                            throw new Exception("流水号：" + SerialNum + ",员工" + UserName + "的新部门不存在，不能进行变动！");
                        }
                    }

                    if (ChangeDate == "")
                    {
                        ChangeDate = System.DateTime.Now.ToString("yyyy-MM-dd");
                    }
                    try
                    {
                        checkDate = System.DateTime.Parse(ChangeDate);
                    }
                    catch
                    {
                        throw new Exception("流水号：" + SerialNum + ",员工" + UserName + "的变动时间格式不正确！");
                    }
                    DataTable tbLast = new DataTable();

                    if (ChangeDate != "")
                    {
                        checkResult = CheckUserDate(UserID, Account, ChangeDate);
                        if (checkResult == "-200")
                        {
                            throw new Exception("流水号：" + SerialNum + ",员工" + UserName + "的变动时间小于最后一次变动时间，不能进行变动！");
                        }
                    }
                    if (Type != "转正" && (string.IsNullOrEmpty(Post) && string.IsNullOrEmpty(Position) && string.IsNullOrEmpty(SalaryLevel) && string.IsNullOrEmpty(DepartmentID)))
                    {
                        throw new Exception("流水号：" + SerialNum + ",员工" + UserName + "的必须选择至少一项变化！");
                    }

                    // Same four-value comparison as the XML version; it reads Rows[0], which
                    // exists for the non-confirmation rows that reach it.
                    if (Type != "转正" && !string.IsNullOrEmpty(Post) && tbUser.Rows[0]["PostName"].ToString()
                        == Post && !string.IsNullOrEmpty(Position) && tbUser.Rows[0]["BusinessName"].ToString()
                        == Position && !string.IsNullOrEmpty(SalaryLevel) && tbUser.Rows[0]["SalaryLevelName"].ToString()
                        == SalaryLevel && !string.IsNullOrEmpty(DepartmentID) && tbUser.Rows[0]["DepartmentID"].ToString()
                        == DepartmentID)
                    {
                        throw new Exception("流水号：" + SerialNum + ",员工" + UserName + "无变动！");
                    }
                }
            }
            return true;
        }
        #endregion

        #region 岗位见习

        /// <summary>
        /// 实岗见习校验
        /// </summary>
        /// <param name="doc">Xml文档</param>
        /// <returns></returns>
        public bool CheckPostTrain(XmlDocument doc)
        {
            // Trainee-post filing check: someone must be named, the user must exist with status 1
            // or 2, and no open business row of code 10350040, which XML2Business assigns to this
            // form, may exist.
            XmlNode NodeUserID = doc.SelectSingleNode("XForm/FormData/BPM_见习经理实岗见习备案流程表/UserID");
            XmlNode NodeAccount = doc.SelectSingleNode("XForm/FormData/BPM_见习经理实岗见习备案流程表/Account");
            string UserID = "";
            string Account = "";
            string strWhere = "";
            if (NodeUserID != null)
            {
                UserID = NodeUserID.InnerText;
            }
            if (NodeAccount != null)
            {
                Account = NodeAccount.InnerText;
            }
            // The empty test comes before CheckUserIsExists, which would throw the same message.
            if (UserID == "" && Account == "")
            {
                throw new Exception("员工不存在，请重新选择！"); ;
            }
            this.CheckUserIsExists(UserID, Account);


            strWhere = " AND (A.UserID='" + SqlEscape(UserID) + "' OR A.Account='" + SqlEscape(Account) + "') AND A.IsDifficulty in(1,2) ";

            DataTable tbUser = new DataTable();
            tbUser = new SystemUsers().QuerySmartAdv(strWhere);
            if (tbUser.Rows.Count == 0)
            {
                throw new Exception("员工状态不为试用或正常！");
            }
            // TaskID 0 is passed here, so this single-form variant does not exclude any task from
            // the open-business check.
            if (this.IsExistsBPM(UserID, Account, "10350040", 0))
            {
                throw new Exception("该员工有正在处理中的岗位见习流程！");
            }
            return true;
        }

        /// <summary>
        /// 实岗批量审批
        /// </summary>
        /// <param name="TaskID">任务ID</param>
        /// <returns></returns>
        public bool CheckPostTrain(int TaskID)
        {
            // The batch variant reads the account from DraftAccount and excludes this task from
            // the open-business check.
            DataTable bpminfo = GetBPMTable("BPM_见习经理实岗见习备案流程表",TaskID);
            string UserID = "";
            string Account = "";
            string SerialNum = "";
            string strWhere = "";
            if (bpminfo.Rows.Count == 0)
            {
                return true;
            }
            if (bpminfo.Rows.Count > 0)
            {
                UserID = bpminfo.Rows[0]["UserID"].ToString();
                // Unlike the XML version, the account column here is DraftAccount rather than
                // Account.
                Account = bpminfo.Rows[0]["DraftAccount"].ToString();
                SerialNum = bpminfo.Rows[0]["SerialNum"].ToString();
            }
            this.CheckUserIsExists(UserID, Account);
            strWhere = " AND (A.UserID='" + SqlEscape(UserID) + "' OR A.Account='" + SqlEscape(Account) + "') AND A.IsDifficulty in(1,2) ";

            DataTable tbUser = new DataTable();
            tbUser = new SystemUsers().QuerySmartAdv(strWhere);
            if (tbUser.Rows.Count == 0)
            {
                throw new Exception("流水号：" + SerialNum + ",员工状态不为试用或正常");
            }
            // Only an open row belonging to another task blocks here.
            if (this.IsExistsBPM(UserID, Account, "10350040", TaskID))
            {
                throw new Exception("流水号：" + SerialNum + ",该员工有正在处理中的岗位见习流程！");
            }
            return true;
        }
        #endregion

        #region 考勤审核

        /// <summary>
        /// 检查考勤审核
        /// </summary>
        /// <param name="doc">Xml文档对象</param>
        /// <returns></returns>
        public bool CheckKaoQin(XmlDocument doc)
        {
            // The form's WorkCheckID holds the ID of one HR_WorkCheckAudit record, and that audit
            // must have AuditStatus 0 or 5, with null counting as 0.
            XmlNode NodeIds = doc.SelectSingleNode("XForm/FormData/BPM_KaoQinBiao/WorkCheckID");
            string SelectSql = "";
            string Ids = "";
            if (NodeIds != null)
            {
                Ids = NodeIds.InnerText;
            }
            if (Ids == "")
            {
                throw new Exception("考勤审核记录不存在，请重新报审！");
            }
            DataTable tbDep = new DataTable();
            // Any other status, or a missing audit, is reported as having no data waiting for
            // review.
            SelectSql = "Select * from HR_WorkCheckAudit A WITH(NOLOCK) Where A.ID='" + SqlEscape(Ids) + "' And isnull(A.AuditStatus,0) in (0,5) ";
            COSystemLib.DataSource.Query(SelectSql, null, tbDep);
            if (tbDep.Rows.Count == 0)
            {
                throw new Exception("不存在待审核的考勤数据，请重新报审！");
            }
            return true;
        }
        #endregion

        #endregion

        #region  审批通过时脚本通知人力资源管理系统Data

        /// <summary>
        /// 通过流程表单类型做人事管理业务处理
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="TaskID"></param>
        /// <param name="StepID"></param>
        /// <param name="IsFinished"></param>
        public void XML2Business(XmlDocument doc, string TaskID, string StepID, string IsFinished)
        {
            // Maps the form's main table to a business code and hands it to Business2BPM. Detail
            // table names map to the same code as their header forms, and any unknown form falls
            // back to 1007.
            string FormType = "";
            string BusinessCode = "";
            // The main table is detected the same way as in BeforeStepApproved: the first child of
            // the first FormData node.
            XmlNodeList ndlFormData = doc.SelectNodes("//XForm/FormData");

            if (ndlFormData.Count > 0)
            {
                FormType = ndlFormData.Item(0).FirstChild.Name; //获取表单主表
            }

            // These codes are the ones BeforeStepApproved switches on in batch approval and the
            // ones the HR checks filter by.
            switch (FormType)
            {
                case "BPM_录用":
                    BusinessCode = "1001";
                    break;
                case "BPM_转正":
                    BusinessCode = "1002";
                    break;
                case "BPM_人员调动":
                    BusinessCode = "1003";
                    break;
                case "BPM_人事任免":
                    BusinessCode = "1004";
                    break;
                case "BPM_薪资调整":
                    BusinessCode = "1005";
                    break;
                case "BPM_离职":
                    BusinessCode = "1006";
                    break;
                case "BPM_人事变动_明细":
                case "BPM_人事变动":
                    BusinessCode = "1007";
                    break;
                case "BPM_KaoQinBiao":
                    BusinessCode = "1010";
                    break;
                case "BPM_请假单":
                case "BPM_请假单_明细":
                    BusinessCode = "1011";
                    break;
                case "BPM_员工工资审批流程":
                    BusinessCode = "1015";
                    break;
                case "BPM_操作员开通申请":
                    BusinessCode = "1020";
                     break;
                case "BPM_MH_续签劳动合同审批流程":
                    BusinessCode = "1009";
                    break;
                case "BPM_见习经理实岗见习备案流程表":
                    BusinessCode = "10350040";
                    break;
                case "BPM_排班审批表":
                    BusinessCode = "1012";
                    break;
                // The fallback means every unlisted form is recorded as an HR change.
                default: BusinessCode = "1007";
                    break;
            }
            // IsFinished is passed on as the status.
            this.Business2BPM(TaskID, StepID, BusinessCode, IsFinished);
        }

        /// <summary>
        /// BPM流程执行后再通过存储过程处理逻辑回到人事管理系统
        /// </summary>
        /// <param name="TaskID">任务ID</param>
        /// <param name="StepID">StepID</param>
        /// <param name="BusinessCode">业务代码</param>
        /// <param name="Status">状态</param>
        public void Business2BPM(string TaskID, string StepID, string BusinessCode, string Status)
        {
            // Logs the call, then runs HR_BMP_Business2BPM with the business code and status; for
            // leave forms (1011) with status "1", Reset then recalculates attendance.
            string logContent = "人事流程业务执行,TaskID：" + TaskID + ",StepID:" + StepID
                    + ",BusinessCode:" + BusinessCode + ",Status:" + Status;
            // The log entry is written before the procedure runs, so it exists even if the
            // procedure throws.
            var rc1 = new SystemOperationLog().add(logContent, "10400510");
            ParameterList List = new ParameterList();

            // TaskID and StepID are sent only when positive.
            if (PublicFuction.CNullToInt(TaskID) > 0)
                List.addParameter("@TaskID", SqlDbType.BigInt, 0, TaskID);

            if (PublicFuction.CNullToInt(StepID) > 0)
                List.addParameter("@StepID", SqlDbType.BigInt, 0, StepID);

            // BusinessCode and Status go as BigInt, so both must be numeric strings.
            List.addParameter("@BusinessCode", SqlDbType.BigInt, 0, BusinessCode);
            List.addParameter("@Status", SqlDbType.BigInt, 0, Status);
            List.addParameter("@UserID", SqlDbType.BigInt, 0, COSystemLib.Ado.SystemUsers.UserID);

            // The procedure's return value is not examined; only an exception stops the method.
            DataSource.RunProc("HR_BMP_Business2BPM", List);

            //如果是请假审批通过,需要对HR_WorkCheck_Reset表的数据进行处理
            if (BusinessCode == "1011" && Status == "1")
            {
                // Approved calls this with status "1"; DoCustomBusiness passes IsFinished, so the
                // reset runs there only when that value is "1".
                rc1 = Reset(TaskID);
            }            
        }
        #endregion

        /// <summary>
        /// 检查人员是否已列入黑名单以及手机号码是否重复
        /// </summary>
        /// <param name="IDCard"></param>
        /// <param name="UserName"></param>
        public void IsBlack(string IDCard, string UserName)
        {
            // Two independent checks, each switched on by its own parameter. The blacklist check
            // throws if a user with this ID card has IsBlackList 1, if HR_BlackList lists the name
            // with no ID card, or if it lists the ID card. The phone check applies to an existing
            // user with this ID card.
            if ((new SystemParamValue()).getParamValue("10400550", "1") == "1")
            {
                DataTable userTb = new DataTable();
                // The user-table lookup needs an ID card; with an empty one only the name test
                // below can match.
                if (IDCard != "")
                {
                    string strSQL = string.Format(@"SELECT A.IsBlackList FROM dbo.System_Users A WITH(NOLOCK) WHERE A.Posttitle = '{0}'",
                        SqlEscape(IDCard));
                    DataSource.Query(strSQL, null, userTb);
                    if (userTb.Rows.Count > 0)
                    {
                        if (userTb.Rows[0]["IsBlackList"].ToString() == "1")
                        {
                            throw new Exception("已列入黑名单，不予录用！");
                        }
                    }
                }
                // The list query runs before the empty-name test, but with && an empty name never
                // throws.
                if (IsExistBlackList(" and A.UserName='" + SqlEscape(UserName) + "' and A.PostTitle is null ") && UserName != "")
                {
                    throw new Exception("已列入黑名单，不予录用！");
                }
                if (IsExistBlackList(" and A.PostTitle='" + SqlEscape(IDCard) + "' ") && IDCard != "")
                {
                    throw new Exception("已列入黑名单，不予录用！");
                }

            }

            // The phone check needs a user already stored with this ID card; without one it does
            // nothing.
            if (new SystemParamValue().getParamValue("1040051605", "1") == "1")
            {
                DataTable userTb = new DataTable();
                if (IDCard != "")
                {
                    string strSQL = string.Format(@"SELECT A.MobilePhone,A.UserID FROM dbo.System_Users A WITH(NOLOCK) WHERE A.Posttitle = '{0}'",
                        SqlEscape(IDCard));
                    DataSource.Query(strSQL, null, userTb);
                    if (userTb.Rows.Count > 0)
                    {
                        string state = userTb.Rows[0]["MobilePhone"].ToString();
                        if (state == "")
                        {
                            throw new Exception("手机号码未填写，不能入职！");
                        }
                        // The user's own row is excluded from the search for others sharing the
                        // mobile number.
                        string userid = userTb.Rows[0]["UserID"].ToString();
                        string strwhere = " AND A.MobilePhone='" + SqlEscape(state) + "' AND A.UserID<>'" + SqlEscape(userid) + "'";
                        DataTable dtUser = new SystemUsers().Query(strwhere);
                        // The duplicate-number message is thrown when more than one other user
                        // shares the number.
                        if (dtUser.Rows.Count > 1)
                        {
                            throw new Exception("已经存在手机号码【"+state+"】的员工,不能入职！");
                        }
                    }
                }
            }

        }
        /// <summary>
        /// 检查黑名单中是否存在符合条件的人员
        /// </summary>
        /// <param name="condition"></param>
        /// <returns></returns>
        public bool IsExistBlackList(string condition)
        {
            // condition is appended to the SQL as raw text and must begin with AND; callers escape
            // the values they embed.
            string strSQL = " select A.* from HR_BlackList A where 1=1 " + condition + " ";

            DataTable userTb = new DataTable();
            DataSource.Query(strSQL, null, userTb);
            if (userTb.Rows.Count > 0)
            {
                return true;
            }
            return false;

        }
        ///<summary>
        ///重新计算
        ///</summary>
        ///<param name="TaskID">TaskID</param>
        ///<returns></returns>
        public ReturnCode Reset(string TaskID)
        {
            // Recalculates attendance after a leave task is approved. Rows that have already
            // started rerun HR_WorkCheck_Express for their month up to the earlier of EndDate and
            // today, and add the user to a list; rows starting in the future rerun the yearly
            // reset for that user and year. Every row is then marked IsSync 1, and finally the
            // yearly reset runs for the listed users over a range of years.
            ReturnCode objRC = new ReturnCode();

            string strSQL = @" Select A.*  FROM HR_WorkCheck_Reset A WITH(NOLOCK)  WHERE TaskID='" + SqlEscape(TaskID) + "'";
            DataTable tbRes = new DataTable();
            DataSource.Query(strSQL, null, tbRes);

            // minYear starts at saveYear and can only move down to earlier years seen below. When
            // saveYear is 0, minYear stays 0 and the final yearly loop is skipped.
            int saveYear = PublicFuction.CNullToInt(new SystemParamValue().getParamValue("10401505", "3"));
            int minYear = saveYear;

            string users = "";

            if (tbRes.Rows.Count > 0)
            {
                for (int ii = 0; ii < tbRes.Rows.Count; ii++)
                {
                    DataRow changeTemp;
                    changeTemp = tbRes.Rows[ii];
                    // CheckMonth is an integer in YYYYMM form; dividing by 100 gives the year and
                    // the remainder the month, so the text becomes YYYY-M, with no leading zero on
                    // the month.
                    string changeMonth = (PublicFuction.CNullToInt(changeTemp["CheckMonth"]) / 100) + "-" + (PublicFuction.CNullToInt(changeTemp["CheckMonth"]) % 100);
                    DateTime begindate;
                    DateTime enddate;
                    begindate = PublicFuction.CNullToDate(changeTemp["BeginDate"]);
                    enddate = PublicFuction.CNullToDate(changeTemp["EndDate"]);
                    // A row that started today or earlier is recalculated for its month now; a row
                    // that starts later only gets the yearly reset.
                    if (begindate <= System.DateTime.Now)
                    {
                        string startdate;
                        string enddate1;
                        startdate = begindate.ToString("yyyy-MM-dd");
                        // The recalculation never passes today: the end is EndDate or today,
                        // whichever is earlier.
                        enddate1 = enddate <= System.DateTime.Now ? enddate.ToString("yyyy-MM-dd") : System.DateTime.Now.ToString("yyyy-MM-dd");
                        ParameterList List = new ParameterList();
                        List.addParameter("@UserID", SqlDbType.BigInt, 0, changeTemp["UserID"].ToString());
                        List.addParameter("@Month", SqlDbType.VarChar, 0, changeMonth);
                        List.addParameter("@LoadBegin", SqlDbType.VarChar, 0, startdate);
                        List.addParameter("@LoadEnd", SqlDbType.VarChar, 0, enddate1);
                        List.addParameter("@CreateUserID", SqlDbType.BigInt, 0, COSystemLib.Ado.SystemUsers.UserID);
                        objRC = DataSource.RunProc("HR_WorkCheck_Express", List);
                        // The year comes from the month text plus "-01"; a year earlier than
                        // minYear becomes the new lower bound for the final loop.
                        int year = PublicFuction.CNullToDate(changeMonth + "-01").Year;
                        if (minYear > year)
                        {
                            minYear = year;
                        }
                        if (users == "")
                        {
                            users = changeTemp["UserID"].ToString();
                        }
                        else
                        {
                            users += "," + changeTemp["UserID"].ToString();
                        }
                        // Each row is marked as synchronised right after its recalculation,
                        // whatever objRC reports.
                        strSQL = " UPDATE HR_WorkCheck_Reset SET IsSync=1,SyncDate=GetDate() WHERE ID=@ID \n";
                        ParameterList ListUpd = new ParameterList();
                        ListUpd.addParameter("@ID", SqlDbType.BigInt, 0, changeTemp["ID"].ToString());
                        objRC = DataSource.Execute(strSQL, ListUpd);
                    }
                    else
                    {
                        // Future rows reset only the year in which they begin, for that one user.
                        string year = begindate.Year.ToString();
                        ParameterList List = new ParameterList();
                        List.addParameter("@Users", SqlDbType.VarChar, 0, changeTemp["UserID"].ToString());
                        List.addParameter("@UserID", SqlDbType.BigInt, 0, COSystemLib.Ado.SystemUsers.UserID);
                        List.addParameter("@Year", SqlDbType.VarChar, 0, year);
                        objRC = DataSource.RunProc("HR_WorkCheck_Year_Reset", List);
                        strSQL = "UPDATE HR_WorkCheck_Reset SET IsSync=1,SyncDate=GetDate() WHERE ID=@ID \n";
                        ParameterList ListUpd = new ParameterList();
                        ListUpd.addParameter("@ID", SqlDbType.BigInt, 0, changeTemp["ID"].ToString());
                        objRC = DataSource.Execute(strSQL, ListUpd);
                    }
                }
                // The final loop needs at least one started row (users not empty) and a nonzero
                // lower year.
                if (users != "" && minYear != 0)
                {
                    if (saveYear == 0)
                    {
                        saveYear = minYear;
                    }
                    // With saveYear Y and an earliest touched year of Y-2, the yearly reset runs
                    // three times, for Y-2, Y-1 and Y, each time for all collected users.
                    while (minYear <= saveYear)
                    {
                        ParameterList List = new ParameterList();
                        List.addParameter("@UserID", SqlDbType.BigInt, 0, COSystemLib.Ado.SystemUsers.UserID);
                        List.addParameter("@Users", SqlDbType.VarChar, 0, users);
                        List.addParameter("@Year", SqlDbType.Int, 0, minYear);                        
                        objRC = DataSource.RunProc("HR_WorkCheck_Year_Reset", List);
                        minYear++;
                    }
                }
            }

            // Returns the ReturnCode of the last procedure or update run, or a fresh ReturnCode
            // when the task has no reset rows.
            return objRC;
        }

        /// <summary>
        /// Reads the full talent-pool row by ID as a typed parameter; callers convert the ID text
        /// with CNullToInt64 before calling, and use the IdType, IdCard and Name columns.
        /// </summary>
        public DataTable GetJobSeeker(long ID)
        {
            string SelectSql = @"Select * From WEB_JobSeeker WITH(NOLOCK) Where ID=@ID ";

            ParameterList myPl = new ParameterList();
            myPl.addParameter("@ID", SqlDbType.BigInt, 0, ID);

            DataTable dt = new DataTable();
            DataSource.Query(SelectSql, myPl, dt);

            return dt;
        }

        /// <summary>
        /// 检查入职时选择的人员，是否禁止入职
        /// </summary>
        /// <param name="UserID"></param>
        /// <param name="Account"></param>
        /// <returns></returns>
        public bool CheckBlack(string UserID, string Account)
        {
            // Works like CheckUserIsExists, but once the user is found it runs IsBlack with the
            // stored ID card (posttitle) and name, so both the existence and the blacklist rules
            // apply to the chosen person.
            DataTable tbUser = new DataTable();
            string strWhere = "";

            if (UserID == "" && Account == "")
            {
                throw new Exception(@"员工不存在，请重新选择！");
            }
            // UserID takes priority; Account is used only when UserID is empty.
            if (!string.IsNullOrEmpty(UserID))
            {
                tbUser = new DataTable();

                strWhere = " AND (A.UserID='" + SqlEscape(UserID) + "')";

                tbUser = new SystemUsers().QuerySmartAdv(strWhere);
                if (tbUser.Rows.Count == 0)
                {
                    throw new Exception(string.Format(@"UserID[{0}]员工不存在，请重新选择！", UserID));
                }
                IsBlack(tbUser.Rows[0]["posttitle"].ToString(), tbUser.Rows[0]["UserName"].ToString());
            }
            else if (!string.IsNullOrEmpty(Account))
            {
                tbUser = new DataTable();

                strWhere = " AND (A.Account='" + SqlEscape(Account) + "')";

                tbUser = new SystemUsers().QuerySmartAdv(strWhere);
                if (tbUser.Rows.Count == 0)
                {
                    throw new Exception(string.Format(@"帐号[{0}]员工不存在，请重新选择！", Account));
                }
                IsBlack(tbUser.Rows[0]["posttitle"].ToString(), tbUser.Rows[0]["UserName"].ToString());
            }
            return true;
        }
        /// <summary>
        /// [已重载/继承]执行自定义跳转处理
        /// </summary>
        /// <remarks>用户可自定义跳转处理的前置处理。返回TRUE表示不阻止指定的跳转处理，返回FALSE表示阻止跳转处理</remarks>
        /// <param name="fromBPM"></param>
        /// <param name="fromStepIds">跳转来源步骤</param>
        /// <param name="toStepName">跳转目标步骤名称</param>
        public override bool BeforeJump(bool fromBPM, int[] fromStepIds, string toStepName)
        {
            // Jumps are never blocked and no procedure call is made.
            return true;
        }

        /// <summary>
        /// Used only by the new-employee onboarding paths: any user with this ID card in PostTitle
        /// blocks the form, and without one, an existing talent-pool entry blocks it too.
        /// </summary>
        private void CheckExistsUser(string postTitle, string name)
        {
            SystemUsers user = new SystemUsers();
            // postTitle carries the ID card from the form; the lookup goes through
            // SystemUsers.Query with the usual AND-prefixed filter.
            DataTable tb = user.Query("and A.PostTitle='" + SqlEscape(postTitle) + "' ");

            if (tb.Rows.Count > 0)
            {
                string infoMsg = "";
                ChangeDetail detail = new ChangeDetail();
                // The latest change record of the matching user supplies the leaving reason for
                // the message; none gives an empty reason.
                DataTable tbDetail = detail.QueryLastDetail(string.Format(" And A.UserID={0}", tb.Rows[0]["UserID"].ToString()));
                string leaveReason = tbDetail.Rows.Count > 0 ? tbDetail.Rows[0]["DimissionReason"].ToString() : string.Empty;
                // For a resigned user (IsDifficulty 3) the message adds the last department and
                // the leaving reason, and says that a rehire is possible.
                if (tb.Rows[0]["IsDifficulty"].ToString() == "3")
                {
                    // The doubled backslash puts the two characters \n into the message text, not
                    // a line break.
                    infoMsg = "\\n但是该员工已离职，可做复职操作！" +
                        "\\n——离职时所在部门：" + tb.Rows[0]["AncestorName"].ToString() + "\\n——离职原因：" + leaveReason ;
                }
                throw new Exception("系统中已经存在该证件号码的员工！" + infoMsg);
            }
            else
            {
                //检查人才库是否已禁用/已存在
                JobSeeker job = new JobSeeker();
                // Reached only when no user has this ID card; the name appears in the message to
                // identify the talent-pool entry.
                bool flag = job.ExistJob(postTitle, 0);
                if (flag)
                {
                    throw new Exception("该证件号码的人员【" + name + "】在人才库中已存在，不能新增！");
                }
            }
        }
    }
}
