/*
 * Connects a deposit-refund workflow to the BPM engine by forwarding each workflow event to a
 * matching Rent_ReturnDeposit_BPM_* stored procedure. Each override builds a parameter list keyed
 * by the task id, adding step and finish flags where the event has them. It runs the procedure
 * through DataSource.RunProc into a DataTable and reads a "code|summary" string from the first
 * cell of the result. Code 100 means success. Any other code comes back as a returned message, or,
 * for StepBtachApproved, BeforeDelete and BeforeRecedeRestart, as a thrown NSBPMException that
 * stops the action. Exceptions during the call become code -999 with a cleaned-up message.
 */
using System;
using System.Data;
using System.Web;
using COSystemLib;
using COSystemLib.Base;
using COSystemLib.Ado;
using COSystemLib.BPMWorkFlow;

namespace PrideNex.Process
{
    /// <summary>
    /// Each instance works on one task: the int constructors pass the task id to CustomBPMHandler,
    /// and the overrides read it back through this.TaskID.
    /// </summary>
    public class RentReturnDeposit : CustomBPMHandler
    {
        public RentReturnDeposit()
            : base()
        {
            // Assigned after the base constructor has run, so this fixed name replaces any name
            // the base set.
            processName = "押金退还流转单";
        }

        public RentReturnDeposit(int taskid)
            : base(taskid)
        {
            processName = "押金退还流转单";
        }

        public RentReturnDeposit(int taskid, string processName)
            : base(taskid, processName)
        {
            processName = "押金退还流转单";
        }

        #region IWorkFlow成员
        //主流程被退回
        public override string Reject(bool fromBPM)
        {
            // Reports the outcome as a string rather than throwing: an empty string means the
            // procedure accepted the rejection, and anything else is the message to show.
            DataTable dt = new DataTable();
            ReturnCode e3 = new ReturnCode();

            try
            {
                ParameterList sqlPars = new ParameterList();
                sqlPars.addParameter("@TaskID", System.Data.SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                // When the session holds no UserID, the procedure receives 1 instead, so the call
                // still goes ahead without a logged-in user.
                sqlPars.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                string sql = "Rent_ReturnDeposit_BPM_Reject";

                // RunProc fills dt with the procedure's result set and returns its own ReturnCode;
                // that code stands unless the first cell overrides it below.
                e3 = DataSource.RunProc(sql, sqlPars, dt);

                if (dt != null && dt.Rows.Count > 0)
                {
                    string message = dt.Rows[0][0].ToString();
                    // A message is parsed only when '|' comes after at least one character. For
                    // "100|OK", Code becomes 100 and Summary becomes "OK"; for "-1|Amount
                    // mismatch", the caller gets "Amount mismatch". A message like "|x", or one
                    // with no pipe, leaves RunProc's ReturnCode untouched. Only the second segment
                    // is kept, so "100|a|b" yields Summary "a".
                    if (message.IndexOf("|") > 0)
                    {
                        e3.Code = PublicFuction.CNullToInt(message.Split('|')[0]);
                        e3.Summary = message.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including the TaskID conversion or a database error, becomes code
                // -999, so the method returns the cleaned message instead of letting the exception
                // escape.
                e3.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                e3.Code = -999;
            }
            // Only exactly 100 counts as success; every other code, negative or positive, returns
            // Summary.
            if (e3.Code == 100)
            {
                return "";
            }
            else
            {
                return e3.Summary;
            }
        }

        //重起后执行该方法
        public override string RecedeRestart(bool fromBPM)
        {
            // Runs after a restart, with the same parameters and result handling as Reject but
            // against the RecedeRestart procedure.
            DataTable dt = new DataTable();

            ReturnCode e3 = new ReturnCode();

            try
            {
                ParameterList sqlPars = new ParameterList();
                sqlPars.addParameter("@TaskID", System.Data.SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                sqlPars.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                string sql = "Rent_ReturnDeposit_BPM_RecedeRestart";

                e3 = DataSource.RunProc(sql, sqlPars, dt);

                if (dt != null && dt.Rows.Count > 0)
                {
                    string message = dt.Rows[0][0].ToString();
                    if (message.IndexOf("|") > 0)
                    {
                        e3.Code = PublicFuction.CNullToInt(message.Split('|')[0]);
                        e3.Summary = message.Split('|')[1];

                    }
                }
            }
            catch (Exception ex)
            {
                e3.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                e3.Code = -999;
            }
            if (e3.Code == 100)
            {
                return "";
            }
            else
            {
                return e3.Summary;
            }
         }

        //节点批准后
        public override string StepBtachApproved(bool isTaskFinish, int stepid)
        {
            // Called after a step is approved; besides TaskID and UserID it sends the step id and
            // whether the whole task has finished.
            DataTable dt = new DataTable();
            ReturnCode e3 = new ReturnCode();
            try
            {
                ParameterList sqlPars = new ParameterList();
                sqlPars.addParameter("@TaskID", System.Data.SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                sqlPars.addParameter("@StepID", System.Data.SqlDbType.Int, 0, stepid);
                // isTaskFinish is passed as a Bit, so the procedure receives 1 on the approval
                // that finishes the task and 0 otherwise.
                sqlPars.addParameter("@IsFinished", System.Data.SqlDbType.Bit, 0, isTaskFinish);
                sqlPars.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                string sql = "Rent_ReturnDeposit_BPM_StepBtachApproved";

                e3 = DataSource.RunProc(sql, sqlPars, dt);

                if (dt != null && dt.Rows.Count > 0)
                {
                    string message = dt.Rows[0][0].ToString();
                    if (message.IndexOf("|") > 0)
                    {
                        e3.Code = PublicFuction.CNullToInt(message.Split('|')[0]);
                        e3.Summary = message.Split('|')[1];

                    }
                }
            }
            catch (Exception ex)
            {
                e3.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                e3.Code = -999;
            }
            // Unlike Reject, a non-100 result is thrown as NSBPMException rather than returned. A
            // failing procedure, or a -999 from the catch above, therefore surfaces as an error
            // from the approval call, carrying only the summary text.
            if (e3.Code == 100)
            {
                return "";
            }
            else
            {
                throw new NSBPMException(e3.Summary.ToString());
            }
        }

        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, System.Xml.XmlDocument doc, string isSaved)
        {
           
            // Takes the task and step ids from its string arguments rather than this.TaskID and
            // sends them as VarChar(50), with the saved and finished flags also passed as text.
            DataTable dt = new DataTable();
            ReturnCode e3 = new ReturnCode();

            try
            {
                ParameterList sqlPars = new ParameterList();
                sqlPars.addParameter("@TaskID", System.Data.SqlDbType.VarChar, 50, TaskID);
                sqlPars.addParameter("@StepID", System.Data.SqlDbType.VarChar, 50, StepID);
                sqlPars.addParameter("@IsSaved", System.Data.SqlDbType.VarChar, 50, isSaved);
                sqlPars.addParameter("@IsFinished", System.Data.SqlDbType.VarChar, 50, IsFinished);
                sqlPars.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                string sql = "Rent_ReturnDeposit_BPM_CustomBusiness";

                e3 = DataSource.RunProc(sql, sqlPars, dt);

                if (dt != null && dt.Rows.Count > 0)
                {
                    string message = dt.Rows[0][0].ToString();
                    if (message.IndexOf("|") > 0)
                    {
                        e3.Code = PublicFuction.CNullToInt(message.Split('|')[0]);
                        e3.Summary = message.Split('|')[1];

                    }
                }
            }
            catch (Exception ex)
            {
                e3.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                e3.Code = -999;
            }
            // Follows the same rule as the other string hooks: empty on exactly 100, otherwise the
            // summary.
            return e3.Code == 100 ? String.Empty : e3.Summary;
        }

        public override bool BeforeDelete(bool fromBPM)
        {
            // Acts as a gate before deletion: it returns true only on code 100 and otherwise
            // throws, so it never returns false.
            DataTable dt = new DataTable();
            ReturnCode e3 = new ReturnCode();
            try
            {
                ParameterList sqlPars = new ParameterList();
                sqlPars.addParameter("@TaskID", System.Data.SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                sqlPars.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                string sql = "Rent_ReturnDeposit_BPM_BeforeDelete";

                e3 = DataSource.RunProc(sql, sqlPars, dt);

                if (dt != null && dt.Rows.Count > 0)
                {
                    string message = dt.Rows[0][0].ToString();
                    if (message.IndexOf("|") > 0)
                    {
                        e3.Code = PublicFuction.CNullToInt(message.Split('|')[0]);
                        e3.Summary = message.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                e3.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                e3.Code = -999;
            }
            if (e3.Code == 100)
            {
                return true;
            }
            else
            {
                throw new NSBPMException(e3.Summary.ToString());
            }
         }

        public override bool BeforeRecedeRestart(bool fromBPM)
        {
            // Uses the same gate pattern as BeforeDelete, calling
            // Rent_ReturnDeposit_BPM_BeforeRestart: true on 100, otherwise NSBPMException with the
            // procedure's or the exception's message.
            DataTable dt = new DataTable();
            ReturnCode e3 = new ReturnCode();
            try
            {
                ParameterList sqlPars = new ParameterList();
                sqlPars.addParameter("@TaskID", System.Data.SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                sqlPars.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                string sql = "Rent_ReturnDeposit_BPM_BeforeRestart";

                e3 = DataSource.RunProc(sql, sqlPars, dt);

                if (dt != null && dt.Rows.Count > 0)
                {
                    string message = dt.Rows[0][0].ToString();
                    if (message.IndexOf("|") > 0)
                    {
                        e3.Code = PublicFuction.CNullToInt(message.Split('|')[0]);
                        e3.Summary = message.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                e3.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                e3.Code = -999;
            }
            if (e3.Code == 100)
            {
                return true;
            }
            else
            {
                throw new NSBPMException(e3.Summary.ToString());
            }
        }

        /// <summary>
        /// 流程作废
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string TaskDelete(bool fromBPM)
        {
            // Runs the delete procedure for a task being voided and, like Reject, returns a
            // failure message instead of throwing it.
            DataTable dt = new DataTable();
            ReturnCode e3 = new ReturnCode();

            try
            {
                ParameterList sqlPars = new ParameterList();
                sqlPars.addParameter("@TaskID", System.Data.SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                sqlPars.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                string sql = "Rent_ReturnDeposit_BPM_Delete";

                e3 = DataSource.RunProc(sql, sqlPars, dt);

                if (dt != null && dt.Rows.Count > 0)
                {
                    string message = dt.Rows[0][0].ToString();
                    if (message.IndexOf("|") > 0)
                    {
                        e3.Code = PublicFuction.CNullToInt(message.Split('|')[0]);
                        e3.Summary = message.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                e3.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                e3.Code = -999;
            }
            
            if (e3.Code == 100)
            {
                return "";
            }
            else
            {
                return e3.Summary;
            }
        }
        
        #region 流程取回
        /// <summary>
        /// 重写流程取回后处理业务
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <param name="fromStepID"></param>
        /// <param name="toStepIDs"></param>
        /// <returns></returns>
        public override string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs)
        {
            // Sends only TaskID and the first entry of toStepIDs as @StepID; fromStepID, any
            // further targets and UserID are not passed. An empty toStepIDs array throws inside
            // the try and comes back as the -999 message.
            DataTable dt = new DataTable();
            ReturnCode e3 = new ReturnCode();
            try
            {
                ParameterList sqlPars = new ParameterList();
                sqlPars.addParameter("@TaskID", System.Data.SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                sqlPars.addParameter("@StepID", System.Data.SqlDbType.Int, 0, toStepIDs[0]);

                string sql = "Rent_ReturnDeposit_BPM_RecedeBack";

                e3 = DataSource.RunProc(sql, sqlPars, dt);

                if (dt != null && dt.Rows.Count > 0)
                {
                    string message = dt.Rows[0][0].ToString();
                    if (message.IndexOf("|") > 0)
                    {
                        e3.Code = PublicFuction.CNullToInt(message.Split('|')[0]);
                        e3.Summary = message.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                e3.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                e3.Code = -999;
            }
            if (e3.Code == 100)
            {
                return "";
            }
            else
            {
                return e3.Summary;
            }
        }
        #endregion 
          #endregion    
    }
}
