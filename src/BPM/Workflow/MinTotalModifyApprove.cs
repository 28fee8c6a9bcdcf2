/*
 * Connects the 底价变更审批流程 workflow to the database. Each callback that touches the business record
 * runs a Sales_MinTotalModifyApprove_BPM_* stored procedure with the task id and the session user,
 * then turns the procedure's first result cell into a ReturnCode. The Before* hooks throw
 * NSBPMException to stop the workflow action when the code is not 100. The action hooks instead
 * return an empty string on success or the procedure's message otherwise. Routing hooks compare
 * step names with FIRST_NODENAME to decide whether to run FirstSubmitValidate, ProcessStartAgain
 * or ProcessToFirstStep.
 */
using System;
using System.Data;
using System.Web;
using System.Xml;
using COSystemLib;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;
using WyglClass;
using COSystemLib.Ado;

namespace PrideNex.Process
{
    public class MinTotalModifyApprove : COSystemLib.BPMWorkFlow.CustomBPMHandler
    {
        /// <summary>
        /// Name of the initial submission step; routing hooks compare step names against it to
        /// detect a move away from the start or back to it.
        /// </summary>
        private const string FIRST_NODENAME = "提交审核";
        public MinTotalModifyApprove()
        {
            processName = "底价变更审批流程";
        }

        public MinTotalModifyApprove(int taskid)
            : base(taskid)
        {
            processName = "底价变更审批流程";
        }

        /// <summary>
        /// Unlike the other constructors, this one does not set processName to the flow's name and
        /// leaves it to the base constructor with the given value.
        /// </summary>
        public MinTotalModifyApprove(int taskid, string processName)
            : base(taskid, processName)
        {
        }

        /// <summary>
        /// Rejection is checked with the same BeforeDelete procedure used for deleting and
        /// aborting, so all three share one precondition.
        /// </summary>
        public override bool BeforeReject(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode result = new ReturnCode();
            try
            {
                ParameterList param = new ParameterList();
                param.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                // UserID is taken from the session and falls back to "1" when none is stored; the
                // string value is passed for a BigInt parameter.
                param.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                string procName = "Sales_MinTotalModifyApprove_BPM_BeforeDelete";
                // RunProc fills dt and supplies the initial ReturnCode; a suitable row in dt
                // overrides both Code and Summary.
                result = DataSource.RunProc(procName, param, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string SpResult = dt.Rows[0][0].ToString();
                    // The first cell is read as "code|message": "100|ok" gives Code 100 and
                    // Summary "ok", and "-1|a|b" keeps only "a". A cell with no bar, or one that
                    // starts with a bar (IndexOf 0), leaves RunProc's result in place.
                    if (SpResult.IndexOf("|") > 0)
                    {
                        // CNullToInt converts the text before the bar; if it is not 100, the check
                        // below treats the result as failure.
                        result.Code = PublicFuction.CNullToInt(SpResult.Split('|')[0]);
                        result.Summary = SpResult.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a TaskID that cannot be converted, becomes Code -999
                // with a message passed through GetReplacedMessage.
                result.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                result.Code = -999;
            }

            if (result.Code == 100)
            {
                return true;
            }
            else
            {
                // Throwing, not returning false, is how this hook blocks the action and shows
                // Summary to the user.
                throw new NSBPMException(result.Summary.ToString());
            }
        }

        /// <summary>
        /// Reject, TaskDelete and Abort all run the same _Delete procedure, so each of these
        /// endings has the same effect on the record.
        /// </summary>
        public override string Reject(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode result = new ReturnCode();
            try
            {
                ParameterList param = new ParameterList();
                param.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                param.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                string procName = "Sales_MinTotalModifyApprove_BPM_Delete";
                // A non-100 code is not thrown here; its Summary is returned as the failure text
                // the workflow shows.
                result = DataSource.RunProc(procName, param, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string SpResult = dt.Rows[0][0].ToString();
                    if (SpResult.IndexOf("|") > 0)
                    {
                        result.Code = PublicFuction.CNullToInt(SpResult.Split('|')[0]);
                        result.Summary = SpResult.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                result.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                result.Code = -999;
            }

            if (result.Code == 100)
            {
                return "";
            }
            else
            {
                return result.Summary;
            }
        }

        /// <summary>
        /// Returning for re-review goes to ProcessToFirstStep, which returns an empty string, so
        /// this reports success without database work.
        /// </summary>
        public override string RecedeRestart(bool fromBPM)
        {
            return ProcessToFirstStep();
        }

        #region 流程删除
        /// <summary>
        /// Checked before deletion; a code other than 100 from the procedure throws, so the task is
        /// not deleted.
        /// </summary>
        public override bool BeforeDelete(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode result = new ReturnCode();
            try
            {
                ParameterList param = new ParameterList();
                param.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                param.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                string procName = "Sales_MinTotalModifyApprove_BPM_BeforeDelete";
                result = DataSource.RunProc(procName, param, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string SpResult = dt.Rows[0][0].ToString();
                    if (SpResult.IndexOf("|") > 0)
                    {
                        result.Code = PublicFuction.CNullToInt(SpResult.Split('|')[0]);
                        result.Summary = SpResult.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                result.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                result.Code = -999;
            }

            if (result.Code == 100)
            {
                return true;
            }
            else
            {
                throw new NSBPMException(result.Summary.ToString());
            }
        }

        /// <summary>
        /// Deletion itself uses the _Delete procedure with the same code|message parsing and the
        /// same -999 fallback on exceptions.
        /// </summary>
        public override string TaskDelete(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode result = new ReturnCode();
            try
            {
                ParameterList param = new ParameterList();
                param.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                param.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                string procName = "Sales_MinTotalModifyApprove_BPM_Delete";
                result = DataSource.RunProc(procName, param, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string SpResult = dt.Rows[0][0].ToString();
                    if (SpResult.IndexOf("|") > 0)
                    {
                        result.Code = PublicFuction.CNullToInt(SpResult.Split('|')[0]);
                        result.Summary = SpResult.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                result.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                result.Code = -999;
            }
            if (result.Code == 100)
            {
                return "";
            }
            else
            {
                return result.Summary;
            }

        }
        #endregion

        #region 流程作废
        /// <summary>
        /// Aborting has the same precondition as deleting and rejecting: the BeforeDelete procedure
        /// must report 100.
        /// </summary>
        public override bool BeforeAbort(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode result = new ReturnCode();
            try
            {
                ParameterList param = new ParameterList();
                param.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                param.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                string procName = "Sales_MinTotalModifyApprove_BPM_BeforeDelete";
                result = DataSource.RunProc(procName, param, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string SpResult = dt.Rows[0][0].ToString();
                    if (SpResult.IndexOf("|") > 0)
                    {
                        result.Code = PublicFuction.CNullToInt(SpResult.Split('|')[0]);
                        result.Summary = SpResult.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                result.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                result.Code = -999;
            }

            if (result.Code == 100)
            {
                return true;
            }
            else
            {
                throw new NSBPMException(result.Summary.ToString());
            }
        }

        /// <summary>
        /// Aborting runs the same _Delete procedure as Reject and TaskDelete.
        /// </summary>
        public override string Abort(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode result = new ReturnCode();
            try
            {
                ParameterList param = new ParameterList();
                param.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                param.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                string procName = "Sales_MinTotalModifyApprove_BPM_Delete";
                result = DataSource.RunProc(procName, param, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string SpResult = dt.Rows[0][0].ToString();
                    if (SpResult.IndexOf("|") > 0)
                    {
                        result.Code = PublicFuction.CNullToInt(SpResult.Split('|')[0]);
                        result.Summary = SpResult.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                result.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                result.Code = -999;
            }
            if (result.Code == 100)
            {
                return "";
            }
            else
            {
                return result.Summary;
            }
        }

        /// <summary>
        /// Continuing a task of this flow is always refused, with a message saying that its
        /// business record was deleted or revoked.
        /// </summary>
        public override bool BeforeContinue(bool fromBPM)
        {
            throw new NSBPMException("流程对应的业务已删除或已撤销");
        }
        #endregion

        #region 流程审批
        /// <summary>
        /// Final approval leaves the whole decision to the _Approved procedure; its message is
        /// returned whenever it does not report 100.
        /// </summary>
        public override string Approved()
        {
            DataTable dt = new DataTable();
            ReturnCode result = new ReturnCode();
            try
            {
                ParameterList param = new ParameterList();
                param.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                param.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                string procName = "Sales_MinTotalModifyApprove_BPM_Approved";
                result = DataSource.RunProc(procName, param, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string SpResult = dt.Rows[0][0].ToString();
                    if (SpResult.IndexOf("|") > 0)
                    {
                        result.Code = PublicFuction.CNullToInt(SpResult.Split('|')[0]);
                        result.Summary = SpResult.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                result.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                result.Code = -999;
            }
            if (result.Code == 100)
            {
                return "";
            }
            else
            {
                return result.Summary;
            }
        }
        #endregion


        #region 业务处理
        /// <summary>
        /// Unlike the other hooks, this one passes TaskID, StepID, IsSaved and IsFinished as text,
        /// so the procedure decides what happens at each step and on completion.
        /// </summary>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            DataTable dt = new DataTable();
            ReturnCode result = new ReturnCode();
            try
            {
                ParameterList param = new ParameterList();
                param.addParameter("@TaskID", SqlDbType.VarChar, 50, TaskID);
                param.addParameter("@StepID", SqlDbType.VarChar, 50, StepID);
                param.addParameter("@IsSaved", SqlDbType.VarChar, 50, isSaved);
                param.addParameter("@IsFinished", SqlDbType.VarChar, 50, IsFinished);
                param.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                string procName = "Sales_MinTotalModifyApprove_BPM_CustomBusiness";
                result = DataSource.RunProc(procName, param, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string SpResult = dt.Rows[0][0].ToString();
                    if (SpResult.IndexOf("|") > 0)
                    {
                        result.Code = PublicFuction.CNullToInt(SpResult.Split('|')[0]);
                        result.Summary = SpResult.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                result.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                result.Code = -999;
            }
            if (result.Code == 100)
            {
                return "";
            }
            else
            {
                return result.Summary;
            }
        }
        #endregion

        #region 审批、提交
        public override bool BeforeRecedeBack(int fromStepID, int[] toStepIDs)
        {
            bool blResult = true;
            // Step ids are resolved to names because every routing decision compares names with
            // FIRST_NODENAME.
            string[] toStepNames = GetStepNames(toStepIDs);
            string fromStepName = GetStepName(fromStepID);

            // Validation runs only when moving back from the first step to targets that do not
            // include it. FirstSubmitValidate returns Code 100, so the throw on a negative code is
            // not reached.
            if (FIRST_NODENAME.Equals(fromStepName))
            {
                if (Array.IndexOf(toStepNames, FIRST_NODENAME) == -1)
                {
                    ReturnCode result = FirstSubmitValidate();
                    if (result.Code < 0)
                    {
                        blResult = false;
                        throw new NSBPMException(result.Summary);
                    }

                }
            }
            return blResult;
        }

        /// <summary>
        /// Going back from the first step to other steps runs ProcessStartAgain, and going back
        /// from another step to targets that include the first step runs ProcessToFirstStep; any
        /// other move returns an empty string.
        /// </summary>
        public override string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs)
        {
            string[] toStepNames = GetStepNames(toStepIDs);
            string result = "";

            string fromStepName = GetStepName(fromStepID);

            if (FIRST_NODENAME.Equals(fromStepName))
            {
                //上一步为初始步骤
                if (Array.IndexOf(toStepNames, FIRST_NODENAME) == -1)
                {
                    result = ProcessStartAgain();
                }
            }
            else
            {
                //返签到初始步骤
                if (Array.IndexOf(toStepNames, FIRST_NODENAME) > -1)
                {
                    result = ProcessToFirstStep();
                }
            }
            return result;

        }

        public override string PickBackRestart(bool fromBPM)
        {
            return ProcessToFirstStep();
        }

        /// <summary>
        /// Jumps follow the same rule as BeforeRecedeBack: validation runs only when a set of steps
        /// that includes the first step jumps to a different step.
        /// </summary>
        public override bool BeforeJump(bool fromBPM, int[] fromStepIds, string toStepName)
        {

            string[] fromStepNames = GetStepNames(fromStepIds);
            bool blResult = true;
            if (Array.IndexOf(fromStepNames, FIRST_NODENAME) > -1)
            {
                if (!FIRST_NODENAME.Equals(toStepName))
                {
                    ReturnCode result = FirstSubmitValidate();
                    if (result.Code < 0)
                    {
                        blResult = false;
                        throw new NSBPMException(result.Summary);
                    }
                }
            }
            return blResult;
        }
        /// <summary>
        /// 跳转到此触发
        /// </summary>
        /// <param name="fromStepIds">跳转前的步骤ID列表</param>
        /// <param name="toStepName">跳转到的步骤名称</param>
        /// <returns></returns>
        public override string Jump(bool fromBPM, int[] fromStepIds, string toStepName)
        {
            string[] fromStepNames = GetStepNames(fromStepIds);
            string result = "";
            // Jumping away from the first step is handled like a resubmission, and jumping to it
            // from elsewhere is handled like a return to the start.
            if (Array.IndexOf(fromStepNames, FIRST_NODENAME) > -1)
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

        public override bool BeforeStepApproved(bool isBatchApproved, string Method, XmlDocument doc)
        {
            bool blResult = true;

            // Validation applies when Method is "Post" or the current step is the first one, and
            // then only for batch approval.
            if ("Post".Equals(Method) || FIRST_NODENAME.Equals(StepName))
            {
                if (isBatchApproved)
                {
                    ReturnCode result = FirstSubmitValidate();
                    if (result.Code < 0)
                    {
                        blResult = false;
                        throw new NSBPMException(result.Summary);
                    }
                }
            }


            return blResult;
        }


        public override string StepApproved(int stepid)
        {

            // Approving the first step runs ProcessStartAgain; approving any other step returns an
            // empty string.
            string stepName = BPMUtility.GetStepName(stepid);
            if (stepName.Equals(FIRST_NODENAME))
            {
                return ProcessStartAgain();
            }

            return "";
        }

        /// <summary>
        /// Both helpers return an empty string, so every hook that ends in them reports success and
        /// does no further work.
        /// </summary>
        private string ProcessStartAgain()
        {
            return "";
        }

        private string ProcessToFirstStep()
        {
            return "";
        }

        /// <summary>
        /// 第一步骤的的重新提交前的验证
        /// </summary>
        /// <returns></returns>
        public ReturnCode FirstSubmitValidate()
        {
            // Returns Code 100 with Summary "ok" on every call, so the Code < 0 checks in
            // BeforeRecedeBack, BeforeJump and BeforeStepApproved pass.
            ReturnCode result = new ReturnCode();
            DataTable dt = new DataTable();
            result.Code = 100;
            result.Summary = "ok";
            return result;
        }
        #endregion
    }
}
