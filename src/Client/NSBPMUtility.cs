/*
 * Reads extra task and step data from the workflow tables and from the system user and department
 * tables, and marks a step as read by its handler. GetTaskExtendInfo takes a comma-separated
 * string of task IDs, runs GetTaskExtendInfoDataTable and turns the rows into
 * NSBPMTaskListItemExtend objects keyed by TaskID. Both query builders pass their ID string
 * through ToIdList before placing it in an IN list. Workflow table names are prefixed with
 * BPMDBSetting.DBNameSql.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using COSystemLib;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;
namespace PrideNex.Client
{
    public class NSBPMUtility
    {
        /// <summary>
        /// Null or empty input returns an empty dictionary without querying. When the joins yield
        /// several rows for one TaskID, only the first row is kept. IDs with no matching task are
        /// simply absent from the result.
        /// </summary>
        public static Dictionary<int, NSBPMTaskListItemExtend> GetTaskExtendInfo(string taskIDs)
        {
            Dictionary<int, NSBPMTaskListItemExtend> returnDic = new Dictionary<int, NSBPMTaskListItemExtend>();
            if (string.IsNullOrEmpty(taskIDs))
            {
                return returnDic;
            }
            // Only one trailing comma is removed; ToIdList would drop the resulting empty part
            // anyway.
            if (taskIDs.EndsWith(","))
            {
                taskIDs = taskIDs.Remove(taskIDs.Length - 1, 1);
            }
            DataTable dt = GetTaskExtendInfoDataTable(taskIDs);
            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    int taskID = PublicFuction.CNullToInt(dt.Rows[i]["TaskID"]);
                    if (!returnDic.ContainsKey(taskID))
                    {
                        NSBPMTaskListItemExtend extend = new NSBPMTaskListItemExtend();
                        extend.TaskID = taskID;
                        extend.UrgentLevel = PublicFuction.CNullToInt(dt.Rows[i]["UrgentLevel"]);
                        extend.OwnterDepartmentFullName = PublicFuction.CNullToStr(dt.Rows[i]["AncestorName"]);
                        extend.HistoryDepartmentFullName = PublicFuction.CNullToStr(dt.Rows[i]["HistoryAncestorName"]);
                        extend.HistoryDepartmentName = PublicFuction.CNullToStr(dt.Rows[i]["HistoryDepartmentName"]);
                        returnDic.Add(taskID, extend);
                    }
                }
            }
            return returnDic;
        }

        /// <summary>
        /// Keeps only parts that parse as Int32 after trimming, in their original order and with
        /// duplicates kept, and rewrites each as its plain number. For example, " 12, x,007,"
        /// becomes "12,7". If no part is valid, the result is an empty string.
        /// </summary>
        private static string ToIdList(string ids)
        {
            List<string> result = new List<string>();
            foreach (string part in ids.Split(','))
            {
                int id;
                if (int.TryParse(part.Trim(), out id))
                {
                    result.Add(id.ToString());
                }
            }
            return string.Join(",", result);
        }

        public static DataTable GetTaskExtendInfoDataTable(string taskIds)
        {
            // The owner's current department comes through the user's DepartmentID. The history
            // department comes from the owner position: the member full name up to the first '-',
            // with a fixed prefix removed, is matched against DepartmentID. NOLOCK reads take no
            // shared locks, so uncommitted rows can be seen.
            string oldNewSql = @"select TaskID,UrgentLevel,d.DepartmentID,d.AncestorName,f.AncestorName AS HistoryAncestorName,f.DepartmentID as HistoryDepartmentID,
                f.DepartmentName AS HistoryDepartmentName,u.UserID UserID 
                from " + BPMDBSetting.DBNameSql + @"BPMInstTasks t with(nolock)
                LEFT JOIN dbo.System_Users u with(nolock) ON t.OwnerAccount=u.Account
                LEFT JOIN dbo.System_Department d with(nolock) ON u.DepartmentID = d.DepartmentID 
                left join " + BPMDBSetting.DBNameSql + @"BPMSysMemberIDMap b ON t.OwnerPositionID=b.ID
	            LEFT JOIN dbo.System_Department f WITH(NOLOCK) ON Replace(Substring(b.MemberFullName,0,charindex('-',b.MemberFullName)),'ObtelixOU://','') = f.DepartmentID 
                where TaskID in(" + ToIdList(taskIds) + ")";

            DataTable oldNewDt = new DataTable();
            DataSource.Query(oldNewSql, null, oldNewDt);
            return oldNewDt; 
        }

        public static DataTable GetStepExtendInfoDataTable(string stepIDs)
        {
            // For each listed StepID, returns the step columns whose names match
            // NSBPMTaskListItemExtend properties: RisedConsignID, AgentAccount and HandlerRead,
            // plus TaskID.
            string sql = @"select TaskID,RisedConsignID,AgentAccount,HandlerRead from " + BPMDBSetting.DBNameSql + @"BPMInstProcSteps t with(nolock)
                 where StepID in(" + ToIdList(stepIDs) + ")";
            DataTable dt = new DataTable();
            DataSource.Query(sql, null, dt);
            return dt;
        }
        /// <summary>
        /// The update runs only when System_ParamValue holds the row with the fixed type, value ID
        /// and value shown; otherwise the batch changes nothing. Either way, the caller receives
        /// whatever DataSource.Execute returns.
        /// </summary>
        public static ReturnCode UpdateHandlerRead(int stepID)
        {
            string sql = @"if exists(select 1 from System_ParamValue where ParamTypeID = '100801' and ParamValueID = 16 and ParamValue = 1)
                           begin
                               update " + BPMDBSetting.DBNameSql + @"BPMInstProcSteps
                               set HandlerRead = 1
                               where StepID = "+stepID+@"
                           end";
            return DataSource.Execute(sql, null);
        }
    }
}
