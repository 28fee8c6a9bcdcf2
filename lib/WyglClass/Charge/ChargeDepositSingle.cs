using System.Data;
using COSystemLib;
using COSystemLib.Base;

namespace WyglClass.Charge
{
    /// <summary>
    /// 押金单
    /// </summary>
    public class ChargeDepositSingle
    {
        /// <summary>
        /// 撤销押金退款申请（退款流程删除时），押金单回到可退状态
        /// </summary>
        public ReturnCode Cancel(string DepositNo, string CancelType, string UserID)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@DepositNo", SqlDbType.NVarChar, 50, DepositNo);
            pl.addParameter("@CancelType", SqlDbType.Int, 0, PublicFuction.CNullToInt(CancelType));
            pl.addParameter("@UserID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(UserID));
            return DataSource.RunProc("Wygl_Charge_DepositSingle_Cancel", pl, new DataTable());
        }
    }
}
