/*
 * Connects each workflow event of the agency commission confirmation form to its own stored
 * procedure in the Rent_AgencyCommission_BPM family. Every override builds a ParameterList that
 * starts with the task ID and runs its procedure through DataSource.RunProc into a result table.
 * It then reads the first cell of the first row as a "code|message" pair that replaces the
 * ReturnCode from RunProc. Code 100 alone counts as success; any other code, including -999 set
 * when an exception is caught, becomes the message handed back. Most events return that message as
 * text, while StepBtachApproved, BeforeDelete and BeforeRecedeRestart throw NSBPMException
 * instead.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml; 
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data.OleDb;
using System.Data.SqlTypes;
using System.Data.SqlClient;


using COSystemLib;
using COSystemLib.Base;
using COSystemLib.Ado;
using System.Diagnostics;
using WyglClass;

using System.Web;
using COSystemLib.BPMWorkFlow;
using PrideNexControl;
using System.Data;
using System.Data.SqlClient;
using XFormDesigner.Framework;
using COSystemLib.Ado;
using AdministrationLib.Certificate;

namespace PrideNex.Process
{
    /// <summary>
    /// 中介公司佣金确认单
    /// </summary>
    public class AgencyCommissionConfirm : CustomBPMHandler
    {
        /// <summary>
        /// All three constructors end by setting the same fixed process name, so the handler
        /// reports one name however it is created.
        /// </summary>
        public AgencyCommissionConfirm() 
        {
            this.processName = "中介公司佣金确认单";
        }

        public AgencyCommissionConfirm(int taskid)
            : base(taskid)
        {
            this.processName = "中介公司佣金确认单";
        }

        /// <summary>
        /// The processName argument reaches the base constructor, but the assignment below replaces
        /// it with the fixed name.
        /// </summary>
        public AgencyCommissionConfirm(int taskid, string processName)
            : base(taskid, processName)
        {
            this.processName = "中介公司佣金确认单";
        }
        public override string Reject(bool fromBPM)//作废
        {
            DataTable dtResult = new DataTable();
            ReturnCode RC = new ReturnCode();
            try
            {
                ParameterList pl = new ParameterList();
                pl.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));		//int
                // The session user ID is sent as a string for the BigInt parameter; when the
                // session holds no UserID the literal "1" is sent instead, so the procedure still
                // runs under that fallback ID.
                pl.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string StredProcedure = "Rent_AgencyCommission_BPM_Reject";
                // RC keeps the RunProc result as the outcome when the procedure returns no row or
                // a first cell without a separator.
                RC = DataSource.RunProc(StredProcedure, pl, dtResult);
                if (dtResult != null && dtResult.Rows.Count > 0)
                {
                    string Result = dtResult.Rows[0][0].ToString();
                    // IndexOf greater than 0 needs at least one character before the pipe:
                    // "100|done" gives Code 100 and Summary "done", while "|done" or "done" leaves
                    // RC as RunProc returned it. Only the segment after the first pipe is kept, so
                    // "5|a|b" yields Summary "a".
                    if (Result.IndexOf("|") > 0)
                    {
                        RC.Code = PublicFuction.CNullToInt(Result.Split('|')[0]);
                        RC.Summary = Result.Split('|')[1];
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception from building the parameters or running the procedure becomes a
                // message through GetReplacedMessage, and code -999 sends it into the failure
                // branch below.
                RC.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                RC.Code = -999;
            }
            // Only code 100 is success and yields an empty string; every other code returns the
            // summary text as the result.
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
        /// Follows the same parameter, parsing and return pattern as Reject, against the procedure
        /// for taking the form back to its fill-in state.
        /// </summary>
        public override string RecedeRestart(bool fromBPM)//取回填写状态
        {
            DataTable dtResult = new DataTable();
            ReturnCode RC = new ReturnCode();
            try
            {
                ParameterList pl = new ParameterList();
                pl.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));		//int
                pl.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string StredProcedure = "Rent_AgencyCommission_BPM_RecedeRestart";
                RC = DataSource.RunProc(StredProcedure, pl, dtResult);
                if (dtResult != null && dtResult.Rows.Count > 0)
                {
                    string Result = dtResult.Rows[0][0].ToString();
                    if (Result.IndexOf("|") > 0)
                    {
                        RC.Code = PublicFuction.CNullToInt(Result.Split('|')[0]);
                        RC.Summary = Result.Split('|')[1];
                    }
                }
            }
            catch (Exception e)
            {
                RC.Summary = new PublicFrame().GetReplacedMessage(e.Message);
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
        /// Also passes the approved step and, as a Bit, whether the whole task has finished, so one
        /// procedure serves both intermediate and final batch approvals.
        /// </summary>
        public override string StepBtachApproved(bool isTaskFinish, int stepid)
        {
            DataTable dtResult = new DataTable();
            ReturnCode RC = new ReturnCode();
            try
            {
                ParameterList pl = new ParameterList();
                pl.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));		//int
                pl.addParameter("@StepID", SqlDbType.Int, 0, stepid);
                pl.addParameter("@IsFinished", SqlDbType.Bit, 0, isTaskFinish);
                pl.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string StredProcedure = "Rent_AgencyCommission_BPM_StepBtachApproved";
                RC = DataSource.RunProc(StredProcedure, pl, dtResult);
                if (dtResult != null && dtResult.Rows.Count > 0)
                {
                    string Result = dtResult.Rows[0][0].ToString();
                    if (Result.IndexOf("|") > 0)
                    {
                        RC.Code = PublicFuction.CNullToInt(Result.Split('|')[0]);
                        RC.Summary = Result.Split('|')[1];
                    }
                }
            }
            catch (Exception e)
            {
                RC.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                RC.Code = -999;
            }
            // Unlike Reject, a code other than 100 is thrown as NSBPMException instead of being
            // returned, so the caller receives the failure as an exception.
            if (RC.Code == 100)
            {
                return "";
            }
            else
            {
                throw new NSBPMException(RC.Summary.ToString());
            }
        }

        /// <summary>
        /// The TaskID parameter hides the inherited TaskID member, and here every value goes to the
        /// procedure as VarChar(50) text without conversion to int.
        /// </summary>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, System.Xml.XmlDocument doc, string isSaved)
        {
           
            DataTable dtResult = new DataTable();
            ReturnCode RC = new ReturnCode();
            try
            {
                ParameterList pl = new ParameterList();
                pl.addParameter("@TaskID", SqlDbType.VarChar, 50, TaskID);
                pl.addParameter("@StepID", SqlDbType.VarChar, 50, StepID);
                // isSaved and IsFinished are passed on unchanged as the strings the engine
                // supplied; the procedure alone interprets them.
                pl.addParameter("@IsSaved", SqlDbType.VarChar, 50, isSaved);
                pl.addParameter("@IsFinished", SqlDbType.VarChar, 50, IsFinished);
                pl.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string StredProcedure = "Rent_AgencyCommission_BPM_CustomBusiness";
                RC = DataSource.RunProc(StredProcedure, pl, dtResult);
                if (dtResult != null && dtResult.Rows.Count > 0)
                {
                    string Result = dtResult.Rows[0][0].ToString();
                    if (Result.IndexOf("|") > 0)
                    {
                        RC.Code = PublicFuction.CNullToInt(Result.Split('|')[0]);
                        RC.Summary = Result.Split('|')[1];
                    }
                }
            }
            catch (Exception e)
            {
                RC.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                RC.Code = -999;
            }
       
            if (RC.Code == 100)
            {
                return string.Empty;
            }
            else
            {
                return RC.Summary;
            }
        }      

        /// <summary>
        /// Guard before deletion: returns true only on code 100 and otherwise throws, so it never
        /// returns false.
        /// </summary>
        public override bool BeforeDelete(bool fromBPM)
        {
            DataTable dtResult = new DataTable();
            ReturnCode RC = new ReturnCode();
            try
            {
                ParameterList pl = new ParameterList();
                pl.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));		//int
                pl.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string StredProcedure = "Rent_AgencyCommission_BPM_BeforeDelete";
                RC = DataSource.RunProc(StredProcedure, pl, dtResult);
                if (dtResult != null && dtResult.Rows.Count > 0)
                {
                    string Result = dtResult.Rows[0][0].ToString();
                    if (Result.IndexOf("|") > 0)
                    {
                        RC.Code = PublicFuction.CNullToInt(Result.Split('|')[0]);
                        RC.Summary = Result.Split('|')[1];
                    }
                }
            }
            catch (Exception e)
            {
                RC.Summary = new PublicFrame().GetReplacedMessage(e.Message);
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
        /// Calls the BeforeRestart procedure, which differs from the one RecedeRestart uses, and
        /// like BeforeDelete it either returns true or throws.
        /// </summary>
        public override bool BeforeRecedeRestart(bool fromBPM)
        {
            DataTable dtResult = new DataTable();
            ReturnCode RC = new ReturnCode();
            try
            {
                ParameterList pl = new ParameterList();
                pl.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));		//int
                pl.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string StredProcedure = "Rent_AgencyCommission_BPM_BeforeRestart";
                RC = DataSource.RunProc(StredProcedure, pl, dtResult);
                if (dtResult != null && dtResult.Rows.Count > 0)
                {
                    string Result = dtResult.Rows[0][0].ToString();
                    if (Result.IndexOf("|") > 0)
                    {
                        RC.Code = PublicFuction.CNullToInt(Result.Split('|')[0]);
                        RC.Summary = Result.Split('|')[1];
                    }
                }
            }
            catch (Exception e)
            {
                RC.Summary = new PublicFrame().GetReplacedMessage(e.Message);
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
        /// Runs the delete procedure on its own, apart from the BeforeDelete guard; a failure comes
        /// back as message text, not as an exception.
        /// </summary>
        public override string TaskDelete(bool fromBPM)
        {
            DataTable dtResult = new DataTable();
            ReturnCode RC = new ReturnCode();
            try
            {
                ParameterList pl = new ParameterList();
                pl.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));		//int
                pl.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string StredProcedure = "Rent_AgencyCommission_BPM_Delete";
                RC = DataSource.RunProc(StredProcedure, pl, dtResult);
                if (dtResult != null && dtResult.Rows.Count > 0)
                {
                    string Result = dtResult.Rows[0][0].ToString();
                    if (Result.IndexOf("|") > 0)
                    {
                        RC.Code = PublicFuction.CNullToInt(Result.Split('|')[0]);
                        RC.Summary = Result.Split('|')[1];
                    }
                }
            }
            catch (Exception e)
            {
                RC.Summary = new PublicFrame().GetReplacedMessage(e.Message);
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
        public override string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs)
        {
            DataTable dtResult = new DataTable();
            ReturnCode RC = new ReturnCode();
            try
            {
                ParameterList pl = new ParameterList();
                pl.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));		//int
                // Only the first target in toStepIDs is sent. An empty array makes the index
                // throw, and the catch turns that into code -999 and returns the exception
                // message.
                pl.addParameter("@StepID", SqlDbType.Int, 0, toStepIDs[0]);		//int
                string StredProcedure = "Rent_AgencyCommission_BPM_RecedeBack";
                RC = DataSource.RunProc(StredProcedure, pl, dtResult);
                if (dtResult != null && dtResult.Rows.Count > 0)
                {
                    string Result = dtResult.Rows[0][0].ToString();
                    if (Result.IndexOf("|") > 0)
                    {
                        RC.Code = PublicFuction.CNullToInt(Result.Split('|')[0]);
                        RC.Summary = Result.Split('|')[1];
                    }
                }
            }
            catch (Exception e)
            {
                RC.Summary = new PublicFrame().GetReplacedMessage(e.Message);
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
    }
}
