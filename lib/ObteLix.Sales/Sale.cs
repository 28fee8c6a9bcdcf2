// ObteLix.Sales.Sales：销售模块的业务名称
namespace ObteLix.Sales.Sales
{
    public static class Sale
    {
        /// <summary>
        /// 认购
        /// </summary>
        public const string SystemReserveName = "认购";

        /// <summary>
        /// 认筹
        /// </summary>
        public const string SystemSmallReserveName = "认筹";
    }
}
