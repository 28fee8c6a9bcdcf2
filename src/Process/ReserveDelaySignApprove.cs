/*
 * Connects the workflow engine's lifecycle hooks for a delay-signing approval process to SQL
 * stored procedures. Reject, delete and abort each run in two phases. First a Before* hook runs a
 * checking procedure and throws NSBPMException to veto the action. Then the action hook runs a
 * delete procedure and returns an empty string on success or a message on failure. Final approval
 * and custom business steps use the same call-and-parse pattern. Step-movement hooks (recede,
 * jump, pick-back, step approval) compare step names with FIRST_NODENAME to decide whether to run
 * first-submit validation or a restart routine.
 */
using System;
using System.Data;
using System.Web;
using System.Xml;

using COSystemLib;
using COSystemLib.Base;

using COSystemLib.BPMWorkFlow;

namespace PrideNex.Process
{
    /// <summary>
    /// Every procedure-backed hook shares one convention: code 100 means success, and any other
    /// code, including -999 for a caught exception, carries its reason in Summary.
    /// </summary>
    public class ReserveDelaySignApprove : CustomBPMHandler
    {
       /// <summary>
       /// Compared with names from GetStepName, GetStepNames and StepName to tell whether a
       /// transition leaves or returns to the first step; it must match the configured step name
       /// exactly, since Equals is ordinal and case-sensitive.
       /// </summary>
       private const string FIRST_NODENAME = "申请登记";
        

        /// <summary>
        /// Sets processName to this process's fixed name string; the taskid overload does the same
        /// after calling the base constructor.
        /// </summary>
        public ReserveDelaySignApprove()
        {
            this.processName = "延期签约审批流程";
        }

        public ReserveDelaySignApprove(int taskid)
            : base(taskid)
        {
            this.processName = "延期签约审批流程";
        }

        /// <summary>
        /// Passes the caller's processName to the base constructor instead of setting the fixed
        /// name.
        /// </summary>
        public ReserveDelaySignApprove(int taskid, string processName)
            : base(taskid, processName) { }



        /// <summary>
        /// Veto hook run before a rejection. It calls the same checking procedure as BeforeDelete
        /// and BeforeAbort and returns true only for code 100. Any other code throws NSBPMException
        /// with the summary, so the rejection does not go ahead.
        /// </summary>
        public override bool BeforeReject(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode RC = new ReturnCode();
            try
            {
                ParameterList parameterList = new ParameterList();
                // Convert.ToInt32 throws on a non-numeric TaskID; the catch below turns that into
                // code -999, like any database error.
                parameterList.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                // Falls back to user ID "1" when the session holds no UserID, so the procedure
                // always receives a value.
                parameterList.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"]!=null?HttpContext.Current.Session["UserID"].ToString():"1");
                string sRun = "Sales_ReserveDelaySignApprove_BPM_BeforeDelete";
                // The ReturnCode from RunProc stays the result unless the first cell of dt
                // overrides it below.
                RC = DataSource.RunProc(sRun, parameterList, dt);
                // The procedure may report its outcome as text "code|summary" in the first column
                // of the first row. For example, "100|ok" gives Code 100 and Summary "ok", and
                // "-1|locked" gives Code -1 and Summary "locked". Only the first two segments are
                // used, so "5|a|b" yields Summary "a".
                if (dt != null && dt.Rows.Count > 0)
                {
                    string ps = dt.Rows[0][0].ToString();
                    // Requires the separator after position 0: "|x" (IndexOf 0) and text with no
                    // separator (-1) are both ignored, and the code from RunProc stands.
                    if (ps.IndexOf("|") > 0)
                    {
                        RC.Code = PublicFuction.CNullToInt(ps.Split('|')[0]);
                        RC.Summary = ps.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                // Exception text passes through GetReplacedMessage before it becomes the summary
                // the BPM side sees.
                RC.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                RC.Code = -999;
            }
            // Any code other than 100, including -999, becomes a thrown veto rather than a false
            // return.
            if (RC.Code == 100)
            {
                return true;
            }
            else
            {
                throw new NSBPMException(RC.Summary.ToString());
            }

        }


        /// <summary>
        /// Runs the delete procedure after BeforeReject has passed. It returns an empty string for
        /// code 100 and otherwise the summary, so a non-empty return is the failure message.
        /// TaskDelete and Abort run the same procedure with the same parsing.
        /// </summary>
        public override string Reject(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode RC = new ReturnCode();
            try
            {
                ParameterList parameterList = new ParameterList();
                parameterList.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                parameterList.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string sRun = "Sales_ReserveDelaySignApprove_BPM_Delete";
                RC = DataSource.RunProc(sRun, parameterList, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string ps = dt.Rows[0][0].ToString();
                    if (ps.IndexOf("|") > 0)
                    {
                        RC.Code = PublicFuction.CNullToInt(ps.Split('|')[0]);
                        RC.Summary = ps.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                RC.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                RC.Code = -999;
            }
            if (RC.Code == 100)
            {
                return "";
            }
            else
            {
                return RC.Summary;
            }

        }

        /// <summary>
        /// 审批退回重启
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string RecedeRestart(bool fromBPM)
        {
            // Restart after a rejection goes to ProcessToFirstStep, which returns an empty string,
            // meaning success.
            return ProcessToFirstStep();
        }

        /// <summary>
        /// Same checking procedure and veto behaviour as BeforeReject, here guarding deletion of
        /// the task.
        /// </summary>
        public override bool BeforeDelete(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode RC = new ReturnCode();
            try
            {
                ParameterList parameterList = new ParameterList();
                parameterList.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                parameterList.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string sRun = "Sales_ReserveDelaySignApprove_BPM_BeforeDelete";
                RC = DataSource.RunProc(sRun, parameterList, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string ps = dt.Rows[0][0].ToString();
                    if (ps.IndexOf("|") > 0)
                    {
                        RC.Code = PublicFuction.CNullToInt(ps.Split('|')[0]);
                        RC.Summary = ps.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                RC.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                RC.Code = -999;
            }
            if (RC.Code == 100)
            {
                return true;
            }
            else
            {
                throw new NSBPMException(RC.Summary.ToString());
            }

        }


        /// <summary>
        /// Deletion counterpart of Reject, with the same procedure, parsing and return convention.
        /// </summary>
        public override string TaskDelete(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode RC = new ReturnCode();
            try
            {
                ParameterList parameterList = new ParameterList();
                parameterList.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                parameterList.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string sRun = "Sales_ReserveDelaySignApprove_BPM_Delete";
                RC = DataSource.RunProc(sRun, parameterList, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string ps = dt.Rows[0][0].ToString();
                    if (ps.IndexOf("|") > 0)
                    {
                        RC.Code = PublicFuction.CNullToInt(ps.Split('|')[0]);
                        RC.Summary = ps.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                RC.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                RC.Code = -999;
            }
            if (RC.Code == 100)
            {
                return "";
            }
            else
            {
                return RC.Summary;
            }

        }


        /// <summary>
        /// Guards an abort with the same checking procedure; a non-100 code throws instead of
        /// returning false.
        /// </summary>
        public override bool BeforeAbort(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode RC = new ReturnCode();
            try
            {
                ParameterList parameterList = new ParameterList();
                parameterList.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                parameterList.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string sRun = "Sales_ReserveDelaySignApprove_BPM_BeforeDelete";
                RC = DataSource.RunProc(sRun, parameterList, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string ps = dt.Rows[0][0].ToString();
                    if (ps.IndexOf("|") > 0)
                    {
                        RC.Code = PublicFuction.CNullToInt(ps.Split('|')[0]);
                        RC.Summary = ps.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                RC.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                RC.Code = -999;
            }
            if (RC.Code == 100)
            {
                return true;
            }
            else
            {
                throw new NSBPMException(RC.Summary.ToString());
            }

        }


        /// <summary>
        /// Abort-side delete: returns "" on code 100, otherwise the summary.
        /// </summary>
        public override string Abort(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode RC = new ReturnCode();
            try
            {
                ParameterList parameterList = new ParameterList();
                parameterList.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                parameterList.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string sRun = "Sales_ReserveDelaySignApprove_BPM_Delete";
                RC = DataSource.RunProc(sRun, parameterList, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string ps = dt.Rows[0][0].ToString();
                    if (ps.IndexOf("|") > 0)
                    {
                        RC.Code = PublicFuction.CNullToInt(ps.Split('|')[0]);
                        RC.Summary = ps.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                RC.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                RC.Code = -999;
            }
            if (RC.Code == 100)
            {
                return "";
            }
            else
            {
                return RC.Summary;
            }

        }

        /// <summary>
        /// Always throws, so every attempt to continue this process is refused with the fixed
        /// message.
        /// </summary>
        public override bool BeforeContinue(bool fromBPM)
        {
            throw new NSBPMException(@"流程对应的业务已删除或已撤销");
        }






        /// <summary>
        /// 流程结束
        /// </summary>
        /// <returns></returns>
        public override string Approved()
        {
            // Runs the approved procedure when the process finishes, with the same result
            // convention as Reject: empty string for code 100, otherwise the summary.
            DataTable dt = new DataTable();
            ReturnCode RC = new ReturnCode();
            try
            {
                ParameterList parameterList = new ParameterList();
                parameterList.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                parameterList.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string sRun = "Sales_ReserveDelaySignApprove_BPM_Approved";
                RC = DataSource.RunProc(sRun, parameterList, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string ps = dt.Rows[0][0].ToString();
                    if (ps.IndexOf("|") > 0)
                    {
                        RC.Code = PublicFuction.CNullToInt(ps.Split('|')[0]);
                        RC.Summary = ps.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                RC.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                RC.Code = -999;
            }
            return RC.Code == 100 ? "" : RC.Summary;
        }


        /// <summary>
        /// Passes the step context to the custom-business procedure as strings. TaskID here is the
        /// method argument, which hides the inherited TaskID. It is sent as VarChar(50) rather than
        /// converted to int, so a non-numeric value reaches the procedure unchanged instead of
        /// raising -999.
        /// </summary>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, System.Xml.XmlDocument doc, string isSaved)
        {
            DataTable dt = new DataTable();
            ReturnCode RC = new ReturnCode();
            try
            {
                ParameterList parameterList = new ParameterList();
                parameterList.addParameter("@TaskID", SqlDbType.VarChar, 50, TaskID);
                parameterList.addParameter("@StepID", SqlDbType.VarChar, 50, StepID);
                parameterList.addParameter("@IsSaved", SqlDbType.VarChar, 50, isSaved);
                parameterList.addParameter("@IsFinished", SqlDbType.VarChar, 50, IsFinished);
                parameterList.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string sRun = "Sales_ReserveDelaySignApprove_BPM_CustomBusiness";
                RC = DataSource.RunProc(sRun, parameterList, dt);

                if (dt != null && dt.Rows.Count > 0)
                {
                    string ps = dt.Rows[0][0].ToString();
                    if (ps.IndexOf("|") > 0)
                    {
                        RC.Code = PublicFuction.CNullToInt(ps.Split('|')[0]);
                        RC.Summary = ps.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                RC.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                RC.Code = -999;
            }
            // Same convention as the other hooks: "" for code 100, otherwise the summary.
            return RC.Code == 100 ? "" : RC.Summary;
        }

        /// <summary>
        /// Runs first-submit validation only when sending back from the first step to targets that
        /// exclude it. For example, moving from the first step to steps 7 and 9 validates. A move
        /// that keeps the first step among its targets, or that starts at another step, returns
        /// true without checks. A negative code throws.
        /// </summary>
        public override bool BeforeRecedeBack(int fromStepID, int[] toStepIDs)
        {
            bool isOk = true;
            string[] toStepnamess = GetStepNames(toStepIDs);
            string fromStepName = GetStepName(fromStepID);

            if (FIRST_NODENAME.Equals(fromStepName))
            {
                if (Array.IndexOf(toStepnamess, FIRST_NODENAME) == -1)
                {
                    ReturnCode RC = FirstSubmitValidate();
                    // Only a negative code fails, and FirstSubmitValidate returns 100, so this
                    // branch does not throw.
                    if (RC.Code < 0)
                    {
                        isOk = false;
                        throw new NSBPMException(RC.Summary);
                    }
                }
            }

            return isOk;
        }

        /// <summary>
        /// Mirrors the test in BeforeRecedeBack. Leaving the first step for other steps calls
        /// ProcessStartAgain. Any other step sending back to a set that includes the first step
        /// calls ProcessToFirstStep. Every other combination returns "", as do both helpers.
        /// </summary>
        public override string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs)
        {
            string[] toStepnamess = GetStepNames(toStepIDs);
            string rtn = "";
            string fromStepName = GetStepName(fromStepID);
            if (FIRST_NODENAME.Equals(fromStepName))
            {
                if (Array.IndexOf(toStepnamess, FIRST_NODENAME) == -1)
                {
                    rtn = ProcessStartAgain();
                }
            }
            else
            {
                if (Array.IndexOf(toStepnamess, FIRST_NODENAME) > -1)
                {
                    rtn = ProcessToFirstStep();
                }
            }

            return rtn;
        }


        /// <summary>
        /// 拾回成功时调用
        /// </summary>
        /// <returns>执行返回结果</returns>
        public override string PickBackRestart(bool fromBPM)
        {
            // Pick-back is handled the same way as a restart after rejection.
            return ProcessToFirstStep();
        }


        /// <summary>
        /// Applies the rule from BeforeRecedeBack to jumps. Validation runs when any source step is
        /// the first step and the target name is not. A target equal to the first step skips
        /// validation.
        /// </summary>
        public override bool BeforeJump(bool fromBPM, int[] fromStepIds, string toStepName)
        {

            string[] fromStepNames = GetStepNames(fromStepIds);
            bool isOk = true;
            if (Array.IndexOf(fromStepNames, FIRST_NODENAME) > -1)
            {
                if (!FIRST_NODENAME.Equals(toStepName))
                {
                    ReturnCode RC = FirstSubmitValidate();
                    if (RC.Code < 0)
                    {
                        isOk = false;
                        throw new NSBPMException(RC.Summary);
                    }
                }


            }
            return isOk;
        }

        /// <summary>
        /// Jumping out of the first step calls ProcessStartAgain, and jumping from other steps into
        /// the first step calls ProcessToFirstStep; otherwise nothing runs and "" is returned.
        /// </summary>
        public override string Jump(bool fromBPM, int[] fromStepIds, string toStepName)
        {

            string[] fromStepNames = GetStepNames(fromStepIds);
            string rtn = "";
            if (Array.IndexOf(fromStepNames, FIRST_NODENAME) > -1)
            {
                if (!FIRST_NODENAME.Equals(toStepName))
                {

                    rtn = ProcessStartAgain();

                }
            }
            else
            {
                if (FIRST_NODENAME.Equals(toStepName))
                {
                    rtn = ProcessToFirstStep();
                }
            }
            return rtn;
        }



              /// <summary>
        /// 审批节点执行前处理
        /// </summary>
        /// <param name="isBatchApproved">是否是批示审批</param>
        /// <param name="Method">是保存(Save)还是提交(Post)</param>
        /// <param name="doc">当前表单数据XML文档</param>
        /// <returns>True表示成功,false标识由于某种原因不能执行节点</returns>
        public override bool BeforeStepApproved(bool isBatchApproved, string Method, System.Xml.XmlDocument doc)
        {
            bool isOk = true;
            // Any Post, or any action at the first step, enters the block, but validation then
            // runs only for batch approval. For example, Method "Save" at a later step returns
            // true at once, and "Post" at any step with isBatchApproved false also returns true
            // without validation.
            if ("Post".Equals(Method) || FIRST_NODENAME.Equals(StepName))
            {
                if (isBatchApproved)
                {
                    ReturnCode RC = FirstSubmitValidate();
                    if (RC.Code < 0)
                    {
                        isOk = false;
                        throw new NSBPMException(RC.Summary);
                    }
                }
            }

            return isOk;
        }

      


        /// <summary>
        /// 节点审批成功调用
        /// </summary>
        /// <param name="stepid">节点id</param>
        /// <returns>执行返回结果</returns>
        public override string StepApproved(int stepid)
        {
            // Uses BPMUtility.GetStepName rather than the inherited GetStepName. Approving the
            // first step calls ProcessStartAgain; other steps return "".
            string stepName = BPMUtility.GetStepName(stepid);
            if (stepName.Equals(FIRST_NODENAME))
            {
                return ProcessStartAgain();
                
            }
            else
                return "";
        }


        /// <summary>
        /// 流程进行打回再提交
        /// </summary>
        /// <returns></returns>
        private string ProcessStartAgain()
        {

            // Returns an empty string, which callers pass on as success.
            return "";
        }

        /// <summary>
        /// 流程退回到第一步
        /// </summary>
        /// <returns></returns>
        private string ProcessToFirstStep()
        {


            // Returns an empty string with no further work, which callers treat as success.
            return "";
        }

        /// <summary>
        /// Builds a ReturnCode fixed at 100 with summary "ok"; callers treat only a negative code
        /// as failure.
        /// </summary>
        public ReturnCode FirstSubmitValidate()
        {
            ReturnCode RC = new ReturnCode();
            DataTable dt = new DataTable();
            RC.Code = 100;
            RC.Summary = "ok";
            return RC;
        }




    }
}
