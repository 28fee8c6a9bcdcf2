using System.Data;
using System.Data.SqlClient;
using COSystemLib;
using COSystemLib.Ado;
using COSystemLib.Base;

namespace WyglClass.StoreHouseNew
{
    /// <summary>
    /// 资产盘点（SH_AssetInventoryPlanDetail 盘点计划明细，SH_AssetInventoryDetail 盘点结果）
    /// TaskStatus：3审批中 4已完成 5已撤回 6已拒绝/删除
    /// </summary>
    public class Inventory
    {
        /// <summary>
        /// 更新盘点计划明细的流程状态（分区库 DBID）
        /// </summary>
        public ReturnCode UpdatePlanTaskStatus(int TaskStatus, string TaskID, string PlanDetailID, string DBID)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@TaskStatus", SqlDbType.Int, 0, TaskStatus);
            pl.addParameter("@TaskID", SqlDbType.VarChar, 50, TaskID);
            pl.addParameter("@ID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(PlanDetailID));
            return WyglDataSource.Execute(SubConn(DBID), "UPDATE SH_AssetInventoryPlanDetail SET TaskStatus=@TaskStatus,TaskID=@TaskID WHERE ID=@ID", pl);
        }

        /// <summary>
        /// 第三方（蓝凌）流程的盘点审批：1通过 5退回 6拒绝
        /// </summary>
        public ReturnCode ThirdInventoryBillCheck(int TaskStatus, string BPMIncident, SqlConnection WyglConn)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@TaskStatus", SqlDbType.Int, 0, TaskStatus == 1 ? 4 : TaskStatus);
            pl.addParameter("@Incident", SqlDbType.VarChar, 50, BPMIncident);
            return WyglDataSource.Execute(WyglConn, "UPDATE SH_AssetInventoryPlanDetail SET TaskStatus=@TaskStatus WHERE LanLingBPMIncident=@Incident", pl);
        }

        /// <summary>
        /// 分区库连接串（System_ParamValue 90100585，按 DBID，加密）
        /// </summary>
        public string QuerySubHouseConnStr(string DBID)
        {
            return new SystemParamValue().getParamValue("90100585", DBID);
        }

        /// <summary>
        /// 盘盈资产
        /// </summary>
        public DataTable QueryPanYiAsset(long PlanDetailID, SqlConnection WyglConn)
        {
            return Query("SELECT * FROM SH_AssetInventoryDetail WITH(NOLOCK) WHERE PlanDetailID=@PlanDetailID AND AdjustAmount>0", PlanDetailID, WyglConn);
        }

        /// <summary>
        /// 盘亏资产（在库台账行，ID 为台账ID）
        /// </summary>
        public DataTable QueryPanKuiAsset(long PlanDetailID, SqlConnection WyglConn)
        {
            return Query(@"SELECT m.*,d.AdjustAmount,d.IRemark FROM SH_MaterialBalance m WITH(NOLOCK)
INNER JOIN SH_AssetInventoryDetail d WITH(NOLOCK) ON d.BalanceID=m.ID WHERE d.PlanDetailID=@PlanDetailID AND d.AdjustAmount<0", PlanDetailID, WyglConn);
        }

        /// <summary>
        /// DBID 对应的分区库连接，无 DBID 或未配置时为空（用默认库）
        /// </summary>
        internal SqlConnection SubConn(string DBID)
        {
            string connStr = string.IsNullOrEmpty(DBID) ? "" : QuerySubHouseConnStr(DBID);
            return connStr == "" ? null : new SqlConnection(PublicFuction.Decrypt(connStr));
        }

        private DataTable Query(string sql, long PlanDetailID, SqlConnection WyglConn)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@PlanDetailID", SqlDbType.BigInt, 0, PlanDetailID);
            DataTable dt = new DataTable();
            WyglDataSource.Query(WyglConn, sql, pl, dt);
            return dt;
        }
    }
}
