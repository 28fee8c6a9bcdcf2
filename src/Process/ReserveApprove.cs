/*
 * Maps the events of one approval workflow onto sales reservation data, keyed on the current
 * TaskID. Most hooks follow the same pattern. Each builds a ParameterList that includes the
 * session user, runs a stored procedure, and reads the first result cell as "code|summary", with
 * code 100 meaning success. The bool Before* hooks throw NSBPMException on failure, and the string
 * hooks return the summary as text. The recede, jump and step-approval hooks compare step names
 * with FIRST_NODENAME. Leaving the first step runs FirstSubmitValidate and then ProcessStartAgain,
 * and returning to it runs ProcessToFirstStep. Exceptions are caught and turned into code -999, so
 * a failing database call ends up as a message.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Xml;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Web.SessionState;
using COSystemLib;
using COSystemLib.BPMWorkFlow;
using COSystemLib.Base;
using System.Diagnostics;
using System.Net.Sockets;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PrideNex.Process
{
     /// <summary>
     /// Workflow handler for a single approval task. TaskID, StepName and DataSource are not
     /// declared here, and every database call below is keyed on TaskID.
     /// </summary>
     public class ReserveApprove : CustomBPMHandler
    {
         /// <summary>
         /// Marks the submitter's first step. All routing decisions compare step names against it
         /// by exact string equality, so a step renamed in the workflow definition would no longer
         /// match.
         /// </summary>
         private const string FIRST_NODENAME = "提交审核";
         #region 构造
        /// <summary>
        /// Sets only processName; no task is bound by this constructor.
        /// </summary>
        public ReserveApprove()
        {
            processName = "认购审批流程";
        }

        /// <summary>
        /// Binds the handler to a task through the base constructor, then sets this workflow's
        /// processName.
        /// </summary>
        public ReserveApprove(int taskid)
            : base(taskid)
        {
            processName = "认购审批流程";
        }

        /// <summary>
        /// The caller's processName goes to the base constructor and is not overwritten afterwards.
        /// </summary>
        public ReserveApprove(int taskid,string processName)
            : base(taskid,processName)
        {
        }

        #endregion
        #region eBPM相关
        /// 审批拒绝前事件
        /// <param name="fromBPM">如果为true表示是eBPM产生的调用，如果为false表示是第三方调用</param>
        /// <returns>布尔型，表示审批拒绝后是否能够继续</returns>
        public override bool BeforeReject(bool fromBPM)
        {
            DataTable tmpTable = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                // Finds the reservation this approval task belongs to; if several rows match, only
                // the first is used.
                string sql = "select ReserveID from Sales_ReserveApprove where TaskID = " + this.TaskID.ToString() + " ";
                ReturnCode rc1 = DataSource.Query(sql, null, tmpTable);
                string ReserveID = "0";
                // A task with no approval row stops the reject. The throw happens inside the try,
                // so the catch converts it to code -999, and the final branch rethrows it with the
                // replaced message.
                if (tmpTable != null && tmpTable.Rows.Count > 0)
                {
                    ReserveID =tmpTable .Rows[0]["ReserveID"].ToString ();
                }
                else
                {
                    throw new NSBPMException("当前认购审批不存在" );
                }
                ParameterList InputParam_AllPost = new ParameterList();
                // CNullToInt turns the text ID back into a number for the BigInt parameter.
                InputParam_AllPost.addParameter("@ReserveID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt (ReserveID ));
                // Reject and FirstSubmitValidate call the same procedure. The three calls differ
                // only in @IsSubmitCheck, @IsChek and @CheckOpinion; this one passes 4, 1 and an
                // empty opinion.
                InputParam_AllPost.addParameter("@IsSubmitCheck", SqlDbType.TinyInt, 0, 4);
                InputParam_AllPost.addParameter("@IsChek", SqlDbType.TinyInt, 0, 1);
                InputParam_AllPost.addParameter("@CheckOpinion", SqlDbType.VarChar, 1000, "");
                // Session user ID, or 1 when the session holds none; every parameter list in this
                // class uses the same fallback.
                InputParam_AllPost.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                // A fresh table, so the row read below comes from the procedure and not from the
                // ReserveID query that filled the earlier table.
                tmpTable = new DataTable();
                rc = DataSource.RunProc("Sales_Reserve_SubmitCheck", InputParam_AllPost, tmpTable);
                if (tmpTable != null && tmpTable.Rows.Count > 0)
                {
                    // The outcome arrives as text, e.g. "100|OK" gives Code 100 and Summary "OK".
                    // IndexOf > 0 needs a pipe that is not the first character, so "|OK" or "OK"
                    // is ignored and rc keeps what RunProc returned. Only the part after the first
                    // pipe becomes Summary, so "100|a|b" gives "a".
                    string tmpCode = tmpTable.Rows[0][0].ToString();
                    if (tmpCode.IndexOf("|") > 0)
                    {
                       rc.Code =PublicFuction .CNullToInt (tmpCode.Split('|')[0]);
                       rc.Summary = tmpCode.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, the missing-task exception above included, becomes code -999 with
                // its message passed through GetReplacedMessage.
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
            }
            // Only code 100 lets the reject go ahead; any other code, -999 included, is thrown to
            // the workflow engine as the summary.
            if (rc.Code == 100)
            {
                return true;
            }
            else
            {
                throw new NSBPMException(rc.Summary.ToString());
            }
        }

        /// 审批拒绝后事件（非审批人回退完成后能够继续触发）
        /// 如果修改其他数据建议在流程进入结束节点事件中针对同一张单据只执行一次
        /// <param name="fromBPM">如果为true表示是eBPM产生的调用，如果为false表示是第三方调用</param>
        /// <returns>被拒绝后单据应当跳转到的步骤名称</returns>
        public override string Reject(bool fromBPM)
        {
            DataTable tmpTable = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                string sql = "select ReserveID from Sales_ReserveApprove where TaskID = " + this.TaskID.ToString() + " ";
                ReturnCode rc1 = DataSource.Query(sql, null, tmpTable);
                string ReserveID = "0";
                if (tmpTable != null && tmpTable.Rows.Count > 0)
                {
                    ReserveID = tmpTable.Rows[0]["ReserveID"].ToString();
                }
                else
                {
                    // A missing approval row returns this message as text instead of throwing as
                    // BeforeReject does.
                    return "当前认购审批不存在";
                }
                ParameterList InputParam_AllPost = new ParameterList();
                InputParam_AllPost.addParameter("@ReserveID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt(ReserveID));
                InputParam_AllPost.addParameter("@IsSubmitCheck", SqlDbType.TinyInt, 0, 4);
                // Unlike BeforeReject, this call passes @IsChek 0 and a fixed rejection opinion to
                // the same procedure.
                InputParam_AllPost.addParameter("@IsChek", SqlDbType.TinyInt, 0, 0);
                InputParam_AllPost.addParameter("@CheckOpinion", SqlDbType.VarChar, 1000, "认购审批流程被拒绝");
                InputParam_AllPost.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                tmpTable = new DataTable();
                rc = DataSource.RunProc("Sales_Reserve_SubmitCheck", InputParam_AllPost, tmpTable);
                if (tmpTable != null && tmpTable.Rows.Count > 0)
                {
                    string tmpCode = tmpTable.Rows[0][0].ToString();
                    if (tmpCode.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(tmpCode.Split('|')[0]);
                        rc.Summary = tmpCode.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
            }
            // An empty string means success; otherwise the procedure's or the exception's summary
            // is returned.
            if (rc.Code == 100)
            {
                return "";
            }
            else
            {
                return rc.Summary;
            }
        }

        /// 审批被拒绝后，当重新发起审批时的操作
        /// 执行Reject方法并设置流转模式为回退到发起人的情况下，系统会调用本方法
        /// <param name="fromBPM">如果为true表示是eBPM产生的调用，如果为false表示是第三方调用</param>
        /// <returns>被拒绝后重新发起流程时，单据应当跳转到的步骤名称</returns>
        public override string RecedeRestart(bool fromBPM)
        {
            // Restarting after a rejection runs the same reset as PickBackRestart and as a recede
            // or jump back to FIRST_NODENAME.
            return ProcessToFirstStep();
        }

        /// 删除审批前事件（删除必须是彻底删除，暂时只考虑发起人有删除权限的情况）
        /// 发起人删除审批时发生，TaskDelete方法调用之前，该方法在某些特定情况下会被系统自动调用（如：删除审批前的检查），如想避免系统自动调用，请抛出异常
        /// <param name="fromBPM">如果为true表示是eBPM产生的调用，如果为false表示是第三方调用</param>
        /// <returns>布尔型，表示审批删除前是否能够继续</returns>
        public override bool BeforeDelete(bool fromBPM)
        {
            DataTable tmpTable = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList InputParam_AllPost = new ParameterList();
                // Passes TaskID itself rather than a ReserveID, so no Sales_ReserveApprove lookup
                // happens in this hook.
                InputParam_AllPost.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                InputParam_AllPost.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                // BeforeAbort calls this same procedure with the same parameters, so delete and
                // abort are checked alike.
                string runProcName = "Sales_ReserveApprove_BPM_BeforeDelete";
                rc = DataSource.RunProc(runProcName, InputParam_AllPost, tmpTable);
                if (tmpTable != null && tmpTable.Rows.Count > 0)
                {
                    string tmpCode = tmpTable.Rows[0][0].ToString();
                    if (tmpCode.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(tmpCode.Split('|')[0]);
                        rc.Summary = tmpCode.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
            }
            // Any code other than 100 is thrown with its summary; the method never returns false.
            if (rc.Code == 100)
            {
                return true;
            }
            else
            {
                throw new NSBPMException(rc.Summary.ToString());
            }

        }
        /// 删除审批后事件（删除必须是彻底删除，暂时只考虑发起人有删除权限的情况）
        /// <param name="fromBPM">如果为true表示是eBPM产生的调用，如果为false表示是第三方调用</param>
        /// <returns>成功则返回空字符串，失败则返回错误信息</returns>
        public override string TaskDelete(bool fromBPM)
        {
            DataTable tmpTable = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList InputParam_AllPost = new ParameterList();
                InputParam_AllPost.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                InputParam_AllPost.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                // Abort runs this same procedure with identical parameters.
                string runProcName = "Sales_ReserveApprove_BPM_Delete";
                rc = DataSource.RunProc(runProcName, InputParam_AllPost, tmpTable);
                if (tmpTable != null && tmpTable.Rows.Count > 0)
                {
                    string tmpCode = tmpTable.Rows[0][0].ToString();
                    if (tmpCode.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(tmpCode.Split('|')[0]);
                        rc.Summary = tmpCode.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
            }
            // Failure is reported as returned text, not as an exception.
            if (rc.Code == 100)
            {
                return "";
            }
            else
            {
                return rc.Summary;
            }

        }

        /// 撤销审批前事件（发起人撤销审批时，DeleteTask方法调用前会首先调用该方法）
        /// <param name="fromBPM">如果为true表示是eBPM产生的调用，如果为false表示是第三方调用</param>
        /// <returns>布尔型，表示审批撤销前是否能够继续</returns>
        public override bool BeforeAbort(bool fromBPM)
        {
            DataTable tmpTable = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList InputParam_AllPost = new ParameterList();
                InputParam_AllPost.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                InputParam_AllPost.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                // Same check procedure and parameters as BeforeDelete.
                string runProcName = "Sales_ReserveApprove_BPM_BeforeDelete";
                rc = DataSource.RunProc(runProcName, InputParam_AllPost, tmpTable);
                if (tmpTable != null && tmpTable.Rows.Count > 0)
                {
                    string tmpCode = tmpTable.Rows[0][0].ToString();
                    if (tmpCode.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(tmpCode.Split('|')[0]);
                        rc.Summary = tmpCode.Split('|')[1];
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
                throw new NSBPMException(rc.Summary.ToString());
            }

        }

        /// 撤销审批事件（发起人撤销审批时，在BeforeAbort方法执行完成后，系统会调用本方法）
        /// <param name="fromBPM">如果为true表示是eBPM产生的调用，如果为false表示是第三方调用</param>
        /// <returns>成功则返回空字符串，失败则返回错误信息</returns>
        public override string Abort(bool fromBPM)
        {
            DataTable tmpTable = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList InputParam_AllPost = new ParameterList();
                InputParam_AllPost.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                InputParam_AllPost.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                // Same procedure and parameters as TaskDelete.
                string runProcName = "Sales_ReserveApprove_BPM_Delete";
                rc = DataSource.RunProc(runProcName, InputParam_AllPost, tmpTable);
                if (tmpTable != null && tmpTable.Rows.Count > 0)
                {
                    string tmpCode = tmpTable.Rows[0][0].ToString();
                    if (tmpCode.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(tmpCode.Split('|')[0]);
                        rc.Summary = tmpCode.Split('|')[1];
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
        /// 审批继续前事件（审批暂时取消后发起人选择继续时，在执行Continue方法前调用该方法）
        /// <param name="fromBPM">如果为true表示是eBPM产生的调用，如果为false表示是第三方调用</param>
        /// <returns>布尔型，表示审批继续前是否能够继续</returns>
        public override bool BeforeContinue(bool fromBPM)
        {
            // Always throws, so a paused approval can never be continued; the message says the
            // business record was deleted or aborted.
            throw new NSBPMException("流程对应的业务已删除或已撤销");
        }

        /// 审批通过事件
        /// <returns>成功则返回空字符串，失败则返回错误信息</returns>
        public override string Approved()
        {
            DataTable tmpTable = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList InputParam_AllPost = new ParameterList();
                InputParam_AllPost.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                InputParam_AllPost.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                // Runs when the flow is approved. The procedure receives only TaskID and the user,
                // not a ReserveID.
                string runProcName = "Sales_ReserveApprove_BPM_Approved";
                rc = DataSource.RunProc(runProcName, InputParam_AllPost, tmpTable);
                if (tmpTable != null && tmpTable.Rows.Count > 0)
                {
                    string tmpCode = tmpTable.Rows[0][0].ToString();
                    if (tmpCode.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(tmpCode.Split('|')[0]);
                        rc.Summary = tmpCode.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
            }
            // A code other than 100, including -999 from an exception, is returned as its summary
            // text.
            if (rc.Code == 100)
            {
                return "";
            }
            else
            {
                return rc.Summary;
            }
        }
        #endregion
        #region 报表个性化
        /// <summary>
        /// 用户自定义业务逻辑的总入口
        /// </summary>
        /// <param name="TaskID">流程TaskID</param>
        /// <param name="StepID">步骤StepID</param>
        /// <param name="Method">执行动作（Post/Save/Approve），如果是Post，则不需要返回任何内容给前台页面，如果是Save和Approve，则需要返回“保存并退出”或“保存并打开下一步”</param>
        /// <param name="IsFinished">是否最后一步</param>
        /// <param name="doc">XmlDocument，对应每个ProcessData控件中的相应表单数据</param>
        /// <returns></returns>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc,string isSaved)
        {
            DataTable tmpTable = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList InputParam_AllPost = new ParameterList();
                // Uses the TaskID string argument rather than this.TaskID. It is sent as
                // VarChar(50), as are StepID, IsSaved and IsFinished.
                InputParam_AllPost.addParameter("@TaskID", SqlDbType.VarChar, 50, TaskID);
                InputParam_AllPost.addParameter("@StepID", SqlDbType.VarChar, 50, StepID);
                InputParam_AllPost.addParameter("@IsSaved", SqlDbType.VarChar, 50, isSaved);
                InputParam_AllPost.addParameter("@IsFinished", SqlDbType.VarChar, 50, IsFinished);
                InputParam_AllPost.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                string runProcName = "Sales_ReserveApprove_BPM_CustomBusiness";
                rc = DataSource.RunProc(runProcName, InputParam_AllPost, tmpTable);
                if (tmpTable != null && tmpTable.Rows.Count > 0)
                {
                    string tmpCode = tmpTable.Rows[0][0].ToString();
                    if (tmpCode.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(tmpCode.Split('|')[0]);
                        rc.Summary = tmpCode.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
            }
            // Returns an empty string on code 100, otherwise the summary.
            if (rc.Code == 100)
            {
                return "";
            }
            else
            {
                return rc.Summary;
            }
        }

        #endregion
        #region 审批回退跳转相关
        /// 回退事件之前执行方法
        /// <param name="fromStepID">当前处理本审批的步骤ID</param>
        /// <param name="toStepIDs">被回退或被跳转到的步骤ID列表</param>
        /// <returns>布尔型，表示回退前数据是否能够继续</returns>
        public override bool BeforeRecedeBack(int fromStepID, int[] toStepIDs)
        {
            bool bReturn = true;
            // Step IDs are turned into names so they can be compared with FIRST_NODENAME.
            string[] toStepNames = GetStepNames(toStepIDs);
            string fromStepName = GetStepName(fromStepID);
            // Validation runs only when receding from the first step to targets that exclude it.
            // For example, from FIRST_NODENAME to {A} validates, but to {FIRST_NODENAME, A} does
            // not.
            if (FIRST_NODENAME.Equals(fromStepName))
            {
                if (Array.IndexOf(toStepNames, FIRST_NODENAME) == -1)
                {
                    ReturnCode rc = FirstSubmitValidate();
                    // Only a negative code blocks. -999 or a negative procedure code throws, while
                    // 0 or a positive code other than 100 lets the recede go on.
                    if (rc.Code < 0)
                    {
                        bReturn = false;
                        throw new NSBPMException(rc.Summary);
                    }
                }
            }
            // Failure is signalled only by the exception, so this is true whenever the method
            // returns.
            return bReturn;
        }

        /// 回退事件的执行方法
        /// 流程数据比如执行到“failed”状态时，一定要返回一个子状态(failed/M1/M2/M3/M4/M5/M6/M7/M8/M9)
        /// <param name="fromBPM">如果为true表示是eBPM产生的调用，如果为false表示是第三方调用</param>
        /// <param name="fromStepID">当前的处理步骤ID</param>
        /// <param name="toStepIDs">被回退或被跳转到的步骤ID列表</param>
        /// <returns>布尔型，表示回退前数据是否能够继续</returns>
        public override string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs)
        {
            string[] toStepNames = GetStepNames(toStepIDs);

            string reString = "";
            string fromStepName = GetStepName(fromStepID);
            // Leaving the first step for targets that exclude it runs ProcessStartAgain. Moving
            // from any other step to a target list containing FIRST_NODENAME runs
            // ProcessToFirstStep. Every other move touches no data and returns an empty string.
            if (FIRST_NODENAME.Equals(fromStepName))
            {
                if (Array.IndexOf(toStepNames, FIRST_NODENAME) == -1)
                {
                    reString = ProcessStartAgain();
                }
            }
            else
            {
                if (Array.IndexOf(toStepNames, FIRST_NODENAME) > -1)
                {
                    reString = ProcessToFirstStep();
                }
            }

            // Empty unless a helper failed, in which case this holds the helper's error message.
            return reString;
        }

        //拿回重做
        public override string PickBackRestart(bool fromBPM)
        {
            // Taking a task back for rework resets the reservation the same way a return to the
            // first step does.
            return ProcessToFirstStep();
        }

        /// 审核状态强制更改前最后执行该方法（此方法只能更改流程数据，流程中断不允许执行）
        /// 流程数据比如执行到“failed”状态时，一定要返回一个子状态(failed/M1/M2/M3/M4/M5/M6/M7/M8/M9)
        /// <param name="fromBPM">如果为true表示是eBPM产生的调用，如果为false表示是第三方调用</param>
        /// <param name="fromStepIds">当前的处理步骤ID</param>
        /// <param name="toStepName">被跳转到的步骤</param>
        /// <returns>布尔型，表示跳转前数据是否能够继续</returns>
        public override bool BeforeJump(bool fromBPM, int[] fromStepIds, string toStepName)
        {
            // The rule of BeforeRecedeBack with the sides swapped: the sources are a list and the
            // target a single name. Validation runs when any source is FIRST_NODENAME and the
            // target is not.
            string[] fromStepNames = GetStepNames(fromStepIds);
            bool bReturn = true;
            if (Array.IndexOf(fromStepNames, FIRST_NODENAME) > -1)
            {
                if (!FIRST_NODENAME.Equals(toStepName))
                {
                    // A negative code throws; any other code lets the jump proceed with true.
                    ReturnCode rc = FirstSubmitValidate();
                    if (rc.Code < 0)
                    {
                        bReturn = false;
                        throw new NSBPMException(rc.Summary);
                    }
                }
            }
            return bReturn;
        }

        /// 审核状态强制更改的功能函数
        /// 流程数据比如执行到“failed”状态时，一定要返回一个子状态(failed/M1/M2/M3/M4/M5/M6/M7/M8/M9)
        /// <param name="fromBPM">如果为true表示是eBPM产生的调用，如果为false表示是第三方调用</param>
        /// <param name="fromStepIds">当前的处理步骤ID</param>
        /// <param name="toStepName">被跳转到的步骤</param>
        /// <returns>返回强制更改后所要跳转到的审批步骤名称，如果返回值为空，则系统会自动跳转到被跳转步骤的对应签批人,如果返回值为流程终止状态(「completed,failed」中的任意一个)，则流程结束</returns>
        public override string Jump(bool fromBPM, int[] fromStepIds, string toStepName)
        {
            // Routes like RecedeBack. First step to elsewhere runs ProcessStartAgain, elsewhere to
            // FIRST_NODENAME runs ProcessToFirstStep, and a jump from the first step to itself
            // does nothing.
            string[] fromStepNames = GetStepNames(fromStepIds);
            string reString = "";
            if (Array.IndexOf(fromStepNames, FIRST_NODENAME) > -1)
            {
                if (!FIRST_NODENAME.Equals(toStepName))
                {
                    reString = ProcessStartAgain();
                }
            }
            else
            {
                if (FIRST_NODENAME.Equals(toStepName))
                {
                    reString = ProcessToFirstStep();
                }
            }
            return reString;
        }
        #endregion
        #region 审批其他事件执行方法
        /// <summary>
        /// 节点审批前执行方法（可以修改doc的数值给第三方系统和下一步骤的WEB表单使用） doc属性：len1-len10/num1-num10/date1-date10/dec1-dec10/varchar1-varchar10/image1-image10
        /// </summary>
        /// <param name="isBatchApproved">是否批量审批</param>
        /// <param name="Method">执行的操作是包括：Approve（审批）Reject（拒绝）Save（保存）Post（批量审批）Submit（单据提交）六个方式。</param>
        /// <param name="doc">XmlDocument，对应每个ProcessData控件中的相应表单数据</param>
        /// <returns></returns>
        public override bool BeforeStepApproved(bool isBatchApproved, string Method, XmlDocument doc)
        {
            bool bReturn = true;
            // Validation needs a batch approval plus either the Post method or the current step
            // being FIRST_NODENAME. For example, a single Approve at the first step
            // (isBatchApproved false) skips it, while a batched Post from any step runs it.
            if ("Post".Equals(Method) || FIRST_NODENAME.Equals(this.StepName))
            {
                if (isBatchApproved)
                {
                    ReturnCode rc = FirstSubmitValidate();
                    if (rc.Code < 0)
                    {
                        bReturn = false;
                        // A negative code aborts the approval by throwing the summary; the false
                        // assigned just before is never returned.
                        throw new NSBPMException(rc.Summary);
                    }
                }
            }
            return bReturn;
        }
        /// 流程在某节点审批后，当更新节点执行时，系统会调用该方法。
        /// 功能：流程数据比如执行到“failed”状态时，一定要返回一个子状态(failed/M1/M2/M3/M4/M5/M6/M7/M8/M9)
        /// <param name="stepid">审批节点的ID。</param>
        /// <returns>如果流程继续审批则返回相应的流程状态或则则返回null，如果审批终止则返回completed或则failed表示完成或则失败，如果失败后面还可以增加其他信息如failed/M1/M2/M3/M4/M5/M6/M7/M8/M9，表示失败或则状态表示指定状态。</returns>
        public override string StepApproved(int stepid)
        {
            string stepName = BPMUtility.GetStepName(stepid);
            // After the first step is approved, ProcessStartAgain updates the reservation. Its
            // result, empty or an error message, is returned to the engine; any other step returns
            // an empty string.
            if (stepName.Equals(FIRST_NODENAME))
            {
                return ProcessStartAgain();
            }
            return "";
        }
        #endregion

        #region 通用方法
        /// <summary>
        /// Sets IsSubmitCheck to 1 on every Sales_Reserve row linked to this task. Returns an empty
        /// string on code 100 and rc.Message otherwise; on an exception it returns ex.Message
        /// without GetReplacedMessage.
        /// </summary>
        private string ProcessStartAgain()
        {
            ReturnCode rc = new ReturnCode();
            try
            {
                // The ReserveApproveTaskID > 0 condition means a TaskID of 0 or below updates no
                // row.
                string sql = "update Sales_Reserve set IsSubmitCheck = 1 where ReserveApproveTaskID = " + this.TaskID.ToString() + " and ReserveApproveTaskID > 0 ";
                rc = DataSource.Execute(sql, null);
                if (rc.Code != 100)
                {
                    return rc.Message;
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            return "";
        }

        /// <summary>
        /// Puts linked Sales_Reserve rows into the first-step state: CheckDate set to now,
        /// IsSubmitCheck 3, empty CheckOpinion, and the session user as CheckUserID. Errors come
        /// back as text, as in ProcessStartAgain.
        /// </summary>
        private string ProcessToFirstStep()
        {
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList InputParam_AllPost = new ParameterList();
                InputParam_AllPost.addParameter("@CheckUserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string sql = @"update Sales_Reserve set CheckDate = GETDATE(),IsSubmitCheck = 3,CheckOpinion='' 
,CheckUserID = @CheckUserID 
 where ReserveApproveTaskID = " + this.TaskID.ToString() + " and ReserveApproveTaskID > 0 ";
                // The parameter list carries only @CheckUserID; the task filter is part of the SQL
                // text itself.
                rc = DataSource.Execute(sql, InputParam_AllPost);
                if (rc.Code != 100)
                {
                    return rc.Message;
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            return "";
        }
        /// <summary>
        /// 提交审批时判断状态是否合理
        /// </summary>
        /// <returns></returns>
        public ReturnCode FirstSubmitValidate()
        {
            // Calls Sales_Reserve_SubmitCheck with @IsSubmitCheck 1 and @IsChek 1 and returns the
            // parsed ReturnCode without throwing. The three callers throw only when Code is
            // negative.
            ReturnCode rc = new ReturnCode();
            DataTable tmpTable = new DataTable();
            try
            {
                string sql = "select ReserveID from Sales_ReserveApprove where TaskID = " + this.TaskID.ToString() + " ";
                ReturnCode rc1 = DataSource.Query(sql, null, tmpTable);
                string ReserveID = "0";
                // With no approval row, ReserveID stays "0" and the procedure still runs with ID
                // 0, so its own result decides the outcome.
                if (tmpTable != null && tmpTable.Rows.Count > 0)
                {
                    ReserveID = tmpTable.Rows[0]["ReserveID"].ToString();
                }


                ParameterList InputParam_AllPost = new ParameterList();
                InputParam_AllPost.addParameter("@ReserveID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt(ReserveID));
                InputParam_AllPost.addParameter("@IsSubmitCheck", SqlDbType.TinyInt, 0, 1);
                InputParam_AllPost.addParameter("@IsChek", SqlDbType.TinyInt, 0, 1);
                InputParam_AllPost.addParameter("@CheckOpinion", SqlDbType.VarChar, 1000, "");
                InputParam_AllPost.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                // Cleared so that the first cell parsed below belongs to the procedure result.
                tmpTable = new DataTable();
                rc = DataSource.RunProc("Sales_Reserve_SubmitCheck", InputParam_AllPost, tmpTable);
                if (tmpTable != null && tmpTable.Rows.Count > 0)
                {
                    string tmpCode = tmpTable.Rows[0][0].ToString();
                    if (tmpCode.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(tmpCode.Split('|')[0]);
                        rc.Summary = tmpCode.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception becomes -999, which every caller treats as blocking because it is
                // negative.
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
            }
            return rc;
        }
        #endregion
    }
}
