/*
 * Links one workflow process to its business data. Each lifecycle hook the workflow engine calls
 * (reject, recede-restart, delete, abort, approve, custom step) runs a matching stored procedure,
 * passing the task ID and the session user. Most hooks read a "code|message" string from the first
 * cell the procedure returns. They treat code 100 as success and return an empty string, and
 * otherwise return the message. RecedeRestart counts any positive code as success and may forward
 * that code to an OA handler, BeforeDelete throws instead of returning text, and BeforeContinue
 * always throws.
 */
using System;
using COSystemLib;
using COSystemLib.BPMWorkFlow;
using System.Data;
using COSystemLib.Base;
using System.Web;
using Obtelix.Interface;
namespace PrideNex.Process
{
    /// <summary>
    /// The hooks share no fields besides the inherited TaskID and processName, and each builds its
    /// own parameter list, so they can run in any order on one instance.
    /// </summary>
    public class ShouldChargeReport : CustomBPMHandler
    {
        /// <summary>
        /// Both the parameterless and the task-ID constructor set the same fixed process name,
        /// overriding whatever the base class holds.
        /// </summary>
        public ShouldChargeReport() 
        {
            processName = "应收款上报流程";
        }
        public ShouldChargeReport(int taskid)
            : base(taskid)
        {
            processName = "应收款上报流程";
        }
        /// <summary>
        /// Here the process name comes from the caller and is left to the base constructor.
        /// </summary>
        public ShouldChargeReport(int taskid, String processName)
            : base(taskid, processName)
        {

        }
        public override string Reject(bool fromBPM)
        {
            DataTable dtCode = new DataTable();
            ReturnCode result = new ReturnCode();
            try
            {
                ParameterList paralist = new ParameterList();
                paralist.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                // When the session holds no UserID the procedure runs as user 1. If there is no
                // current HttpContext this line throws and the hook ends in the -999 branch.
                paralist.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string procedureName = "Sales_ShouldChargeReport_BPM_Reject";
                // RunProc fills dtCode and returns its own ReturnCode. That result stands unless
                // the first cell of the table overrides it below.
                result = DataSource.RunProc(procedureName, paralist, dtCode);
                if (dtCode != null && dtCode.Rows.Count > 0)
                {
                    String strResult = dtCode.Rows[0][0].ToString();
                    // IndexOf must be greater than 0, so the pipe has to follow at least one
                    // character. "100|Done" gives Code 100 and Summary "Done". "|Done", or text
                    // with no pipe, leaves RunProc's result as it was. Only the part between the
                    // first and second pipe becomes Summary, so "5|a|b" yields "a".
                    if (strResult.IndexOf("|") > 0)
                    {
                        result.Code = PublicFuction.CNullToInt(strResult.Split('|')[0]);
                        result.Summary = strResult.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a TaskID that Convert.ToInt32 cannot parse, is turned
                // into code -999 with the replaced message. The engine then gets a text instead of
                // an exception.
                result.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
                result.Code = -999; //其他错误
            }
            // Only 100 counts as success here. Any other code, including -999, sends the summary
            // back to the engine as the reason.
            if (result.Code == 100)
            {
                return "";
            }
            else
            {
                return result.Summary;
            }
        }

        public override string RecedeRestart(bool fromBPM)
        {
            DataTable dtCode = new DataTable();
            ReturnCode result = new ReturnCode();
            try
            {
                ParameterList paralist = new ParameterList();
                paralist.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                paralist.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string procedureName = "Sales_ShouldChargeReport_BPM_RecedeRestart";
                result = DataSource.RunProc(procedureName, paralist, dtCode);
                // This hook does not parse the first cell. RunProc's own code decides success, and
                // any positive value is also used as the ID handed to the OA handler.
                if (result.Code > 0)
                {
                    // The handoff runs only when IsConnectToOA returns "1". JudgeSendToThird fills
                    // isvalidate by reference, and that value is then passed on to
                    // DoMiddleProcess.
                    string isconn = HandleMinoFenOA.IsConnectToOA();
                    if (isconn == "1")
                    {
                        HandleMinoFenOA handle = new HandleMinoFenOA();
                        int isvalidate = 0;
                        if (handle.JudgeSendToThird(result.Code.ToString(), "-1", ref isvalidate))
                        {
                            handle.DoMiddleProcess("-1", result.Code.ToString(),isvalidate);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions thrown by the OA handoff are caught here as well. The caller then
                // sees an error text even though the procedure has already run.
                result.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
                result.Code = -999; //其他错误
            }
            // The success test is a positive code rather than exactly 100 as in the other hooks.
            return result.Code > 0 ? "" : result.Summary;
        }

        public override bool BeforeDelete(bool fromBPM)
        {
            DataTable dtCode = new DataTable();
            ReturnCode result = new ReturnCode();
            try
            {
                ParameterList paralist = new ParameterList();
                paralist.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                paralist.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                String procedureName = "Sales_ShouldChargeReport_BPM_BeforeDelete";
                // The parsing that follows matches Reject, so a "100|..." cell is what lets the
                // delete go ahead.
                result = DataSource.RunProc(procedureName, paralist, dtCode);
                if (dtCode != null && dtCode.Rows.Count > 0)
                {
                    String strResult = dtCode.Rows[0][0].ToString();
                    if (strResult.IndexOf("|") > 0)
                    {
                        result.Code = PublicFuction.CNullToInt(strResult.Split('|')[0]);
                        result.Summary = strResult.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                result.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
                result.Code = -999; //其他错误
            }
            // Failure is reported by throwing NSBPMException with the summary, not by returning a
            // string. The throw stops the engine's delete, including after a caught -999 error.
            if (result.Code == 100)
            {
                return true;
            }
            else
            {
                throw new NSBPMException(result.Summary.ToString());
            }

        }

        public override string TaskDelete(bool fromBPM)
        {
            DataTable dtCode = new DataTable();
            ReturnCode result = new ReturnCode();
            try
            {
                ParameterList paralist = new ParameterList();
                paralist.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                paralist.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                // TaskDelete and Abort call this same procedure.
                String procedureName = "Sales_ShouldChargeReport_BPM_Delete";
                result = DataSource.RunProc(procedureName, paralist, dtCode);
                if (dtCode != null && dtCode.Rows.Count > 0)
                {
                    String strResult = dtCode.Rows[0][0].ToString();
                    if (strResult.IndexOf("|") > 0)
                    {
                        result.Code = PublicFuction.CNullToInt(strResult.Split('|')[0]);
                        result.Summary = strResult.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                result.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
                result.Code = -999; //其他错误
            }
            // An empty string tells the engine the delete succeeded; any other text is returned as
            // the reason it failed.
            if (result.Code == 100)
            {
                return "";
            }
            else
            {
                return result.Summary;
            }
        }

        public override string Abort(bool fromBPM)
        {
            DataTable dtCode = new DataTable();
            ReturnCode result = new ReturnCode();
            try
            {
                ParameterList paralist = new ParameterList();
                paralist.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                paralist.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                // Abort runs the same delete procedure as TaskDelete, so aborting and deleting
                // affect the business data in the same way.
                string procedureName = "Sales_ShouldChargeReport_BPM_Delete";
                result = DataSource.RunProc(procedureName, paralist, dtCode);
                if (dtCode != null && dtCode.Rows.Count > 0)
                {
                    String strResult = dtCode.Rows[0][0].ToString();
                    if (strResult.IndexOf("|") > 0)
                    {
                        result.Code = PublicFuction.CNullToInt(strResult.Split('|')[0]);
                        result.Summary = strResult.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                result.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
                result.Code = -999; //其他错误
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
        public override bool BeforeContinue(bool fromBPM)
        {
            // This throws with a fixed message whatever fromBPM is, so a task of this process
            // never passes the continue check.
            throw new NSBPMException("流程对应的业务已删除或已撤销");
        }

        public override string Approved()
        {
            DataTable dtCode = new DataTable();
            ReturnCode result = new ReturnCode();
            try
            {
                ParameterList paralist = new ParameterList();
                paralist.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                paralist.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                // Approval uses its own procedure but the same first-cell parsing and code 100
                // success rule as Reject.
                string procedureName = "Sales_ShouldChargeReport_BPM_Approved";
                result = DataSource.RunProc(procedureName, paralist, dtCode);
                if (dtCode != null && dtCode.Rows.Count > 0)
                {
                    String strResult = dtCode.Rows[0][0].ToString();
                    if (strResult.IndexOf("|") > 0)
                    {
                        result.Code = PublicFuction.CNullToInt(strResult.Split('|')[0]);
                        result.Summary = strResult.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                result.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
                result.Code = -999; //其他错误
            }
            return result.Code == 100 ? "" : result.Summary;
        }

        /// <summary>
        /// The TaskID parameter hides the inherited TaskID, so this hook uses the value the caller
        /// passes rather than the one held by the instance.
        /// </summary>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, System.Xml.XmlDocument doc, string isSaved)
        {
            DataTable dtCode = new DataTable();
            ReturnCode result = new ReturnCode();
            try
            {
                ParameterList paralist = new ParameterList();
                // The task ID, step ID and flags go to the procedure as strings of up to 50
                // characters, unlike the integer TaskID used by the other hooks.
                paralist.addParameter("@TaskID", SqlDbType.VarChar, 50, TaskID);
                paralist.addParameter("@StepID", SqlDbType.VarChar, 50, StepID);
                paralist.addParameter("@IsSaved", SqlDbType.VarChar, 50, isSaved);
                paralist.addParameter("@IsFinished", SqlDbType.VarChar, 50, IsFinished);
                // The user ID follows the same session lookup and fallback to 1 as the other
                // hooks.
                paralist.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string procedureName = "Sales_ShouldChargeReport_BPM_CustomBusiness";
                result = DataSource.RunProc(procedureName, paralist, dtCode);
                if (dtCode != null && dtCode.Rows.Count > 0)
                {
                    String strResult = dtCode.Rows[0][0].ToString();
                    if (strResult.IndexOf("|") > 0)
                    {
                        result.Code = PublicFuction.CNullToInt(strResult.Split('|')[0]);
                        result.Summary = strResult.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                result.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
                result.Code = -999; //其他错误
            }
            // The same rule as Approved applies: only code 100 gives an empty string, and anything
            // else returns the summary.
            return result.Code == 100 ? "" : result.Summary;
        }

    }
}
