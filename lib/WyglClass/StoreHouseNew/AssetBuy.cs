using System.Data;
using System.Data.SqlClient;
using COSystemLib;
using COSystemLib.Base;

namespace WyglClass.StoreHouseNew
{
    /// <summary>
    /// 资产采购单（SH_AssetBuyBill）
    /// </summary>
    public class AssetBuy
    {
        /// <summary>
        /// 竞标采购单审批通过后推送竞标采购（SH_BiddingPurchase_Push），非竞标单不处理
        /// </summary>
        public ReturnCode PushBiddingPurchase(long BuyBillID, SqlConnection WyglConn)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@BuyBillID", SqlDbType.BigInt, 0, BuyBillID);
            DataTable dt = new DataTable();
            WyglDataSource.Query(WyglConn, "SELECT IsBidding FROM SH_AssetBuyBill WITH(NOLOCK) WHERE ID=@BuyBillID", pl, dt);
            if (dt.Rows.Count == 0 || PublicFuction.CNullToInt(dt.Rows[0]["IsBidding"]) != 1)
            {
                return new ReturnCode { Code = ErrorCode.Success };
            }
            return WyglDataSource.RunProc(WyglConn, "SH_BiddingPurchase_Push", pl, new DataTable());
        }
    }
}
