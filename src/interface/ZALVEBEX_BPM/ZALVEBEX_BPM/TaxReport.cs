/*
 * Connects three workflow processes (tax filing, tomb-site construction and tomb-pattern
 * construction) to the BPM engine by overriding the hook methods of CustomBPMHandler. Each hook
 * runs one stored procedure whose name is the module, the process and the action, such as
 * Sales_TaxReport_BPM_Reject. Most hooks pass the task id and the session user id. Most hooks then
 * read the first cell of the first returned row as "code|summary" and treat code 100 as success.
 * The string hooks return an empty string on success and the summary text otherwise; BeforeDelete
 * throws instead. Any exception is turned into code -999 with a reworded message.
 */
using System;
using System.Data;
using System.Xml;
using System.Web;
using System.Web.SessionState;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Web.Profile;
using System.Xml.Serialization;
using System.Web.Services;

using COSystemLib;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;
using ObteLix.Sales;
using Obtelix.Interface;
using XFormDesigner.Framework;

namespace PrideNex.Process
{
    //税费申报流程
    public class TaxReport : COSystemLib.BPMWorkFlow.CustomBPMHandler
    {
        /// <summary>
        /// Sets processName to the tax filing process name so that handlers created without a task
        /// still identify their process.
        /// </summary>
        public TaxReport()
        {
            processName = "税费申报流程";
        }
        /// <summary>
        /// Passes the task id to the base handler, which supplies this.TaskID to every hook below,
        /// then sets the same process name as the parameterless constructor.
        /// </summary>
        public TaxReport(int taskid)
            : base(taskid)
        {
            processName = "税费申报流程";
        }
        /// <summary>
        /// Unlike the other two constructors, this one does not assign processName itself and
        /// relies on what the base constructor does with the name passed in.
        /// </summary>
        public TaxReport(int taskid, string processName)
            : base(taskid, processName)
        {
        }

        //驳回流程
        public override string Reject(bool fromBPM)
        {
            // The procedure fills this table with its result set; if it returns no rows, the table
            // stays empty and the code from RunProc is kept as is.
            DataTable dt1 = new DataTable();
            // Holds the outcome that decides the return value: RunProc's code, then possibly
            // overridden by the result row, or set to -999 by the catch block.
            ReturnCode _ReturnCode = new ReturnCode();
            try
            {
                ParameterList p = new ParameterList();
                p.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                // When the session has no UserID, the literal "1" is sent so the BigInt parameter
                // is never null. If there is no current HTTP context or session, this line throws
                // and the catch block reports the error.
                p.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string sp = "Sales_TaxReport_BPM_Reject";
                // RunProc returns its own ReturnCode, which replaces the fresh instance created
                // above; its code counts only if the result row below does not override it.
                _ReturnCode = DataSource.RunProc(sp, p, dt1);
                if (dt1 != null && dt1.Rows.Count > 0)
                {
                    // Only column 0 of row 0 is read; any further rows or columns are ignored.
                    string str = dt1.Rows[0][0].ToString();
                    // The pipe must exist and must not be the first character. For example,
                    // "100|OK" gives Code 100 and Summary "OK", and "100|a|b" gives Summary "a"
                    // because text after a second pipe is dropped. "|OK" or a value with no pipe
                    // leaves RunProc's result unchanged.
                    if (str.IndexOf("|") > 0)
                    {
                        _ReturnCode.Code = PublicFuction.CNullToInt(str.Split('|')[0]);
                        _ReturnCode.Summary = str.Split('|')[1];
                    }
                }
            }
            catch (Exception exp)
            {
                // GetReplacedMessage rewrites the exception text before it reaches the user, and
                // -999 keeps the hook from reporting success.
                _ReturnCode.Summary = new PublicFrame().GetReplacedMessage(exp.Message);
                _ReturnCode.Code = -999;
            }
            // Only exactly 100 counts as success; any other code, including other positive values,
            // returns the summary as the message.
            if (_ReturnCode.Code == 100)
            {
                return "";
            }
            else
            {
                return _ReturnCode.Summary;
            }
        }

        //撤销操作
        public override string RecedeRestart(bool fromBPM)
        {
            DataTable dt1 = new DataTable();
            ReturnCode _ReturnCode = new ReturnCode();
            try
            {
                ParameterList p = new ParameterList();
                // Sends the same two parameters as Reject: the task id as Int and the session
                // user, or "1" when there is none.
                p.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                p.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string sp = "Sales_TaxReport_BPM_RecedeRestart";
                _ReturnCode = DataSource.RunProc(sp, p, dt1);
                // This hook judges RunProc's own code and does not read the result row, and it
                // treats any positive code as success, not only 100.
                if (_ReturnCode.Code > 0)
                {
                    // The OA step runs only after the procedure has reported a positive code, so
                    // an undo that fails in the database never reaches the OA system.
                    string isConnectToOA = HandleMinoFenOA.IsConnectToOA();
                    if (isConnectToOA == "1")
                    {
                        HandleMinoFenOA oa = new HandleMinoFenOA();
                        int sendType = 0;
                        // The positive return code itself, as text, is handed to the OA calls as
                        // the identifier of the record to process.
                        string code = _ReturnCode.Code.ToString();
                        // JudgeSendToThird decides whether to forward and sets sendType through
                        // the ref argument. DoMiddleProcess then receives that value together with
                        // the same "-1" and code.
                        if (oa.JudgeSendToThird(code, "-1", ref sendType))
                        {
                            oa.DoMiddleProcess("-1", code, sendType);
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                _ReturnCode.Summary = new PublicFrame().GetReplacedMessage(exp.Message);
                _ReturnCode.Code = -999;
            }
            // Empty string for any positive code, otherwise the summary, which may come from
            // RunProc or from the catch block.
            return _ReturnCode.Code > 0 ? "" : _ReturnCode.Summary;
            
        }

        //删除流程前操作,此时流程实例未被删除
        public override bool BeforeDelete(bool fromBPM)
        {
            // Runs the same call-and-parse sequence as Reject, but against the pre-delete
            // procedure.
            DataTable dt1 = new DataTable();
            ReturnCode _ReturnCode = new ReturnCode();
            try
            {
                ParameterList p = new ParameterList();
                p.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                p.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                // This procedure runs while the workflow instance still exists, so it can still
                // look up the task's data.
                string sp = "Sales_TaxReport_BPM_BeforeDelete";
                _ReturnCode = DataSource.RunProc(sp, p, dt1);
                if (dt1 != null && dt1.Rows.Count > 0)
                {
                    string str = dt1.Rows[0][0].ToString();
                    if (str.IndexOf("|") > 0)
                    {
                        _ReturnCode.Code = PublicFuction.CNullToInt(str.Split('|')[0]);
                        _ReturnCode.Summary = str.Split('|')[1];
                    }
                }
            }
            catch (Exception exp)
            {
                _ReturnCode.Summary = new PublicFrame().GetReplacedMessage(exp.Message);
                _ReturnCode.Code = -999;
            }
            //code 100代表删除操作可以继续下去
            if (_ReturnCode.Code == 100)
            {
                return true;
            }
            else
            {
                // Throwing here, rather than returning false, passes the procedure's message to
                // the BPM engine as an NSBPMException. The method therefore never returns false.
                throw new NSBPMException(_ReturnCode.Summary.ToString());
            }
        }


        /// <summary>
        ///任务删除时执行的自定义代码
        /// </summary>
        public override string TaskDelete(bool fromBPM)
        {
            DataTable dt1 = new DataTable();
            ReturnCode _ReturnCode = new ReturnCode();
            try
            {
                ParameterList p = new ParameterList();
                p.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                p.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                // The same delete procedure is also called by Abort below.
                string sp = "Sales_TaxReport_BPM_Delete";
                _ReturnCode = DataSource.RunProc(sp, p, dt1);
                if (dt1 != null && dt1.Rows.Count > 0)
                {
                    string str = dt1.Rows[0][0].ToString();
                    if (str.IndexOf("|") > 0)
                    {
                        _ReturnCode.Code = PublicFuction.CNullToInt(str.Split('|')[0]);
                        _ReturnCode.Summary = str.Split('|')[1];
                    }
                }
            }
            catch (Exception exp)
            {
                _ReturnCode.Summary = new PublicFrame().GetReplacedMessage(exp.Message);
                _ReturnCode.Code = -999;
            }
            if (_ReturnCode.Code == 100)
            {
                return "";
            }
            else
            {
                return _ReturnCode.Summary;
            }
        }

        //流程终止操作
        public override string Abort(bool fromBPM)
        {
            DataTable dt1 = new DataTable();
            ReturnCode _ReturnCode = new ReturnCode();
            try
            {
                ParameterList p = new ParameterList();
                p.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                p.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                // Calls the same procedure name as TaskDelete, so an abort and a task deletion do
                // the same database work for this process.
                string sp = "Sales_TaxReport_BPM_Delete";
                _ReturnCode = DataSource.RunProc(sp, p, dt1);
                if (dt1 != null && dt1.Rows.Count > 0)
                {
                    string str = dt1.Rows[0][0].ToString();
                    if (str.IndexOf("|") > 0)
                    {
                        _ReturnCode.Code = PublicFuction.CNullToInt(str.Split('|')[0]);
                        _ReturnCode.Summary = str.Split('|')[1];
                    }
                }
            }
            catch (Exception exp)
            {
                _ReturnCode.Summary = new PublicFrame().GetReplacedMessage(exp.Message);
                _ReturnCode.Code = -999;
            }
            if (_ReturnCode.Code == 100)
            {
                return "";
            }
            else
            {
                return _ReturnCode.Summary;
            }
        }

        //继续流程前操作，本流程不允许继续
        public override bool BeforeContinue(bool fromBPM)
        {
            // Throws on every call, so a stopped tax filing flow can never be resumed; the message
            // says its business record has been deleted or revoked.
            throw new NSBPMException("流程对应的业务已删除或已撤销");
        }

        //流程通过操作
        public override string Approved()
        {
            DataTable dt1 = new DataTable();
            ReturnCode _ReturnCode = new ReturnCode();
            try
            {
                ParameterList p = new ParameterList();
                p.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                p.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                // The single-expression return at the end applies the same rule as Reject: empty
                // string only for code 100.
                string sp = "Sales_TaxReport_BPM_Approved";
                _ReturnCode = DataSource.RunProc(sp, p, dt1);
                if (dt1 != null && dt1.Rows.Count > 0)
                {
                    string str = dt1.Rows[0][0].ToString();
                    if (str.IndexOf("|") > 0)
                    {
                        _ReturnCode.Code = PublicFuction.CNullToInt(str.Split('|')[0]);
                        _ReturnCode.Summary = str.Split('|')[1];
                    }
                }
            }
            catch (Exception exp)
            {
                _ReturnCode.Summary = new PublicFrame().GetReplacedMessage(exp.Message);
                _ReturnCode.Code = -999;
            }
            return _ReturnCode.Code == 100 ? "" : _ReturnCode.Summary;
        }

        //流程提交前执行的自定义代码
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            DataTable dt1 = new DataTable();
            ReturnCode _ReturnCode = new ReturnCode();
            try
            {
                ParameterList p = new ParameterList();
                p.addParameter("@TaskID", SqlDbType.VarChar, 50, TaskID);
                p.addParameter("@StepID", SqlDbType.VarChar, 50, StepID);
                p.addParameter("@IsSaved", SqlDbType.VarChar, 50, isSaved);
                p.addParameter("@IsFinished", SqlDbType.VarChar, 50, IsFinished);
                // Only the user id is typed as BigInt here, with the same fallback to "1" when the
                // session has no UserID.
                p.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string sp = "Sales_TaxReport_BPM_CustomBusiness";
                _ReturnCode = DataSource.RunProc(sp, p, dt1);
                if (dt1 != null && dt1.Rows.Count > 0)
                {
                    string str = dt1.Rows[0][0].ToString();
                    if (str.IndexOf("|") > 0)
                    {
                        _ReturnCode.Code = PublicFuction.CNullToInt(str.Split('|')[0]);
                        _ReturnCode.Summary = str.Split('|')[1];
                    }
                }
            }
            catch (Exception exp)
            {
                _ReturnCode.Summary = new PublicFrame().GetReplacedMessage(exp.Message);
                _ReturnCode.Code = -999;
            }
            // An empty string lets the submission go ahead; any other code returns the summary
            // text.
            return _ReturnCode.Code == 100 ? "" : _ReturnCode.Summary;
        }
    }

    //墓位施工流程
    public class TombConstruction : COSystemLib.BPMWorkFlow.CustomBPMHandler
    {
        /// <summary>
        /// Handler for the tomb-site construction process; its procedures carry the
        /// CustomerService_TombConstruction_BPM_ prefix.
        /// </summary>
        public TombConstruction()
        {
            processName = "墓位施工流程";
        }
        /// <summary>
        /// Passes the task id to the base handler and sets the same process name as the
        /// parameterless constructor.
        /// </summary>
        public TombConstruction(int taskid)
            : base(taskid)
        {
            processName = "墓位施工流程";
        }
        public TombConstruction(int taskid, string processName)
            : base(taskid, processName)
        {
            processName = "墓位施工流程";
        }

        //驳回流程
        public override string Reject(bool fromBPM)
        {
            // Uses the same table-and-parse sequence as TaxReport.Reject, against this process's
            // reject procedure.
            DataTable dt1 = new DataTable();
            ReturnCode _ReturnCode = new ReturnCode();
            try
            {
                ParameterList p = new ParameterList();
                p.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                p.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                // Like every hook in this class, it sends only the task id and the session user
                // id.
                string sp = "CustomerService_TombConstruction_BPM_Reject";
                _ReturnCode = DataSource.RunProc(sp, p, dt1);
                if (dt1 != null && dt1.Rows.Count > 0)
                {
                    string str = dt1.Rows[0][0].ToString();
                    if (str.IndexOf("|") > 0)
                    {
                        _ReturnCode.Code = PublicFuction.CNullToInt(str.Split('|')[0]);
                        _ReturnCode.Summary = str.Split('|')[1];
                    }
                }
            }
            catch (Exception exp)
            {
                _ReturnCode.Summary = new PublicFrame().GetReplacedMessage(exp.Message);
                _ReturnCode.Code = -999;
            }
            if (_ReturnCode.Code == 100)
            {
                return "";
            }
            else
            {
                return _ReturnCode.Summary;
            }
        }

        //撤销操作
        public override string RecedeRestart(bool fromBPM)
        {
            // Unlike the TaxReport version, this undo parses the result row and requires exactly
            // code 100, and it makes no OA calls.
            DataTable dt1 = new DataTable();
            ReturnCode _ReturnCode = new ReturnCode();
            try
            {
                ParameterList p = new ParameterList();
                p.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                p.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                // On success the hook returns an empty string; any other code returns the summary
                // from the row or from RunProc.
                string sp = "CustomerService_TombConstruction_BPM_RecedeRestart";
                _ReturnCode = DataSource.RunProc(sp, p, dt1);
                if (dt1 != null && dt1.Rows.Count > 0)
                {
                    string str = dt1.Rows[0][0].ToString();
                    if (str.IndexOf("|") > 0)
                    {
                        _ReturnCode.Code = PublicFuction.CNullToInt(str.Split('|')[0]);
                        _ReturnCode.Summary = str.Split('|')[1];
                    }
                }
            }
            catch (Exception exp)
            {
                _ReturnCode.Summary = new PublicFrame().GetReplacedMessage(exp.Message);
                _ReturnCode.Code = -999;
            }
            if (_ReturnCode.Code == 100)
            {
                return "";
            }
            else
            {
                return _ReturnCode.Summary;
            }
        }

        //流程提交前执行的自定义代码
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            // Sends the engine's TaskID, StepID, isSaved and IsFinished as VarChar(50), plus the
            // session user, the same way as TaxReport.DoCustomBusiness.
            DataTable dt1 = new DataTable();
            ReturnCode _ReturnCode = new ReturnCode();
            try
            {
                ParameterList p = new ParameterList();
                p.addParameter("@TaskID", SqlDbType.VarChar, 50, TaskID);
                p.addParameter("@StepID", SqlDbType.VarChar, 50, StepID);
                p.addParameter("@IsSaved", SqlDbType.VarChar, 50, isSaved);
                p.addParameter("@IsFinished", SqlDbType.VarChar, 50, IsFinished);
                p.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string sp = "CustomerService_TombConstruction_BPM_CustomBusiness";
                _ReturnCode = DataSource.RunProc(sp, p, dt1);
                if (dt1 != null && dt1.Rows.Count > 0)
                {
                    string str = dt1.Rows[0][0].ToString();
                    if (str.IndexOf("|") > 0)
                    {
                        _ReturnCode.Code = PublicFuction.CNullToInt(str.Split('|')[0]);
                        _ReturnCode.Summary = str.Split('|')[1];
                    }
                }
            }
            catch (Exception exp)
            {
                _ReturnCode.Summary = new PublicFrame().GetReplacedMessage(exp.Message);
                _ReturnCode.Code = -999;
            }
            // string.Empty and "" are the same value, so callers see the same success signal as in
            // the other handlers.
            return _ReturnCode.Code == 100 ? string.Empty : _ReturnCode.Summary;
        }

        //任务删除时执行的自定义代码
        public override string TaskDelete(bool fromBPM)
        {
            // Has the same shape as Reject, against this process's delete procedure.
            DataTable dt1 = new DataTable();
            ReturnCode _ReturnCode = new ReturnCode();
            try
            {
                ParameterList p = new ParameterList();
                p.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                p.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string sp = "CustomerService_TombConstruction_BPM_Delete";
                _ReturnCode = DataSource.RunProc(sp, p, dt1);
                if (dt1 != null && dt1.Rows.Count > 0)
                {
                    string str = dt1.Rows[0][0].ToString();
                    if (str.IndexOf("|") > 0)
                    {
                        _ReturnCode.Code = PublicFuction.CNullToInt(str.Split('|')[0]);
                        _ReturnCode.Summary = str.Split('|')[1];
                    }
                }
            }
            catch (Exception exp)
            {
                _ReturnCode.Summary = new PublicFrame().GetReplacedMessage(exp.Message);
                _ReturnCode.Code = -999;
            }
            if (_ReturnCode.Code == 100)
            {
                return "";
            }
            else
            {
                return _ReturnCode.Summary;
            }
        }

        //退回上步操作
        public override string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs)
        {
            DataTable dt1 = new DataTable();
            ReturnCode _ReturnCode = new ReturnCode();
            try
            {
                ParameterList p = new ParameterList();
                p.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                // An empty toStepIDs array throws IndexOutOfRangeException here; the catch turns
                // it into code -999, so the hook returns an error message instead of failing the
                // engine call.
                p.addParameter("@StepID", SqlDbType.Int, 0, toStepIDs[0]);
                // This procedure receives no @UserID parameter, unlike the other hooks in this
                // class.
                string sp = "CustomerService_TombConstruction_BPM_RecedeBack";
                _ReturnCode = DataSource.RunProc(sp, p, dt1);
                if (dt1 != null && dt1.Rows.Count > 0)
                {
                    string str = dt1.Rows[0][0].ToString();
                    if (str.IndexOf("|") > 0)
                    {
                        _ReturnCode.Code = PublicFuction.CNullToInt(str.Split('|')[0]);
                        _ReturnCode.Summary = str.Split('|')[1];
                    }
                }
            }
            catch (Exception exp)
            {
                _ReturnCode.Summary = new PublicFrame().GetReplacedMessage(exp.Message);
                _ReturnCode.Code = -999;
            }
            // As elsewhere, only code 100 from the procedure or its result row makes the step-back
            // succeed.
            if (_ReturnCode.Code == 100)
            {
                return "";
            }
            else
            {
                return _ReturnCode.Summary;
            }
        }
    }

    //墓型施工流程
    public class TombPatternConstruction : COSystemLib.BPMWorkFlow.CustomBPMHandler
    {
        /// <summary>
        /// Handler for the tomb-pattern construction process; it mirrors TombConstruction but calls
        /// the EngineeringManagement_TombPatternConstruction_BPM_ procedures.
        /// </summary>
        public TombPatternConstruction()
        {
            processName = "墓型施工流程";
        }
        /// <summary>
        /// Passes the task id to the base handler and sets the same process name as the
        /// parameterless constructor.
        /// </summary>
        public TombPatternConstruction(int taskid)
            : base(taskid)
        {
            processName = "墓型施工流程";
        }
        public TombPatternConstruction(int taskid, string processName)
            : base(taskid, processName)
        {
            processName = "墓型施工流程";
        }

        //驳回流程
        public override string Reject(bool fromBPM)
        {
            // Uses the same table-and-parse sequence as TombConstruction.Reject; the
            // "code|summary" row, when present, overrides RunProc's code.
            DataTable dt1 = new DataTable();
            ReturnCode _ReturnCode = new ReturnCode();
            try
            {
                ParameterList p = new ParameterList();
                p.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                p.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string sp = "EngineeringManagement_TombPatternConstruction_BPM_Reject";
                _ReturnCode = DataSource.RunProc(sp, p, dt1);
                if (dt1 != null && dt1.Rows.Count > 0)
                {
                    string str = dt1.Rows[0][0].ToString();
                    if (str.IndexOf("|") > 0)
                    {
                        _ReturnCode.Code = PublicFuction.CNullToInt(str.Split('|')[0]);
                        _ReturnCode.Summary = str.Split('|')[1];
                    }
                }
            }
            catch (Exception exp)
            {
                _ReturnCode.Summary = new PublicFrame().GetReplacedMessage(exp.Message);
                _ReturnCode.Code = -999;
            }
            if (_ReturnCode.Code == 100)
            {
                return "";
            }
            else
            {
                return _ReturnCode.Summary;
            }
        }

        //撤销操作
        public override string RecedeRestart(bool fromBPM)
        {
            // Like TombConstruction and unlike TaxReport, this undo requires exactly 100 and makes
            // no OA calls.
            DataTable dt1 = new DataTable();
            ReturnCode _ReturnCode = new ReturnCode();
            try
            {
                ParameterList p = new ParameterList();
                p.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                p.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                // On success the hook returns an empty string; otherwise it returns the summary.
                string sp = "EngineeringManagement_TombPatternConstruction_BPM_RecedeRestart";
                _ReturnCode = DataSource.RunProc(sp, p, dt1);
                if (dt1 != null && dt1.Rows.Count > 0)
                {
                    string str = dt1.Rows[0][0].ToString();
                    if (str.IndexOf("|") > 0)
                    {
                        _ReturnCode.Code = PublicFuction.CNullToInt(str.Split('|')[0]);
                        _ReturnCode.Summary = str.Split('|')[1];
                    }
                }
            }
            catch (Exception exp)
            {
                _ReturnCode.Summary = new PublicFrame().GetReplacedMessage(exp.Message);
                _ReturnCode.Code = -999;
            }
            if (_ReturnCode.Code == 100)
            {
                return "";
            }
            else
            {
                return _ReturnCode.Summary;
            }
        }

        //流程提交前执行的自定义代码
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            // The string arguments from the engine go to the procedure as VarChar(50), with the
            // session user id as BigInt.
            DataTable dt1 = new DataTable();
            ReturnCode _ReturnCode = new ReturnCode();
            try
            {
                ParameterList p = new ParameterList();
                p.addParameter("@TaskID", SqlDbType.VarChar, 50, TaskID);
                p.addParameter("@StepID", SqlDbType.VarChar, 50, StepID);
                p.addParameter("@IsSaved", SqlDbType.VarChar, 50, isSaved);
                p.addParameter("@IsFinished", SqlDbType.VarChar, 50, IsFinished);
                p.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string sp = "EngineeringManagement_TombPatternConstruction_BPM_CustomBusiness";
                _ReturnCode = DataSource.RunProc(sp, p, dt1);
                if (dt1 != null && dt1.Rows.Count > 0)
                {
                    string str = dt1.Rows[0][0].ToString();
                    if (str.IndexOf("|") > 0)
                    {
                        _ReturnCode.Code = PublicFuction.CNullToInt(str.Split('|')[0]);
                        _ReturnCode.Summary = str.Split('|')[1];
                    }
                }
            }
            catch (Exception exp)
            {
                _ReturnCode.Summary = new PublicFrame().GetReplacedMessage(exp.Message);
                _ReturnCode.Code = -999;
            }
            return _ReturnCode.Code == 100 ? string.Empty : _ReturnCode.Summary;
        }

        //任务删除时执行的自定义代码
        public override string TaskDelete(bool fromBPM)
        {
            // The delete procedure receives the task id as Int plus the session user, with the
            // same result-row parsing.
            DataTable dt1 = new DataTable();
            ReturnCode _ReturnCode = new ReturnCode();
            try
            {
                ParameterList p = new ParameterList();
                p.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                p.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string sp = "EngineeringManagement_TombPatternConstruction_BPM_Delete";
                _ReturnCode = DataSource.RunProc(sp, p, dt1);
                if (dt1 != null && dt1.Rows.Count > 0)
                {
                    string str = dt1.Rows[0][0].ToString();
                    if (str.IndexOf("|") > 0)
                    {
                        _ReturnCode.Code = PublicFuction.CNullToInt(str.Split('|')[0]);
                        _ReturnCode.Summary = str.Split('|')[1];
                    }
                }
            }
            catch (Exception exp)
            {
                _ReturnCode.Summary = new PublicFrame().GetReplacedMessage(exp.Message);
                _ReturnCode.Code = -999;
            }
            if (_ReturnCode.Code == 100)
            {
                return "";
            }
            else
            {
                return _ReturnCode.Summary;
            }
        }

        //退回上步操作
        public override string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs)
        {
            DataTable dt1 = new DataTable();
            ReturnCode _ReturnCode = new ReturnCode();
            try
            {
                ParameterList p = new ParameterList();
                p.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                p.addParameter("@StepID", SqlDbType.Int, 0, toStepIDs[0]);
                string sp = "EngineeringManagement_TombPatternConstruction_BPM_RecedeBack";
                _ReturnCode = DataSource.RunProc(sp, p, dt1);
                if (dt1 != null && dt1.Rows.Count > 0)
                {
                    string str = dt1.Rows[0][0].ToString();
                    if (str.IndexOf("|") > 0)
                    {
                        _ReturnCode.Code = PublicFuction.CNullToInt(str.Split('|')[0]);
                        _ReturnCode.Summary = str.Split('|')[1];
                    }
                }
            }
            catch (Exception exp)
            {
                _ReturnCode.Summary = new PublicFrame().GetReplacedMessage(exp.Message);
                _ReturnCode.Code = -999;
            }
            // Returns an empty string when the step-back succeeded with code 100; otherwise it
            // returns the procedure's or the exception's message.
            if (_ReturnCode.Code == 100)
            {
                return "";
            }
            else
            {
                return _ReturnCode.Summary;
            }
        }
    }
}
