/*
 * Workflow callbacks for an outbound bill in SH_StoreHouseBill, reporting through RCode and RMsg
 * with "0000" for success. Create claims the bill for a task only when it holds no positive
 * TaskID. Approved looks up the user who handled the current step and calls
 * SetStoreHouseBillFinish. That method finds the single bill carrying the task and runs
 * StoreHouseBill.OutBillCheck on it. Rejected, RecedeRestart, Abort and Delete blank TaskID on the
 * rows carrying the task, so a new workflow can claim the bill.
 */
using COSystemLib;
using COSystemLib.Ado;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;
using COSystemLib.Util;
using WyglClass;
using System.Data;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace PrideNex.Process.StoreHouse58
{
    /// <summary>
    /// 2016/3/28 添加js+json方式
    /// </summary>
    public class OutStoreHouseBill
    {
        /// <summary>
        /// 2016/3/28
        /// JS提交方式
        /// </summary>
        /// <param name="DataJson">业务数据json字符串</param>
        /// <param name="RCode">返回状态码</param>
        /// <param name="RMsg">返回消息</param>    
        public void Create(string DataJson, ref string RCode, ref string RMsg)
        {
            COSystemLib.Base.ReturnCode returnCode = new COSystemLib.Base.ReturnCode();
            JObject jsonObj = JObject.Parse(DataJson);
            // The bill ID is read from the nested BPM_标准_物料申购审核 object of the payload; a payload
            // without that object fails at this indexing.
            var RecordID = COSystemLib.Base.PublicFuction.CNullToStr(jsonObj["BPM_标准_物料申购审核"]["RecordID"]);//获取申购表ID
            var TaskID = COSystemLib.Base.PublicFuction.CNullToStr(jsonObj["taskid"]);//获取TaskID
            // Check and claim in one batch. Example: a bill with TaskID NULL or 0 gets the new
            // task and the batch selects 1. A bill already tied to a task selects 0, and its
            // TaskID is kept.
            string strSqlCheck = @"
                    IF EXISTS(SELECT 1 FROM SH_StoreHouseBill WHERE ID=@ID AND ISNULL(TaskID,0) > 0)
                    BEGIN
	                    SELECT 0
                    END
                    ELSE
                    BEGIN
                        UPDATE SH_StoreHouseBill SET TaskID=@TaskID WHERE ID=@ID
	                    SELECT 1
                    END";
         
            DataTable dtCheck = new DataTable();
            ParameterList pl = new ParameterList();
            pl.addParameter("@ID", SqlDbType.BigInt, 0, RecordID);
            pl.addParameter("@TaskID", SqlDbType.BigInt, 0, TaskID);
            returnCode = COSystemLib.DataSource.Query(strSqlCheck, pl, dtCheck);
            // A negative Code means the batch failed; its code and summary go back unchanged.
            if (returnCode.Code < 0)
            {
                RCode = returnCode.Code.ToString();
                RMsg = returnCode.Summary;
            }
            else
            {
                // Only "1" counts as a claim; a 0 from the batch is reported as the
                // duplicate-start error -100.
                if (PublicFuction.CNullToStr(dtCheck.Rows[0][0]) == "1")
                {
                    RCode = "0000";
                }
                else
                {
                    RCode = "-100";
                    RMsg = "已存在该审批流程，不能重复发起！";
                }
            }
        }
        /// <summary>
        /// 2016/3/28
        /// JS提交方式
        /// </summary>
        /// <param name="DataJson">业务数据json字符串</param>
        /// <param name="RCode">返回状态码</param>
        /// <param name="RMsg">返回消息</param>        
        public void Approved(string DataJson, ref string RCode, ref string RMsg)
        {            
            COSystemLib.Base.ReturnCode returnCode = new COSystemLib.Base.ReturnCode();
            JObject jsonObj = JObject.Parse(DataJson);
            var TaskID = COSystemLib.Base.PublicFuction.CNullToStr(jsonObj["taskid"]);//获取TaskID
            // stepid is read by calling ToString on the token itself, so the payload must carry
            // it, or this call throws.
            var stepid = jsonObj["stepid"].ToString();

            SystemParamValue spv = new SystemParamValue();
            string sContactsSchemaName = spv.getParamValue("100801", "2");
            // UserID stays "0" when the step lookup returns no row, and "0" is then used as the
            // approver.
            string UserID = "0";
            // Joins the step's HandlerAccount to System_Users to turn the account into a user ID.
            // The LEFT JOIN still returns a row when the account has no user, with a NULL UserID.
            string sql = "SELECT b.UserID FROM " + sContactsSchemaName + "..BPMInstProcSteps a LEFT JOIN System_Users b ON a.HandlerAccount = b.Account WHERE StepID= @StepID";

            DataTable dt = new DataTable();
            ParameterList plQuery = new ParameterList();
            plQuery.addParameter("@StepID", SqlDbType.BigInt, 0, stepid);
            COSystemLib.DataSource.Query(sql, plQuery, dt);
            if (dt != null && dt.Rows.Count > 0)
            {
                UserID = PublicFuction.CNullToStr(dt.Rows[0][0]);
            }

            // The task ID is passed rather than a bill ID, because SetStoreHouseBillFinish
            // resolves the bill itself. A non-negative Code, including the 100 it sets on success,
            // becomes "0000".
            returnCode = SetStoreHouseBillFinish(TaskID, UserID);
            
            if (returnCode.Code < 0)
            {
                RCode = returnCode.Code.ToString();
                RMsg = returnCode.Summary;
            }
            else
            {
                RCode = "0000";
            }
        }
        /// <summary>
        /// 2016/3/28
        /// JS提交方式
        /// </summary>
        /// <param name="DataJson">业务数据json字符串</param>
        /// <param name="RCode">返回状态码</param>
        /// <param name="RMsg">返回消息</param>        
        public void Rejected(string DataJson, ref string RCode, ref string RMsg)
        {
            COSystemLib.Base.ReturnCode returnCode = new COSystemLib.Base.ReturnCode();
            JObject jsonObj = JObject.Parse(DataJson);
            var TaskID = COSystemLib.Base.PublicFuction.CNullToStr(jsonObj["taskid"]);//获取TaskID
            // Clears TaskID on every row tied to this task. The blank value fails the
            // ISNULL(TaskID,0) > 0 test in Create, so the bill can be submitted again.
            string strSqlUpdate = "UPDATE SH_StoreHouseBill SET TaskID='' WHERE TaskID=@TaskID";
            ParameterList pl = new ParameterList();
            pl.addParameter("@TaskID", SqlDbType.BigInt, 0, TaskID);
            returnCode = COSystemLib.DataSource.Execute(strSqlUpdate, pl);
            if (returnCode.Code < 0)
            {
                RCode = returnCode.Code.ToString();
                RMsg = returnCode.Summary;
            }
            else
            {
                RCode = "0000";
            }
        }
        /// <summary>
        /// 2016/3/28
        /// JS提交方式
        /// </summary>
        /// <param name="DataJson">业务数据json字符串</param>
        /// <param name="RCode">返回状态码</param>
        /// <param name="RMsg">返回消息</param>        
        public void RecedeRestart(string DataJson, ref string RCode, ref string RMsg)
        {
            COSystemLib.Base.ReturnCode returnCode = new COSystemLib.Base.ReturnCode();
            JObject jsonObj = JObject.Parse(DataJson);
            var TaskID = COSystemLib.Base.PublicFuction.CNullToStr(jsonObj["taskid"]);//获取TaskID
            // Same release as in Rejected, so a bill sent back for restart can be claimed again.
            string strSqlUpdate = "UPDATE SH_StoreHouseBill SET TaskID='' WHERE TaskID=@TaskID";
            ParameterList pl = new ParameterList();
            pl.addParameter("@TaskID", SqlDbType.BigInt, 0, TaskID);
            returnCode = COSystemLib.DataSource.Execute(strSqlUpdate, pl);
            if (returnCode.Code < 0)
            {
                RCode = returnCode.Code.ToString();
                RMsg = returnCode.Summary;
            }
            else
            {
                RCode = "0000";
            }
        }
        /// <summary>
        /// 2016/3/28
        /// JS提交方式
        /// </summary>
        /// <param name="DataJson">业务数据json字符串</param>
        /// <param name="RCode">返回状态码</param>
        /// <param name="RMsg">返回消息</param>        
        public void Abort(string DataJson, ref string RCode, ref string RMsg)
        {
            COSystemLib.Base.ReturnCode returnCode = new COSystemLib.Base.ReturnCode();
            JObject jsonObj = JObject.Parse(DataJson);
            var TaskID = COSystemLib.Base.PublicFuction.CNullToStr(jsonObj["taskid"]);//获取TaskID
            // Same release as in Rejected, so an aborted task no longer holds the bill.
            string strSqlUpdate = "UPDATE SH_StoreHouseBill SET TaskID='' WHERE TaskID=@TaskID";
            ParameterList pl = new ParameterList();
            pl.addParameter("@TaskID", SqlDbType.BigInt, 0, TaskID);
            returnCode = COSystemLib.DataSource.Execute(strSqlUpdate, pl);
            if (returnCode.Code < 0)
            {
                RCode = returnCode.Code.ToString();
                RMsg = returnCode.Summary;
            }
            else
            {
                RCode = "0000";
            }
        }
        /// <summary>
        /// 2016/3/28
        /// JS提交方式
        /// </summary>
        /// <param name="DataJson">业务数据json字符串</param>
        /// <param name="RCode">返回状态码</param>
        /// <param name="RMsg">返回消息</param>        
        public void Delete(string DataJson, ref string RCode, ref string RMsg)
        {
            COSystemLib.Base.ReturnCode returnCode = new COSystemLib.Base.ReturnCode();
            JObject jsonObj = JObject.Parse(DataJson);
            var TaskID = COSystemLib.Base.PublicFuction.CNullToStr(jsonObj["taskid"]);//获取TaskID
            // Same release as in Rejected, so deleting the task frees the bill for a new
            // submission.
            string strSqlUpdate = "UPDATE SH_StoreHouseBill SET TaskID='' WHERE TaskID=@TaskID";
            ParameterList pl = new ParameterList();
            pl.addParameter("@TaskID", SqlDbType.BigInt, 0, TaskID);
            returnCode = COSystemLib.DataSource.Execute(strSqlUpdate, pl);
            if (returnCode.Code < 0)
            {
                RCode = returnCode.Code.ToString();
                RMsg = returnCode.Summary;
            }
            else
            {
                RCode = "0000";
            }
        }

        /// <summary>
        /// 2016/3/28
        /// JS提交方式--出库，转移，领用流程审批完成后继续完成出库动作
        /// </summary>
        /// <param name="TaskID">流程TaskID</param>
        /// <param name="SetpUserID">审核人ID</param>
        private ReturnCode SetStoreHouseBillFinish(string TaskID, string SetpUserID)
        {
            ReturnCode returnCode = new ReturnCode();
            // NOLOCK lets the lookup run without waiting on locks held by other transactions, at
            // the cost of possibly reading rows they have not committed.
            string sqlBillIDQuery = "select ID from SH_StoreHouseBill with (nolock) where TaskID=@TaskID";

            DataTable dtBillID = new DataTable();
            ParameterList plBill = new ParameterList();
            plBill.addParameter("@TaskID", SqlDbType.BigInt, 0, TaskID);
            returnCode = DataSource.Query(sqlBillIDQuery, plBill, dtBillID);

            // Exactly one matching row is required; zero rows and two or more both end in -100
            // with the not-found message. Example: task 5001 stamped on a single bill proceeds,
            // while the same task on two rows is refused.
            if (dtBillID.Rows.Count == 1)
            {
                string BillID = COSystemLib.Base.PublicFuction.CNullToStr(dtBillID.Rows[0][0]);
                // An empty ID in that single row is also refused, with its own -100 message.
                if (!string.IsNullOrEmpty(BillID))
                {
                    // OutBillCheck gets the approver for both user arguments. A negative result is
                    // returned as Code, with the code appended to the summary.
                    var code = new WyglClass.StoreHouse.StoreHouseBill().OutBillCheck(BillID.ToString(), SetpUserID, SetpUserID);
                    if (code < 0)
                    {
                        returnCode.Code = code;
                        returnCode.Summary = "审核出库单出错,错误代码:" + code;
                    }
                    else
                    {
                        // 100 marks success; callers only test for a negative Code, so Approved
                        // turns this into "0000".
                        returnCode.Code = 100;
                    }
                }
                else
                {
                    returnCode.Code = -100;
                    returnCode.Summary = "未找到对应的出库单据号";
                }
            }
            else
            {
                returnCode.Code = -100;
                returnCode.Summary = "未找到对应的出库单据";
            }
            // The caller receives either 100 or a negative code with a summary; the Code from the
            // lookup query has been replaced on every path.
            return returnCode;
        }
    }
}
