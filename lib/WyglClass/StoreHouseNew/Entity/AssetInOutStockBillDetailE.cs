namespace WyglClass.StoreHouseNew.Entity
{
    /// <summary>
    /// 资产出入库单明细（SH_AssetInOutStockBillDetail）
    /// </summary>
    public class AssetInOutStockBillDetailE
    {
        public long MaterialID { get; set; }
        public string MaterialCode { get; set; }
        /// <summary>资产类别 3固定资产</summary>
        public int AssetClass { get; set; }
        public string NCCode { get; set; }
        public string AssetCode { get; set; }
        public string Brand { get; set; }
        public string Spec { get; set; }
        public string Model { get; set; }
        public string Unit { get; set; }
        public string MinUnitName { get; set; }
        public decimal Amount { get; set; }
        public decimal Price { get; set; }
        public decimal MinUnitAmount { get; set; }
        public decimal StockPrice { get; set; }
        public decimal UnitConvertRate { get; set; }
        public decimal TotalMoney { get; set; }
        public string Invoice { get; set; }
        public string Warranty { get; set; }
        public string WarrantyPeriod { get; set; }
        public string ProductionDate { get; set; }
        public long PicFileID { get; set; }
        public string Remark { get; set; }
        /// <summary>来源明细ID（采购明细或在库台账ID）</summary>
        public long FromDetailID { get; set; }
    }
}
