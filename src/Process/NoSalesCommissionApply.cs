/*
 * Each workflow event override here sends the task to its own Rent_NoSalesCommission_BPM_* stored
 * procedure. It passes the task ID and usually the session user ID, then reads a "code|summary"
 * string from the first cell of the first returned row. Code 100 means success. Every other
 * outcome, including a caught exception, which becomes code -999, gives a message. Reject,
 * RecedeRestart, DoCustomBusiness, TaskDelete and RecedeBack return that message and return an
 * empty string on success. StepBtachApproved, BeforeDelete and BeforeRecedeRestart throw
 * NSBPMException instead.
 */
using System;
using COSystemLib.BPMWorkFlow;
using System.Xml;

using System.Xml.Schema;
using System.Xml.Serialization;
using System.Data.SqlClient;
using COSystemLib;
using COSystemLib.Base;
using COSystemLib.Ado;
using System.Web;
using System.Data;

namespace PrideNex.Process
{
    /// <summary>
    /// All business rules live in the stored procedures. The C# side only builds parameters and
    /// turns the procedure's reply into the return value or exception that each base-class hook
    /// expects.
    /// </summary>
    public class NoSalesCommissionApply : CustomBPMHandler
    {
        public NoSalesCommissionApply()
            : base()
        {
            // Every constructor writes the same fixed process name, so the processName argument of
            // the third constructor is replaced right after the base constructor runs.
            this.processName = "非销售员佣金申请结算单";
        }
        public NoSalesCommissionApply(int taskid)
            : base(taskid)
        {
            this.processName = "非销售员佣金申请结算单";
        }
        public NoSalesCommissionApply(int taskid, string processName)
            : base(taskid, processName)
        {
            this.processName = "非销售员佣金申请结算单";
        }

        /// <summary>
        /// Rejection is left to Rent_NoSalesCommission_BPM_Reject. A non-empty return carries the
        /// procedure's or exception's message to the caller; an empty string means code 100.
        /// </summary>
        public override string Reject(bool fromBPM)
        {
            DataTable tb = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList innerpl = new ParameterList();
                innerpl.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                // When the session has no UserID, "1" is sent instead. This line runs inside the
                // try, so a missing HttpContext or session throws and is turned into code -999 by
                // the catch below.
                innerpl.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                string innersql = "Rent_NoSalesCommission_BPM_Reject";
                // The ReturnCode from RunProc is kept as the result unless the first cell of the
                // table holds a well-formed reply that overrides it.
                rc = DataSource.RunProc(innersql, innerpl, tb);
                if (tb != null && tb.Rows.Count > 0)
                {
                    string gcCode = tb.Rows[0][0].ToString();
                    // The check is greater than 0, not at least 0, so a pipe at position 0 is
                    // ignored and RunProc's own code stands, as it does when there is no pipe. For
                    // "100|ok" the code becomes 100 and the summary "ok". For "1|a|b" only "a" is
                    // kept.
                    if (gcCode.IndexOf('|') > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(gcCode.Split('|')[0]);
                        rc.Summary = gcCode.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {

                // The exception does not escape. Its message, after GetReplacedMessage, becomes
                // the summary that the method returns, and -999 makes sure the success branch is
                // not taken.
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
            }
            // Only the exact code 100 counts as success. Any other value, from RunProc, the reply
            // string or the catch, returns the summary.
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
        /// Same call and parse sequence as Reject, aimed at
        /// Rent_NoSalesCommission_BPM_RecedeRestart with the same two parameters.
        /// </summary>
        public override string RecedeRestart(bool fromBPM)
        {
            DataTable tb = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList innerpl = new ParameterList();
                innerpl.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                innerpl.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                string innersql = "Rent_NoSalesCommission_BPM_RecedeRestart";
                rc = DataSource.RunProc(innersql, innerpl, tb);
                if (tb != null && tb.Rows.Count > 0)
                {
                    string gcCode = tb.Rows[0][0].ToString();
                    if (gcCode.IndexOf('|') > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(gcCode.Split('|')[0]);
                        rc.Summary = gcCode.Split('|')[1];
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
        /// Step approval sends the step and whether the task is finished along with the task and
        /// user. A failure throws rather than returning a message.
        /// </summary>
        public override string StepBtachApproved(bool isTaskFinish, int stepid)
        {
             System.Data.DataTable tb = new System.Data.DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList innerpl = new ParameterList();
                innerpl.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                innerpl.addParameter("@StepID", SqlDbType.Int, 0, stepid);
                // isTaskFinish goes as a Bit parameter, unlike DoCustomBusiness, which sends its
                // finished flag as text.
                innerpl.addParameter("@IsFinished", SqlDbType.Bit, 0, isTaskFinish);
                innerpl.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                string innersql = "Rent_NoSalesCommission_BPM_StepBtachApproved";
                rc = DataSource.RunProc(innersql, innerpl, tb);
                if (tb != null && tb.Rows.Count > 0)
                {
                    string gcCode = tb.Rows[0][0].ToString();
                    if (gcCode.IndexOf('|') > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(gcCode.Split('|')[0]);
                        rc.Summary = gcCode.Split('|')[1];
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

                // The throw sits outside the try, so a caught exception's -999 summary also leaves
                // as an NSBPMException.
                throw new NSBPMException(rc.Summary.ToString());
            }
        }
        /// <summary>
        /// This override uses its own TaskID string argument instead of this.TaskID. TaskID,
        /// StepID, IsSaved and IsFinished are all passed as VarChar(50) text as received.
        /// </summary>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, System.Xml.XmlDocument doc, string isSaved)
        {
            System.Data.DataTable tb = new System.Data.DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList innerpl = new ParameterList();
                innerpl.addParameter("@TaskID", SqlDbType.VarChar, 50, TaskID);
                innerpl.addParameter("@StepID", SqlDbType.VarChar, 50, StepID);
                innerpl.addParameter("@IsSaved", SqlDbType.VarChar, 50, isSaved);
                innerpl.addParameter("@IsFinished", SqlDbType.VarChar, 50, IsFinished);
                innerpl.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                string innersql = "Rent_NoSalesCommission_BPM_CustomBusiness";
                rc = DataSource.RunProc(innersql, innerpl, tb);
                if (tb != null && tb.Rows.Count > 0)
                {
                    string gcCode = tb.Rows[0][0].ToString();
                    if (gcCode.IndexOf('|') > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(gcCode.Split('|')[0]);
                        rc.Summary = gcCode.Split('|')[1];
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
        /// This never returns false. Code 100 gives true, and every other outcome throws
        /// NSBPMException with the summary.
        /// </summary>
        public override bool BeforeDelete(bool fromBPM)
        {
            DataTable tb = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList innerpl = new ParameterList();
                innerpl.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                innerpl.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                string innersql = "Rent_NoSalesCommission_BPM_BeforeDelete";
                rc = DataSource.RunProc(innersql, innerpl, tb);
                if (tb != null && tb.Rows.Count > 0)
                {
                    string gcCode = tb.Rows[0][0].ToString();
                    if (gcCode.IndexOf('|') > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(gcCode.Split('|')[0]);
                        rc.Summary = gcCode.Split('|')[1];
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

        /// <summary>
        /// The procedure called is Rent_NoSalesCommission_BPM_BeforeRestart, and it follows the
        /// same true-or-throw rule as BeforeDelete.
        /// </summary>
        public override bool BeforeRecedeRestart(bool fromBPM)
        {
            DataTable tb = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList innerpl = new ParameterList();
                innerpl.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                innerpl.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                string innersql = "Rent_NoSalesCommission_BPM_BeforeRestart";
                rc = DataSource.RunProc(innersql, innerpl, tb);
                if (tb != null && tb.Rows.Count > 0)
                {
                    string gcCode = tb.Rows[0][0].ToString();
                    if (gcCode.IndexOf('|') > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(gcCode.Split('|')[0]);
                        rc.Summary = gcCode.Split('|')[1];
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
        /// <summary>
        /// Deletion runs Rent_NoSalesCommission_BPM_Delete and returns a message on failure instead
        /// of throwing.
        /// </summary>
        public override string TaskDelete(bool fromBPM)
        {
            DataTable tb = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList innerpl = new ParameterList();
                innerpl.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                innerpl.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                string innersql = "Rent_NoSalesCommission_BPM_Delete";
                rc = DataSource.RunProc(innersql, innerpl, tb);
                if (tb != null && tb.Rows.Count > 0)
                {
                    string gcCode = tb.Rows[0][0].ToString();
                    if (gcCode.IndexOf('|') > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(gcCode.Split('|')[0]);
                        rc.Summary = gcCode.Split('|')[1];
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
        /// Only the task and the first target step are sent; no UserID parameter is added here.
        /// </summary>
        public override string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs)
        {
            DataTable tb = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList innerpl = new ParameterList();
                innerpl.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                // An empty toStepIDs array throws IndexOutOfRangeException, and a null one throws
                // NullReferenceException. Both are inside the try, so both come back as a -999
                // summary.
                innerpl.addParameter("@StepID", SqlDbType.Int, 0, toStepIDs[0]);

                string innersql = "Rent_NoSalesCommission_BPM_RecedeBack";
                rc = DataSource.RunProc(innersql, innerpl, tb);
                if (tb != null && tb.Rows.Count > 0)
                {
                    string gcCode = tb.Rows[0][0].ToString();
                    if (gcCode.IndexOf('|') > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(gcCode.Split('|')[0]);
                        rc.Summary = gcCode.Split('|')[1];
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
    }
}
