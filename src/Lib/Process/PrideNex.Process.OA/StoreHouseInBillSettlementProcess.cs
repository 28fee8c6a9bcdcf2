/*
 * Links warehouse inbound bills to a settlement approval task. When that task finishes, it also
 * reports the task's budget use to an external cost-control service. With an empty StepID,
 * DoCustomBusiness writes the task ID into SettlementTaskID for each bill listed in the form XML,
 * through SetStoreHouseBillSettlementStatus. When the task finishes and a system parameter equals
 * "1", it reads an aggregated budget row with getProcessData, builds a JSON detail and posts it.
 * TaskDelete and Reject clear SettlementTaskID on every bill holding this task, which is the same
 * column getProcessData joins on, so those bills are released.
 */
using System;
using System.Collections.Generic;
using COSystemLib.BPMWorkFlow;
using COSystemLib.Base;
using System.Xml;
using COSystemLib;
using System.Data;
using COSystemLib.Ado;
using Obtelix.Interface;
using System.Collections;
using System.Web;

namespace PrideNex.Process.OA
{
    /// <summary>
    /// 物料入库结算审批流程处理类
    /// </summary>
    public class StoreHouseInBillSettlementProcess : CustomBPMHandler
    {
        /// <summary>
        /// All three constructors set the same process name, replacing the name the three-argument
        /// form hands to the base.
        /// </summary>
        public StoreHouseInBillSettlementProcess() { this.processName = "物料物料入库结算审批流程"; }
        public StoreHouseInBillSettlementProcess(int taskid) : base(taskid) { this.processName = "物料物料入库结算审批流程"; }
        public StoreHouseInBillSettlementProcess(int taskid, string processName) : base(taskid, processName) { this.processName = "物料物料入库结算审批流程"; }

        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            // An empty StepID on a real task (not "-1") is treated as the task's start; a failure
            // there is rethrown as NSBPMException carrying only the message text.
            if (StepID == "" && TaskID != "-1")
            {
                try
                {
                    var errMsg = "";
                    var res = SetStoreHouseBillSettlementStatus(doc, TaskID, out errMsg);//设置物料入库单结算审批状态
                    if (!res)
                    {
                        throw new NSBPMException(errMsg);
                    }
                }
                catch (Exception ex)
                {
                    // Catches both the exception thrown just above and any unexpected error, so
                    // only the message survives.
                    throw new NSBPMException(ex.Message);
                }
            }
            else
            {
                // Only a finished task (IsFinished "1") reaches the budget interface; other steps
                // fall through and return an empty string.
                if (IsFinished == "1" && TaskID != "-1")
                {
                    //一体化平台：外币预算执行流水接口
                    if (new SystemParamValue().getParamValue("30502020", "5") == "1")
                    {
                        // The query groups by budget plan, item and drafter, and only the first
                        // row of the result is used.
                        var dtProcess = getProcessData(TaskID.ToString());
                        if (dtProcess == null || dtProcess.Rows.Count == 0)
                        {
                            // No matching row means nothing to report, and it is returned as
                            // success (empty string).
                            return "";
                        }
                        //实际执行项目预算项目信息json数据
                        String item = "[";
                        item += "{";
                        item += "\"PlanID\":\"" + PublicFuction.CNullToStr(dtProcess.Rows[0]["BudgetPlanID"]) + "\",";
                        item += "\"PlanTitle\":\"" + PublicFuction.CNullToStr(dtProcess.Rows[0]["BudgetPlanName"]) + "\",";
                        item += "\"ItemCode\":\"" + PublicFuction.CNullToStr(dtProcess.Rows[0]["BudgetItemCode"]) + "\",";
                        item += "\"ItemName\":\"" + PublicFuction.CNullToStr(dtProcess.Rows[0]["BudgetItemName"]) + "\",";
                        item += "\"Money\":\"" + PublicFuction.CNullToStr(dtProcess.Rows[0]["Money"]) + "\"";
                        item += " }";
                        item += "]";
                        Hashtable htParame = new Hashtable();
                        htParame.Add("BPMName", PublicFuction.CNullToStr(dtProcess.Rows[0]["ProcessName"]));
                        htParame.Add("SetTaskID", PublicFuction.CNullToStr(dtProcess.Rows[0]["SetTaskID"]));
                        // ApplyTaskID is always sent empty; SetTaskID carries the row's
                        // FreezeTaskID.
                        htParame.Add("ApplyTaskID", "");
                        htParame.Add("DraftAccount", PublicFuction.CNullToStr(dtProcess.Rows[0]["DraftAccount"]));
                        // Only the drafter name, department name and JSON detail are URL-encoded;
                        // the key is sent spelled DraftPersion.
                        htParame.Add("DraftPersion", HttpUtility.UrlEncode(PublicFuction.CNullToStr(dtProcess.Rows[0]["DraftPerson"])));
                        htParame.Add("DraftDepID", PublicFuction.CNullToStr(dtProcess.Rows[0]["DraftDepID"]));
                        htParame.Add("DraftDepName", HttpUtility.UrlEncode(PublicFuction.CNullToStr(dtProcess.Rows[0]["DraftDepName"])));
                        htParame.Add("Detail", HttpUtility.UrlEncode(item.ToString()));
                        // A non-empty reply from sendRequest becomes the handler's result; an
                        // empty reply counts as success.
                        string retMsg = new AgileCostControl().sendRequest("Fin_ForeignBudget_PostBPM", htParame);
                        if (!string.IsNullOrEmpty(retMsg))
                        {
                            return retMsg;
                        }
                    }
                }
            }
            return "";
        }

        #region 流程删除、拒绝后更新数据
        /// <summary>
        /// 流程删除事件
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string TaskDelete(bool fromBPM)
        {
            // Every bill bound to this task gets an empty SettlementTaskID; Code 100 is success,
            // and anything else throws.
            var sql = string.Format("UPDATE SH_StoreHouseBill SET SettlementTaskID='' WHERE SettlementTaskID={0}", base.TaskID);
            var ret = DataSource.Execute(sql, null);
            if (ret.Code == 100)
                return "";
            else
                throw new NSBPMException("物料入库结算流程删除后更新入库单SettlementTaskID出错！");
        }

        /// <summary>
        /// 流程拒绝事件
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string Reject(bool fromBPM)
        {
            // Same release as TaskDelete, run on rejection, so the bills no longer point at the
            // rejected task.
            var sql = string.Format("UPDATE SH_StoreHouseBill SET SettlementTaskID='' WHERE SettlementTaskID={0}", base.TaskID);
            var ret = DataSource.Execute(sql, null);
            if (ret.Code == 100)
                return "";
            else
                throw new NSBPMException("物料入库结算流程拒绝后更新入库单SettlementTaskID出错！");
        }
        #endregion

        /// <summary>
        /// 设置物料入库单结算审批状态
        /// </summary>
        /// <param name="doc">xml流程数据</param>
        /// <param name="TaskID">流程ID</param>
        /// <param name="msg">返回错误消息</param>
        /// <returns>成功/失败</returns>
        private bool SetStoreHouseBillSettlementStatus(System.Xml.XmlDocument doc, string TaskID, out string msg)
        {
            //1、获取xml中数据
            var node = doc.SelectSingleNode("XForm/FormData/BPM_标准_物料申购审核/StoreHouseBillIDs");
            // Three failures are returned as messages rather than thrown: missing node, empty
            // text, and a part that is not a long.
            if (node != null)
            {
                var storehouseBillIDs = node.InnerText;
                if (!string.IsNullOrEmpty(storehouseBillIDs))
                {
                    var ids = new List<string>();
                    // Each comma-separated part is trimmed of spaces, then single quotes, so
                    // "'15', 16" yields 15 and 16. A trailing comma such as "1,2," leaves an empty
                    // part that fails parsing, and one bad part rejects the whole list before any
                    // update.
                    foreach (var part in storehouseBillIDs.Split(','))
                    {
                        long id;
                        if (long.TryParse(part.Trim().Trim('\''), out id))
                        {
                            // Re-formatting the parsed long means only digits and a sign reach the
                            // IN list.
                            ids.Add(id.ToString());
                        }
                        else
                        {
                            msg = "入库单ID格式错误！";
                            return false;
                        }
                    }
                    //2、更新物料入库单审批状态
                    var sql = string.Format("UPDATE SH_StoreHouseBill SET SettlementTaskID=@TaskID WHERE ID IN ({0})", string.Join(",", ids));
                    var paramList = new ParameterList();
                    paramList.addParameter("@TaskID", SqlDbType.VarChar, 100, TaskID);
                    var ret = DataSource.Execute(sql, paramList);
                    if (ret.Code == 100)
                    {
                        msg = "";
                        return true;
                    }
                    else
                    {
                        // The data layer's Summary becomes the message that DoCustomBusiness
                        // throws.
                        msg = ret.Summary;
                        return false;
                    }
                }
                else
                {
                    msg = "入库单ID为空！";
                    return false;
                }
            }
            else
            {
                msg = "流程xml数据为空！";
                return false;
            }
        }

        /// <summary>
        /// 获取流程数据
        /// </summary>
        /// <param name="taskID"></param>
        /// <returns></returns>
        private DataTable getProcessData(string taskID)
        {
            // The query joins bills whose SettlementTaskID equals the task to the form table in
            // the BPM database and sums detail amounts per budget plan and item. DraftDepID is the
            // text of DepartmentFullName before its first '-', with a fixed prefix removed.
            SystemParamValue systemsParamValue = new SystemParamValue();
            //获取流程数据
            string sql = @"SELECT  b.结算报销流程 as ProcessName,BudgetPlanID,BudgetPlanName,BudgetItemCode,BudgetItemName,FreezeTaskID AS SetTaskID,SUM(c.Amount) AS Money,
                            b.DraftPerson,b.DraftAccount,REPLACE(Substring(b.DepartmentFullName,0,charindex('-',b.DepartmentFullName)),'ObtelixOU://','') AS DraftDepID,b.Department AS DraftDepName
                            FROM SH_StoreHouseBill  a
                            LEFT JOIN " + BPMDBSetting.DBName + @"..BPM_标准_物料申购审核 b ON a.SettlementTaskID = b.TaskID
                            LEFT JOIN SH_StoreHouseBillDetail c ON a.ID = c.StoreHouseBillID
                            WHERE b.TaskID = @TaskID 
                            GROUP BY b.结算报销流程,BudgetPlanID,BudgetPlanName,BudgetItemCode,BudgetItemName,FreezeTaskID,b.DraftPerson,b.DraftAccount,b.DepartmentFullName,b.Department";
            var paramList = new ParameterList();
            // The task filter is bound as varchar(100); if nothing matches, the table comes back
            // empty and the caller sends nothing.
            paramList.addParameter("@TaskID", SqlDbType.VarChar, 100, taskID);
            DataTable dtProcess = new DataTable();
            DataSource.Query(sql, paramList, dtProcess);
            return dtProcess;
        }
    }
}
