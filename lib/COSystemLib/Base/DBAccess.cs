namespace COSystemLib.Base
{
    /// <summary>
    /// 分区数据库服务器（System_ParamValue 类型 90100585：ParamValueID、ParamValueName、ParamValue=加密连接串）
    /// </summary>
    public class DBAccess
    {
        public long DBAccessID { get; set; }
        public string DBAccessName { get; set; }
        /// <summary>
        /// 加密的连接串，用 PublicFuction.Decrypt 解密
        /// </summary>
        public string ConnStr { get; set; }
    }
}
