/*
 * Connects the workflow engine's lifecycle events for one approval process to database updates on
 * the Sales_SmallReserve tables, keyed by the task id. The Before* hooks either return true or
 * throw NSBPMException to stop the event. The action hooks return "" on success and a message
 * otherwise. Most stored-procedure calls share one convention: the first cell of the first result
 * row holds "code|summary", Code 100 means success, and any exception becomes Code -999. The
 * step-movement hooks compare step names with FIRST_NODENAME. Leaving the first step runs
 * FirstSubmitValidate beforehand and ProcessStartAgain afterwards, while arriving back at it runs
 * ProcessToFirstStep.
 */
using System;
using System.Xml;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Newtonsoft.Json;
using COSystemLib;
using COSystemLib.BPMWorkFlow;
using COSystemLib.Base;

namespace PrideNex.Process
{
    /// <summary>
    /// 小订审批流程
    /// </summary>
    public class SmallReserveApprove :CustomBPMHandler
    {
        /// <summary>
        /// 第一个节点的名称(如果修改了第一步的名称,此处需要相应修改)
        /// </summary>
        private const string FIRST_NODENAME = "提交审核";

        /// <summary>
        /// 小订审批流程
        /// </summary>
        public SmallReserveApprove()
        {
            // Set after the base constructor has run, so a handler built this way carries this
            // fixed process name; the two-argument constructor instead takes its name from the
            // caller through base(taskid, processName).
            base.processName = "认筹审批流程";
        }

        /// <summary>
        /// 小订审批流程
        /// </summary>
        /// <param name="taskid"></param>
        public SmallReserveApprove(int taskid)
            : base(taskid)
        {
            // Assigned after base(taskid) has run, so the fixed name is what the handler holds
            // once construction finishes.
            base.processName = "认筹审批流程";
        }

        /// <summary>
        /// 小订审批流程
        /// </summary>
        /// <param name="taskid"></param>
        /// <param name="processName"></param>
        public SmallReserveApprove(int taskid, string processName)
            : base(taskid, processName)
        {
          
        }

  
        /// <summary>
        /// 驳回/打回之前触发的业务(用返回与抛出异常两种方式来表明此业务的成功或失败)
        /// </summary>
        /// <param name="fromBPM">是否来自BPM控件的驳回/打回</param>
        public override bool BeforeReject(bool fromBPM)
        {
            //返回False或抛出异常都会阻止驳回与打回的执行。

            DataTable dt = new DataTable();
            // Starts as a fresh ReturnCode; if no later step assigns it, its default Code decides
            // the outcome at the check after the catch.
            ReturnCode ret = new ReturnCode();
            try
            {
                //判断是否存在小订ID
                string sql = "select SmallReserveID from Sales_SmallReserveApprove where TaskID = " + TaskID.ToString() + " ";
                // Looks up the reservation linked to this workflow task; if several rows match,
                // only the first is used.
                DataSource.Query(sql, null, dt);
                string SmallReserveID = "0";
                if (dt != null && dt.Rows.Count > 0)
                {
                    SmallReserveID = dt.Rows[0]["SmallReserveID"].ToString();
                }
                else
                {
                    // Thrown inside the try, so the catch below turns it into Code -999, and the
                    // method then rethrows it as a new NSBPMException carrying the
                    // GetReplacedMessage text.
                    throw new NSBPMException("当前流程不存在");
                }

                ParameterList paraList = new ParameterList(); ;
                // CNullToInt converts the fetched id text to a number for the BigInt parameter.
                paraList.addParameter("@SmallReserveID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt(SmallReserveID));
                // Fixed flag values for Sales_SmallReserve_SubmitCheck. Reject sends the same
                // IsSubmitCheck but IsChek 0 and a fixed opinion, while FirstSubmitValidate sends
                // IsSubmitCheck 1.
                paraList.addParameter("@IsSubmitCheck", SqlDbType.TinyInt, 0, 4);
                paraList.addParameter("@IsChek", SqlDbType.TinyInt, 0, 1);
                paraList.addParameter("@CheckOpinion", SqlDbType.VarChar, 1000, "");
                // Falls back to user id "1" when the session has no UserID. HttpContext.Current
                // must exist, otherwise this access throws and the catch below records Code -999.
                paraList.addParameter("@UserID", SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");
                // A fresh table, so the procedure's result is not mixed with the rows of the
                // lookup query.
                dt = new DataTable();
                ret = DataSource.RunProc("Sales_SmallReserve_SubmitCheck", paraList, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string temp = dt.Rows[0][0].ToString();
                    // Parses the "code|summary" row. For example, "100|OK" gives Code 100 and
                    // Summary "OK", and "-1|a|b" gives Code -1 and Summary "a". A pipe at index 0,
                    // or no pipe at all, leaves ret as RunProc returned it.
                    if (temp.IndexOf("|") > 0)
                    {
                        ret.Code = PublicFuction.CNullToInt(temp.Split('|')[0]);
                        ret.Summary = temp.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including the missing-row exception above, becomes Code -999 with
                // its message passed through GetReplacedMessage.
                ret.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                ret.Code = -999;
            }

            // Only Code 100 lets the rejection proceed; every other code, -999 included, stops it
            // by throwing.
            if (ret.Code == 100)
                return true;
            else
            {
                throw new NSBPMException(ret.Summary.ToString());
            }
        }


        /// <summary>
        /// 小订驳回
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string Reject(bool fromBPM)
        {
            // Uses the same lookup and procedure as BeforeReject, but reports failures as returned
            // text instead of throwing; an empty string means success.
            DataTable dt = new DataTable();
            ReturnCode ret = new ReturnCode();
            try
            {
                //判断是否存在小订ID
                string sql = "select SmallReserveID from Sales_SmallReserveApprove where TaskID = " + TaskID.ToString() + " ";
                DataSource.Query(sql, null, dt);
                string SmallReserveID = "0";
                if (dt != null && dt.Rows.Count > 0)
                {
                    SmallReserveID = dt.Rows[0]["SmallReserveID"].ToString();
                }
                else
                {
                    // Returns before any procedure call, so nothing is updated when the task has
                    // no linked reservation row.
                    return "当前流程不存在";
                }

                ParameterList paraList = new ParameterList(); ;
                paraList.addParameter("@SmallReserveID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt(SmallReserveID));
                paraList.addParameter("@IsSubmitCheck", SqlDbType.TinyInt, 0, 4);
                // IsChek 0 and the fixed opinion set this call apart from the check in
                // BeforeReject, which sends 1 and an empty opinion.
                paraList.addParameter("@IsChek", SqlDbType.TinyInt, 0, 0);
                paraList.addParameter("@CheckOpinion", SqlDbType.VarChar, 1000, "小订审批流程被拒绝");
                paraList.addParameter("@UserID", SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");
                dt = new DataTable();
                ret = DataSource.RunProc("Sales_SmallReserve_SubmitCheck", paraList, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string temp = dt.Rows[0][0].ToString();
                    if (temp.IndexOf("|") > 0)
                    {
                        ret.Code = PublicFuction.CNullToInt(temp.Split('|')[0]);
                        ret.Summary = temp.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                ret.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                ret.Code = -999;
            }

            // "" tells the engine the step succeeded. Otherwise Summary is returned, holding
            // either the procedure's text or the exception text set by the catch.
            if (ret.Code == 100)
                return "";
            else
                return ret.Summary;
        }


        /// <summary>
        /// 驳回后重新启动
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string RecedeRestart(bool fromBPM)
        {
            // A restart after rejection resets the reservation in the same way as a send-back to
            // the first step.
            return ProcessToFirstStep();
        }


        /// <summary>
        /// 删除流程任务之前触发的业务(用返回与抛出异常两种方式来表明此业务的成功或失败)
        /// </summary>
        /// <param name="fromBPM">是否来自BPM控件的流程任务删除</param>
        public override bool BeforeDelete(bool fromBPM)
        {
            //返回False或抛出异常都会阻止流程任务删除的执行。

            DataTable dt = new DataTable();
            // Unlike the reject hooks, this passes TaskID straight to the procedure instead of
            // looking up the reservation id first.
            ReturnCode ret = new ReturnCode();
            try
            {
                ParameterList paraList = new ParameterList(); ;
                // Convert.ToInt32 throws on a TaskID that does not fit an int; the catch below
                // records that, so the deletion is stopped.
                paraList.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                paraList.addParameter("@UserID", SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");
                string procName = "Sales_SmallReserveApprove_BPM_BeforeDelete";
                ret = DataSource.RunProc(procName, paraList, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string temp = dt.Rows[0][0].ToString();
                    if (temp.IndexOf("|") > 0)
                    {
                        ret.Code = PublicFuction.CNullToInt(temp.Split('|')[0]);
                        ret.Summary = temp.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                ret.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                ret.Code = -999;
            }

            // Code 100 allows the delete; anything else throws NSBPMException, which stops the
            // deletion.
            if (ret.Code == 100)
                return true;
            else
            {
                throw new NSBPMException(ret.Summary.ToString());
            }
        }


        /// <summary>
        /// 任务删除时触发的业务（一个删除一个串联审批的任务）
        /// </summary>
        /// <returns></returns>
        public override string TaskDelete(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode ret = new ReturnCode();
            try
            {
                ParameterList paraList = new ParameterList(); ;
                paraList.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                paraList.addParameter("@UserID", SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");
                // Runs once the deletion is allowed. The "_BeforeDelete" procedure did the
                // checking, and this procedure carries out the delete-side work.
                string procName = "Sales_SmallReserveApprove_BPM_Delete";
                ret = DataSource.RunProc(procName, paraList, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string temp = dt.Rows[0][0].ToString();
                    if (temp.IndexOf("|") > 0)
                    {
                        ret.Code = PublicFuction.CNullToInt(temp.Split('|')[0]);
                        ret.Summary = temp.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                ret.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                ret.Code = -999;
            }

            if (ret.Code == 100)
                return "";
            else
                return ret.Summary;
        }


        /// <summary>
        /// 流程被取消之前触发的业务（用返回与抛出异常两种方式来表明此业务的成功或失败）
        /// </summary>
        /// <param name="fromBPM">是否来自BPM控件的流程被取消事件，如果来自BPM控件，HttpContext.Current<>null</param>
        public override bool BeforeAbort(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode ret = new ReturnCode();
            try
            {
                ParameterList paraList = new ParameterList(); ;
                paraList.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                paraList.addParameter("@UserID", SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");
                // Abort reuses the delete pre-check procedure, so a task that may not be deleted
                // may not be aborted either.
                string procName = "Sales_SmallReserveApprove_BPM_BeforeDelete";
                ret = DataSource.RunProc(procName, paraList, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string temp = dt.Rows[0][0].ToString();
                    if (temp.IndexOf("|") > 0)
                    {
                        ret.Code = PublicFuction.CNullToInt(temp.Split('|')[0]);
                        ret.Summary = temp.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                ret.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                ret.Code = -999;
            }

            if (ret.Code == 100)
                return true;
            else
            {
                throw new NSBPMException(ret.Summary.ToString());
            }
        }


        /// <summary>
        /// 流程被取消时触发的业务
        /// </summary>
        /// <returns></returns>
        public override string Abort(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode ret = new ReturnCode();
            try
            {
                ParameterList paraList = new ParameterList(); ;
                paraList.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                paraList.addParameter("@UserID", SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");
                // Cancelling runs the same procedure as TaskDelete, so both events apply the same
                // database work to the reservation.
                string procName = "Sales_SmallReserveApprove_BPM_Delete";
                ret = DataSource.RunProc(procName, paraList, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string temp = dt.Rows[0][0].ToString();
                    if (temp.IndexOf("|") > 0)
                    {
                        ret.Code = PublicFuction.CNullToInt(temp.Split('|')[0]);
                        ret.Summary = temp.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                ret.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                ret.Code = -999;
            }

            if (ret.Code == 100)
                return "";
            else
                return ret.Summary;
        }


        /// <summary>
        /// 流程被重填之前触发的业务（用返回与抛出异常两种方式来表明此业务的成功或失败）
        /// </summary>
        /// <param name="fromBPM">是否来自BPM控件的流程被重填事件，如果来自BPM控件，HttpContext.Current<>null</param>
        public override bool BeforeContinue(bool fromBPM)
        {
            //用抛异常的方式来阻止流程被重填
            throw new NSBPMException("流程对应的业务已删除或已撤销");
        }


        /// <summary>
        /// Runs when the whole workflow is approved. It returns "" on Code 100 and otherwise the
        /// message, using the same result parsing and -999 mapping as the other hooks.
        /// </summary>
        public override string Approved()
        {
            DataTable dt = new DataTable();
            ReturnCode ret = new ReturnCode();
            try
            {
                ParameterList paraList = new ParameterList(); ;
                paraList.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                paraList.addParameter("@UserID", SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");
                string procName = "Sales_SmallReserveApprove_BPM_Approved";
                ret = DataSource.RunProc(procName, paraList, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string temp = dt.Rows[0][0].ToString();
                    if (temp.IndexOf("|") > 0)
                    {
                        ret.Code = PublicFuction.CNullToInt(temp.Split('|')[0]);
                        ret.Summary = temp.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                ret.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                ret.Code = -999;
            }
            if (ret.Code == 100)
                return "";
            else
                return ret.Summary;
        }


        /// <summary>
        /// DoCustomBusines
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
            DataTable dt = new DataTable();
            ReturnCode ret = new ReturnCode();
            try
            {
                ParameterList paraList = new ParameterList(); ;
                // These are the method's own TaskID and StepID parameters, which hide the
                // inherited TaskID property. They go to the procedure as text of up to 50
                // characters, exactly as the engine passed them.
                paraList.addParameter("@TaskID", SqlDbType.VarChar, 50, TaskID);
                paraList.addParameter("@StepID", SqlDbType.VarChar, 50, StepID);
                paraList.addParameter("@IsSaved", SqlDbType.VarChar, 50, isSaved);
                paraList.addParameter("@IsFinished", SqlDbType.VarChar, 50, IsFinished);
                paraList.addParameter("@UserID", SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");
                string procName = "Sales_SmallReserveApprove_BPM_CustomBusiness";
                ret = DataSource.RunProc(procName, paraList, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string temp = dt.Rows[0][0].ToString();
                    if (temp.IndexOf("|") > 0)
                    {
                        ret.Code = PublicFuction.CNullToInt(temp.Split('|')[0]);
                        ret.Summary = temp.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                ret.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                ret.Code = -999;
            }
            if (ret.Code == 100)
                return "";
            else
                return ret.Summary;
        }

        /// <summary>
        /// Stops a send-back only when it leaves the first step for steps that do not include it,
        /// and FirstSubmitValidate then returns a negative code. Codes of 0 and above pass, not
        /// only 100.
        /// </summary>
        public override bool BeforeRecedeBack(int fromStepID, int[] toStepIDs)
        {
            bool result = true;

            // Step ids are turned into names because the first step is recognized by
            // FIRST_NODENAME, not by its id.
            string[] toStepNameArray = GetStepNames(toStepIDs);
            string fromStepName = GetStepName(fromStepID); //从哪里退回

            if (FIRST_NODENAME.Equals(fromStepName))
            {
                //未退回至第一步
                if (Array.IndexOf<string>(toStepNameArray, FIRST_NODENAME) == -1)
                {
                    // For example, sending back from the first step to steps whose names differ
                    // from it triggers validation, while a target list that contains the first
                    // step skips it.
                    ReturnCode ret = FirstSubmitValidate();
                    if (ret.Code < 0)
                    {
                        result = false;
                        throw new NSBPMException(ret.Summary);
                    }
                }
            }

            return result;
            //返回False或抛出异常都会阻止退回的执行。
        }


        /// <summary>
        /// 退回时对应的自定义操作
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <param name="fromStepID">从哪一步退回</param>
        /// <param name="toStepIDs">退回到的步骤</param>
        /// <returns></returns>
        public override string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs)
        {
            // The branches work as follows. Going from the first step to other steps sets
            // IsSubmitCheck to 1 through ProcessStartAgain. Going from a later step to a set that
            // includes the first step resets the reservation through ProcessToFirstStep. Any other
            // combination changes nothing and returns "".
            string[] toStepNameArray = GetStepNames(toStepIDs);

            string result = "";
            String fromStepName = GetStepName(fromStepID); //从哪里退

            if (FIRST_NODENAME.Equals(fromStepName))
            {
                if (Array.IndexOf<string>(toStepNameArray, FIRST_NODENAME) == -1)    //未退回至第一步
                {
                    // Pairs with BeforeRecedeBack: the same condition that ran the validation now
                    // marks the reservation as submitted.
                    result = ProcessStartAgain();
                }
            }
            else
            {
                if (Array.IndexOf<string>(toStepNameArray, FIRST_NODENAME) > -1)    //退回至第一步
                {
                    result = ProcessToFirstStep();
                }
            }

            return result;
        }

        /// <summary>
        /// 回退操作时对应的自定义操作
        /// </summary>
        /// <returns></returns>
        public override string PickBackRestart(bool fromBPM)
        {
            // Picking back also resets the reservation to its first-step state.
            return ProcessToFirstStep();
        }


        #region 跳转事件
        /// <summary>
        /// Works like BeforeRecedeBack but for jumps, which have several source steps and one
        /// target name. Validation runs when any source is the first step and the target is not.
        /// </summary>
        public override bool BeforeJump(bool fromBPM, int[] fromStepIds, string toStepName)
        {
            string[] fromStepNameArray = GetStepNames(fromStepIds);

            bool result = true;
            if (Array.IndexOf<string>(fromStepNameArray, FIRST_NODENAME) > -1)
            {
                if (!FIRST_NODENAME.Equals(toStepName))
                {
                    ReturnCode ret = FirstSubmitValidate();
                    if (ret.Code < 0)
                    {
                        result = false;
                        throw new NSBPMException(ret.Summary);
                    }
                }
            }
            return result;
        }


        /// <summary>
        /// 跳转时对应的自定义操作
        /// </summary>
        /// <param name="toStepName"></param>
        /// <returns></returns>
        public override string Jump(bool fromBPM, int[] fromStepIds, string toStepName)
        {
            string[] fromStepNameArray = GetStepNames(fromStepIds);
            string result = "";
            // Same branching as RecedeBack, with the first step looked for among the sources and
            // compared against the single target name.
            if (Array.IndexOf<string>(fromStepNameArray, FIRST_NODENAME) > -1)
            {
                if (!FIRST_NODENAME.Equals(toStepName))
                {
                    result = ProcessStartAgain();
                }
            }
            else
            {
                if (FIRST_NODENAME.Equals(toStepName))
                {
                    result = ProcessToFirstStep();
                }
            }

            return result;
        }
        #endregion


        #region 审批事件
        /// <summary>
        /// Validation runs only for batch approvals, and only when Method is exactly "Post" (a
        /// case-sensitive match) or the current step is the first step. Single approvals always
        /// pass.
        /// </summary>
        public override bool BeforeStepApproved(bool isBatchApproved, string Method, XmlDocument doc)
        {
            bool isPost = "Post".Equals(Method);
            bool result=true;
            if (isPost || FIRST_NODENAME.Equals(this.StepName))
            {
                if (isBatchApproved)
                {
                    ReturnCode ret = FirstSubmitValidate();
                    if (ret.Code < 0)
                    {
                        result = false;
                        throw new NSBPMException(ret.Summary);
                    }
                }
            }
            return result;
        }


        /// <summary>
        /// 相应的步骤处理完时对应的自定义操作
        /// </summary>
        /// <param name="stepid"></param>
        /// <returns>step通过时对应的自定义操作</returns>
        public override string StepApproved(int stepid)
        {
            // Resolves the name of the step just finished through BPMUtility rather than reading
            // the handler's StepName.
            string stepName = BPMUtility.GetStepName(stepid);

            if (stepName.Equals(FIRST_NODENAME))
            {
                // Finishing the first step marks the reservation as submitted; finishing any other
                // step leaves it untouched.
                return ProcessStartAgain();               
            }

            return "";
        }
        #endregion

        /// <summary>
        /// 退回后重新启动
        /// </summary>
        private string ProcessStartAgain()
        {
          
            ReturnCode ret = new ReturnCode();
            try
            {
                // The SmallReserveApproveTaskID > 0 condition means rows without a positive task
                // link are never touched. If TaskID itself is 0 or negative, no row matches.
                string updateSQL = "update Sales_SmallReserve set IsSubmitCheck = 1 " 
                                 + "where SmallReserveApproveTaskID = " + TaskID.ToString() 
                                 + " and SmallReserveApproveTaskID > 0 "; //更新
                ret = DataSource.Execute(updateSQL, null);
                // On failure this returns ret.Message, not ret.Summary as the procedure-based
                // hooks do.
                if (ret.Code != 100)
                {
                    return ret.Message;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are returned as raw text, without passing through GetReplacedMessage.
                return ex.Message;
            }

            return "";
        }

        /// <summary>
        /// 回退到第一步
        /// </summary>
        /// <returns></returns>
        private string ProcessToFirstStep()
        {
            ReturnCode ret = new ReturnCode();
            try
            {
                ParameterList paraList = new ParameterList();
                // Only the user id is bound as a parameter; TaskID is placed into the statement
                // text.
                paraList.addParameter("@CheckUserID", SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");
                // Resets the review state. IsSubmitCheck becomes 3 (ProcessStartAgain sets 1), the
                // opinion is cleared, and the check date and user are stamped with the database
                // server time and the current user.
                string updateSQL = "update Sales_SmallReserve set CheckDate = GETDATE(),IsSubmitCheck = 3,CheckOpinion='' "
                                 + ",CheckUserID = @CheckUserID " 
                                 + "where SmallReserveApproveTaskID = " + TaskID.ToString() 
                                 + " and SmallReserveApproveTaskID > 0 "; //更新
                ret = DataSource.Execute(updateSQL, paraList);
                if (ret.Code != 100)
                {
                    return ret.Message;
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }

            return "";
        }

        /// <summary>
        /// 提交第一步的验证
        /// </summary>
        /// <returns></returns>
        public ReturnCode FirstSubmitValidate()
        {
            // Returns the code instead of throwing, so each caller decides what to do with it; the
            // step-movement hooks stop only on negative codes.
            ReturnCode ret = new ReturnCode();
            DataTable dt = new DataTable();
            try
            {
                //判断是否存在小订ID
                string sql = "select SmallReserveID from Sales_SmallReserveApprove where TaskID = " + TaskID.ToString() + " ";
                DataSource.Query(sql, null, dt);
                string SmallReserveID = "0";
                if (dt != null && dt.Rows.Count > 0)
                {
                    // If the task has no linked row, SmallReserveID stays "0" and the procedure is
                    // still called with id 0, whereas BeforeReject fails in that case.
                    SmallReserveID = dt.Rows[0]["SmallReserveID"].ToString();
                }

                ParameterList paraList = new ParameterList(); ;
                paraList.addParameter("@SmallReserveID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt(SmallReserveID));
                // IsSubmitCheck is 1 here and 4 in the reject hooks, while IsChek 1 and the empty
                // opinion match BeforeReject.
                paraList.addParameter("@IsSubmitCheck", SqlDbType.TinyInt, 0, 1);
                paraList.addParameter("@IsChek", SqlDbType.TinyInt, 0, 1);
                paraList.addParameter("@CheckOpinion", SqlDbType.VarChar, 1000, "");
                paraList.addParameter("@UserID", SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");
                dt = new DataTable();
                ret = DataSource.RunProc("Sales_SmallReserve_SubmitCheck", paraList, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string temp = dt.Rows[0][0].ToString();
                    if (temp.IndexOf("|") > 0)
                    {
                        ret.Code = PublicFuction.CNullToInt(temp.Split('|')[0]);
                        ret.Summary = temp.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions yield Code -999, which is negative, so each caller that checks for
                // negative codes treats a failed validation as a block.
                ret.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                ret.Code = -999;
            }
            return ret;
        }

    }
}
