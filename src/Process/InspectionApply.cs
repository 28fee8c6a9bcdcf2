/*
 * Hands each workflow event of this task to a matching SQL Server stored procedure and turns the
 * procedure's answer into the string or bool the BPM base class expects. Every procedure call
 * passes the task ID and the session user, falling back to user 1 when the session has none. It
 * then reads the first cell of the first result row; if that cell looks like "code|message", the
 * pair replaces the ReturnCode from RunProc. Code 100 means success. On failure, string handlers
 * return the message, while BeforeDelete throws. BeforeContinue throws without calling anything.
 */
using System;
using System.Xml;
using System.Data.SqlClient;
using COSystemLib;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;
using System.Data;

namespace PrideNex.Process
{
    /// <summary>
    /// Procedure names are Sales_InspectionApply_BPM_ followed by the event: Reject, BeforeDelete,
    /// Delete, Approved and CustomBusiness. Abort reuses Delete.
    /// </summary>
    public class InspectionApply : CustomBPMHandler
    {

        public InspectionApply()
            : base()
        {
            this.processName = "督查督办申请调整流程";
        }

        public InspectionApply(int taskid)
            : base(taskid)
        {
            this.processName = "督查督办申请调整流程";

        }

        /// <summary>
        /// This constructor leaves processName to the base class instead of setting the fixed name
        /// the other two use.
        /// </summary>
        public InspectionApply(int taskid, String processName)
            : base(taskid, processName)
        { }

        #region 驳回
        /// <summary>
        /// 流程驳回
        /// </summary>
        /// <returns></returns>
        public override string Reject(bool fromBPM)
        {
            // dt receives the procedure's result set. rc starts as a new object so the catch block
            // always has one to fill.
            DataTable dt = new System.Data.DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {

                ParameterList pl = new ParameterList();
                // If converting TaskID to Int32 throws, the catch below turns it into code -999.
                pl.addParameter("@TaskID", System.Data.SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                // When the session holds no UserID, the call runs as user "1". The value is passed
                // as text for a BigInt parameter.
                pl.addParameter("@UserID", SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"] == null ? "1" : System.Web.HttpContext.Current.Session["UserID"].ToString());
                string sql = "Sales_InspectionApply_BPM_Reject";

                // RunProc's own ReturnCode stands unless the first result cell overrides it.
                rc = DataSource.RunProc(sql, pl, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string s = dt.Rows[0][0].ToString();
                    // IndexOf > 0 needs at least one character before the pipe. "100|OK" gives
                    // Code 100 and Summary "OK", while "|OK" or "OK" leaves rc as RunProc returned
                    // it. With "100|a|b" only "a" becomes the Summary.
                    if (s.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(s.Split('|')[0]);
                        rc.Summary = s.Split('|')[1];
                    }
                }

            }
            catch (Exception ex)
            {
                // Any exception becomes code -999, with the message passed through
                // GetReplacedMessage. The caller then sees a returned string rather than the
                // exception.
                rc.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message); rc.Code = -999;
            }
            // Only exactly 100 counts as success. Any other code returns its summary as the reject
            // error text.
            if (rc.Code == 100)
            { return ""; }
            else
            {

                return rc.Summary;
            }

        }
        #endregion

        #region 重启
        /// <summary>
        /// 流程从起始步骤重新开始
        /// </summary>
        /// <returns></returns>
        public override string RecedeRestart(bool fromBPM)
        {
            // Restarting does no business-side work and always reports success.
            return "";
        }
        #endregion

        #region 删除前 ，生成业务数据
        /// <summary>
        /// 检查是否可以删除
        /// </summary>
        /// <returns></returns>
        public override bool BeforeDelete(bool fromBPM)
        {

            // Asks the BeforeDelete procedure whether the task may be removed. Pipe parsing and
            // the -999 handling match Reject.
            DataTable dt = new System.Data.DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {

                ParameterList pl = new ParameterList();
                pl.addParameter("@TaskID", System.Data.SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                pl.addParameter("@UserID", SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"] == null ? "1" : System.Web.HttpContext.Current.Session["UserID"].ToString());
                string sql = "Sales_InspectionApply_BPM_BeforeDelete";

                rc = DataSource.RunProc(sql, pl, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string s = dt.Rows[0][0].ToString();
                    if (s.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(s.Split('|')[0]);
                        rc.Summary = s.Split('|')[1];
                    }
                }

            }
            catch (Exception ex)
            {
                rc.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message); rc.Code = -999;
            }
            // A refusal is raised as an NSBPMException carrying the procedure's message, so this
            // method returns true or throws, never false.
            if (rc.Code == 100)
            { return true; }
            else
            {

                throw new NSBPMException(rc.Summary.ToString());
            }
        }
        #endregion

        #region 删除时，做的业务数据的相关处理
        /// <summary>
        /// 删除时，做的业务数据的相关处理
        /// </summary>
        /// <returns></returns>
        public override string TaskDelete(bool fromBPM)
        {

            // Runs the Delete procedure. A failure comes back as message text, not as an
            // exception.
            DataTable dt = new System.Data.DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {

                ParameterList pl = new ParameterList();
                pl.addParameter("@TaskID", System.Data.SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                pl.addParameter("@UserID", SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"] == null ? "1" : System.Web.HttpContext.Current.Session["UserID"].ToString());
                string sql = "Sales_InspectionApply_BPM_Delete";

                rc = DataSource.RunProc(sql, pl, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string s = dt.Rows[0][0].ToString();
                    if (s.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(s.Split('|')[0]);
                        rc.Summary = s.Split('|')[1];
                    }
                }

            }
            catch (Exception ex)
            {
                rc.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message); rc.Code = -999;
            }
            if (rc.Code == 100)
            { return ""; }
            else
            {

                return rc.Summary;
            }

        }
        #endregion

        #region 流程取消
        /// <summary>
        /// 流程取消，对业务数据进行处理
        /// </summary>
        /// <returns></returns>
        public override string Abort(bool fromBPM)
        {

            // Cancelling calls Sales_InspectionApply_BPM_Delete with the same parameters as
            // TaskDelete.
            DataTable dt = new System.Data.DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {

                ParameterList pl = new ParameterList();
                pl.addParameter("@TaskID", System.Data.SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                pl.addParameter("@UserID", SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"] == null ? "1" : System.Web.HttpContext.Current.Session["UserID"].ToString());
                string sql = "Sales_InspectionApply_BPM_Delete";

                rc = DataSource.RunProc(sql, pl, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string s = dt.Rows[0][0].ToString();
                    if (s.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(s.Split('|')[0]);
                        rc.Summary = s.Split('|')[1];
                    }
                }

            }
            catch (Exception ex)
            {
                rc.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message); rc.Code = -999;
            }
            if (rc.Code == 100)
            { return ""; }
            else
            {

                return rc.Summary;
            }
        }
        #endregion




        #region 流程继续后进行的业务处理
        /// <summary>
        /// //流程继续后进行的业务处理，例如发起时需要的编码产生
        /// </summary>
        /// <returns></returns>
        public override bool BeforeContinue(bool fromBPM)
        {
            // Continuing is refused every time: the method throws before any work, so it never
            // returns a value.
            throw new NSBPMException("流程对应的业务已删除或已撤销");
        }
        #endregion

        #region 流程完成时的相关操作
        /// <summary>
        /// 流程结束时候，相关业务处理
        /// </summary>
        /// <returns></returns>
        public override string Approved( )
        {

            // Runs the Approved procedure once the flow ends. A code other than 100 returns its
            // summary.
            DataTable dt = new System.Data.DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {

                ParameterList pl = new ParameterList();
                pl.addParameter("@TaskID", System.Data.SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                pl.addParameter("@UserID", SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"] == null ? "1" : System.Web.HttpContext.Current.Session["UserID"].ToString());
                string sql = "Sales_InspectionApply_BPM_Approved";

                rc = DataSource.RunProc(sql, pl, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string s = dt.Rows[0][0].ToString();
                    if (s.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(s.Split('|')[0]);
                        rc.Summary = s.Split('|')[1];
                    }
                }

            }
            catch (Exception ex)
            {
                rc.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message); rc.Code = -999;
            }

            if (rc.Code == 100)
            { return ""; }
            return rc.Summary;
        }
        #endregion

        #region 业务的相关处理
        /// <summary>
        /// 业务的相关处理
        /// </summary>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, System.Xml.XmlDocument doc, string isSaved)
        {
            // This is the only handler that also sends the step state, not just task and user.
            DataTable dt = new System.Data.DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList pl = new ParameterList();
                // Here the caller's TaskID string is sent as VarChar, while the other handlers
                // convert this.TaskID to Int. StepID, isSaved and IsFinished travel as the strings
                // received.
                pl.addParameter("@TaskID", System.Data.SqlDbType.VarChar, 50, TaskID);
                pl.addParameter("@StepID", System.Data.SqlDbType.VarChar, 50, StepID);
                pl.addParameter("@IsSaved", System.Data.SqlDbType.VarChar, 50, isSaved);
                pl.addParameter("@IsFinished", System.Data.SqlDbType.VarChar, 50, IsFinished);

                pl.addParameter("@UserID", SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"] == null ? "1" : System.Web.HttpContext.Current.Session["UserID"].ToString());
                string sql = "Sales_InspectionApply_BPM_CustomBusiness";

                rc = DataSource.RunProc(sql, pl, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string s = dt.Rows[0][0].ToString();
                    if (s.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(s.Split('|')[0]);
                        rc.Summary = s.Split('|')[1];
                    }
                }

            }
            catch (Exception ex)
            {
                rc.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message); rc.Code = -999;
            }

            // Returns an empty string on code 100. Otherwise the summary is returned as the step's
            // error text.
            if (rc.Code == 100)
            { return ""; }
            return rc.Summary;
        }
        #endregion


        

        
    }
}
