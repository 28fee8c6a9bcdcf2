using System.Configuration;
using System.Data;
using COSystemLib;
using COSystemLib.Base;

namespace WyglClass.StoreHouse
{
    /// <summary>
    /// 物料出入库单（SH_StoreHouseBill / SH_StoreHouseBillDetail）审核，审核时变动料具在库台账 SH_MaterialBalance
    /// 返回值：100 成功，-2 单据不存在，-3 单据已审核，-1 数据库出错
    /// </summary>
    public class StoreHouseBill
    {
        /// <summary>
        /// 单据号是否允许手工编辑（appSettings StoreHouseBillNoEditable = "1"），否则按编码规则生成
        /// </summary>
        public static bool IsStoreHouseBillNoEditable()
        {
            return ConfigurationManager.AppSettings["StoreHouseBillNoEditable"] == "1";
        }

        /// <summary>
        /// 出库单审核：扣减在库数量并释放冻结数量
        /// </summary>
        public int OutBillCheck(string billID, string userID, string checkUserID)
        {
            return BillCheck(billID, userID, checkUserID, @"
UPDATE m SET m.Amount=m.Amount-d.Amount,m.FreezeAmount=m.FreezeAmount-d.Amount,m.UpdateDate=GETDATE(),m.UpdateUserID=@UserID
FROM SH_MaterialBalance m INNER JOIN SH_StoreHouseBillDetail d ON m.MaterialID=d.MaterialID AND m.BatchNo=d.BatchNo
INNER JOIN SH_StoreHouseBill b ON d.StoreHouseBillID=b.ID AND m.StoreHouseID=b.StoreHouseID WHERE b.ID=@ID");
        }

        /// <summary>
        /// 入库单审核：按批次记入在库台账
        /// </summary>
        public int InBillCheck(string billIDs, string userID, string checkUserID)
        {
            int result = 0;
            foreach (string id in billIDs.Split(','))
            {
                result = BillCheck(id, userID, checkUserID, @"
INSERT INTO SH_MaterialBalance(MaterialID,StoreHouseID,BatchNo,Amount,FreezeAmount,Price,Balance,UpdateDate,UpdateUserID,CreateDate)
SELECT d.MaterialID,b.StoreHouseID,d.BatchNo,d.Amount,0,d.Price,d.Amount*d.Price,GETDATE(),@UserID,GETDATE()
FROM SH_StoreHouseBillDetail d INNER JOIN SH_StoreHouseBill b ON d.StoreHouseBillID=b.ID WHERE b.ID=@ID");
                if (result <= 0) break;
            }
            return result;
        }

        /// <summary>
        /// 调拨单审核：调出仓库扣减（含冻结），调入仓库按原批次记入
        /// </summary>
        public int MoveBillCheck(string billID, string userID, string checkUserID)
        {
            return BillCheck(billID, userID, checkUserID, @"
UPDATE m SET m.Amount=m.Amount-d.Amount,m.FreezeAmount=m.FreezeAmount-d.Amount,m.UpdateDate=GETDATE(),m.UpdateUserID=@UserID
FROM SH_MaterialBalance m INNER JOIN SH_StoreHouseBillDetail d ON m.MaterialID=d.MaterialID AND m.BatchNo=d.BatchNo
INNER JOIN SH_StoreHouseBill b ON d.StoreHouseBillID=b.ID AND m.StoreHouseID=b.StoreHouseID WHERE b.ID=@ID
INSERT INTO SH_MaterialBalance(MaterialID,StoreHouseID,BatchNo,Amount,FreezeAmount,Price,Balance,UpdateDate,UpdateUserID,CreateDate)
SELECT d.MaterialID,b.InStoreHouseID,d.BatchNo,d.Amount,0,d.Price,d.Amount*d.Price,GETDATE(),@UserID,GETDATE()
FROM SH_StoreHouseBillDetail d INNER JOIN SH_StoreHouseBill b ON d.StoreHouseBillID=b.ID WHERE b.ID=@ID");
        }

        /// <summary>
        /// 报损单审核：扣减在库数量并释放冻结数量
        /// </summary>
        public int LossCheck(string billID, string userID, string checkUserID)
        {
            return OutBillCheck(billID, userID, checkUserID);
        }

        /// <summary>
        /// 调拨单反审核（流程重新发起）：撤销已记入的调入、调出，单据回到未审核并重新冻结
        /// </summary>
        public int MoveUnCheck(string billID)
        {
            return Update(billID, @"
IF EXISTS(SELECT 1 FROM SH_StoreHouseBill WHERE ID=@ID AND IsCheck=1)
BEGIN
UPDATE m SET m.Amount=m.Amount-d.Amount FROM SH_MaterialBalance m INNER JOIN SH_StoreHouseBillDetail d ON m.MaterialID=d.MaterialID AND m.BatchNo=d.BatchNo
INNER JOIN SH_StoreHouseBill b ON d.StoreHouseBillID=b.ID AND m.StoreHouseID=b.InStoreHouseID WHERE b.ID=@ID
UPDATE m SET m.Amount=m.Amount+d.Amount,m.FreezeAmount=m.FreezeAmount+d.Amount FROM SH_MaterialBalance m INNER JOIN SH_StoreHouseBillDetail d ON m.MaterialID=d.MaterialID AND m.BatchNo=d.BatchNo
INNER JOIN SH_StoreHouseBill b ON d.StoreHouseBillID=b.ID AND m.StoreHouseID=b.StoreHouseID WHERE b.ID=@ID
END
UPDATE SH_StoreHouseBill SET IsCheck=0,TaskCheckStatus=0,CheckDate=NULL WHERE ID=@ID");
        }

        /// <summary>
        /// 调拨单驳回/删除：释放调出仓库的冻结数量，单据置为拒绝
        /// </summary>
        public int RejectMove(string billID)
        {
            return Update(billID, @"
UPDATE m SET m.FreezeAmount=m.FreezeAmount-d.Amount FROM SH_MaterialBalance m INNER JOIN SH_StoreHouseBillDetail d ON m.MaterialID=d.MaterialID AND m.BatchNo=d.BatchNo
INNER JOIN SH_StoreHouseBill b ON d.StoreHouseBillID=b.ID AND m.StoreHouseID=b.StoreHouseID WHERE b.ID=@ID AND ISNULL(b.IsCheck,0)=0
UPDATE SH_StoreHouseBill SET IsCheck=3,TaskCheckStatus=3,TaskID=0,CheckDate=GETDATE() WHERE ID=@ID AND ISNULL(IsCheck,0)=0");
        }

        private int BillCheck(string billID, string userID, string checkUserID, string stockSql)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@ID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(billID));
            DataTable dt = new DataTable();
            DataSource.Query("SELECT ID,IsCheck FROM SH_StoreHouseBill WITH(NOLOCK) WHERE ID=@ID", pl, dt);
            if (dt.Rows.Count == 0) return -2;
            if (PublicFuction.CNullToInt(dt.Rows[0]["IsCheck"]) == 1) return -3;

            pl.addParameter("@UserID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(userID));
            pl.addParameter("@CheckUserID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(checkUserID));
            string sql = "UPDATE SH_StoreHouseBill SET IsCheck=1,TaskCheckStatus=2,CheckUserID=@CheckUserID,CheckDate=GETDATE(),UpdateUserID=@UserID,UpdateDate=GETDATE() WHERE ID=@ID" + stockSql;
            return DataSource.Execute(sql, pl).Code;
        }

        private int Update(string billID, string sql)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@ID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(billID));
            return DataSource.Execute(sql, pl).Code;
        }
    }
}
