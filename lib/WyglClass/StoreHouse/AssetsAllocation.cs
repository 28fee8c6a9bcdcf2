using System.Data;
using COSystemLib;
using COSystemLib.Base;

namespace WyglClass.StoreHouse
{
    /// <summary>
    /// 资产调拨/领用（SH_AssetsAllocation）审批结果：CheckStatus 0未提交 1审批中 2退回 3拒绝，通过走 SH_AssetsAllocation_BPMSuccess
    /// </summary>
    public class AssetsAllocation
    {
        /// <summary>
        /// 审批通过
        /// </summary>
        public ReturnCode CheckPass(long ID)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@ID", SqlDbType.BigInt, 0, ID);
            DataTable dt = new DataTable();
            DataSource.Query("SELECT ProcInstID FROM SH_AssetsAllocation WITH(NOLOCK) WHERE ID=@ID", pl, dt);
            if (dt.Rows.Count == 0)
            {
                return new ReturnCode { Code = -100, Summary = "找不到对应调拨单！" };
            }
            ParameterList p = new ParameterList();
            p.addParameter("@ProcInstID", SqlDbType.NVarChar, 500, PublicFuction.CNullToStr(dt.Rows[0]["ProcInstID"]));
            //更新领用表，再修改资产登记表状态
            DataSource.RunProc("SH_AssetsApply_BPMSuccess", p, new DataTable());
            return DataSource.RunProc("SH_AssetsAllocation_BPMSuccess", p, new DataTable());
        }

        /// <summary>
        /// 退回
        /// </summary>
        public ReturnCode CheckReturn(long ID)
        {
            return SetStatus("SH_AssetsAllocation", "AllocationID", ID, 2);
        }

        /// <summary>
        /// 拒绝：资产恢复调拨前状态
        /// </summary>
        public ReturnCode CheckRefuse(long ID)
        {
            return SetStatus("SH_AssetsAllocation", "AllocationID", ID, 3);
        }

        /// <summary>
        /// 更新单据（table）的审核状态，拒绝（3）时按明细（table + Detail，外键 detailKey）恢复资产状态
        /// </summary>
        internal static ReturnCode SetStatus(string table, string detailKey, long ID, int status)
        {
            string sql = "UPDATE " + table + " SET CheckStatus=@CheckStatus WHERE ID=@ID";
            if (status == 3)
            {
                sql += "\r\nUPDATE SH_Assets SET AssetsStatus=b.OldAssetsStatus FROM SH_Assets a INNER JOIN " + table + "Detail b ON a.ID=b.AssetsID WHERE b." + detailKey + "=@ID";
            }
            ParameterList pl = new ParameterList();
            pl.addParameter("@CheckStatus", SqlDbType.Int, 0, status);
            pl.addParameter("@ID", SqlDbType.BigInt, 0, ID);
            return DataSource.Execute(sql, pl);
        }
    }
}
