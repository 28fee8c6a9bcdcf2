/*
 * Hooks a reservation-undo approval workflow into the BPM engine by overriding CustomBPMHandler
 * callbacks, most of which call one Sales_ReserveUndoApprove_BPM_* stored procedure with the task
 * ID and the session user. The Before* checks return true or throw NSBPMException so the engine
 * can refuse an action. The paired action methods return an empty string on success or a message
 * otherwise. Reject, delete and abort share one pair of procedures: the BeforeDelete procedure
 * checks and the Delete procedure does the work. Recede, jump and step-approval callbacks compare
 * step names with FIRST_NODENAME to decide whether the process is leaving or re-entering its first
 * step, running FirstSubmitValidate before it leaves.
 */
using System;
using System.Data.SqlClient;
using System.Data;
using System.Xml;
using COSystemLib;
using COSystemLib.BPMWorkFlow;
using COSystemLib.Base;



namespace PrideNex.Process
{
    /// <summary>
    /// Declares no state of its own beyond FIRST_NODENAME; TaskID, StepName and processName are not
    /// declared here and come from CustomBPMHandler, so every procedure call relies on the base
    /// having the task loaded.
    /// </summary>
    public class ReserveUndoApprove : CustomBPMHandler
    {
        /// <summary>
        /// Name of the process's first step; every routing decision below compares step names with
        /// this text exactly, so it must match the step name configured in the workflow.
        /// </summary>
        private const string FIRST_NODENAME = "申请登记";
        #region 构造函数
        /// <summary>
        /// Sets processName after the base constructor runs, building it by placing the sale's
        /// SystemReserveName between fixed prefix and suffix text.
        /// </summary>
        public ReserveUndoApprove()
            : base()
        {
            processName = "退"+ObteLix.Sales.Sales.Sale.SystemReserveName+"审批流程";
        }
        /// <summary>
        /// Uses the same composed name as the parameterless constructor, but for the task
        /// identified by taskid.
        /// </summary>
        public ReserveUndoApprove(int taskid)
            : base(taskid)
        {
            processName = "退"+ObteLix.Sales.Sales.Sale.SystemReserveName+"审批流程";
        }
        /// <summary>
        /// Leaves naming to the base, so the caller's processName is used instead of the composed
        /// one.
        /// </summary>
        public ReserveUndoApprove(int taskid, string processName)
            : base(taskid, processName)
        {
        }
        #endregion
        #region 待办事项中的退回处理
        /// <summary>
        /// 流程删除前操作
        /// </summary>
        /// <returns></returns>
        public override bool BeforeReject(bool fromBPM)
        {
            // RunProc fills this table; the first cell of the first row, if there is one, carries
            // the procedure's own status text.
            DataTable dtbl = new DataTable();
            ReturnCode innerRet = new ReturnCode();
            try
            {
                ParameterList trueTypeList = new ParameterList();
                // If TaskID cannot be converted to int, the exception is caught below and reported
                // as code -999.
                trueTypeList.addParameter("@TaskID", SqlDbType.Int, 0, System.Convert.ToInt32(this.TaskID));
                // The session user falls back to "1" when the session has no UserID; with no
                // current HttpContext this access throws, and the catch turns that into code -999.
                trueTypeList.addParameter("@UserID", SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");
                // Rejection is checked with the delete-check procedure, the same one BeforeDelete
                // and BeforeAbort call.
                string procName = "Sales_ReserveUndoApprove_BPM_BeforeDelete";
                // The ReturnCode from RunProc stands as the result unless the status cell read
                // below overrides it.
                innerRet = DataSource.RunProc(procName, trueTypeList, dtbl);
                if (dtbl != null)
                {
                    if (dtbl.Rows.Count > 0)
                    {
                        // The status cell is read as code|message, so "100|ok" gives Code 100 and
                        // Summary "ok". Only the first two segments are used, so "100|a|b" gives
                        // Summary "a".
                        string[] procRet = dtbl.Rows[0][0].ToString().Split('|');
                        // IndexOf > 0 needs a pipe after at least one character. Text with no
                        // pipe, or text that starts with one such as "|msg", leaves RunProc's
                        // ReturnCode untouched.
                        if (dtbl.Rows[0][0].ToString().IndexOf("|") > 0)
                        {
                            // CNullToInt turns the leading segment into the code that is compared
                            // with 100 below.
                            innerRet.Code = PublicFuction.CNullToInt(procRet[0]);
                            innerRet.Summary = dtbl.Rows[0][0].ToString().Split('|')[1];
                        }


                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, from building parameters, reading the session or running the
                // procedure, becomes code -999 with its message passed through GetReplacedMessage,
                // so it lands in the failure branch.
                innerRet.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                innerRet.Code = -999;
            }

            // Only code 100 counts as success; every other code, -999 included, blocks the
            // rejection.
            if (innerRet.Code == 100)
            {
                return true;
            }
            else
            {
                // The refusal is raised as NSBPMException carrying the procedure's message rather
                // than returned as false.
                throw new NSBPMException(innerRet.Summary.ToString());
            }
        }
        /// <summary>
        /// 流程删除，一般为模块自己定义的相关业务
        /// </summary>
        /// <returns></returns>
        public override string Reject(bool fromBPM)
        {
            DataTable dtbl = new DataTable();
            ReturnCode innerRet = new ReturnCode();
            try
            {
                ParameterList trueTypeList = new ParameterList();
                trueTypeList.addParameter("@TaskID", SqlDbType.Int, 0, System.Convert.ToInt32(this.TaskID));
                trueTypeList.addParameter("@UserID", SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");
                // Carries out the rejection's business changes with the delete procedure, after
                // BeforeReject has run the matching check procedure.
                string procName = "Sales_ReserveUndoApprove_BPM_Delete";
                innerRet = DataSource.RunProc(procName, trueTypeList, dtbl);
                if (dtbl != null)
                {
                    if (dtbl.Rows.Count > 0)
                    {
                        string[] procRet = dtbl.Rows[0][0].ToString().Split('|');
                        if (dtbl.Rows[0][0].ToString().IndexOf("|") > 0)
                        {
                            innerRet.Code = PublicFuction.CNullToInt(procRet[0]);
                            innerRet.Summary = dtbl.Rows[0][0].ToString().Split('|')[1];
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                innerRet.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                innerRet.Code = -999;
            }

            // Empty string signals success; any other code returns the summary as the error text
            // instead of throwing.
            if (innerRet.Code == 100)
            {
                return "";
            }
            else
            {
                return innerRet.Summary;
            }
        }
        /// <summary>
        /// 业务删除后处理
        /// </summary>
        /// <returns></returns>
        public override string RecedeRestart(bool fromBPM)
        {
            // After a rejection the process goes back to its start through the shared first-step
            // routine, the same one PickBackRestart and backward recedes use.
            return ProcessToFirstStep();
        }
        #endregion
        #region 待办事项中的删除
        /// <summary>
        /// 流程删除前操作
        /// </summary>
        /// <returns></returns>
        public override bool BeforeDelete(bool fromBPM)
        {
            DataTable dtbl = new DataTable();
            ReturnCode innerRet = new ReturnCode();
            try
            {
                ParameterList trueTypeList = new ParameterList();
                trueTypeList.addParameter("@TaskID", SqlDbType.Int, 0, System.Convert.ToInt32(this.TaskID));
                trueTypeList.addParameter("@UserID", SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");
                // Same check procedure as BeforeReject and BeforeAbort, so deletion, rejection and
                // abort are allowed under the same conditions.
                string procName = "Sales_ReserveUndoApprove_BPM_BeforeDelete";
                innerRet = DataSource.RunProc(procName, trueTypeList, dtbl);
                if (dtbl != null)
                {
                    if (dtbl.Rows.Count > 0)
                    {
                        string[] procRet = dtbl.Rows[0][0].ToString().Split('|');
                        if (dtbl.Rows[0][0].ToString().IndexOf("|") > 0)
                        {
                            innerRet.Code = PublicFuction.CNullToInt(procRet[0]);
                            innerRet.Summary = dtbl.Rows[0][0].ToString().Split('|')[1];
                        }


                    }
                }
            }
            catch (Exception ex)
            {
                innerRet.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                innerRet.Code = -999;
            }

            if (innerRet.Code == 100)
            {
                return true;
            }
            else
            {
                // Failure is raised as NSBPMException with the procedure's message, as in
                // BeforeReject.
                throw new NSBPMException(innerRet.Summary.ToString());
            }
        }
        /// <summary>
        /// 流程删除，一般为模块自己定义的相关业务
        /// </summary>
        /// <returns></returns>
        public override string TaskDelete(bool fromBPM)
        {
            DataTable dtbl = new DataTable();
            ReturnCode innerRet = new ReturnCode();
            try
            {
                ParameterList trueTypeList = new ParameterList();
                trueTypeList.addParameter("@TaskID", SqlDbType.Int, 0, System.Convert.ToInt32(this.TaskID));
                trueTypeList.addParameter("@UserID", SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");
                // Carries out the deletion's business changes. The result follows Reject's
                // convention: empty on code 100, otherwise the summary.
                string procName = "Sales_ReserveUndoApprove_BPM_Delete";
                innerRet = DataSource.RunProc(procName, trueTypeList, dtbl);
                if (dtbl != null)
                {
                    if (dtbl.Rows.Count > 0)
                    {
                        string[] procRet = dtbl.Rows[0][0].ToString().Split('|');
                        if (dtbl.Rows[0][0].ToString().IndexOf("|") > 0)
                        {
                            innerRet.Code = PublicFuction.CNullToInt(procRet[0]);
                            innerRet.Summary = dtbl.Rows[0][0].ToString().Split('|')[1];
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                innerRet.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                innerRet.Code = -999;
            }

            if (innerRet.Code == 100)
            {
                return "";
            }
            else
            {
                return innerRet.Summary;
            }
        }
        #endregion
        #region 待办事项中的终止处理
        /// <summary>
        /// Aborting处理，取消流程前
        /// </summary>
        /// <returns></returns>
        public override bool BeforeAbort(bool fromBPM)
        {
            DataTable dtbl = new DataTable();
            ReturnCode innerRet = new ReturnCode();
            try
            {
                ParameterList trueTypeList = new ParameterList();
                trueTypeList.addParameter("@TaskID", SqlDbType.Int, 0, System.Convert.ToInt32(this.TaskID));
                trueTypeList.addParameter("@UserID", SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");
                // Abort is checked with the same delete-check procedure as deletion.
                string procName = "Sales_ReserveUndoApprove_BPM_BeforeDelete";
                innerRet = DataSource.RunProc(procName, trueTypeList, dtbl);
                if (dtbl != null)
                {
                    if (dtbl.Rows.Count > 0)
                    {
                        string[] procRet = dtbl.Rows[0][0].ToString().Split('|');
                        if (dtbl.Rows[0][0].ToString().IndexOf("|") > 0)
                        {
                            innerRet.Code = PublicFuction.CNullToInt(procRet[0]);
                            innerRet.Summary = dtbl.Rows[0][0].ToString().Split('|')[1];
                        }


                    }
                }

            }
            catch (Exception ex)
            {
                // Handled like the other catches, only with the fully qualified PublicFrame name.
                innerRet.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
                innerRet.Code = -999;
            }

            if (innerRet.Code == 100)
            {
                return true;
            }
            else
            {
                throw new NSBPMException(innerRet.Summary.ToString());
            }
        }
        /// <summary>
        /// Aborting处理，取消流程
        /// </summary>
        /// <returns></returns>
        public override string Abort(bool fromBPM)
        {
            DataTable dtbl = new DataTable();
            ReturnCode innerRet = new ReturnCode();
            try
            {
                ParameterList trueTypeList = new ParameterList();
                trueTypeList.addParameter("@TaskID", SqlDbType.Int, 0, System.Convert.ToInt32(this.TaskID));
                trueTypeList.addParameter("@UserID", SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");
                // Aborting runs the same delete procedure as TaskDelete and Reject, so an abort
                // has the same business effect as a delete.
                string procName = "Sales_ReserveUndoApprove_BPM_Delete";
                innerRet = DataSource.RunProc(procName, trueTypeList, dtbl);
                if (dtbl != null)
                {
                    if (dtbl.Rows.Count > 0)
                    {
                        string[] procRet = dtbl.Rows[0][0].ToString().Split('|');
                        if (dtbl.Rows[0][0].ToString().IndexOf("|") > 0)
                        {
                            innerRet.Code = PublicFuction.CNullToInt(procRet[0]);
                            innerRet.Summary = dtbl.Rows[0][0].ToString().Split('|')[1];
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                innerRet.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
                innerRet.Code = -999;
            }

            if (innerRet.Code == 100)
            {
                return "";
            }
            else
            {
                return innerRet.Summary;
            }
        }
        #endregion
        #region 待办事项中的继续处理
        /// <summary>
        /// Continue处理，取消终止后流程所对应的业务是否可以继续进行（如果已删除则不可以）
        /// </summary>
        /// <returns>true|继续进行或false|不可继续</returns>
        public override bool BeforeContinue(bool fromBPM)
        {
            // Always throws, so a task aborted under this handler can never be continued through
            // it.
            throw new NSBPMException("流程对应的业务已删除或已撤销");
        }
        #endregion
        #region 流程完成处理
        /// <summary>
        /// 审批完成处理，一般处理修改状态
        /// </summary>
        /// <returns></returns>
        public override string Approved()
        {
            DataTable dtbl = new DataTable();
            ReturnCode innerRet = new ReturnCode();
            try
            {

                ParameterList trueTypeList = new ParameterList();
                trueTypeList.addParameter("@TaskID", SqlDbType.Int, 0, System.Convert.ToInt32(this.TaskID));
                trueTypeList.addParameter("@UserID", SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");
                // Final approval calls its own procedure, with the same code|message parsing and
                // the same return on code 100 as the other actions.
                string procName = "Sales_ReserveUndoApprove_BPM_Approved";
                innerRet = DataSource.RunProc(procName, trueTypeList, dtbl);
                if (dtbl != null)
                {
                    if (dtbl.Rows.Count > 0)
                    {
                        string[] procRet = dtbl.Rows[0][0].ToString().Split('|');
                        if (dtbl.Rows[0][0].ToString().IndexOf("|") > 0)
                        {
                            innerRet.Code = PublicFuction.CNullToInt(procRet[0]);
                            innerRet.Summary = dtbl.Rows[0][0].ToString().Split('|')[1];
                        }


                    }
                }

            }
            catch (Exception ex)
            {
                innerRet.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
                innerRet.Code = -999;
            }
            if (innerRet.Code == 100)
            {
                return "";
            }
            else
            {
                return innerRet.Summary;
            }

        }
        #endregion
        #region 取消方法执行(此方法为特殊业务处理使用)
        /// <summary>
        /// 提交或审批时的取消方法执行(此方法为特殊业务处理使用)
        /// </summary>
        /// <returns></returns>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            DataTable dtbl = new DataTable();
            ReturnCode innerRet = new ReturnCode();
            try
            {

                ParameterList trueTypeList = new ParameterList();
                // Here the identifiers arrive as strings and are passed as VarChar(50) without
                // conversion, so no int conversion error can arise before the procedure runs.
                trueTypeList.addParameter("@TaskID",  SqlDbType.VarChar, 50, TaskID);
                trueTypeList.addParameter("@StepID",  SqlDbType.VarChar, 50, StepID);
                // isSaved and IsFinished are forwarded to the procedure unchanged as text.
                trueTypeList.addParameter("@IsSaved", SqlDbType.VarChar, 50, isSaved);
                trueTypeList.addParameter("@IsFinished", SqlDbType.VarChar, 50, IsFinished);
                trueTypeList.addParameter("@UserID", SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");
                string procName = "Sales_ReserveUndoApprove_BPM_CustomBusiness";
                innerRet = DataSource.RunProc(procName, trueTypeList, dtbl);
                if (dtbl != null)
                {
                    if (dtbl.Rows.Count > 0)
                    {
                        string[] procRet = dtbl.Rows[0][0].ToString().Split('|');
                        if (dtbl.Rows[0][0].ToString().IndexOf("|") > 0)
                        {
                            innerRet.Code = PublicFuction.CNullToInt(procRet[0]);
                            innerRet.Summary = dtbl.Rows[0][0].ToString().Split('|')[1];
                        }


                    }
                }

            }
            catch (Exception ex)
            {
                innerRet.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
                innerRet.Code = -999;
            }

            // Same result convention as the other action methods, written as a single conditional.
            return innerRet.Code == 100 ? "" : innerRet.Summary;

        }
        #endregion
        #region 撤回方法执行
        /// <summary>
        /// 节点撤回处理，需要重新启动
        /// </summary>
        /// <returns></returns>
        public override bool BeforeRecedeBack(int fromStepID, int[] toStepIDs)
        {
            // Stays true unless validation fails, and in that case the method throws rather than
            // returning false.
            bool blReturn = true;
            // Names are resolved for all target steps so the first step can be found among several
            // targets.
            string[] arrstepName = GetStepNames(toStepIDs);
            string fromStepName = GetStepName(fromStepID);

            // Validation applies only when leaving the first step for targets that exclude it. For
            // example, moving from FIRST_NODENAME to steps B and C runs FirstSubmitValidate, while
            // moving from B back to FIRST_NODENAME does not.
            if (FIRST_NODENAME.Equals(fromStepName))
            {
                if (Array.IndexOf(arrstepName, FIRST_NODENAME) == -1)
                {
                    ReturnCode ret = FirstSubmitValidate();
                    // A negative code blocks the move and its Summary becomes the exception
                    // message.
                    if (ret.Code < 0)
                    {
                        blReturn = false;
                        throw new NSBPMException(ret.Summary);
                    }
                }
            }
            return blReturn;
        }
        /// <summary>
        /// 节点后退处理，需要重新启动
        /// </summary>
        /// <returns></returns>
        public override string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs)
        {
            string[] arrstepName = GetStepNames(toStepIDs);
            string ret = "";
            string fromStepName = GetStepName(fromStepID);

            // Three cases. Moving from the first step to targets without it calls
            // ProcessStartAgain; moving from another step to targets that include it calls
            // ProcessToFirstStep; anything else, such as B to C, returns an empty string.
            if (FIRST_NODENAME.Equals(fromStepName))
            {
                if (Array.IndexOf(arrstepName, FIRST_NODENAME) == -1)
                {
                    ret = ProcessStartAgain();
                }
            }
            else
            {
                if (Array.IndexOf(arrstepName, FIRST_NODENAME) > -1)
                {
                    ret = ProcessToFirstStep();
                }
            }
            return ret;
        }
        /// <summary>
        /// 应用程序撤回后完成后的处理
        /// </summary>
        /// <returns></returns>
        public override string PickBackRestart(bool fromBPM)
        {
            // Pulling a submission back returns the process to its first step, the same as
            // RecedeRestart.
            return ProcessToFirstStep();
        }
        #endregion
        #region 跳转方法执行

        /// <summary>
        /// 报批审批时跳转方法的调用
        /// </summary>
        /// <param name="toStepName">目的节点</param>
        /// <returns></returns>
        public override bool BeforeJump(bool fromBPM, int[] fromStepIds, string toStepName)
        {
            // Here the source steps may be several and the target is a single name, the reverse of
            // the recede case.
            string[] arrStepName = GetStepNames(fromStepIds);
            bool returnValue = true;
            // Validation runs when any source step is the first step and the target is a different
            // step, matching BeforeRecedeBack's rule.
            if (Array.IndexOf(arrStepName, FIRST_NODENAME) > -1)
            {
                if (!FIRST_NODENAME.Equals(toStepName))
                {
                    ReturnCode ret = FirstSubmitValidate();
                    if (ret.Code < 0)
                    {
                        returnValue = false;
                        throw new NSBPMException(ret.Summary);
                    }
                }
            }
            return returnValue;

        }

        /// <summary>
        /// Mirrors RecedeBack: a jump out of the first step calls ProcessStartAgain, a jump into it
        /// from elsewhere calls ProcessToFirstStep, and any other jump returns an empty string.
        /// </summary>
        public override string Jump(bool fromBPM, int[] fromStepIds, string toStepName)
        {
            string[] arrStepName = GetStepNames(fromStepIds);
            string ret = "";
            if (Array.IndexOf(arrStepName, FIRST_NODENAME) > -1)
            {
                if (!FIRST_NODENAME.Equals(toStepName))
                {
                    ret = ProcessStartAgain();
                }
            }
            else
            {
                if (FIRST_NODENAME.Equals(toStepName))
                {
                    ret = ProcessToFirstStep();
                }
            }
            return ret;
        }
        #endregion
        #region 节点提交、审批方法

        /// <summary>
        /// 节点批审前的业务处理
        /// </summary>
        public override bool BeforeStepApproved(bool isBatchApproved, string Method, XmlDocument doc)
        {
            bool blReturn = true;
            // Either a Post on any step or any method on the first step qualifies; even then,
            // validation runs only for batch approvals.
            if ("Post".Equals(Method) || FIRST_NODENAME.Equals(this.StepName))
            {
                if (isBatchApproved)
                {
                    // A negative code from the check stops the batch approval with its Summary as
                    // the exception message.
                    ReturnCode ret = FirstSubmitValidate();
                    if (ret.Code < 0)
                    {
                        blReturn = false;
                        throw new NSBPMException(ret.Summary);
                    }
                }
            }

            return blReturn;
        }
        /// <summary>
        /// 节点批审后关联的业务处理
        /// </summary>
        public override string StepApproved(int stepid)
        {
            // Looks the name up by ID through the static BPMUtility helper rather than the
            // inherited GetStepName used elsewhere.
            string stepName = BPMUtility.GetStepName(stepid);
            // Approving the first step is treated as the process starting again; approvals at
            // other steps return an empty string with no further work.
            if (stepName.Equals(FIRST_NODENAME))
            {
                return ProcessStartAgain();
            }
            return "";
        }
        /// <summary>
        /// Shared by StepApproved, RecedeBack and Jump for moves out of the first step. It returns
        /// an empty string, which callers pass on as success.
        /// </summary>
        private string ProcessStartAgain()
        {

            return "";
        }
        /// <summary>
        /// Shared by RecedeRestart, PickBackRestart, RecedeBack and Jump for moves back to the
        /// first step. An empty string means success.
        /// </summary>
        private string ProcessToFirstStep()
        {

            return "";
        }
        #endregion
        #region 生成方案提交验证
        /// <summary>
        /// Runs before the process leaves the first step, and callers treat a negative Code as a
        /// refusal. As shown it builds and returns Code 100 with Summary "ok", so none of those
        /// checks block.
        /// </summary>
        public ReturnCode FirstSubmitValidate()
        {
            ReturnCode retDet = new ReturnCode();
            DataTable dtbl = new DataTable();
            retDet.Code = 100;
            retDet.Summary = "ok";
            return retDet;
        }
        #endregion
    }
}
