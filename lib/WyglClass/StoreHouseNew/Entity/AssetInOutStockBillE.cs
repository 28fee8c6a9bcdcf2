namespace WyglClass.StoreHouseNew.Entity
{
    /// <summary>
    /// 资产出入库单（SH_AssetInOutStockBill）
    /// </summary>
    public class AssetInOutStockBillE
    {
        public string CompanyId { get; set; }
        public string HouseId { get; set; }
        public long StoreHouseId { get; set; }
        /// <summary>仓库类型 1资产仓库</summary>
        public int HouseType { get; set; }
        /// <summary>业务类型 9001采购入库 9102盘盈入库 92xx出库 9209盘亏出库 ...</summary>
        public string BusType { get; set; }
        public string InOutStockDate { get; set; }
        /// <summary>是否含固定资产</summary>
        public int IsContainFixedAsset { get; set; }
        public long InventoryPlanDetailId { get; set; }
        public string ApplyUserAccount { get; set; }
        public string ApplyUserName { get; set; }
        public string ApplyDeptId { get; set; }
        public long CreateUserID { get; set; }
        public string StockManager { get; set; }
        public string StockManagerUserID { get; set; }
        public string StockManagerContact { get; set; }
    }
}
