using System.Data;
using COSystemLib;
using COSystemLib.Base;

namespace WyglClass.StoreHouseNew
{
    /// <summary>
    /// 资产赔偿单（SH_AssetCompensation）
    /// </summary>
    public class Compensation
    {
        /// <summary>
        /// 更新赔偿单流程状态（分区库 DBID）：1通过 2审批中 3撤回/退回 4拒绝 5删除
        /// </summary>
        public ReturnCode UpdatePlanTaskStatus(int CheckStatus, string TaskID, string CompensationID, string DBID)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@CheckStatus", SqlDbType.Int, 0, CheckStatus);
            pl.addParameter("@TaskID", SqlDbType.VarChar, 50, TaskID);
            pl.addParameter("@ID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(CompensationID));
            return WyglDataSource.Execute(new Inventory().SubConn(DBID), "UPDATE SH_AssetCompensation SET CheckStatus=@CheckStatus,TaskID=@TaskID WHERE ID=@ID", pl);
        }
    }
}
