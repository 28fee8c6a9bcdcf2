/*
 * Handles workflow hooks for the monthly report process. Each DoCustomBusiness call first saves an
 * operation log entry through ManagerMonthOpLog for the session's UserID, or "0" when there is
 * none. While the task is unfinished, it then runs a stored procedure chosen by Method. The log
 * result is replaced before any procedure runs, so only a procedure that fails, with a code other
 * than 100, makes the return non-empty.
 */
using System;
using System.Data;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;
using System.Web.UI.WebControls;
using System.Xml;
using ObteLix.Sales.ManagerSum;
using System.Web;
using COSystemLib;
namespace PrideNex.Process
{
    /// <summary>
    /// 管理者月报流程
    /// </summary>
    public class ManagerMonthReport : CustomBPMHandler
    {

        public ManagerMonthReport()
            : base()
        {
            this.processName = "管理者月报流程";
        }

        public ManagerMonthReport(int taskid)
            : base(taskid)
        {
            this.processName = "管理者月报流程";
        }

        /// <summary>
        /// Unlike the other constructors, this one keeps whatever processName the caller passes to
        /// the base class.
        /// </summary>
        public ManagerMonthReport(int taskid, string processName)
            : base(taskid, processName)
        {
        }



        /// <summary>
        /// 执行自定义业务
        /// </summary>
        /// <param name="TaskID"></param>
        /// <param name="StepID"></param>
        /// <param name="Method"></param>
        /// <param name="IsFinished"></param>
        /// <param name="doc"></param>
        /// <param name="isSaved"></param>
        /// <returns></returns>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            //记录我的操作日志
            ReturnCode res = new ManagerMonthOpLog().Save(HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "0", TaskID);

            // Method is compared after ToLower, so "POST" also matches. IsFinished must be exactly
            // "0" and TaskID non-empty; any other call does nothing beyond logging and returns "".
            // For example, Method "Post", TaskID "12", IsFinished "0" runs
            // Sales_BPM_ManagerMonth_SetTaskID with @TaskID 12.
            if (Method.ToLower() == "post" && !string.IsNullOrEmpty(TaskID) && IsFinished == "0")
            {
                DataTable dt = new DataTable();
                res = new ReturnCode();
                try
                {
                    ParameterList paras = new ParameterList();
                    // TaskID is handed over as the raw string, declared as an Int parameter.
                    paras.addParameter("@TaskID", SqlDbType.Int, 64, TaskID);
                    string procName = "Sales_BPM_ManagerMonth_SetTaskID";
                    res = DataSource.RunProc(procName, paras, dt);
                }
                catch (Exception ex)
                {
                    res.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                    res.Code = -999;
                }
                // An exception sets code -999, so it is reported here the same way as a procedure
                // failure.
                if (res.Code != 100) return res.Summary;
            }
            else if (Method.ToLower() == "process" && !string.IsNullOrEmpty(TaskID) && IsFinished == "0")
            {
                DataTable dt = new DataTable();
                res = new ReturnCode();
                try
                {
                    ParameterList paras = new ParameterList();
                    paras.addParameter("@TaskID", SqlDbType.Int, 64, TaskID);
                    // The "process" branch has the same shape as the "post" branch but calls the
                    // procedure that sets the sum and item IDs.
                    string procName = "Sales_BPM_ManagerMonth_SetSumAndItemID";
                    res = DataSource.RunProc(procName, paras, dt);
                }
                catch (Exception ex)
                {
                    res.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                    res.Code = -999;
                }
                if (res.Code != 100) return res.Summary;
            }


            return "";
        }

    }
}
