namespace WyglClass.StoreHouseNew.Entity
{
    /// <summary>
    /// 入库明细的 NC 编码与单价（第三方流程回传）
    /// </summary>
    public class RKNCAndPriceE
    {
        /// <summary>入库明细ID（SH_AssetInOutStockBillDetail.ID）</summary>
        public long DetailID { get; set; }
        public string NCCode { get; set; }
        public decimal Price { get; set; }
    }
}
