/*
 * Callbacks for the material purchase settlement workflow. Each one parses the workflow's JSON
 * payload, reads "taskid" and reports back through RCode and RMsg, where "0000" means success and
 * any other value is an error code. Create claims the stock bills listed in StoreHouseBillIDs by
 * writing the task into SH_StoreHouseBill.SettlementTaskID, and fills the form's empty
 * DepartmentFullName. Rejected, RecedeRestart, Abort and Delete release the claim by clearing
 * SettlementTaskID for this task. Approved only reports success and leaves the bills claimed.
 */
using System.Data;
using Newtonsoft.Json.Linq;
using System.Data.SqlClient;

using Newtonsoft.Json;
using COSystemLib;
using BPM.Client;
using COSystemLib.BPMWorkFlow;
using COSystemLib.Base;
using COSystemLib.Ado;
using WyglClass.StoreHouse;


namespace PrideNex.Process.StoreHouse58
{
    /// <summary>
    /// 物料采购结算流程
    /// </summary>
    public class StoreHouseInBillSettlementProcess
    {
        #region BPM 流程处理

        /// <summary>
        /// 流程新建时执行
        /// </summary>
        /// <param name="DataJson"></param>
        /// <param name="RCode"></param>
        /// <param name="RMsg"></param>
        public void Create(string DataJson, ref string RCode, ref string RMsg)
        {

            ReturnCode rs = new ReturnCode();
            JObject obj = JObject.Parse(DataJson);
            // The bill IDs arrive as a comma-separated string under the form section; if that
            // section is missing from the JSON, the second indexer is applied to null and throws
            // before any SQL runs.
            string IDs = PublicFuction.CNullToStr(obj["BPM_标准_物料申购审核"]["StoreHouseBillIDs"]);
            string TaskID = PublicFuction.CNullToStr(obj["taskid"]);
            // The claim is all-or-nothing. If any listed bill already has a positive
            // SettlementTaskID, the batch selects 0 and claims none; otherwise every listed bill
            // gets this task and the batch selects 1. For IDs "5,6" where bill 6 already holds
            // task 300, bill 5 stays unclaimed and Create fails.
            string sql = @"CREATE TABLE #tmp(BillID BIGINT )
                            INSERT INTO #tmp Select F1 From f_splitstr(@IDs,',')

                            IF EXISTS(SELECT 1 FROM SH_StoreHouseBill WHERE ID IN(SELECT BillID FROM #tmp) AND ISNULL(SettlementTaskID,0) > 0)
                            BEGIN
	                            SELECT 0
                            END
                            ELSE
                            BEGIN
                                UPDATE SH_StoreHouseBill SET SettlementTaskID=@TaskID WHERE ID IN (SELECT BillID FROM #tmp)
	                            SELECT 1
                            END

                            DROP TABLE #tmp
                            ";
            SystemParamValue spv = new SystemParamValue();
            // The form table is reached through a database name read from system parameters.
            string dbName = spv.getParamValue("100801", "2");
            sql += " UPDATE a SET DepartmentFullName = 'ObtelixOU://' + b.DepartmentID + '-' + a.Department" +
                   "\r\n                    FROM " + dbName + "..BPM_标准_物料申购审核 a" +
                   "\r\n                    LEFT JOIN dbo.System_Users b ON a.DraftAccount = b.Account" +
                   "\r\n                    WHERE a.TaskID = @TaskID AND ISNULL(a.DepartmentFullName, '')= '' ";
            DataTable dt = new DataTable();

            COSystemLib.Base.ParameterList param = new COSystemLib.Base.ParameterList();
            param.addParameter("@IDs", System.Data.SqlDbType.VarChar, 0, IDs);
            param.addParameter("@TaskID", System.Data.SqlDbType.BigInt, 0, TaskID);
            rs = DataSource.Query(sql, param, dt);
            if (rs.Code < 0)
            {
                RCode = rs.Code.ToString(); // 非0即可
                RMsg = rs.Summary;  //备注
            }
            else
            {
                // The first cell of the first result holds the claim flag selected by the batch.
                string flag = PublicFuction.CNullToStr(dt.Rows[0][0]);
                if (flag == "1")
                {
                    RCode = "0000";
                }
                else
                {
                    // Any flag other than "1" means at least one listed bill was already claimed.
                    RCode = "-100";
                    RMsg = "已存在该审批流程，不能重复发起！";
                }
            }
        }


        /// <summary>
        /// 批准时执行
        /// </summary>
        /// <param name="DataJson"></param>
        /// <param name="RCode"></param>
        /// <param name="RMsg"></param>
        public void Approved(string DataJson, ref string RCode, ref string RMsg)
        {
            ReturnCode rs = new ReturnCode();
            JObject obj = JObject.Parse(DataJson);
            string TaskID = PublicFuction.CNullToStr(obj["taskid"]);

            // Nothing is released on approval, so the bills keep SettlementTaskID and a later
            // Create that lists them is refused.
            RCode = "0000";
        }

        /// <summary>
        /// 拒绝时执行
        /// </summary>
        /// <param name="DataJson"></param>
        /// <param name="RCode"></param>
        /// <param name="RMsg"></param>
        public void Rejected(string DataJson, ref string RCode, ref string RMsg)
        {
            ReturnCode rs = new ReturnCode();
            JObject obj = JObject.Parse(DataJson);
            string TaskID = PublicFuction.CNullToStr(obj["taskid"]);
            // Releases every bill claimed by this task so a later Create can claim it again.
            // Matching no rows still counts as success, since only a negative code fails.
            string sql = "UPDATE SH_StoreHouseBill SET SettlementTaskID='' WHERE SettlementTaskID=@TaskID";

            COSystemLib.Base.ParameterList param = new COSystemLib.Base.ParameterList();
            param.addParameter("@TaskID", System.Data.SqlDbType.BigInt, 0, TaskID);
            rs = DataSource.Execute(sql, param);

            if (rs.Code < 0)
            {
                RCode = rs.Code.ToString(); // 非0即可
                RMsg = rs.Summary;  //备注
            }
            else
            {
                RCode = "0000";
            }
        }

        /// <summary>
        /// 退回重办时执行
        /// </summary>
        /// <param name="DataJson"></param>
        /// <param name="RCode"></param>
        /// <param name="RMsg"></param>
        public void RecedeRestart(string DataJson, ref string RCode, ref string RMsg)
        {
            ReturnCode rs = new ReturnCode();
            JObject obj = JObject.Parse(DataJson);
            string TaskID = PublicFuction.CNullToStr(obj["taskid"]);
            // Same release as Rejected: the bills claimed by this task become free again.
            string sql = "UPDATE SH_StoreHouseBill SET SettlementTaskID='' WHERE SettlementTaskID=@TaskID";

            COSystemLib.Base.ParameterList param = new COSystemLib.Base.ParameterList();
            param.addParameter("@TaskID", System.Data.SqlDbType.BigInt, 0, TaskID);
            rs = DataSource.Execute(sql, param);

            if (rs.Code < 0)
            {
                RCode = rs.Code.ToString(); // 非0即可
                RMsg = rs.Summary;  //备注
            }
            else
            {
                RCode = "0000";
            }
        }

        /// <summary>
        /// 终止时执行
        /// </summary>
        /// <param name="DataJson"></param>
        /// <param name="RCode"></param>
        /// <param name="RMsg"></param>
        public void Abort(string DataJson, ref string RCode, ref string RMsg)
        {
            ReturnCode rs = new ReturnCode();
            JObject obj = JObject.Parse(DataJson);
            string TaskID = PublicFuction.CNullToStr(obj["taskid"]);
            // Termination releases this task's bills in the same way.
            string sql = "UPDATE SH_StoreHouseBill SET SettlementTaskID='' WHERE SettlementTaskID=@TaskID";

            COSystemLib.Base.ParameterList param = new COSystemLib.Base.ParameterList();
            param.addParameter("@TaskID", System.Data.SqlDbType.BigInt, 0, TaskID);
            rs = DataSource.Execute(sql, param);

            if (rs.Code < 0)
            {
                RCode = rs.Code.ToString(); // 非0即可
                RMsg = rs.Summary;  //备注
            }
            else
            {
                RCode = "0000";
            }
        }

        /// <summary>
        /// 删除时执行
        /// </summary>
        /// <param name="DataJson"></param>
        /// <param name="RCode"></param>
        /// <param name="RMsg"></param>
        public void Delete(string DataJson, ref string RCode, ref string RMsg)
        {
            ReturnCode rs = new ReturnCode();
            JObject obj = JObject.Parse(DataJson);
            string TaskID = PublicFuction.CNullToStr(obj["taskid"]);
            // Deleting the task releases its bills as well, so no bill keeps the deleted task's id
            // in SettlementTaskID.
            string sql = "UPDATE SH_StoreHouseBill SET SettlementTaskID='' WHERE SettlementTaskID=@TaskID";

            COSystemLib.Base.ParameterList param = new COSystemLib.Base.ParameterList();
            param.addParameter("@TaskID", System.Data.SqlDbType.BigInt, 0, TaskID);
            rs = DataSource.Execute(sql, param);
            if (rs.Code < 0)
            {
                RCode = rs.Code.ToString(); // 非0即可
                RMsg = rs.Summary;  //备注
            }
            else
            {
                RCode = "0000";
            }
        }
        #endregion


    }
}
