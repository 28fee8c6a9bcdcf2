using System.Data;
using COSystemLib;
using COSystemLib.Base;

namespace WyglClass.StoreHouse
{
    /// <summary>
    /// 物料退货单（SH_Material_Returned / SH_Material_ReturnedDetail）审核：退货的料具从在库台账出账
    /// </summary>
    public class MaterialReturned
    {
        /// <summary>
        /// 审核退货单，IsCheck 1审核
        /// </summary>
        public ReturnCode ReturnedBillCheck(long ID, int IsCheck)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@ID", SqlDbType.BigInt, 0, ID);
            DataTable dt = new DataTable();
            DataSource.Query("SELECT ID,IsCheck FROM SH_Material_Returned WITH(NOLOCK) WHERE ID=@ID", pl, dt);
            if (dt.Rows.Count == 0)
            {
                return new ReturnCode { Code = -100, Summary = "找不到对应的退货单" };
            }
            if (PublicFuction.CNullToInt(dt.Rows[0]["IsCheck"]) == 1)
            {
                return new ReturnCode { Code = -101, Summary = "退货单已审核" };
            }
            string sql = "UPDATE SH_Material_Returned SET IsCheck=@IsCheck,CheckDate=GETDATE() WHERE ID=@ID";
            if (IsCheck == 1)
            {
                sql += @"
UPDATE m SET m.Amount=m.Amount-d.Amount,m.UpdateDate=GETDATE() FROM SH_MaterialBalance m INNER JOIN SH_Material_ReturnedDetail d ON m.MaterialID=d.MaterialID AND m.BatchNo=d.BatchNo
INNER JOIN SH_Material_Returned b ON d.ReturnedID=b.ID AND m.StoreHouseID=b.StoreHouseID WHERE b.ID=@ID";
            }
            pl.addParameter("@IsCheck", SqlDbType.Int, 0, IsCheck);
            return DataSource.Execute(sql, pl);
        }
    }
}
