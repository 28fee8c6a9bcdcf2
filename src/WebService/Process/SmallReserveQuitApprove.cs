/*
 * Connects the workflow engine's lifecycle hooks for a quit-approval process to stored procedures
 * and to step-routing rules; the process name is built around Sale.SystemSmallReserveName. The
 * reject, delete, abort, approve and per-step hooks each send the task ID and the session user to
 * a Sales_SmallReserveQuitApprove_BPM_* procedure. When the first result cell has the form
 * code|message, they turn it into a ReturnCode, and 100 means success. Before* hooks throw
 * NSBPMException on any other code, while the after-action hooks return an empty string on success
 * and the message otherwise. The send-back, jump and approve hooks compare step names with
 * FIRST_NODENAME to decide when to revalidate or to call the restart helpers.
 */
using System;
using System.Web;
using System.Data;
using System.Xml;
using ObteLix.Sales.Sales;


using COSystemLib;
using COSystemLib.BPMWorkFlow;
using COSystemLib.Ado;
using COSystemLib.Base;

namespace PrideNex.Process
{
    public class SmallReserveQuitApprove : CustomBPMHandler
    {
        /// <summary>
        /// Name of the first step. Step names are compared to it by exact string equality, so the
        /// routing hooks only react when the process definition uses this exact text.
        /// </summary>
        private const string FIRST_NODENAME = "申请登记";

        /// <summary>
        /// The process name is the literal prefix, Sale.SystemSmallReserveName and the literal
        /// suffix joined together; the constructor that takes a processName leaves naming to the
        /// base class instead.
        /// </summary>
        public SmallReserveQuitApprove()
        {
            this.processName = "退" + Sale.SystemSmallReserveName + "审批流程";
        }
        public SmallReserveQuitApprove(int taskid)
            : base(taskid)
        {
            this.processName = "退" + Sale.SystemSmallReserveName + "审批流程";
        }

        public SmallReserveQuitApprove(int taskid, string processName)
            : base(taskid, processName)
        {
        }

        /// <summary>
        /// Runs the same check procedure as BeforeDelete and BeforeAbort, so a rejection is checked
        /// by the same rules as a delete. It returns true only for code 100 and otherwise throws
        /// NSBPMException carrying the summary.
        /// </summary>
        public override bool BeforeReject(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList parameters = new ParameterList();
                parameters.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                // The user ID comes from the session, with "1" used when the session holds none;
                // this needs a live HTTP request, because HttpContext.Current and its Session are
                // read directly.
                parameters.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string proc = "Sales_SmallReserveQuitApprove_BPM_BeforeDelete";
                // RunProc fills dt and supplies the initial return code, which the first result
                // cell may then override.
                rc = DataSource.RunProc(proc, parameters, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string strMsg = dt.Rows[0][0].ToString();
                    // Example: a first cell of "100|ok" gives Code 100 and Summary "ok". The pipe
                    // must be at an index above 0, so a cell without a pipe, or one that starts
                    // with "|", leaves rc as RunProc returned it. Text after a second pipe is
                    // dropped, so "-1|a|b" gives Summary "a".
                    if (strMsg.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(strMsg.Split('|')[0]);
                        rc.Summary = strMsg.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a missing HTTP context, becomes code -999 with its
                // message passed through PublicFrame().GetReplacedMessage, so it ends in the same
                // failure branch below.
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
            }
            // Only code 100 counts as success; every other value, including one left unparsed,
            // leads to the exception.
            if (rc.Code == 100)
            {
                return true;
            }
            else
            {
                throw new COSystemLib.BPMWorkFlow.NSBPMException(rc.Summary.ToString());
            }

        }

        /// <summary>
        /// Runs the delete procedure, as TaskDelete and Abort also do. This after-action hook
        /// reports failure by returning the summary instead of throwing.
        /// </summary>
        public override string Reject(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList parameters = new ParameterList();
                parameters.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                parameters.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string proc = "Sales_SmallReserveQuitApprove_BPM_Delete";
                rc = DataSource.RunProc(proc, parameters, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string strMsg = dt.Rows[0][0].ToString();
                    if (strMsg.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(strMsg.Split('|')[0]);
                        rc.Summary = strMsg.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
            }
            if (rc.Code == 100)
            {
                // An empty string means success; any other return is the message from the
                // procedure or from the caught exception.
                return "";
            }
            else
            {
                return rc.Summary;
            }
        }

        /// <summary>
        /// A restart after a send-back is handled the same way as a send-back to the first step,
        /// through ProcessToFirstStep.
        /// </summary>
        public override string RecedeRestart(bool fromBPM)
        {
            return ProcessToFirstStep();
        }

        /// <summary>
        /// 流程删除前触发动作(用户强制删除流程)
        /// </summary>
        /// <returns></returns>
        public override bool BeforeDelete(bool fromBPM)
        {
            // Asks the before-delete procedure whether the task may be removed; the parsing and
            // the code-100 rule are the same as in BeforeReject.
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList parameters = new ParameterList();
                parameters.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                parameters.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string proc = "Sales_SmallReserveQuitApprove_BPM_BeforeDelete";
                rc = DataSource.RunProc(proc, parameters, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string strMsg = dt.Rows[0][0].ToString();
                    if (strMsg.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(strMsg.Split('|')[0]);
                        rc.Summary = strMsg.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
            }
            if (rc.Code == 100)
            {
                return true;
            }
            else
            {
                throw new COSystemLib.BPMWorkFlow.NSBPMException(rc.Summary.ToString());
            }
        }

        /// <summary>
        /// 流程删除后触动作(用户强制删除流程)
        /// </summary>
        /// <returns></returns>
        public override string TaskDelete(bool fromBPM)
        {
            // After a forced delete, runs the delete procedure for the task and returns an empty
            // string on code 100, otherwise the summary.
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList parameters = new ParameterList();
                parameters.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                parameters.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string proc = "Sales_SmallReserveQuitApprove_BPM_Delete";
                rc = DataSource.RunProc(proc, parameters, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string strMsg = dt.Rows[0][0].ToString();
                    if (strMsg.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(strMsg.Split('|')[0]);
                        rc.Summary = strMsg.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
            }
            if (rc.Code == 100)
            {
                return "";
            }
            else
            {
                return rc.Summary;
            }
        }

        /// <summary>
        /// 流程撤下前触发动作(自动删除)
        /// </summary>
        /// <returns></returns>
        public override bool BeforeAbort(bool fromBPM)
        {
            // Uses the same check procedure as BeforeDelete, so an automatic withdrawal is gated
            // exactly like a forced delete.
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList parameters = new ParameterList();
                parameters.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                parameters.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string proc = "Sales_SmallReserveQuitApprove_BPM_BeforeDelete";
                rc = DataSource.RunProc(proc, parameters, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string strMsg = dt.Rows[0][0].ToString();
                    if (strMsg.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(strMsg.Split('|')[0]);
                        rc.Summary = strMsg.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
            }
            if (rc.Code == 100)
            {
                return true;
            }
            else
            {
                throw new COSystemLib.BPMWorkFlow.NSBPMException(rc.Summary.ToString());
            }
        }

        /// <summary>
        /// 流程撤下后触发动作(自动删除)
        /// </summary>
        /// <returns></returns>
        public override string Abort(bool fromBPM)
        {
            // Uses the same delete procedure and result handling as TaskDelete and Reject.
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList parameters = new ParameterList();
                parameters.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                parameters.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string proc = "Sales_SmallReserveQuitApprove_BPM_Delete";
                rc = DataSource.RunProc(proc, parameters, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string strMsg = dt.Rows[0][0].ToString();
                    if (strMsg.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(strMsg.Split('|')[0]);
                        rc.Summary = strMsg.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
            }
            if (rc.Code == 100)
            {
                return "";
            }
            else
            {
                return rc.Summary;
            }
        }

        /// <summary>
        /// 流程恢复前触发动作
        /// </summary>
        /// <returns></returns>
        public override bool BeforeContinue(bool fromBPM)
        {

            // Always throws, so a withdrawn or deleted task of this process can never be resumed;
            // the message says its business has been deleted or revoked.
            throw new NSBPMException("流程对应的业务已删除或已撤销");
        }

        /// <summary>
        /// 流程审批通过时，不会触发自动保存，在这里添加保存业务代码。
        /// </summary>
        /// <returns></returns>
        public override string Approved()
        {
            // Calls the approved procedure for the task with the session user and returns an empty
            // string only when the parsed code is 100.
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList parameters = new ParameterList();
                parameters.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                parameters.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string proc = "Sales_SmallReserveQuitApprove_BPM_Approved";
                rc = DataSource.RunProc(proc, parameters, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string strMsg = dt.Rows[0][0].ToString();
                    if (strMsg.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(strMsg.Split('|')[0]);
                        rc.Summary = strMsg.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
            }
            if (rc.Code == 100)
            {
                return "";
            }
            else
            {
                return rc.Summary;
            }
        }

        /// <summary>
        /// 流程的每一走流程步骤前触发
        /// </summary>
        /// <param name="TaskID"></param>
        /// <param name="StepID"></param>
        /// <param name="Method">当前动作：Save、SaveAndPost</param>
        /// <param name="IsFinished">是否流程完成</param>
        /// <param name="doc"></param>
        /// <returns></returns>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            // Unlike the other hooks, TaskID, StepID, isSaved and IsFinished go to the procedure
            // as strings of up to 50 characters, and TaskID is taken from the argument rather than
            // the property. Method and doc are not passed to the procedure.
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList parameters = new ParameterList();
                parameters.addParameter("@TaskID", SqlDbType.VarChar, 50, TaskID);
                parameters.addParameter("@StepID", SqlDbType.VarChar, 50, StepID);
                parameters.addParameter("@IsSaved", SqlDbType.VarChar, 50, isSaved);
                parameters.addParameter("@IsFinished", SqlDbType.VarChar, 50, IsFinished);
                parameters.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string proc = "Sales_SmallReserveQuitApprove_BPM_CustomBusiness";
                rc = DataSource.RunProc(proc, parameters, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string strMsg = dt.Rows[0][0].ToString();
                    if (strMsg.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(strMsg.Split('|')[0]);
                        rc.Summary = strMsg.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
            }
            if (rc.Code == 100)
            {
                return "";
            }
            else
            {
                return rc.Summary;
            }
        }



        /// <summary>
        /// 退回之前触发
        /// </summary>
        /// <returns></returns>
        public override bool BeforeRecedeBack(int fromStepID, int[] toStepIDs)
        {
            // Revalidates only when sending back from the first step to targets that do not
            // include it. Example: from FIRST_NODENAME to a later step runs FirstSubmitValidate,
            // while a send-back from any other step, or one that includes the first step, returns
            // true without a check. A negative code throws with its summary.
            bool checkResult = true;
            string[] toStepNames = GetStepNames(toStepIDs);
            string fromStepName = GetStepName(fromStepID);
            if (FIRST_NODENAME.Equals(fromStepName))
            {
                if (Array.IndexOf(toStepNames, FIRST_NODENAME) == -1)
                {
                    ReturnCode rt = FirstSubmitValidate();
                    if (rt.Code < 0)
                    {
                        checkResult = false;
                        throw new NSBPMException(rt.Summary);
                    }
                }
            }

            return checkResult;
        }

        /// <summary>
        /// 退回
        /// </summary>
        /// <returns></returns>
        public override string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs)
        {
            // Picks the follow-up by where the send-back starts and where it lands. Leaving
            // FIRST_NODENAME for steps that exclude it calls ProcessStartAgain. Any other step
            // sending back to a set that contains FIRST_NODENAME calls ProcessToFirstStep. Every
            // other combination returns an empty string.
            string[] toStepNames = GetStepNames(toStepIDs);
            string res = "";
            string fromStepName = GetStepName(fromStepID);
            if (FIRST_NODENAME.Equals(fromStepName))
            {
                if (Array.IndexOf(toStepNames, FIRST_NODENAME) == -1)
                {
                    res = ProcessStartAgain();
                }
            }
            else
            {
                if (Array.IndexOf(toStepNames, FIRST_NODENAME) > -1)
                {
                    res = ProcessToFirstStep();
                }
            }
            return res;
        }


        /// <summary>
        /// Taking a task back for a restart is handled the same way as a send-back to the first
        /// step.
        /// </summary>
        public override string PickBackRestart(bool fromBPM)
        {
            return ProcessToFirstStep();
        }

        /// <summary>
        /// Validates only when one of the source steps is the first step and the target is not; a
        /// jump that stays on the first step, or starts from other steps, skips the check.
        /// </summary>
        public override bool BeforeJump(bool fromBPM, int[] fromStepIds, string toStepName)
        {
            string[] fromStepNames = GetStepNames(fromStepIds);
            bool checkResult = true;
            if (Array.IndexOf(fromStepNames, FIRST_NODENAME) > -1)
            {
                if (FIRST_NODENAME.Equals(toStepName))
                {

                }
                else
                {
                    ReturnCode rt = FirstSubmitValidate();
                    if (rt.Code < 0)
                    {
                        checkResult = false;
                        throw new NSBPMException(rt.Summary);
                    }
                }
            }
            return checkResult;
        }

        /// <summary>
        /// Mirrors RecedeBack for a target given by name. Leaving the first step calls
        /// ProcessStartAgain, arriving at it from other steps calls ProcessToFirstStep, and staying
        /// on it or moving between other steps returns an empty string.
        /// </summary>
        public override string Jump(bool fromBPM, int[] fromStepIds, string toStepName)
        {
            string[] fromStepNames = GetStepNames(fromStepIds);
            string res = "";
            if (Array.IndexOf(fromStepNames, FIRST_NODENAME) > -1)
            {
                if (FIRST_NODENAME.Equals(toStepName))
                {

                }
                else
                {
                    res = ProcessStartAgain();
                }
            }
            else
            {
                if (FIRST_NODENAME.Equals(toStepName))
                {
                    res = ProcessToFirstStep();
                }
                else
                {

                }
            }
            return res;
        }

        /// <summary>
        /// 审批事件触发前
        /// </summary>
        /// <returns></returns>
        public override bool BeforeStepApproved(bool isBatchApproved, string Method, XmlDocument doc)
        {
            // Validation runs only for batch approvals, and only when Method is "Post" or the
            // current StepName is the first step; single approvals always return true here.
            bool checkResult = true;
            if ("Post".Equals(Method) || FIRST_NODENAME.Equals(StepName))
            {
                if (isBatchApproved)
                {
                    ReturnCode rt = FirstSubmitValidate();
                    if (rt.Code < 0)
                    {
                        checkResult = false;
                        throw new NSBPMException(rt.Summary);
                    }
                }
            }
            return checkResult;
        }

        /// <summary>
        /// 审批时根据流程步骤做不同的动作
        /// </summary>
        /// <returns></returns>
        public override string StepApproved(int stepid)
        {
            // Looks the name up through BPMUtility.GetStepName rather than the inherited
            // GetStepName used by the other hooks. Approving the first step runs
            // ProcessStartAgain, and every other step returns an empty string.
            string stepName = BPMUtility.GetStepName(stepid);
            if (stepName.Equals(FIRST_NODENAME))
            {
                return ProcessStartAgain();
            }
            return "";
        }

        private string ProcessStartAgain()
        {
            return "";
        }

        private string ProcessToFirstStep()
        {
            return "";
        }

        /// <summary>
        /// Returns code 100 and summary "ok" on every call. Callers treat only a negative code as
        /// failure and then throw with the summary.
        /// </summary>
        public ReturnCode FirstSubmitValidate()
        {
            ReturnCode retCode = new ReturnCode();
            DataTable dt = new DataTable();
            retCode.Code = 100;
            retCode.Summary = "ok";
            return retCode;
        }
    }
}
