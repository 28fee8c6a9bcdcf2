/*
 * Connects the commission confirmation process to the BPM workflow by overriding CustomBPMHandler
 * hooks. Most hooks send the task ID and session user to a Sales_CommissionApprove_BPM_*
 * procedure, then read a "code|message" first cell in which 100 means success. String hooks return
 * an empty string on success and the message otherwise, while BeforeDelete throws NSBPMException
 * instead. RecedeRestart reports success without a database call. BeforeContinue always throws, so
 * every request to continue the task is refused.
 */
using System;
using System.Web;
using System.Data;
using System.Xml;
using COSystemLib.BPMWorkFlow;
using COSystemLib.Base;

namespace PrideNex.Process
{
    /// <summary>
    /// Declares no fields of its own; TaskID and processName are the ones inherited from
    /// CustomBPMHandler.
    /// </summary>
    public class CommissionApprove:CustomBPMHandler 
    {
        #region 方法重载
        public CommissionApprove()
        {
            // Both of the first two constructors set this same name, so both must be changed
            // together.
            this.processName = "佣金确认单";
        }

        /// <summary>
        /// 构造
        /// </summary>
        /// <param name="taskid"></param>
        public CommissionApprove(int taskid)
            : base(taskid)
        {
            this.processName = "佣金确认单"; 
        }

        /// <summary>
        /// Leaves the process name to the base constructor instead of assigning the commission
        /// name.
        /// </summary>
        public CommissionApprove(int taskid, string processName)
            : base(taskid, processName)
        {
        }

        /// <summary>
        /// 流程否决
        /// </summary>
        /// <param name="fromBPM">从BPM流程处调用则为真，从其他操作调用则为否</param>
        /// <returns></returns>
        public override string Reject(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList parameterList = new ParameterList();
                // The TaskID conversion and the session lookup run inside the try, so a
                // non-numeric TaskID or a missing HttpContext ends as code -999 rather than an
                // exception to the caller.
                parameterList.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                 // User 1 is sent when the session has no UserID.
                 parameterList.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
               
                string strProName = "Sales_CommissionApprove_BPM_Reject";

                rc = COSystemLib.DataSource.RunProc(strProName, parameterList, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    // Only the first column of the first row is read; additional rows are ignored.
                    string strMessage = dt.Rows[0][0].ToString();
                    // "100|" yields code 100 and an empty summary, so Reject returns an empty
                    // string. "2|paid" returns "paid". A cell that starts with '|' or contains
                    // none keeps the ReturnCode from RunProc.
                    if (strMessage.IndexOf("|") > 0)
                    {
                        rc.Code = COSystemLib.Base.PublicFuction.CNullToInt(strMessage.Split('|')[0]);
                        // Text after a second '|' is discarded.
                        rc.Summary = strMessage.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is turned into code -999 and returned as a message; nothing is
                // rethrown from this hook.
                rc.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
            }
            if (rc.Code == 100)
            {
                return "";
            }
            else
                return rc.Summary;
        }

        /// <summary>
        /// 退回后重新送回去。
        /// </summary>
        /// <returns>如果通过返回空串,不能通过返回错误（以|分割）</returns>
        public override string RecedeRestart(bool fromBPM)
        {
            // Reports success without calling the database, so resending a returned commission
            // task runs no procedure in this handler.
            return "";
        }

        /// <summary>
        /// 流程删除（被删除后不能恢复）前操作
        /// </summary>
        /// <returns>true（继续和本流程相关的删除）false（停止和本流程相关的删除）</returns>
        public override bool BeforeDelete(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList parameterList = new ParameterList();
                parameterList.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                 parameterList.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
               
                string strProName = "Sales_CommissionApprove_BPM_BeforeDelete";

                // The same call-and-parse sequence as Reject; only the handling of the outcome
                // below differs.
                rc = COSystemLib.DataSource.RunProc(strProName, parameterList, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string strMessage = dt.Rows[0][0].ToString();
                    if (strMessage.IndexOf("|") > 0)
                    {
                        rc.Code = COSystemLib.Base.PublicFuction.CNullToInt(strMessage.Split('|')[0]);
                        rc.Summary = strMessage.Split('|')[1];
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
                return true;
            }
            else
            {
                // Non-100 codes are thrown as NSBPMException with the message, so the caller
                // receives a stop as an exception rather than false.
                throw new NSBPMException(rc.Summary.ToString());
            }
        }

        /// <summary>
        /// 删除流程执行的方法
        /// </summary>
        /// <returns></returns>
        public override string TaskDelete(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList parameterList = new ParameterList();
                parameterList.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                 parameterList.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
               
                // TaskDelete reports failure as a returned message, whereas BeforeDelete throws.
                string strProName = "Sales_CommissionApprove_BPM_Delete";

                rc = COSystemLib.DataSource.RunProc(strProName, parameterList, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string strMessage = dt.Rows[0][0].ToString();
                    if (strMessage.IndexOf("|") > 0)
                    {
                        rc.Code = COSystemLib.Base.PublicFuction.CNullToInt(strMessage.Split('|')[0]);
                        rc.Summary = strMessage.Split('|')[1];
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
                return rc.Summary;
        }

        /// <summary>
        /// 流程撤单处理程序
        /// </summary>
        /// <param name="fromBPM">从BPM流程处调用则为真，从其他操作调用则为否</param>
        /// <returns>处理信息（成功为""，否则为错误信息）</returns>
        public override string Abort(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList parameterList = new ParameterList();
                parameterList.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                 parameterList.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
               
                // Abort calls the same Delete procedure as TaskDelete with the same parameters, so
                // whatever that procedure does on delete also happens on abort.
                string strProName = "Sales_CommissionApprove_BPM_Delete";

                rc = COSystemLib.DataSource.RunProc(strProName, parameterList, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string strMessage = dt.Rows[0][0].ToString();
                    if (strMessage.IndexOf("|") > 0)
                    {
                        rc.Code = COSystemLib.Base.PublicFuction.CNullToInt(strMessage.Split('|')[0]);
                        rc.Summary = strMessage.Split('|')[1];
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
                return rc.Summary;
        }

        /// <summary>
        /// 操作继续前处理业务程序
        /// </summary>
        /// <param name="fromBPM">从BPM流程处调用则为真，从其他操作调用则为否</param>
        /// <returns>如果处理错误需要终止则抛出异常</returns>
        public override bool BeforeContinue(bool fromBPM)
        {
            // Every call throws this fixed message before any database lookup, so each attempt to
            // continue a commission task through this handler is refused.
            throw new NSBPMException("流程对应的业务已删除或已撤销");
        }

        /// <summary>
        /// 批准后更改数据为批准状态处理程序
        /// </summary>
        /// <returns>处理信息（成功为""，否则为错误信息）</returns>
        public override string Approved()
        {
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList parameterList = new ParameterList();
                parameterList.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                 parameterList.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
               
                // Runs the approval procedure; the outcome is reported as a message instead of an
                // exception.
                string strProName = "Sales_CommissionApprove_BPM_Approved";

                rc = COSystemLib.DataSource.RunProc(strProName, parameterList, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string strMessage = dt.Rows[0][0].ToString();
                    if (strMessage.IndexOf("|") > 0)
                    {
                        rc.Code = COSystemLib.Base.PublicFuction.CNullToInt(strMessage.Split('|')[0]);
                        rc.Summary = strMessage.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                rc.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
            }
            // Code 100 means the approval was applied and yields an empty string; any other code,
            // including -999, yields the summary.
            if (rc.Code == 100)
            {
                return "";
            }
            else
                return rc.Summary;
        }

        /// <summary>
        /// 流程运作至各流程点需要执行的内容处理操作
        /// </summary>
        /// <param name="TaskID">任务ID</param>
        /// <param name="StepID">步骤ID</param>
        /// <param name="Method">方法</param>
        /// <param name="IsFinished">是否会签</param>
        /// <param name="doc">具体业务DataSet</param>
        /// <returns>执行不通过的信息</returns>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished
            , XmlDocument doc, string isSaved)
                {
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList parameterList = new ParameterList();
                // TaskID and StepID come from the arguments as strings of up to 50 characters, not
                // from this.TaskID.
                parameterList.addParameter("@TaskID", SqlDbType.VarChar, 50, TaskID);
                parameterList.addParameter("@StepID", SqlDbType.VarChar, 50, StepID);
                // isSaved and IsFinished are forwarded as varchar text for the procedure to
                // interpret.
                parameterList.addParameter("@IsSaved", SqlDbType.VarChar, 50, isSaved);
                parameterList.addParameter("@IsFinished", SqlDbType.VarChar, 50, IsFinished);
                 parameterList.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
               
                string strProName = "Sales_CommissionApprove_BPM_CustomBusiness";

                rc = COSystemLib.DataSource.RunProc(strProName, parameterList, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string strMessage = dt.Rows[0][0].ToString();
                    if (strMessage.IndexOf("|") > 0)
                    {
                        rc.Code = COSystemLib.Base.PublicFuction.CNullToInt(strMessage.Split('|')[0]);
                        rc.Summary = strMessage.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                rc.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
            }
            // Same mapping as the other hooks: an empty string only for code 100.
            if (rc.Code == 100)
            {
                return "";
            }
            else
                return rc.Summary;
        }
        #endregion
    }
}
