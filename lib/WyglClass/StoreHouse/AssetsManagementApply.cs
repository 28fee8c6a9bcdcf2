using System.Data;
using COSystemLib;
using COSystemLib.Base;

namespace WyglClass.StoreHouse
{
    /// <summary>
    /// 资产处置申请（SH_AssetsManagementApply）审批结果：CheckStatus 0未提交 1审批中 2退回 3拒绝，通过走 SH_AssetsManagementApply_BPMSuccess
    /// </summary>
    public class AssetsManagementApply
    {
        /// <summary>
        /// 审批通过
        /// </summary>
        public ReturnCode CheckPass(long ID)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@ID", SqlDbType.BigInt, 0, ID);
            DataTable dt = new DataTable();
            DataSource.Query("SELECT ProcInstID FROM SH_AssetsManagementApply WITH(NOLOCK) WHERE ID=@ID", pl, dt);
            if (dt.Rows.Count == 0)
            {
                return new ReturnCode { Code = -100, Summary = "找不到对应的处置申请单！" };
            }
            ParameterList p = new ParameterList();
            p.addParameter("@ProcInstID", SqlDbType.NVarChar, 500, PublicFuction.CNullToStr(dt.Rows[0]["ProcInstID"]));
            return DataSource.RunProc("SH_AssetsManagementApply_BPMSuccess", p, new DataTable());
        }

        /// <summary>
        /// 退回
        /// </summary>
        public ReturnCode CheckReturn(long ID)
        {
            return AssetsAllocation.SetStatus("SH_AssetsManagementApply", "ManagementApplyID", ID, 2);
        }

        /// <summary>
        /// 拒绝：资产恢复处置前状态
        /// </summary>
        public ReturnCode CheckRefuse(long ID)
        {
            return AssetsAllocation.SetStatus("SH_AssetsManagementApply", "ManagementApplyID", ID, 3);
        }
    }
}
