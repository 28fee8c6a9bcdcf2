/*
 * Applies an approved employee self-service authorisation change once the task finishes, reached
 * either from DoCustomBusiness with IsFinished "1" or from a batch approval that finishes the
 * task. ApprovedCommonDeal first runs Proc_EmployeeSelfService with Action 1 on the main database.
 * It then removes the draft user's CRM_OperatorHouse rows from every partition except ParamValueID
 * 1. Finally it runs Proc_EmployeeSelfService_SubDB on each partition holding one of the task's
 * new houses, passing that partition's SubHouseIDs. The two hashtable helpers key partitions by
 * their encrypted connection string.
 */
using System;
using System.Collections.Generic;
using COSystemLib;
using COSystemLib.Ado;
using System.Data;
using System.Data.SqlClient;
using COSystemLib.Base;
using System.Collections;
using COSystemLib.BPMWorkFlow;
using System.Xml;

namespace PrideNex.Process
{
    /// <summary>
    /// 员工自助授权修改流程
    /// </summary>
    public class EmployeeSelfSerivceEdit : CustomBPMHandler
    {
        public EmployeeSelfSerivceEdit()
            : base()
        {
            this.processName = "自助授权修改流程";
        }

        public EmployeeSelfSerivceEdit(int taskid)
            : base(taskid)
        {
            this.processName = "自助授权修改流程";
        }

        public EmployeeSelfSerivceEdit(int taskid, string processName)
            : base(taskid, processName)
        {
            // The processName argument is overwritten with the fixed name.
            this.processName = "自助授权修改流程";
        }

        /// <summary>
        /// 当编写自定义流程
        /// </summary>
        /// <param name="TaskID"></param>
        /// <param name="Method"></param>
        /// <param name="doc"></param>
        /// <param name="isSaved">是否保存数据</param>
        /// <returns></returns>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, System.Xml.XmlDocument doc, string isSaved)
        {
            if (IsFinished == "1")
            {
                ApprovedCommonDeal();
            }
            return "";
        }
        /// <summary>
        /// 审批通过或不通过处理过程
        /// </summary>
        public void ApprovedCommonDeal()
        {
            ParameterList pm = new ParameterList();
            pm.addParameter("@OpUserID", System.Data.SqlDbType.BigInt, 32, SystemUsers.UserID);
            pm.addParameter("@TaskID", PublicFuction.CNullToStr(TaskID));
            // Action 1 selects the edit operation in the shared procedure, which runs on the main
            // database before any partition work.
            pm.addParameter("@Action", System.Data.SqlDbType.Int, 32, 1);
            ReturnCode rc = DataSource.RunProc("Proc_EmployeeSelfService", pm);
            if (rc.Code < 0)
            {
                throw new NSBPMException(rc.Summary);
            }

            #region 对于分库的处理
            try
            {
                // Old assignments are deleted from every partition first. A house that moved
                // between partitions therefore ends up only in the partition that receives it
                // below.
                Hashtable hashConn = QuerySubOldHouseConnStr();
                foreach (object key in hashConn.Keys)
                {
                    // The hashtable key, not its value, holds the encrypted connection string. The
                    // value is only the partition name.
                    object value = key;
                    SqlConnection connOld = new SqlConnection(PublicFuction.Decrypt(value.ToString()));
                    ParameterList pmsub = new ParameterList();
                    long lngDretUserIDsub = this.GetDraftUserID(PublicFuction.CNullToStr(TaskID));

                    pmsub.addParameter("@DraftUserID", System.Data.SqlDbType.BigInt, 64, lngDretUserIDsub);
                    string sql = "DELETE CRM_OperatorHouse WHERE OperatorCode = @DraftUserID";
                    // A negative code on any partition stops the loop; partitions already
                    // processed keep their deletions.
                    rc = DataSource.Execute(connOld, sql, pmsub);
                    if (rc.Code < 0) throw new Exception(rc.Summary);
                }
                // Only partitions that own at least one of the task's new houses receive the add
                // call, each with its own comma-separated SubHouseID list.
                Hashtable hashSubConn = QuerySubHouseConnStr(PublicFuction.CNullToStr(TaskID));
                DataTable dtSub = new DataTable();
                foreach (object key in hashSubConn.Keys)
                {
                    object value = key;
                    SqlConnection connNew = new SqlConnection(PublicFuction.Decrypt(value.ToString()));
                    ParameterList pmsub = new ParameterList();
                    long lngDretUserIDsub = this.GetDraftUserID(PublicFuction.CNullToStr(TaskID));
                    pmsub.addParameter("@DraftUserID", System.Data.SqlDbType.BigInt, 64, lngDretUserIDsub);
                    pmsub.addParameter("@NewHouseIds", System.Data.SqlDbType.VarChar, 4096, hashSubConn[key].ToString());
                    rc = DataSource.RunProc(connNew, "Proc_EmployeeSelfService_SubDB", pmsub, dtSub);
                    if (rc.Code < 0) throw new Exception(rc.Summary);
                }
            }
            catch (Exception ex)
            {
                // Any partition failure is re-raised as NSBPMException carrying the original
                // message.
                throw new NSBPMException(ex.Message);
            }
            #endregion
        }
        /// <summary>
        /// 批量审批通过
        /// </summary>
        /// <returns></returns>
        public override string StepBtachApproved(bool isTaskFinish, int stepid)
        {
            // Batch approval applies the change only when the batch step finishes the task.
            if (isTaskFinish)
            {
                this.ApprovedCommonDeal();
            }
            return "";
        }

        private Hashtable QuerySubHouseConnStr(string TaskID)
        {
            Hashtable hashConn = new Hashtable();
            DataTable dt = new DataTable();

            // Defaults to "0" when the task has no row, so the IN list below is never empty.
            string ids = "0";
            string sql = "SELECT NewHouseIds FROM " + BPMDBSetting.DBNameSql + "BPM_自助授权修改流程 WHERE TaskID=@TaskID";
            ParameterList pm = new ParameterList();
            pm.addParameter("@TaskID", TaskID);
            DataTable dtIds = new DataTable();
            DataSource.Query(sql, pm, dtIds);
            if (dtIds.Rows.Count > 0)
                ids = PublicFuction.CNullToStr(dtIds.Rows[0][0]);

            // Only entries that parse as long are kept. For example, "12, 7,abc" becomes "12,7",
            // and input with no valid ID falls back to "0".
            List<string> safeIds = new List<string>();
            foreach (string part in ids.Split(','))
            {
                long id;
                if (long.TryParse(part.Trim(), out id))
                    safeIds.Add(id.ToString());
            }
            ids = safeIds.Count > 0 ? string.Join(",", safeIds.ToArray()) : "0";

            // Joins each new house to its partition entry (ParamTypeID 90100585), leaving out
            // ParamValueID 1.
            sql = @"
DECLARE @HouseIDs VARCHAR(500)
select C.DBID,C.SubHouseID,P.ParamValue from CRM_HouseInfo C WITH (NOLOCK)
INNER JOIN System_ParamValue P WITH (NOLOCK) ON P.ParamTypeID='90100585' AND C.DBID=P.ParamValueID AND P.ParamValueID<>1
WHERE C.ID IN (" + ids + ")";

            DataSource.Query(sql, null, dt);
            foreach (DataRow dr in dt.Rows)
            {
                if (hashConn.ContainsKey(dr["ParamValue"].ToString()))
                {
                    // SubHouseIDs are grouped by connection string. Rows (A,5), (A,9), (B,3) give
                    // A→"5,9" and B→"3".
                    hashConn[dr["ParamValue"].ToString()] = hashConn[dr["ParamValue"].ToString()] + "," + PublicFuction.CNullToStr(dr["SubHouseID"]);
                }
                else
                {
                    hashConn.Add(dr["ParamValue"].ToString(), PublicFuction.CNullToStr(dr["SubHouseID"]));
                }
            }
            return hashConn;
        }

        private Hashtable QuerySubOldHouseConnStr()
        {
            Hashtable hashConn = new Hashtable();
            DataTable dt = new DataTable();
            // Every partition entry except ParamValueID 1 is returned, whether or not it holds any
            // of the task's houses.
            string sql = "SELECT ParamValue,ParamValueName FROM System_ParamValue P WITH (NOLOCK) WHERE ParamTypeID='90100585' AND P.ParamValueID<>1";

            ParameterList pm = new ParameterList();

            DataSource.Query(sql, pm, dt);
            foreach (DataRow dr in dt.Rows)
            {
                // Hashtable.Add throws if two entries share the same ParamValue.
                hashConn.Add(dr["ParamValue"].ToString(), PublicFuction.CNullToStr(dr["ParamValueName"]));
            }
            return hashConn;
        }

        private long GetDraftUserID(string TaskID)
        {
            long lngDraftUserID = 0;
            DataTable dt = new DataTable();
            string sql = "SELECT DraftUserID FROM " + BPMDBSetting.DBNameSql + "BPM_自助授权修改流程 WHERE TaskID=@TaskID";

            ParameterList pm = new ParameterList();
            pm.addParameter("@TaskID", TaskID);

            DataSource.Query(sql, pm, dt);
            if (dt.Rows.Count > 0)
                lngDraftUserID = PublicFuction.CNullToInt64(dt.Rows[0][0]);
            return lngDraftUserID;
        }
    }
}
