using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using COSystemLib;
using COSystemLib.Base;
using Newtonsoft.Json;
using WyglClass.StoreHouseNew.Entity;

namespace WyglClass.StoreHouseNew
{
    /// <summary>
    /// 资产出入库（SH_AssetInOutStockBill / SH_AssetInOutStockBillDetail / SH_MaterialBalance）
    /// CheckStatus：0未提交 1审核通过 2审批中 3退回 4拒绝 5删除；明细 FromDetailID 指向出库的在库台账 SH_MaterialBalance.ID
    /// WyglConn 为分区库连接，为空时用默认库
    /// </summary>
    public class InOutStock
    {
        /// <summary>
        /// 出库单审批（BPMIncident）：通过时扣减在库数量，拒绝时释放冻结数量
        /// </summary>
        public ReturnCode OutBillCheck(int CheckStatus, string BPMIncident, string BusTypes, SqlConnection WyglConn)
        {
            return BillCheck("BPMIncident", CheckStatus, BPMIncident, -1, BusTypes, WyglConn);
        }

        /// <summary>
        /// 出库单审批，通过时资产不出账，只把在库台账改为 AssetStatus（如 4 报废）
        /// </summary>
        public ReturnCode OutBillCheck(int CheckStatus, string BPMIncident, int AssetStatus, string BusTypes, SqlConnection WyglConn)
        {
            return BillCheck("BPMIncident", CheckStatus, BPMIncident, AssetStatus, BusTypes, WyglConn);
        }

        /// <summary>
        /// 第三方（蓝凌）流程的出库单审批（LanLingBPMIncident）
        /// </summary>
        public ReturnCode ThirdOutBillCheck(int CheckStatus, string BPMIncident, string BusTypes, SqlConnection WyglConn)
        {
            return BillCheck("LanLingBPMIncident", CheckStatus, BPMIncident, -1, BusTypes, WyglConn);
        }

        /// <summary>
        /// 报废处理单（9601）审批：通过时资产出账
        /// </summary>
        public ReturnCode BFCLBillCheck(int CheckStatus, string BPMIncident, SqlConnection WyglConn)
        {
            return BillCheck("BPMIncident", CheckStatus, BPMIncident, -1, "9601", WyglConn);
        }

        /// <summary>
        /// 第三方报废处理单审批，先回写明细的 NC 编码与单价
        /// </summary>
        public ReturnCode ThirdBFCLBillCheck(int CheckStatus, string BPMIncident, SqlConnection WyglConn, List<RKNCAndPriceE> rKNCAndPriceEs)
        {
            if (rKNCAndPriceEs != null)
            {
                foreach (RKNCAndPriceE e in rKNCAndPriceEs)
                {
                    ParameterList pl = new ParameterList();
                    pl.addParameter("@NCCode", SqlDbType.NVarChar, 100, e.NCCode);
                    pl.addParameter("@Price", SqlDbType.Decimal, 0, e.Price);
                    pl.addParameter("@ID", SqlDbType.BigInt, 0, e.DetailID);
                    WyglDataSource.Execute(WyglConn, "UPDATE SH_AssetInOutStockBillDetail SET NCCode=@NCCode,Price=@Price,TotalMoney=Amount*@Price WHERE ID=@ID", pl);
                }
            }
            return BillCheck("LanLingBPMIncident", CheckStatus, BPMIncident, -1, "9601", WyglConn);
        }

        /// <summary>
        /// 资产调拨单（9301,9302）审批通过：在库台账转入调入仓库并释放冻结
        /// </summary>
        public ReturnCode DBBillCheck(int CheckStatus, string BPMIncident, SqlConnection WyglConn)
        {
            return MoveCheck("BPMIncident", CheckStatus, BPMIncident, WyglConn);
        }

        /// <summary>
        /// 第三方资产调拨单审批通过
        /// </summary>
        public ReturnCode ThirdDBBillCheck(int CheckStatus, string BPMIncident, SqlConnection WyglConn)
        {
            return MoveCheck("LanLingBPMIncident", CheckStatus, BPMIncident, WyglConn);
        }

        /// <summary>
        /// 单据能否发送BPM：存在且不在审批中、未审核通过
        /// </summary>
        public bool CanSendBPM(string BillNo)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@BillNo", SqlDbType.NVarChar, 50, BillNo);
            DataTable dt = new DataTable();
            DataSource.Query("SELECT CheckStatus FROM SH_AssetInOutStockBill WITH(NOLOCK) WHERE BillNo=@BillNo", pl, dt);
            if (dt.Rows.Count == 0) return false;
            int status = PublicFuction.CNullToInt(dt.Rows[0]["CheckStatus"]);
            return status != 1 && status != 2;
        }

        /// <summary>
        /// 跨集团调拨单状态（分区库 DBID）：1通过 2审批中 3撤回 4拒绝 5删除
        /// </summary>
        public ReturnCode UpdateCrossGroupMoveStatus(int Status, string TaskID, string BillID, string DBID)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@CheckStatus", SqlDbType.Int, 0, Status);
            pl.addParameter("@TaskID", SqlDbType.VarChar, 50, TaskID);
            pl.addParameter("@ID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(BillID));
            string sql = "UPDATE SH_AssetInOutStockBill SET CheckStatus=@CheckStatus,BPMIncident=@TaskID WHERE ID=@ID";
            if (Status == 4 || Status == 5)
            {
                sql = StockSql("d.BillID=@ID AND b.CheckStatus<>@CheckStatus", "m.FreezeAmount=m.FreezeAmount-d.MinUnitAmount") + sql;
            }
            return WyglDataSource.Execute(new Inventory().SubConn(DBID), sql, pl);
        }

        /// <summary>
        /// 跨集团调拨通过后记录出库：调出方在库台账出账
        /// </summary>
        public ReturnCode RecordCrossGroupOutBill(string BillID, string DBID)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@ID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(BillID));
            string sql = StockSql("d.BillID=@ID", "m.Amount=m.Amount-d.MinUnitAmount,m.FreezeAmount=m.FreezeAmount-d.MinUnitAmount");
            return WyglDataSource.Execute(new Inventory().SubConn(DBID), sql, pl);
        }

        /// <summary>
        /// 采购入库明细换算：数量、单价换成最小单位，固定资产按件拆分并编资产编码（RBID+物料编码+序号）
        /// </summary>
        public List<AssetInOutStockBillDetailE> BuyInStockListConvert(List<AssetInOutStockBillDetailE> list, string RBID, SqlConnection WyglConn)
        {
            List<AssetInOutStockBillDetailE> result = new List<AssetInOutStockBillDetailE>();
            foreach (AssetInOutStockBillDetailE d in list)
            {
                decimal rate = d.UnitConvertRate > 0 ? d.UnitConvertRate : 1;
                d.MinUnitAmount = d.Amount * rate;
                d.StockPrice = Math.Round(d.Price / rate, 4);
                d.TotalMoney = d.Amount * d.Price;
                if (d.AssetClass != 3 || d.MinUnitAmount < 1)
                {
                    result.Add(d);
                    continue;
                }
                for (int i = 1; i <= d.MinUnitAmount; i++)
                {
                    AssetInOutStockBillDetailE one = JsonConvert.DeserializeObject<AssetInOutStockBillDetailE>(JsonConvert.SerializeObject(d));
                    one.Amount = 1 / rate;
                    one.MinUnitAmount = 1;
                    one.TotalMoney = d.StockPrice;
                    one.AssetCode = RBID + d.MaterialCode + i.ToString("0000");
                    result.Add(one);
                }
            }
            return result;
        }

        /// <summary>
        /// 第三方（NC 单价已回写）采购入库明细换算，与普通入库相同
        /// </summary>
        public List<AssetInOutStockBillDetailE> HDBuyInStockListConvert(List<AssetInOutStockBillDetailE> list, string RBID, SqlConnection WyglConn)
        {
            return BuyInStockListConvert(list, RBID, WyglConn);
        }

        /// <summary>
        /// 生成写入入库明细的 SQL（BillID 可为值或 SQL 变量）
        /// </summary>
        public string BuyBillInStockListSql(string BillID, List<AssetInOutStockBillDetailE> list)
        {
            StringBuilder sb = new StringBuilder();
            foreach (AssetInOutStockBillDetailE d in list)
            {
                sb.Append("INSERT INTO SH_AssetInOutStockBillDetail(BillID,MaterialID,MaterialCode,AssetClass,NCCode,AssetCode,Brand,Spec,Model,Unit,MinUnitName,Amount,Price,MinUnitAmount,StockPrice,UnitConvertRate,TotalMoney,Invoice,Warranty,WarrantyPeriod,ProductionDate,PicFileID,Remark,FromDetailID) VALUES(");
                sb.Append(BillID).Append(",").Append(d.MaterialID).Append(",").Append(Str(d.MaterialCode)).Append(",").Append(d.AssetClass).Append(",");
                sb.Append(Str(d.NCCode)).Append(",").Append(Str(d.AssetCode)).Append(",").Append(Str(d.Brand)).Append(",").Append(Str(d.Spec)).Append(",");
                sb.Append(Str(d.Model)).Append(",").Append(Str(d.Unit)).Append(",").Append(Str(d.MinUnitName)).Append(",").Append(d.Amount).Append(",");
                sb.Append(d.Price).Append(",").Append(d.MinUnitAmount).Append(",").Append(d.StockPrice).Append(",").Append(d.UnitConvertRate).Append(",");
                sb.Append(d.TotalMoney).Append(",").Append(Str(d.Invoice)).Append(",").Append(Str(d.Warranty)).Append(",").Append(Str(d.WarrantyPeriod)).Append(",");
                sb.Append(Str(d.ProductionDate)).Append(",").Append(d.PicFileID).Append(",").Append(Str(d.Remark)).Append(",").Append(d.FromDetailID).Append(")\n");
            }
            return sb.ToString();
        }

        /// <summary>
        /// 新增出库单（如盘亏出库 9209），直接审核通过并出账
        /// </summary>
        public ReturnCode AddBillOutStock(AssetInOutStockBillE bill, List<AssetInOutStockBillDetailE> list, ref string BillNo, SqlConnection WyglConn)
        {
            BillNo = "CK" + DateTime.Now.ToString("yyyyMMddHHmmssfff");
            string sql = AddBillSql(bill, list) + StockSql("d.BillID=@BillID", "m.Amount=m.Amount-d.MinUnitAmount,m.UpdateDate=GETDATE()");
            return WyglDataSource.Execute(WyglConn, sql, BillParams(bill, BillNo));
        }

        /// <summary>
        /// 新增盘盈入库单（9102），直接审核通过并记入在库台账，盘点计划完成
        /// </summary>
        public ReturnCode AddPYInStock(AssetInOutStockBillE bill, List<AssetInOutStockBillDetailE> list, ref string BillNo, SqlConnection WyglConn)
        {
            BillNo = "PY" + DateTime.Now.ToString("yyyyMMddHHmmssfff");
            string sql = AddBillSql(bill, list) + @"
INSERT INTO SH_MaterialBalance(MaterialID,StoreHouseID,BatchNo,Amount,Price,Balance,UpdateDate,UpdateUserID,CreateDate,AssetCode,AssetStatus,RKDetailId,MaterialType,NCCode)
SELECT d.MaterialID,@StoreHouseId,@BillNo,d.MinUnitAmount,d.StockPrice,d.TotalMoney,GETDATE(),@CreateUserID,GETDATE(),d.AssetCode,2,d.ID,d.AssetClass,d.NCCode FROM SH_AssetInOutStockBillDetail d WHERE d.BillID=@BillID
UPDATE SH_AssetInventoryPlanDetail SET TaskStatus=4 WHERE ID=@InventoryPlanDetailId";
            return WyglDataSource.Execute(WyglConn, sql, BillParams(bill, BillNo));
        }

        private string AddBillSql(AssetInOutStockBillE bill, List<AssetInOutStockBillDetailE> list)
        {
            return @"DECLARE @BillID bigint
INSERT INTO SH_AssetInOutStockBill(BillNo,BusType,CompanyId,HouseId,StoreHouseId,HouseType,InOutStockDate,IsContainFixedAsset,InventoryPlanDetailId,ApplyUserAccount,ApplyUserName,ApplyDeptId,StockManager,StockManagerUserID,StockManagerContact,CreateUserID,CreateDate,CheckStatus)
VALUES(@BillNo,@BusType,@CompanyId,@HouseId,@StoreHouseId,@HouseType,@InOutStockDate,@IsContainFixedAsset,@InventoryPlanDetailId,@ApplyUserAccount,@ApplyUserName,@ApplyDeptId,@StockManager,@StockManagerUserID,@StockManagerContact,@CreateUserID,GETDATE(),1)
SET @BillID=SCOPE_IDENTITY()
" + BuyBillInStockListSql("@BillID", list);
        }

        private ParameterList BillParams(AssetInOutStockBillE bill, string BillNo)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@BillNo", BillNo);
            pl.addParameter("@BusType", bill.BusType);
            pl.addParameter("@CompanyId", bill.CompanyId);
            pl.addParameter("@HouseId", bill.HouseId);
            pl.addParameter("@StoreHouseId", bill.StoreHouseId);
            pl.addParameter("@HouseType", bill.HouseType);
            pl.addParameter("@InOutStockDate", bill.InOutStockDate);
            pl.addParameter("@IsContainFixedAsset", bill.IsContainFixedAsset);
            pl.addParameter("@InventoryPlanDetailId", bill.InventoryPlanDetailId);
            pl.addParameter("@ApplyUserAccount", bill.ApplyUserAccount);
            pl.addParameter("@ApplyUserName", bill.ApplyUserName);
            pl.addParameter("@ApplyDeptId", bill.ApplyDeptId);
            pl.addParameter("@StockManager", bill.StockManager);
            pl.addParameter("@StockManagerUserID", bill.StockManagerUserID);
            pl.addParameter("@StockManagerContact", bill.StockManagerContact);
            pl.addParameter("@CreateUserID", bill.CreateUserID);
            return pl;
        }

        private ReturnCode BillCheck(string IncidentColumn, int CheckStatus, string BPMIncident, int AssetStatus, string BusTypes, SqlConnection WyglConn)
        {
            string where = "b." + IncidentColumn + "=@Incident AND b.BusType IN (" + BusTypes + ") AND b.CheckStatus<>@CheckStatus";
            string sql = "";
            if (CheckStatus == 1 && AssetStatus >= 0)
            {
                sql += StockSql(where, "m.AssetStatus=@AssetStatus,m.FreezeAmount=m.FreezeAmount-d.MinUnitAmount,m.UpdateDate=GETDATE()");
            }
            else if (CheckStatus == 1)
            {
                sql += StockSql(where, "m.Amount=m.Amount-d.MinUnitAmount,m.FreezeAmount=m.FreezeAmount-d.MinUnitAmount,m.UpdateDate=GETDATE()");
            }
            else if (CheckStatus == 4)
            {
                sql += StockSql(where, "m.FreezeAmount=m.FreezeAmount-d.MinUnitAmount");
            }
            sql += "UPDATE b SET b.CheckStatus=@CheckStatus,b.CheckDate=GETDATE() FROM SH_AssetInOutStockBill b WHERE " + where + "\n";
            ParameterList pl = new ParameterList();
            pl.addParameter("@CheckStatus", SqlDbType.Int, 0, CheckStatus);
            pl.addParameter("@Incident", SqlDbType.VarChar, 50, BPMIncident);
            pl.addParameter("@AssetStatus", SqlDbType.Int, 0, AssetStatus);
            return WyglDataSource.Execute(WyglConn, sql, pl);
        }

        private ReturnCode MoveCheck(string IncidentColumn, int CheckStatus, string BPMIncident, SqlConnection WyglConn)
        {
            string where = "b." + IncidentColumn + "=@Incident AND b.BusType IN (9301,9302)";
            string sql = "UPDATE b SET b.CheckStatus=@CheckStatus,b.CheckDate=GETDATE() FROM SH_AssetInOutStockBill b WHERE " + where + "\n";
            if (CheckStatus == 1)
            {
                sql += StockSql(where, "m.StoreHouseID=b.InStoreHouseId,m.FreezeAmount=m.FreezeAmount-d.MinUnitAmount,m.UpdateDate=GETDATE()");
            }
            ParameterList pl = new ParameterList();
            pl.addParameter("@CheckStatus", SqlDbType.Int, 0, CheckStatus);
            pl.addParameter("@Incident", SqlDbType.VarChar, 50, BPMIncident);
            return WyglDataSource.Execute(WyglConn, sql, pl);
        }

        private static string StockSql(string where, string set)
        {
            return "UPDATE m SET " + set + " FROM SH_MaterialBalance m INNER JOIN SH_AssetInOutStockBillDetail d ON m.ID=d.FromDetailID INNER JOIN SH_AssetInOutStockBill b ON d.BillID=b.ID WHERE " + where + "\n";
        }

        private static string Str(string s)
        {
            return s == null ? "NULL" : "N'" + s.Replace("'", "''") + "'";
        }
    }
}
