/*
 * Connects the workflow engine's lifecycle hooks for the discount transfer process to SQL Server
 * stored procedures, with one procedure per hook. Each override builds a parameter list from the
 * task ID, step data and current user. It runs its procedure through DataSource.RunProc into a
 * DataTable, then reads a status of the form code|message from the first cell of the first row.
 * Code 100 means success: the bool hooks then return true and the string hooks return an empty
 * string. Any other code makes the bool hooks throw NSBPMException and the string hooks return the
 * message, and exceptions raised inside a call become code -999.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Xml;
using COSystemLib;
using COSystemLib.Base;
using COSystemLib.Ado;
using COSystemLib.BPMWorkFlow;
using System.Data.Sql;
using System.Data.SqlTypes;
namespace PrideNex.Process
{
    /// <summary>
    /// Workflow handler whose overrides all share one pattern: call a procedure, parse a
    /// code|message status, then map code 100 to success.
    /// </summary>
    public class DiscountTransfer : CustomBPMHandler
    {
        /// <summary>
        /// Every constructor ends by setting processName to the same fixed process name.
        /// </summary>
        public DiscountTransfer()
        {
            this.processName = "购房特殊折扣转让流程";
        }
        public DiscountTransfer(int taskid)
            : base(taskid)
        {
            this.processName = "购房特殊折扣转让流程";
        }
        /// <summary>
        /// The caller's processName goes to the base constructor, but the line below then sets the
        /// field to the fixed name.
        /// </summary>
        public DiscountTransfer(int taskid, string processName)
            : base(taskid, processName)
        {
            this.processName = "购房特殊折扣转让流程";
        }

        #region 流程执行之前

        /// <summary>
        /// Guard run before the task is aborted; it either returns true or throws, and never
        /// returns false.
        /// </summary>
        public override bool BeforeAbort(bool fromBPM)
        {
            // RunProc is given this table and the status row is read from it afterwards, so it
            // must exist before the call.
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList para = new ParameterList();
                para.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                // These two hooks take the user from SystemUsers.UserID, while the later hooks
                // read it from the session.
                para.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
                string proc = "UserPoint_DiscountTransfer_BPM_BeforeAbort";
                // rc starts as whatever RunProc returns and is kept unless a status row with a
                // pipe is found below.
                rc = DataSource.RunProc(proc, para, dt);

                if (dt != null && dt.Rows.Count > 0)
                {
                    string msg = dt.Rows[0][0].ToString();
                    // The pipe must sit after at least one character: IndexOf returns 0 for a
                    // leading pipe and -1 for none, and in both cases the status row is ignored.
                    if (msg.IndexOf("|") > 0)
                    {
                        // The text before the first pipe is the code and the text between the
                        // first and second pipe is the summary, so "100|Done" gives 100 and
                        // "Done", and "3|Locked|x" gives 3 and "Locked", dropping "x".
                        rc.Code = PublicFuction.CNullToInt(msg.Split(new char[] { '|' })[0]);
                        rc.Summary = msg.Split(new char[] { '|' })[1];
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception in the try block, such as a TaskID that Convert.ToInt32 cannot
                // parse, is turned into code -999 with a message passed through
                // GetReplacedMessage.
                rc.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                rc.Code = -999;
            }
            // Only 100 counts as success; -999, any other parsed code, or a non-100 code left by
            // RunProc all lead to the throw below.
            if (rc.Code == 100)
            {
                return true;
            }
            else
            {
                // Failure reaches the caller only as this exception, which carries the procedure's
                // summary or the replaced exception message.
                throw new NSBPMException(rc.Summary.ToString());
            }
        }

        /// <summary>
        /// Guard run before a jump to another step; it has the same success and throw rules as
        /// BeforeAbort.
        /// </summary>
        public override bool BeforeJump(bool fromBPM, int[] fromStepIds, string toStepName)
        {
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList para = new ParameterList();
                para.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                // Only the first source step is sent; an empty fromStepIds throws
                // IndexOutOfRangeException inside the try, which becomes -999 and then an
                // NSBPMException.
                para.addParameter("@StepID", SqlDbType.Int, 0, fromStepIds[0]);
                // The target step is sent by name rather than by ID, as NVarChar up to 200
                // characters.
                para.addParameter("@ToStepName", SqlDbType.NVarChar, 200, toStepName);
                para.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
                string proc = "UserPoint_DiscountTransfer_BPM_BeforeJump";
                rc = DataSource.RunProc(proc, para, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string msg = dt.Rows[0][0].ToString();
                    if (msg.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(msg.Split(new char[] { '|' })[0]);
                        rc.Summary = msg.Split(new char[] { '|' })[1];
                    }
                }
            }
            catch (Exception e)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(e.Message);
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

        #endregion

        #region 业务逻辑

        /// <summary>
        /// Reject hook that returns a message instead of throwing: an empty string means success
        /// and any other text is the error summary.
        /// </summary>
        public override string Reject(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList para = new ParameterList();
                para.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                // Falls back to user "1" when the session has no UserID; if HttpContext.Current or
                // its Session is null, the resulting exception is caught and turned into -999.
                para.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string proc = "UserPoint_DiscountTransfer_BPM_Reject";
                rc = DataSource.RunProc(proc, para, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string msg = dt.Rows[0][0].ToString();
                    if (msg.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(msg.Split(new char[] { '|' })[0]);
                        rc.Summary = msg.Split(new char[] { '|' })[1];
                    }
                }
            }
            catch (Exception e)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                rc.Code = -999;
            }
            if (rc.Code == 100)
            {
                // An empty string is the success signal, so the summary is discarded when the code
                // is 100.
                return "";
            }
            else
            {
                return rc.Summary;
            }
        }

        /// <summary>
        /// Restart-after-recede hook; it uses the same parameters and status handling as Reject but
        /// calls a different procedure.
        /// </summary>
        public override string RecedeRestart(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList para = new ParameterList();
                para.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                para.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string proc = "UserPoint_DiscountTransfer_BPM_RecedeRestart";
                rc = DataSource.RunProc(proc, para, dt);

                if (dt != null && dt.Rows.Count > 0)
                {
                    string msg = dt.Rows[0][0].ToString();
                    if (msg.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(msg.Split(new char[] { '|' })[0]);
                        rc.Summary = msg.Split(new char[] { '|' })[1];
                    }
                }
            }
            catch (Exception e)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(e.Message);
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
        /// Unlike the other hooks, this one takes the task and step IDs as string arguments rather
        /// than from this.TaskID.
        /// </summary>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList para = new ParameterList();
                // TaskID, StepID, IsSaved and IsFinished are all sent as VarChar(50) strings
                // without conversion, so their parsing is left to the procedure.
                para.addParameter("@TaskID", SqlDbType.VarChar, 50, TaskID);
                para.addParameter("@StepID", SqlDbType.VarChar, 50, StepID);
                para.addParameter("@IsSaved", SqlDbType.VarChar, 50, isSaved);
                para.addParameter("@IsFinished", SqlDbType.VarChar, 50, IsFinished);
                para.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string proc = "UserPoint_DiscountTransfer_BPM_CustomBusiness";
                rc = DataSource.RunProc(proc, para, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string msg = dt.Rows[0][0].ToString();
                    if (msg.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(msg.Split(new char[] { '|' })[0]);
                        rc.Summary = msg.Split(new char[] { '|' })[1];
                    }
                }
            }
            catch (Exception e)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                rc.Code = -999;
            }
            if (rc.Code == 100)
            {
                // string.Empty gives the same success result as the empty literals returned by the
                // other string hooks.
                return string.Empty;
            }
            else
            {
                return rc.Summary;
            }
        }
        /// <summary>
        /// Delete guard that throws on any non-100 code, while TaskDelete below calls a separate
        /// Delete procedure and returns its message instead.
        /// </summary>
        public override bool BeforeDelete(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList para = new ParameterList();
                para.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                para.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string proc = "UserPoint_DiscountTransfer_BPM_BeforeDelete";
                rc = DataSource.RunProc(proc, para, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string msg = dt.Rows[0][0].ToString();
                    if (msg.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(msg.Split(new char[] { '|' })[0]);
                        rc.Summary = msg.Split(new char[] { '|' })[1];
                    }
                }
            }
            catch (Exception e)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(e.Message);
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
        /// <summary>
        /// Delete hook that returns an empty string on success and the summary otherwise.
        /// </summary>
        public override string TaskDelete(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList para = new ParameterList();
                para.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                para.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string proc = "UserPoint_DiscountTransfer_BPM_Delete";
                rc = DataSource.RunProc(proc, para, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string msg = dt.Rows[0][0].ToString();
                    if (msg.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(msg.Split(new char[] { '|' })[0]);
                        rc.Summary = msg.Split(new char[] { '|' })[1];
                    }
                }
            }
            catch (Exception e)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(e.Message);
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

        #region 流程执行之后

        /// <summary>
        /// Guard before a step is sent back; it sends no UserID, and it sends the first target step
        /// from toStepIDs rather than fromStepID.
        /// </summary>
        public override bool BeforeRecedeBack(int fromStepID, int[] toStepIDs)
        {
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList para = new ParameterList();
                para.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                // An empty toStepIDs throws inside the try, which becomes -999 and therefore an
                // NSBPMException.
                para.addParameter("@StepID", SqlDbType.Int, 0, toStepIDs[0]);
                string proc = "UserPoint_DiscountTransfer_BPM_BeforeRecedeBack";
                rc = DataSource.RunProc(proc, para, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string msg = dt.Rows[0][0].ToString();
                    if (msg.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(msg.Split(new char[] { '|' })[0]);
                        rc.Summary = msg.Split(new char[] { '|' })[1];
                    }
                }
            }
            catch (Exception e)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(e.Message);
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
        /// <summary>
        /// Approval hook for a step; isTaskFinish tells the procedure whether this approval
        /// finishes the whole task.
        /// </summary>
        public override string StepBtachApproved(bool isTaskFinish, int stepid)
        {
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList para = new ParameterList();
                para.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                para.addParameter("@StepID", SqlDbType.Int, 0, stepid);
                // The bool is sent as a SQL bit, unlike DoCustomBusiness, which sends its finished
                // flag as a string.
                para.addParameter("@IsFinished", SqlDbType.Bit, 0, isTaskFinish);
                para.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string proc = "UserPoint_DiscountTransfer_BPM_StepBtachApproved";
                rc = DataSource.RunProc(proc, para, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string msg = dt.Rows[0][0].ToString();
                    if (msg.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(msg.Split(new char[] { '|' })[0]);
                        rc.Summary = msg.Split(new char[] { '|' })[1];
                    }
                }
            }
            catch (Exception e)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(e.Message);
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
        /// Sends the same TaskID and first target step as BeforeRecedeBack but calls the RecedeBack
        /// procedure, and reports failure as a returned string rather than an exception.
        /// </summary>
        public override string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs)
        {
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList para = new ParameterList();
                para.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                para.addParameter("@StepID", SqlDbType.Int, 0, toStepIDs[0]);
                string proc = "UserPoint_DiscountTransfer_BPM_RecedeBack";
                rc = DataSource.RunProc(proc, para, dt);

                if (dt != null && dt.Rows.Count > 0)
                {
                    string msg = dt.Rows[0][0].ToString();
                    if (msg.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(msg.Split(new char[] { '|' })[0]);
                        rc.Summary = msg.Split(new char[] { '|' })[1];
                    }
                }
            }
            catch (Exception e)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                rc.Code = -999;
            }
            if (rc.Code == 100)
            {
                return "";
            }
            else
            {
                // A non-empty return is the error text, taken from the procedure's summary or from
                // the caught exception as set in the catch block.
                return rc.Summary;
            }
        }
        #endregion
    }
}
