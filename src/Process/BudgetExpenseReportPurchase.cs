/*
 * Runs the procedure BPM_Budget_ApplyBuyBill_Purchase_ExpenseReport for a material purchase
 * reimbursement process with action 0 when a task starts, 1 when it finishes and 2 when it is
 * deleted; the other lifecycle overrides do nothing. Before each call, the purchase level is read
 * from the BPM form table, and fixed-asset and business-vehicle purchases are skipped. Exceptions
 * are caught and written to System_OperationLog, so they never reach the workflow engine.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Xml;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

using COSystemLib;
using COSystemLib.Base;
using COSystemLib.Ado;
using COSystemLib.BPMWorkFlow;

namespace PrideNex.Process
{
    /// <summary>
    /// 物料申购报销
    /// </summary>
    public class BudgetExpenseReportPurchase : CustomBPMHandler
    {
        /// <summary>
        /// Writes a row to System_OperationLog for the session user, with an empty IP and TypeID 0,
        /// using SQL parameters for the user and message.
        /// </summary>
        private void AddLog(string msg)
        {
            string sql = @"INSERT INTO dbo.System_OperationLog( UserID ,Summary ,OperatorDate ,IP ,TypeID )
                            VALUES (@UserID,@Summary,GETDATE(),'',0)";
            ParameterList sqlParams = new ParameterList();
            sqlParams.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            sqlParams.addParameter("@Summary", SqlDbType.VarChar, 0, msg);
            DataSource.Execute(sql, sqlParams);
        }
        public BudgetExpenseReportPurchase()
            : base()
        {
            // Every constructor clears processName to an empty string.
            processName = "";
        }
        public BudgetExpenseReportPurchase(int taskid)
            : base(taskid)
        {
            processName = "";
        }

        public BudgetExpenseReportPurchase(int taskid, string processName)
            : base(taskid, processName)
        {
            processName = "";
        }

        public override string Reject(bool fromBPM)
        {
            return "";
        }

        public override string TaskDelete(bool fromBPM)
        {
            ApplyBuyBillExpenseReportPurchase(TaskID.ToString(), 2);
            return "";
        }

        public override string RecedeRestart(bool fromBPM)
        {
            return "";
        }

        public override string PickBackRestart(bool fromBPM)
        {
            return "";
        }


        public override string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs)
        {
            return "";
        }

        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            // An empty StepID marks the start of the task, provided the taskID field is not -1.
            if (StepID == "" && taskID != -1)//开始
            {
                ApplyBuyBillExpenseReportPurchase(TaskID.ToString(), 0);
            }

            // A finished task is recognised by a non-empty StepID together with IsFinished "1";
            // any other step makes no call.
            if (StepID != "" && IsFinished == "1")//流程结束
            {

                ApplyBuyBillExpenseReportPurchase(TaskID.ToString(), 1);
            }
            return "";
        }

        public override string Approved()
        {
            return "";
        }
        /// <summary>
        /// 主方法
        /// </summary>
        /// <param name="TaskID"></param>
        /// <param name="action">0起始节点，1 反审核 2删除</param>
        public void ApplyBuyBillExpenseReportPurchase(string TaskID, int action)
        {

            try
            {
                DataTable dtProcessData = getProcessData(TaskID);

                //如果采购级别为固定资产申购，不做处理
                if (dtProcessData != null && dtProcessData.Rows.Count > 0)
                {
                    // Only the first row's purchase level is checked. A fixed-asset purchase
                    // (固定资产申购) or a business-vehicle purchase (商务车申购) returns without calling the
                    // procedure.
                    if (PublicFuction.CNullToStr(dtProcessData.Rows[0]["采购级别"]) == "固定资产申购" || PublicFuction.CNullToStr(dtProcessData.Rows[0]["采购级别"]) == "商务车申购")
                    {
                        return;
                    }
                }

                DataTable dt = new DataTable();
                ParameterList sqlParams = new ParameterList();
                // @task_id int  表示对应的BPM的TaskID
                sqlParams.addParameter("@task_id", SqlDbType.Int, 0, PublicFuction.CNullToInt(TaskID));
                sqlParams.addParameter("@action", SqlDbType.Int, 0, action);
                // The UserID is taken from the session, and "1" is used when the session has none.
                sqlParams.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] == null ? "1" : HttpContext.Current.Session["UserID"].ToString());
                DataSource.RunProc("BPM_Budget_ApplyBuyBill_Purchase_ExpenseReport", sqlParams, dt);
            }
            catch (Exception ex)
            {
                string msg = string.Format("物料申购报销TaskID={0} 失败," + ex.Message, TaskID);
                // The failure is logged and swallowed, so the caller still returns an empty
                // string.
                AddLog(msg);
            }
        }

        private DataTable getProcessData(string taskID)
        {
            SystemParamValue p = new SystemParamValue();
            // The filter concatenates the handler's TaskID property into the SQL and reads a
            // single column, 采购级别, from the BPM database named by BPMDBSetting.DBName.
            string sqlStr = @"SELECT a.采购级别 FROM " + BPMDBSetting.DBName + @"..BPM_标准_物料申购审核 a 
                            WHERE   a.TaskID=" + TaskID + @" ";
            ParameterList sqlParams = new ParameterList();
            DataTable dt = new DataTable();
            DataSource.Query(sqlStr, sqlParams, dt);
            return dt;
        }
    }
}
