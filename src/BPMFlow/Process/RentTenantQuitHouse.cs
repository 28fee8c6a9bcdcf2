/*
 * Connects the tenant move-out approval process to the workflow engine by overriding its handler
 * hooks. Each hook forwards the current task to its own stored procedure and turns the reply into
 * the string or boolean that the hook returns. The procedure answers in its first cell with text
 * shaped "code|message", and code 100 means success. On any other code, the approve, before-delete
 * and before-recede hooks throw NSBPMException, and the rest return the message as text. Any
 * exception becomes code -999 carrying the replaced exception message.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Xml;
using COSystemLib.Base;
using COSystemLib.Ado;
using COSystemLib.BPMWorkFlow;
using COSystemLib;
using ServiceLib.Mobile;
using ServiceLib;


namespace PrideNex.Process
{
    /// <summary> 
    /// 租户退房审批单
    /// </summary>

    public class RentTenantQuitHouse : CustomBPMHandler
    {
        /// <summary>
        /// The taskid constructors pass the task to the base class, and every hook below reads it
        /// back through this.TaskID.
        /// </summary>
        public RentTenantQuitHouse()
        {
            processName = "租户退房审批单";
        }
        public RentTenantQuitHouse(int taskid)
            : base(taskid)
        {
            processName = "租户退房审批单";
        }
        /// <summary>
        /// The caller's process name goes to the base constructor along with the task.
        /// </summary>
        public RentTenantQuitHouse(int taskid, string processName)
            : base(taskid, processName)
        {
            processName = "租户退房审批单";
        }

        //此流程的自定义动作处理
        #region 任务驳回
        public override string Reject(bool fromBPM)
        {
            // The procedure fills dt. The ReturnCode from RunProc stands unless the first result
            // cell overrides it.
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList paraListAppend = new ParameterList();
                // If TaskID cannot be converted to int, the exception is caught below and the
                // method reports code -999.
                paraListAppend.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                // Without a session user ID the call is made as user "1". If there is no current
                // HttpContext, this access throws into the catch.
                paraListAppend.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                string sprocName = "Rent_TenantQuitHouse_BPM_Reject";

                rc = DataSource.RunProc(sprocName, paraListAppend, dt);

                if (dt != null && dt.Rows.Count > 0)
                {
                    // Only the first column of the first row is read. For a reply "100|OK" the
                    // code becomes 100 and the summary "OK"; for "5|a|b" only "a" is kept as the
                    // summary.
                    string code = dt.Rows[0][0].ToString();
                    // IndexOf must be above zero. A reply with no pipe, or one starting with "|",
                    // leaves rc exactly as RunProc returned it.
                    if (code.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(code.Split('|')[0]);
                        rc.Summary = code.Split('|')[1];
                    }
                }

            }
            catch (Exception ex)
            {
                // Any failure while building parameters, running the procedure or parsing ends
                // here with the fixed code -999. That code is never 100, so it always reaches the
                // failure branch.
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
            }
            // Success comes back as an empty string. Any other code returns the procedure's
            // message text rather than throwing.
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

        #region 任务撤回
        public override string RecedeRestart(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList paraListAppend = new ParameterList();
                paraListAppend.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                paraListAppend.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                // Follows the same call-and-parse protocol as Reject against the recede-restart
                // procedure. A non-empty return carries the procedure's message.
                string sprocName = "Rent_TenantQuitHouse_BPM_RecedeRestart";

                rc = DataSource.RunProc(sprocName, paraListAppend, dt);

                if (dt != null && dt.Rows.Count > 0)
                {
                    string code = dt.Rows[0][0].ToString();
                    if (code.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(code.Split('|')[0]);
                        rc.Summary = code.Split('|')[1];
                    }
                }

            }
            catch (Exception ex)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
            }
            // An empty string means code 100. A -999 from the catch returns the replaced exception
            // message.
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

        #region 任务批准
        public override string StepBtachApproved(bool isTaskFinish, int stepid)
        {
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList paraListAppend = new ParameterList();
                paraListAppend.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                // The step ID and whether this approval finishes the task are sent as Int and Bit
                // parameters, alongside the task and the user.
                paraListAppend.addParameter("@StepID", SqlDbType.Int, 0, stepid);
                paraListAppend.addParameter("@IsFinished", SqlDbType.Bit, 0, isTaskFinish);
                paraListAppend.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                string sprocName = "Rent_TenantQuitHouse_BPM_StepBtachApproved";

                rc = DataSource.RunProc(sprocName, paraListAppend, dt);

                if (dt != null && dt.Rows.Count > 0)
                {
                    string code = dt.Rows[0][0].ToString();
                    if (code.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(code.Split('|')[0]);
                        rc.Summary = code.Split('|')[1];
                    }
                }

            }
            catch (Exception ex)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
            }
            // Unlike Reject, a non-100 code is not returned as text. It throws NSBPMException with
            // the message, so the caller's approval stops. A -999 from the catch is thrown the
            // same way.
            if (rc.Code == 100)
            {
                return "";
            }
            else
            {
                throw new NSBPMException(rc.Summary.ToString());
            }
        }
        #endregion

        #region 获取业务方法
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList paraListAppend = new ParameterList();
                // Here every ID arrives as text and is sent unchanged as VarChar(50), so a "-1"
                // task or an empty StepID reaches the procedure as given. IsSaved and IsFinished
                // are sent the same way.
                paraListAppend.addParameter("@TaskID", SqlDbType.VarChar,50, TaskID);
                paraListAppend.addParameter("@StepID", SqlDbType.VarChar, 50, StepID);
                paraListAppend.addParameter("@IsSaved", SqlDbType.VarChar, 50, isSaved);
                paraListAppend.addParameter("@IsFinished", SqlDbType.VarChar, 50, IsFinished);
                paraListAppend.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                string sprocName = "Rent_TenantQuitHouse_BPM_CustomBusiness";

                rc = DataSource.RunProc(sprocName, paraListAppend, dt);

                if (dt != null && dt.Rows.Count > 0)
                {
                    string code = dt.Rows[0][0].ToString();
                    if (code.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(code.Split('|')[0]);
                        rc.Summary = code.Split('|')[1];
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
                // Code 100 yields string.Empty. Any other code, including -999, yields the
                // message.
                return string.Empty;
            }
            else
            {
                return rc.Summary;
            }
        }
        #endregion

        #region 删除|流程前置校验
        //删除前
        public override bool BeforeDelete(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList paraListAppend = new ParameterList();
                paraListAppend.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                paraListAppend.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                // Runs as the BeforeDelete hook, with only the task and the user as inputs.
                string sprocName = "Rent_TenantQuitHouse_BPM_BeforeDelete";

                rc = DataSource.RunProc(sprocName, paraListAppend, dt);

                if (dt != null && dt.Rows.Count > 0)
                {
                    string code = dt.Rows[0][0].ToString();
                    if (code.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(code.Split('|')[0]);
                        rc.Summary = code.Split('|')[1];
                    }
                }

            }
            catch (Exception ex)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
            }
            // The result is either true or an NSBPMException and never false, so a caller that
            // tests the boolean only ever sees true.
            if (rc.Code == 100)
            {
                return true;
            }
            else
            {
                throw new NSBPMException(rc.Summary.ToString());
            }
        }
        #endregion

        #region 撤回前
        //任务撤回前
        public override bool BeforeRecedeRestart(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList paraListAppend = new ParameterList();
                paraListAppend.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                paraListAppend.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                // The procedure called here is the BeforeRestart one. Any rename on the database
                // side must match this string.
                string sprocName = "Rent_TenantQuitHouse_BPM_BeforeRestart";

                rc = DataSource.RunProc(sprocName, paraListAppend, dt);

                if (dt != null && dt.Rows.Count > 0)
                {
                    string code = dt.Rows[0][0].ToString();
                    if (code.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(code.Split('|')[0]);
                        rc.Summary = code.Split('|')[1];
                    }
                }

            }
            catch (Exception ex)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
            }
            // As in BeforeDelete, failure throws instead of returning false.
            if (rc.Code == 100)
            {
                return true;
            }
            else
            {
                throw new NSBPMException(rc.Summary.ToString());
            }
        }
        #endregion

        #region 删除之后
        //任务删除后
        public override string TaskDelete(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList paraListAppend = new ParameterList();
                paraListAppend.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                paraListAppend.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                // Runs as the after-delete hook. A failure is only returned as text; this method
                // does not restore anything.
                string sprocName = "Rent_TenantQuitHouse_BPM_Delete";

                rc = DataSource.RunProc(sprocName, paraListAppend, dt);

                if (dt != null && dt.Rows.Count > 0)
                {
                    string code = dt.Rows[0][0].ToString();
                    if (code.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(code.Split('|')[0]);
                        rc.Summary = code.Split('|')[1];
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
        #endregion

        #region 驳回后
        //任务驳回后
        public override string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs)
        {
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList paraListAppend = new ParameterList();
                paraListAppend.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                // Only the first target step is sent. An empty or null toStepIDs throws here and
                // comes back as the -999 message. Unlike the other hooks, no UserID parameter is
                // passed.
                paraListAppend.addParameter("@StepID", SqlDbType.Int, 0, toStepIDs[0]);

                string sprocName = "Rent_TenantQuitHouse_BPM_RecedeBack";

                rc = DataSource.RunProc(sprocName, paraListAppend, dt);

                if (dt != null && dt.Rows.Count > 0)
                {
                    string code = dt.Rows[0][0].ToString();
                    if (code.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(code.Split('|')[0]);
                        rc.Summary = code.Split('|')[1];
                    }
                }

            }
            catch (Exception ex)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
            }
            // Returns "" on code 100 and the message text otherwise.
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

    }


}
