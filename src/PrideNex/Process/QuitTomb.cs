/*
 * Hands each workflow event of a grave-return process to its own stored procedure, named
 * Sales_QuitTomb_BPM_ followed by the event. Every override passes the task id and the session
 * user, runs the procedure, and reads an optional "code|summary" reply from the first cell of the
 * returned table. Code 100 means success. Reject, RecedeRestart, TaskDelete and DoCustomBusiness
 * return "" or the summary, while BeforeDelete returns true or throws. Exceptions anywhere in the
 * try become code -999 with a translated message.
 */
using System;
using COSystemLib.BPMWorkFlow;
using COSystemLib;
using System.Data.SqlClient;
using System.Data;
using COSystemLib.Ado;
using System.Xml;
using COSystemLib.Base;

namespace PrideNex.Process
{
    public class QuitTomb : CustomBPMHandler
    {
        public QuitTomb()
            : base()
        {
            processName = "退墓流程";
        }

        public QuitTomb(int taskid)
            : base(taskid)
        {
            processName = "退墓流程";
        }

        /// <summary>
        /// This constructor leaves processName to the base and does not set the fixed name used by
        /// the other two.
        /// </summary>
        public QuitTomb(int taskid, string processName)
            : base(taskid, processName)
        {
        }

        /// <summary>
        /// 流程中止操作
        /// </summary>
        /// <returns></returns>
        public override string Reject(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList pl = new ParameterList();
                pl.addParameter("@TaskID", System.Data.SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                // The user id comes from the web session, and "1" is sent when the session has no
                // UserID. HttpContext.Current must exist here, or the resulting exception is
                // caught as code -999.
                pl.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, (System.Web.HttpContext.Current.Session["UserID"] != null) ?
                                    (System.Web.HttpContext.Current.Session["UserID"].ToString()) : ("1"));
                string procName = "Sales_QuitTomb_BPM_Reject";

                // rc first holds RunProc's result. The reply below overrides it only when its text
                // has a bar after the first character.
                rc = DataSource.RunProc(procName, pl, dt);

                if (dt != null && dt.Rows.Count > 0)
                {
                    string returnInfo = dt.Rows[0][0].ToString();
                    // For a reply of "100|ok", the code is 100 and the method returns "". For
                    // "-1|busy", it returns "busy".
                    if (returnInfo.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(returnInfo.Split('|')[0]);
                        rc.Summary = returnInfo.Split('|')[1];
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

        /// <summary>
        /// 业务，流程驳回发起人操作
        /// </summary>
        /// <returns></returns>
        public override string RecedeRestart(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList pl = new ParameterList();
                pl.addParameter("@TaskID", System.Data.SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                // The same session fallback applies: without a UserID in the session, the
                // procedure runs as user 1.
                pl.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, (System.Web.HttpContext.Current.Session["UserID"] != null) ?
                                    (System.Web.HttpContext.Current.Session["UserID"].ToString()) : ("1"));
                string procName = "Sales_QuitTomb_BPM_RecedeRestart";

                rc = DataSource.RunProc(procName, pl, dt);

                if (dt != null && dt.Rows.Count > 0)
                {
                    string returnInfo = dt.Rows[0][0].ToString();
                    // Only the first two bar-separated pieces are used. A reply with no bar leaves
                    // RunProc's own code and summary in place.
                    if (returnInfo.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(returnInfo.Split('|')[0]);
                        rc.Summary = returnInfo.Split('|')[1];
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

        /// <summary>
        /// 删除前的操作
        /// </summary>
        /// <returns></returns>
        public override bool BeforeDelete(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList pl = new ParameterList();
                pl.addParameter("@TaskID", System.Data.SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                pl.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, (System.Web.HttpContext.Current.Session["UserID"] != null) ?
                                    (System.Web.HttpContext.Current.Session["UserID"].ToString()) : ("1"));
                string procName = "Sales_QuitTomb_BPM_BeforeDelete";

                // The procedure decides whether deletion may go ahead, and its reply code controls
                // the outcome below.
                rc = DataSource.RunProc(procName, pl, dt);

                if (dt != null && dt.Rows.Count > 0)
                {
                    string returnInfo = dt.Rows[0][0].ToString();
                    if (returnInfo.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(returnInfo.Split('|')[0]);
                        rc.Summary = returnInfo.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                rc.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
            }
            // This method has no false result. Any code other than 100 throws NSBPMException with
            // the summary, which blocks the delete.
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
        /// 任务删除
        /// </summary>
        /// <returns></returns>
        public override string TaskDelete(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList pl = new ParameterList();
                pl.addParameter("@TaskID", System.Data.SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                pl.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, (System.Web.HttpContext.Current.Session["UserID"] != null) ?
                                    (System.Web.HttpContext.Current.Session["UserID"].ToString()) : ("1"));
                string procName = "Sales_QuitTomb_BPM_Delete";

                // This runs the delete procedure for the task. Unlike BeforeDelete, a failure is
                // returned as text instead of thrown.
                rc = DataSource.RunProc(procName, pl, dt);

                if (dt != null && dt.Rows.Count > 0)
                {
                    string returnInfo = dt.Rows[0][0].ToString();
                    if (returnInfo.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(returnInfo.Split('|')[0]);
                        rc.Summary = returnInfo.Split('|')[1];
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

        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, System.Xml.XmlDocument doc, string isSaved)
        {
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList pl = new ParameterList();
                // TaskID, StepID, IsIsaved and IsFinished are passed to the procedure unconverted
                // as VarChar(50) strings.
                pl.addParameter("@TaskID", System.Data.SqlDbType.VarChar, 50, TaskID);
                pl.addParameter("@StepID", System.Data.SqlDbType.VarChar, 50, StepID);
                pl.addParameter("@IsSaved", System.Data.SqlDbType.VarChar, 50, isSaved);
                pl.addParameter("@IsFinished", System.Data.SqlDbType.VarChar, 50, IsFinished);
                pl.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, (System.Web.HttpContext.Current.Session["UserID"] != null) ?
                                    (System.Web.HttpContext.Current.Session["UserID"].ToString()) : ("1"));
                string procName = "Sales_QuitTomb_BPM_CustomBusiness";

                // The XML form document and Method are not sent. The procedure gets only the
                // identifiers, the flags and the user.
                rc = DataSource.RunProc(procName, pl, dt);

                if (dt != null && dt.Rows.Count > 0)
                {
                    string returnInfo = dt.Rows[0][0].ToString();
                    if (returnInfo.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(returnInfo.Split('|')[0]);
                        rc.Summary = returnInfo.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                rc.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
            }
            // Code 100 gives "". Any other code, including -999 from the catch, returns the
            // summary as the error text.
            return rc.Code == 100 ? "" : rc.Summary;
        }


    }
}
