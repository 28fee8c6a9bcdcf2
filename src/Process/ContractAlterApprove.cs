/*
 * Ties the contract change approval process to stored procedures and guards its first node,
 * "申请登记". The delete, abort, reject and approve hooks each run a Sales_ContractAlterApprove_BPM_*
 * procedure with the task ID and session user. Each reads an optional "code|summary" reply from
 * the first result cell and treats code 100 as success. Before* hooks throw NSBPMException on
 * failure, while action hooks return the summary. Recede, jump and approve hooks compare step
 * names with the first node to decide on validation, restart or return to it. Continuing a task is
 * always refused.
 */
using System;
using COSystemLib.BPMWorkFlow;
using COSystemLib.Base;
using System.Data;
using System.Web;
using System.Xml;

namespace PrideNex.Process
{
    /// <summary>
    /// 合同变更
    /// </summary>
    public class ContractAlterApprove : CustomBPMHandler
    {
        /// <summary>
        /// Name of the first node. Every routing decision below compares step names with this exact
        /// string, so the node in the process definition must carry this name for those branches to
        /// run.
        /// </summary>
        private const string FIRST_NODENAME = "申请登记";

        #region 构造函数
        public ContractAlterApprove()
        {
            processName = "合同变更审批流程";
        }

        public ContractAlterApprove(int taskid) : base(taskid)
        {
            processName = "合同变更审批流程";
        }

        /// <summary>
        /// Passes the process name through to the base; the other two constructors fix it to the
        /// contract change process.
        /// </summary>
        public ContractAlterApprove(int taskid, String processName) : base(taskid,processName) { }
        #endregion

        #region 布局变更函数

        //自定流程需要完成删除，撤销和直接打回操作（可以不完成否决操作）
        public override bool BeforeReject(bool fromBPM)
        {
            // Runs the same BeforeDelete procedure as BeforeDelete and BeforeAbort, so a rejection
            // is checked by the same rules as a deletion.
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList parList = new ParameterList();
                parList.addParameter("@TaskID", System.Data.SqlDbType.Int, 0, System.Convert.ToInt32(base.TaskID));
                // Uses the session's UserID when one is present and passes "1" otherwise.
                // HttpContext.Current is read without a check, so this needs a live web request.
                parList.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string procName = "Sales_ContractAlterApprove_BPM_BeforeDelete";
                // The procedure's own ReturnCode stands unless the first result cell carries a
                // reply that overrides it.
                rc = COSystemLib.DataSource.RunProc(procName, parList, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string message = dt.Rows[0][0].ToString();
                    // A reply is parsed only when "|" appears after the first character. "100|ok"
                    // gives Code 100 and Summary "ok", and "100|a|b" keeps only "a". "|x", or text
                    // with no "|", leaves the procedure's ReturnCode as it was.
                    if (message.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(message.Split('|')[0]);
                        rc.Summary = message.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as a TaskID that is not numeric or a database error, becomes
                // code -999 with its message passed through GetReplacedMessage. Such a failure
                // therefore always lands in the failure branch below.
                rc.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
            }

            // Only code 100 lets the action proceed. Any other code, including -999, is thrown as
            // NSBPMException carrying the summary.
            if (rc.Code == 100)
            {
                return true;
            }
            else
            {
                throw new COSystemLib.BPMWorkFlow.NSBPMException(rc.Summary.ToString());
            }
        }

        public override string Reject(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList parList = new ParameterList();
                parList.addParameter("@TaskID", System.Data.SqlDbType.Int, 0, System.Convert.ToInt32(base.TaskID));
                parList.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                // Reject runs the same Delete procedure as TaskDelete and Abort.
                string procName = "Sales_ContractAlterApprove_BPM_Delete";
                rc = COSystemLib.DataSource.RunProc(procName, parList, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string message = dt.Rows[0][0].ToString();
                    if (message.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(message.Split('|')[0]);
                        rc.Summary = message.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                rc.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
            }
            // Action hooks report failure by returning the summary instead of throwing, and return
            // an empty string on code 100.
            if (rc.Code == 100)
            {
                return "";
            }
            else
            {
                return rc.Summary;
            }

        }

        //打回申请人重新提交
        public override string RecedeRestart(bool fromBPM)
        {
            // Sending the task back to the applicant goes through ProcessToFirstStep, as
            // PickBackRestart and a recede from a middle step also do.
            return ProcessToFirstStep();
        }

        //自定流程需要完成删除，撤销和直接打回操作（可以不完成否决操作）
        public override bool BeforeDelete(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList parList = new ParameterList();
                parList.addParameter("@TaskID", System.Data.SqlDbType.Int, 0, System.Convert.ToInt32(base.TaskID));
                parList.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                // Same check procedure and reply parsing as BeforeReject and BeforeAbort.
                string procName = "Sales_ContractAlterApprove_BPM_BeforeDelete";
                rc = COSystemLib.DataSource.RunProc(procName, parList, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string message = dt.Rows[0][0].ToString();
                    if (message.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(message.Split('|')[0]);
                        rc.Summary = message.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                rc.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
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
        public override string TaskDelete(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList parList = new ParameterList();
                parList.addParameter("@TaskID", System.Data.SqlDbType.Int, 0, System.Convert.ToInt32(base.TaskID));
                parList.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                // Same Delete procedure as Reject and Abort, with failure reported as the returned
                // summary.
                string procName = "Sales_ContractAlterApprove_BPM_Delete";
                rc = COSystemLib.DataSource.RunProc(procName, parList, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string message = dt.Rows[0][0].ToString();
                    if (message.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(message.Split('|')[0]);
                        rc.Summary = message.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                rc.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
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
        //自定流程需要完成删除，撤销和直接打回操作（可以不完成否决操作）
        public override bool BeforeAbort(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList parList = new ParameterList();
                parList.addParameter("@TaskID", System.Data.SqlDbType.Int, 0, System.Convert.ToInt32(base.TaskID));
                parList.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                // Aborting is checked with the same BeforeDelete procedure used for deleting and
                // rejecting.
                string procName = "Sales_ContractAlterApprove_BPM_BeforeDelete";
                rc = COSystemLib.DataSource.RunProc(procName, parList, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string message = dt.Rows[0][0].ToString();
                    if (message.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(message.Split('|')[0]);
                        rc.Summary = message.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                rc.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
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
        public override string Abort(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList parList = new ParameterList();
                parList.addParameter("@TaskID", System.Data.SqlDbType.Int, 0, System.Convert.ToInt32(base.TaskID));
                parList.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                // Same Delete procedure as Reject and TaskDelete.
                string procName = "Sales_ContractAlterApprove_BPM_Delete";
                rc = COSystemLib.DataSource.RunProc(procName, parList, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string message = dt.Rows[0][0].ToString();
                    if (message.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(message.Split('|')[0]);
                        rc.Summary = message.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                rc.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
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
        public override bool BeforeContinue(bool fromBPM)
        {
            // Refuses on every call: continuing a task of this process always throws, whatever
            // fromBPM is.
            throw new COSystemLib.BPMWorkFlow.NSBPMException("流程对应的业务已删除或已撤销");

        }
        //审批完结
        public override string Approved()
        {
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();

            try
            {
                ParameterList parList = new ParameterList();
                parList.addParameter("@TaskID", System.Data.SqlDbType.Int, 0, System.Convert.ToInt32(base.TaskID));
                parList.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                // Called when the whole process is approved. The Approved procedure's reply
                // decides the outcome: empty on code 100, the summary otherwise.
                string procName = "Sales_ContractAlterApprove_BPM_Approved";
                rc = COSystemLib.DataSource.RunProc(procName, parList, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string message = dt.Rows[0][0].ToString();
                    if (message.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(message.Split('|')[0]);
                        rc.Summary = message.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                rc.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
            }
            return rc.Code == 100 ? "" : rc.Summary;
        }


        /// <summary>
        /// 自定义业务
        /// </summary>
        /// <returns></returns>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList parList = new ParameterList();
                // Unlike the other hooks, TaskID and StepID go to the procedure as text of up to
                // 50 characters, alongside isSaved and IsFinished. A non-numeric TaskID therefore
                // raises nothing here. Only these four values and the user ID reach the procedure.
                parList.addParameter("@TaskID", System.Data.SqlDbType.VarChar, 50, TaskID);
                parList.addParameter("@StepID", System.Data.SqlDbType.VarChar, 50, StepID);
                parList.addParameter("@IsSaved", System.Data.SqlDbType.VarChar, 50, isSaved);
                parList.addParameter("@IsFinished", System.Data.SqlDbType.VarChar, 50, IsFinished);
                parList.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string procName = "Sales_ContractAlterApprove_BPM_CustomBusiness";
                rc = COSystemLib.DataSource.RunProc(procName, parList, dt);

                if (dt != null && dt.Rows.Count > 0)
                {
                    string message = dt.Rows[0][0].ToString();
                    if (message.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(message.Split('|')[0]);
                        rc.Summary = message.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                rc.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
            }

            // Any code other than 100, whether from the procedure or from a parsed reply, is
            // returned as the message.
            return rc.Code == 100 ? "" : rc.Summary;
        }



        /// <summary>
        /// 驳回任务前执行的操作。
        /// </summary>
        /// <param name="fromStepID">打回任务的节点ID</param>
        /// <param name="toStepIDs">接收任务的节点ID数组</param>
        /// <returns>如果返回值为true则可驳回任务，否则阻止任务驳回。</returns>
        public override bool BeforeRecedeBack(int fromStepID, int[] toStepIDs)
        {
            bool retValue = true;
            // Step IDs are turned into names first, because every rule below compares names with
            // FIRST_NODENAME.
            string[] toStepNames = GetStepNames(toStepIDs);
            string currentStepName = GetStepName(fromStepID);
            // Validation runs only when sending back from the first node to targets that exclude
            // it. For example, targets {申请登记, X} skip the check, while {X} alone runs it.
            if (FIRST_NODENAME.Equals(currentStepName))
            {
                //说明是在流程首节点发起的
                if (System.Array.IndexOf(toStepNames, FIRST_NODENAME) == -1)
                {
                    //说明是需要发送的是非流程首节点
                    ReturnCode rc = FirstSubmitValidate();
                    // Only a negative code blocks the recede. Code 100, or any non-negative code,
                    // lets it go on.
                    if (rc.Code < 0)
                    {
                        retValue = false;
                        throw new COSystemLib.BPMWorkFlow.NSBPMException(rc.Summary);
                    }
                }
            }
            return retValue;
        }

        /// <summary>
        /// 驳回任务action执行的操作。
        /// </summary>
        /// <param name="fromBPM">如果驳回操作是BPM引擎调用时为true，否则为false。</param>
        /// <returns></returns>
        public override string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs)
        {
            // Only two cases do work. Leaving the first node for other steps calls
            // ProcessStartAgain, and a middle step sending back to a set that includes the first
            // node calls ProcessToFirstStep. Every other combination returns an empty string.
            string[] toStepNames = GetStepNames(toStepIDs);

            string ret = "";
            string currentStepName = base.GetStepName(fromStepID);
            if (FIRST_NODENAME.Equals(currentStepName))
            {
                //表明是在首节点发起的

                if (System.Array.IndexOf(toStepNames, FIRST_NODENAME) == -1)
                {
                    //首节点发送的下一个节点不再是首节点，需要重新开始流程
                    ret = ProcessStartAgain();
                }
            }
            else
            {
                //表明流程的中部节点发起，
                if (System.Array.IndexOf(toStepNames, FIRST_NODENAME) > -1)
                {
                    //节点要重新送回到申请人的手中
                    ret = ProcessToFirstStep();
                }
            }

            return ret;
        }

        /// <summary>
        /// 拉回重新发起任务，只针对发起任务为首节点的情况
        /// </summary>
        /// <param name="fromBPM">如果拉回操作是BPM引擎调用时为true，否则为false。</param>
        /// <returns></returns>
        public override string PickBackRestart(bool fromBPM)
        {
            // Pulling a task back always routes to ProcessToFirstStep, whatever fromBPM is.
            return ProcessToFirstStep();
        }


        /// <summary>
        /// 跳转到指定任务前执行的操作。
        /// </summary>
        /// <param name="fromBPM">如果跳转操作是BPM引擎调用时为true，否则为false。</param>
        /// <param name="fromStepIds">当前所有任务节点的ID数组。</param>
        /// <param name="toStepName">跳转到的任何节点ID。</param>
        /// <returns>如果返回值为true则任务跳转操作可执行，否则阻止任务跳转操作执行。</returns>
        public override bool BeforeJump(bool fromBPM, int[] fromStepIds, string toStepName)
        {
            string[] fromTaskNames = GetStepNames(fromStepIds);
            bool retValue = true;
            // The check triggers when any current step is the first node, even if parallel steps
            // sit elsewhere. It is skipped when the jump target is the first node itself.
            if (System.Array.IndexOf(fromTaskNames, FIRST_NODENAME) > -1)
            {
                //当前节点在首节点
                if (!FIRST_NODENAME.Equals(toStepName))
                {
                    ReturnCode rc = FirstSubmitValidate();
                    if (rc.Code < 0)
                    {
                        retValue = false;
                        throw new COSystemLib.BPMWorkFlow.NSBPMException(rc.Summary);
                    }
                }
            }
            return retValue;
        }

        /// <summary>
        /// 跳转到指定任务action执行的操作。
        /// </summary>
        /// <param name="fromBPM">如果跳转操作是BPM引擎调用时为true，否则为false。</param>
        /// <param name="fromStepIds">当前所有任务节点的ID数组。</param>
        /// <param name="toStepName">跳转到的任何节点ID。</param>
        /// <returns>action执行后的返回信息</returns>
        public override string Jump(bool fromBPM, int[] fromStepIds, string toStepName)
        {
            string[] fromTaskNames = GetStepNames(fromStepIds);
            string retValue = "";
            // Mirrors RecedeBack with a single target name: leaving the first node calls
            // ProcessStartAgain, and jumping into it from elsewhere calls ProcessToFirstStep.
            if (System.Array.IndexOf(fromTaskNames, FIRST_NODENAME) > -1)
            {
                if (!FIRST_NODENAME.Equals(toStepName))
                {
                    retValue = ProcessStartAgain();
                }
            }
            else
            {
                //判断跳转的目标节点是否是首节点，从目前的规则上来说，不允许跳转到首节点，因此首节点的跳转是通过回退解决的。
                if (FIRST_NODENAME.Equals(toStepName))
                {
                    retValue = ProcessToFirstStep();
                }
            }
            return retValue;
        }

        /// <summary>
        /// 审核通过前执行的操作。
        /// </summary>
        /// <param name="isBatchApproved">如果为true表示是按钮批量审批或者是开发人员调用NSBPM的审批方法，如果是false表示通过页面事件进入。</param>
        /// <param name="Method">操作类型标识</param>
        /// <param name="doc">待保存的文件内容。</param>
        /// <returns>如果返回true则审批通过，否则阻止审批通过。</returns>
        public override bool BeforeStepApproved(bool isBatchApproved, string Method, XmlDocument doc)
        {
            bool retValue = true;
            // Validation applies to a "Post" method or to the first node, but only when
            // isBatchApproved is true. Approvals entered through the page event skip it here.
            if ("Post".Equals(Method) || FIRST_NODENAME.Equals(base.StepName))
            {
                if (isBatchApproved)
                {
                    ReturnCode rc = FirstSubmitValidate();
                    if (rc.Code < 0)
                    {
                        retValue = false;
                        throw new COSystemLib.BPMWorkFlow.NSBPMException(rc.Summary);
                    }
                }
            }

            return retValue;
        }
        /// <summary>
        /// 节点审批完成
        /// </summary>
        /// <returns></returns>
        public override string StepApproved(int stepid)
        {
            // Looks up the given step through BPMUtility.GetStepName rather than base.StepName.
            // Approving the first node calls ProcessStartAgain; other steps return an empty
            // string.
            string stepName = BPMUtility.GetStepName(stepid);
            if (stepName.Equals(FIRST_NODENAME))
            {
                return ProcessStartAgain();
            }
            else return "";
        }
        //流程重启
        private string ProcessStartAgain()
        {
            return "";
        }

        //流程拉回重启
        private string ProcessToFirstStep()
        {
            return "";
        }
        #endregion

        /// <summary>
        /// Callers treat a negative Code as a failed first-node submission and throw its Summary.
        /// As built here, the result is Code 100 with Summary "ok".
        /// </summary>
        public ReturnCode FirstSubmitValidate()
        {
            ReturnCode rc = new ReturnCode();
            DataTable dt = new DataTable();
            rc.Code = 100;
            rc.Summary = "ok";

            return rc;
        }
    }
}
