/*
 * Implements the workflow-engine callbacks for the receivable delay approval process by
 * subclassing CustomBPMHandler. Most callbacks send the task ID and the session user ID to a
 * Sales_ShouldChargeDelayApprove_BPM_* stored procedure. They read the first cell of the returned
 * table as "code|message", where code 100 means success. The bool Before* hooks turn any other
 * code into an NSBPMException, while the string hooks return an empty string on success and the
 * message otherwise. The step-routing hooks compare step names against FIRST_NODENAME:
 * FirstSubmitValidate checks moves away from the first step in the Before hook, and the matching
 * action hook then calls ProcessStartAgain or ProcessToFirstStep.
 */
using System;
using System.Web;
using System.Xml;
using COSystemLib.BPMWorkFlow;
using System.Web.Services;
using COSystemLib.Base;
using System.Data;
using COSystemLib;

namespace PrideNex.Process
{
    /// <summary>
    /// 应收款延期审批流程
    /// </summary>
    public class ShouldChargeDelayApprove : CustomBPMHandler
    {
        /// <summary>
        /// Name of the first step of the process. Every routing decision below is an exact,
        /// case-sensitive string comparison against it, so it must match the step name the engine
        /// reports character for character.
        /// </summary>
        private const string FIRST_NODENAME = "提交审核";

        /// <summary>
        /// Sets only the process name; no task ID is handed to the base class by this constructor.
        /// </summary>
        public ShouldChargeDelayApprove()
        {
            this.processName = "应收款延期审批流程";
        }

        /// <summary>
        /// Binds the handler to a task through the base constructor, then assigns this process's
        /// name after the base constructor has run.
        /// </summary>
        public ShouldChargeDelayApprove(int taskid) 
            : base(taskid)
        {
            this.processName = "应收款延期审批流程";
        }

        /// <summary>
        /// Unlike the other two constructors, this one leaves the process name to whatever the
        /// caller passes to the base class.
        /// </summary>
        public ShouldChargeDelayApprove(int taskid,string processName)
            : base(taskid, processName)
        { }

        /// <summary>
        /// 无需审批人回退前动作
        /// </summary>
        /// <param name="fromBPM"></param>
        public override bool BeforeReject(bool fromBPM)
        {
            // Runs the same Sales_ShouldChargeDelayApprove_BPM_BeforeDelete procedure as
            // BeforeDelete and BeforeAbort, so the three hooks share one precondition check;
            // RunProc fills this table and only its first cell is read.
            DataTable v_Dt = new DataTable();
            ReturnCode _Return = new ReturnCode();
            try
            {
                ParameterList _Par = new ParameterList();
                _Par.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                // The user ID comes from the web session and falls back to "1" when the session
                // holds none. If there is no HttpContext, the access throws inside the try and
                // ends up as code -999.
                _Par.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string v_StrSpName = "Sales_ShouldChargeDelayApprove_BPM_BeforeDelete";
                // RunProc's own ReturnCode is the result unless the first cell overrides it below;
                // an empty table leaves that code untouched.
                _Return = DataSource.RunProc(v_StrSpName, _Par, v_Dt);
                if (v_Dt != null && v_Dt.Rows.Count > 0)
                {
                    string _StrSqlmess = v_Dt.Rows[0][0].ToString();
                    // The pipe must follow at least one character: "100|ok" gives Code 100 and
                    // Summary "ok", while "|ok" or a cell with no pipe keeps RunProc's code. Only
                    // the second segment becomes the summary, so "-1|a|b" yields "a".
                    if (_StrSqlmess.IndexOf("|") > 0)
                    {
                        _Return.Code = PublicFuction.CNullToInt(_StrSqlmess.Split('|')[0]);
                        _Return.Summary = _StrSqlmess.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as a failed conversion of TaskID or a database error,
                // becomes code -999 with a message passed through GetReplacedMessage. It then
                // takes the failure path below.
                _Return.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                _Return.Code = -999;
            }

            // Anything other than exactly 100, including other positive codes, makes the hook
            // throw; this method never returns false, so callers see failure only as an exception.
            if (_Return.Code == 100)  //成功
                return true;
            else
                throw new NSBPMException(_Return.Summary.ToString());
        }

        /// <summary>
        /// 无需审批人回退
        /// </summary>
        /// <param name="fromBPM"></param>
        public override string Reject(bool fromBPM)
        {
            // Uses the Sales_ShouldChargeDelayApprove_BPM_Delete procedure, the same one
            // TaskDelete and Abort call, so rejection without approvers runs the same database
            // action as deletion and abort.
            DataTable v_Dt = new DataTable();
            ReturnCode _Return = new ReturnCode();
            try
            {
                ParameterList _Par = new ParameterList();
                _Par.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                _Par.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string v_StrSpName = "Sales_ShouldChargeDelayApprove_BPM_Delete";
                _Return = DataSource.RunProc(v_StrSpName, _Par, v_Dt);
                if (v_Dt != null && v_Dt.Rows.Count > 0)
                {
                    string _StrSqlmess = v_Dt.Rows[0][0].ToString();
                    if (_StrSqlmess.IndexOf("|") > 0)
                    {
                        _Return.Code = PublicFuction.CNullToInt(_StrSqlmess.Split('|')[0]);
                        _Return.Summary = _StrSqlmess.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                _Return.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                _Return.Code = -999;
            }

            // String hooks report success as an empty string and failure as the summary text, so
            // callers must test for "" rather than for a code.
            if (_Return.Code == 100)
            {
                return "";
            }
            else
            {
                return _Return.Summary;
            }
        }

        /// <summary>
        /// 打回重新申请
        /// </summary>
        /// <param name="fromBPM"></param>
        public override string RecedeRestart(bool fromBPM)
        {
            // Unlike the other procedure calls, this one also passes StepID and never reads the
            // result table. Its outcome is whatever ReturnCode RunProc returns, or -999 if an
            // exception is thrown.
            DataTable v_Dt = new DataTable();
            ReturnCode _Return = new ReturnCode();
            try
            {
                ParameterList _Par = new ParameterList();
                _Par.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                _Par.addParameter("@StepID", SqlDbType.Int, 0, Convert.ToInt32(this.StepID));
                _Par.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string v_StrSpName = "Sales_ShouldChargeDelayApprove_BPM_RecedeRestart";
                _Return = DataSource.RunProc(v_StrSpName, _Par, v_Dt);
            }
            catch (Exception ex)
            {
                _Return.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                _Return.Code = -999;
            }
            return _Return.Code == 100 ? "" : _Return.Summary;
        }

        /// <summary>
        /// 流程删除前动作
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override bool BeforeDelete(bool fromBPM)
        {
            // Deletion guard: a code other than 100 from the procedure throws NSBPMException
            // carrying the procedure's message, and code 100 returns true.
            DataTable v_Dt = new DataTable();
            ReturnCode _Return = new ReturnCode();
            try
            {
                ParameterList _Par = new ParameterList();
                _Par.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                _Par.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string v_StrSpName = "Sales_ShouldChargeDelayApprove_BPM_BeforeDelete";
                _Return = DataSource.RunProc(v_StrSpName, _Par, v_Dt);
                if (v_Dt != null && v_Dt.Rows.Count > 0)
                {
                    string _StrSqlmess = v_Dt.Rows[0][0].ToString();
                    if (_StrSqlmess.IndexOf("|") > 0)
                    {
                        _Return.Code = PublicFuction.CNullToInt(_StrSqlmess.Split('|')[0]);
                        _Return.Summary = _StrSqlmess.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                _Return.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                _Return.Code = -999;
            }

            if (_Return.Code == 100)  //成功
                return true;
            else
                throw new NSBPMException(_Return.Summary.ToString());
        }

        /// <summary>
        /// 流程删除
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string TaskDelete(bool fromBPM)
        {
            // Parses the result exactly as Reject does. A first cell of "100|done" maps to an
            // empty return string, and "-2|message" returns "message".
            DataTable v_Dt = new DataTable();
            ReturnCode _Return = new ReturnCode();
            try
            {
                ParameterList _Par = new ParameterList();
                _Par.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                _Par.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string v_StrSpName = "Sales_ShouldChargeDelayApprove_BPM_Delete";
                _Return = DataSource.RunProc(v_StrSpName, _Par, v_Dt);
                if (v_Dt != null && v_Dt.Rows.Count > 0)
                {
                    string _StrSqlmess = v_Dt.Rows[0][0].ToString();
                    if (_StrSqlmess.IndexOf("|") > 0)
                    {
                        _Return.Code = PublicFuction.CNullToInt(_StrSqlmess.Split('|')[0]);
                        _Return.Summary = _StrSqlmess.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                _Return.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                _Return.Code = -999;
            }

            if (_Return.Code == 100)
            {
                return "";
            }
            else
            {
                return _Return.Summary;
            }
        }

        /// <summary>
        /// 流程作废前动作
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override bool BeforeAbort(bool fromBPM)
        {
            // Abort is guarded by the same BeforeDelete procedure as deletion and rejection, so a
            // rule added to that procedure applies to all three hooks.
            DataTable v_Dt = new DataTable();
            ReturnCode _Return = new ReturnCode();
            try
            {
                ParameterList _Par = new ParameterList();
                _Par.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                _Par.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string v_StrSpName = "Sales_ShouldChargeDelayApprove_BPM_BeforeDelete";
                _Return = DataSource.RunProc(v_StrSpName, _Par, v_Dt);
                if (v_Dt != null && v_Dt.Rows.Count > 0)
                {
                    string _StrSqlmess = v_Dt.Rows[0][0].ToString();
                    if (_StrSqlmess.IndexOf("|") > 0)
                    {
                        _Return.Code = PublicFuction.CNullToInt(_StrSqlmess.Split('|')[0]);
                        _Return.Summary = _StrSqlmess.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                _Return.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                _Return.Code = -999;
            }

            if (_Return.Code == 100)  //成功
                return true;
            else
                throw new NSBPMException(_Return.Summary.ToString());
        }

        /// <summary>
        /// 流程作废
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string Abort(bool fromBPM)
        {
            // Abort runs the same Delete procedure as TaskDelete and Reject, with identical
            // parameters and result parsing; only the hook name differs.
            DataTable v_Dt = new DataTable();
            ReturnCode _Return = new ReturnCode();
            try
            {
                ParameterList _Par = new ParameterList();
                _Par.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                _Par.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string v_StrSpName = "Sales_ShouldChargeDelayApprove_BPM_Delete";
                _Return = DataSource.RunProc(v_StrSpName, _Par, v_Dt);
                if (v_Dt != null && v_Dt.Rows.Count > 0)
                {
                    string _StrSqlmess = v_Dt.Rows[0][0].ToString();
                    if (_StrSqlmess.IndexOf("|") > 0)
                    {
                        _Return.Code = PublicFuction.CNullToInt(_StrSqlmess.Split('|')[0]);
                        _Return.Summary = _StrSqlmess.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                _Return.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                _Return.Code = -999;
            }

            if (_Return.Code == 100)
            {
                return "";
            }
            else
            {
                return _Return.Summary;
            }
        }

        /// <summary>
        /// 流程继续
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override bool BeforeContinue(bool fromBPM)
        {
            // Continuing a task is never allowed for this process. The hook throws
            // unconditionally, with a message saying the underlying business has been deleted or
            // revoked.
            throw new NSBPMException("流程对应的业务已删除或已撤销");
        }

        /// <summary>
        /// 审批通过
        /// </summary>
        public override string Approved()
        {
            // Final approval goes to the Approved procedure; its code and message are read from
            // the first cell in the same "code|message" form as the other hooks.
            DataTable v_Dt = new DataTable();
            ReturnCode _Return = new ReturnCode();
            try
            {
                ParameterList _Par = new ParameterList();
                _Par.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                _Par.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string v_StrSpName = "Sales_ShouldChargeDelayApprove_BPM_Approved";
                _Return = DataSource.RunProc(v_StrSpName, _Par, v_Dt);
                if (v_Dt != null && v_Dt.Rows.Count > 0)
                {
                    string _StrSqlmess = v_Dt.Rows[0][0].ToString();
                    if (_StrSqlmess.IndexOf("|") > 0)
                    {
                        _Return.Code = PublicFuction.CNullToInt(_StrSqlmess.Split('|')[0]);
                        _Return.Summary = _StrSqlmess.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                _Return.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                _Return.Code = -999;
            }
            // An empty string signals that approval succeeded. For example, a first cell of
            // "-1|message" returns "message", and an exception returns the replaced exception
            // text.
            return _Return.Code == 100 ? "" : _Return.Summary;
        }

        /// <summary>
        /// 步骤提交前的业务，一般业务判断方法为此函数
        /// </summary>
        /// <param name="TaskID">业务唯一标识</param>
        /// <param name="StepID">步骤ID</param>
        /// <param name="Method">提交的方法，如Post,WebMethod</param>
        /// <param name="IsFinished">提交是否结束业务</param>
        /// <returns>校验通过时返回空字符串，否则返回错误信息</returns>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            // Called before a step is submitted. The four string arguments go to the procedure as
            // VarChar(50) values, so they are passed as text and are not converted to numbers
            // here.
            DataTable v_Dt = new DataTable();
            ReturnCode _Return = new ReturnCode();
            try
            {
                ParameterList _Par = new ParameterList();
                _Par.addParameter("@TaskID", SqlDbType.VarChar, 50, TaskID);
                _Par.addParameter("@StepID", SqlDbType.VarChar, 50, StepID);
                _Par.addParameter("@IsSaved", SqlDbType.VarChar, 50, isSaved);
                _Par.addParameter("@IsFinished", SqlDbType.VarChar, 50, IsFinished);
                _Par.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string v_StrSpName = "Sales_ShouldChargeDelayApprove_BPM_CustomBusiness";
                _Return = DataSource.RunProc(v_StrSpName, _Par, v_Dt);
                if (v_Dt != null && v_Dt.Rows.Count > 0)
                {
                    string _StrSqlmess = v_Dt.Rows[0][0].ToString();
                    if (_StrSqlmess.IndexOf("|") > 0)
                    {
                        _Return.Code = PublicFuction.CNullToInt(_StrSqlmess.Split('|')[0]);
                        _Return.Summary = _StrSqlmess.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                _Return.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                _Return.Code = -999;
            }
            // Matches the documented contract: an empty string when the procedure answers 100,
            // otherwise its message.
            return _Return.Code == 100 ? "" : _Return.Summary;

        }

        /// <summary>
        /// 步骤撤回前动作
        /// </summary>
        /// <param name="fromStepID">撤回步骤 </param>
        /// <param name="toStepIDs">需要撤回到的步骤串</param>
        /// <returns></returns>
        public override bool BeforeRecedeBack(int fromStepID, int[] toStepIDs)
        {
            bool bflag = true;

            // Target step IDs are turned into names once, so the first-step check below can use
            // Array.IndexOf on them.
            string[] toStepNames = this.GetStepNames(toStepIDs);

            string fromStepName = this.GetStepName(fromStepID);
            // Validation runs only when withdrawing from the first step to targets that exclude
            // the first step. A withdrawal from the first step to one later step is validated; a
            // withdrawal from a later step to anywhere is not.
            if (FIRST_NODENAME.Equals(fromStepName))
            {
                if (Array.IndexOf(toStepNames, FIRST_NODENAME) == -1) //从首步撤回到其他步骤时，需要先验证首步提交条件
                {
                    ReturnCode _Return = FirstSubmitValidate(); //验证进入第一步之前需要满足的条件
                    if (_Return.Code < 0)    //如果首步提交验证不通过，则中断当前流程，禁止后续操作
                    {
                        bflag = false;
                        throw new NSBPMException(_Return.Summary);
                    }
                }
            }

            return bflag;
        }

        /// <summary>
        /// 撤回处理
        /// </summary>
        /// <param name="fromStepID">撤回步骤 </param>
        /// <param name="toStepIDs">需要撤回到的步骤串</param>
        public override string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs)
        {
            string[] toStepNames = this.GetStepNames(toStepIDs);
            string v_BackScript = "";
            string fromStepName = this.GetStepName(fromStepID);
            // Four cases decide the follow-up. A move from the first step to other steps calls
            // ProcessStartAgain. A move from a later step to a set containing the first step calls
            // ProcessToFirstStep. A move from the first step to itself, or from later steps to
            // later steps, returns an empty string.
            if (FIRST_NODENAME.Equals(fromStepName))
            {
                if (Array.IndexOf(toStepNames, FIRST_NODENAME) == -1)
                {
                    v_BackScript = ProcessStartAgain();
                }
            }
            else
            {
                if (Array.IndexOf(toStepNames, FIRST_NODENAME) > -1)
                {
                    v_BackScript = ProcessToFirstStep();
                }
            }
            // The returned string is whatever the chosen helper produced, or empty when no case
            // applied.
            return v_BackScript;
        }

        /// <summary>
        /// 打回上一步操作
        /// </summary>
        /// <param name="fromBPM"></param>
        public override string PickBackRestart(bool fromBPM)
        {
            // Sending a task back always runs the return-to-first-step handling, whatever step the
            // task is on.
            return this.ProcessToFirstStep();
        }

        /// <summary>
        /// 跳转前动作
        /// </summary>
        /// <param name="fromStepIds">需要从哪些步骤进行跳转</param>
        /// <param name="toStepName">需要跳转过到哪个步骤上</param>
        /// <returns></returns>
        public override bool BeforeJump(bool fromBPM, int[] fromStepIds, string toStepName)
        {
            string[] fromStepNames = this.GetStepNames(fromStepIds);

            bool bflag = true;

            // A jump is validated only when at least one source step is the first step and the
            // target is another step; a jump into the first step is never checked here.
            if (Array.IndexOf(fromStepNames, FIRST_NODENAME) > -1)
            {
                if (!FIRST_NODENAME.Equals(toStepName))
                {
                    ReturnCode _Return = FirstSubmitValidate(); //验证进入第一步之前需要满足的条件
                    if (_Return.Code < 0)    //如果首步提交验证不通过，则中断当前流程，禁止后续操作
                    {
                        bflag = false;
                        throw new NSBPMException(_Return.Summary);
                    }
                }
            }

            return bflag;
        }

        /// <summary>
        /// 跳转
        /// </summary>
        /// <param name="fromStepIds">需要从哪些步骤进行跳转</param>
        /// <param name="toStepName">需要跳转过到哪个步骤上</param>
        public override string Jump(bool fromBPM, int[] fromStepIds, string toStepName)
        {
            string[] fromStepNames = this.GetStepNames(fromStepIds);

            string v_BackScript = "";

            // Same case split as RecedeBack, except the target is a single step name. Leaving the
            // first step calls ProcessStartAgain, and arriving at it from other steps calls
            // ProcessToFirstStep.
            if (Array.IndexOf(fromStepNames, FIRST_NODENAME) > -1)
            {
                if (!FIRST_NODENAME.Equals(toStepName))
                {
                    v_BackScript = ProcessStartAgain();
                }
            }
            else
            {
                if (FIRST_NODENAME.Equals(toStepName))
                {
                    v_BackScript = ProcessToFirstStep();
                }
            }
            return v_BackScript;
        }

        /// <summary>
        /// 步骤提交前动作
        /// </summary>
        /// <param name="isBatchApproved">批量审批时，传入此参数，流程引擎判断是否需要进行批量审批处理 </param>
        /// <param name="Method">提交类型，比如Post,WebMethod等</param>
        /// <returns></returns>
        public override bool BeforeStepApproved(bool isBatchApproved, string Method, XmlDocument doc)
        {
            // The outer test passes for any Post submission, or whenever the current step is the
            // first step. Validation itself runs only for batch approval, so a non-batch approval
            // always returns true.
            if ("Post".Equals(Method) || FIRST_NODENAME.Equals(StepName))
            {
                if (isBatchApproved)    //只有批量审批时，才对首步提交动作进行验证
                {
                    ReturnCode _Return = FirstSubmitValidate(); //验证进入第一步之前需要满足的条件
                    if (_Return.Code < 0)    //如果首步提交验证不通过，则中断当前流程，禁止后续操作
                    {
                        throw new NSBPMException(_Return.Summary);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// 步骤提交后的业务
        /// </summary>
        /// <param name="stepid">提交的步骤ID</param>
        /// <returns>到达首步时返回重新申请的处理结果，否则返回空字符串</returns>
        public override string StepApproved(int stepid)
        {
            // The step name is looked up through BPMUtility from the ID the engine passes, not
            // from the handler's own StepName.
            string v_Stepname = BPMUtility.GetStepName(stepid);

            if (v_Stepname.Equals(FIRST_NODENAME))    //到达首步，重新申请
            {
                // Reaching the first step after a submission counts as a new application, so the
                // result of the start-again handling is returned to the caller.
                return ProcessStartAgain();
            }

            return "";
        }

        /// <summary>
        /// 重新处理本单据
        /// </summary>
        private string ProcessStartAgain()
        {
            // Returns an empty string, which RecedeBack, Jump and StepApproved pass back directly
            // as their own result.
            return "";
        }

        /// <summary>
        /// 重新回到首步
        /// </summary>
        private string ProcessToFirstStep()
        {
            // Returns an empty string, which becomes the result of PickBackRestart and of moves
            // into the first step in RecedeBack and Jump.
            return "";
        }

        /// <summary>
        /// 提交第一步之前需要进行的判断
        /// </summary>
        /// <returns></returns>
        public ReturnCode FirstSubmitValidate()
        {
            // Always reports success with Code 100 and Summary "ok". Callers only reject on a
            // negative code, so any non-negative code would also let the first-step submission
            // through.
            ReturnCode _Return = new ReturnCode();
            DataTable v_Dt = new DataTable();
            _Return.Code = 100;
            _Return.Summary = "ok";
            return _Return;
        }

    }
}
