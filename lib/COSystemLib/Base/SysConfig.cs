using System.Configuration;

namespace COSystemLib.Base
{
    /// <summary>
    /// 系统配置
    /// </summary>
    public static class SysConfig
    {
        /// <summary>
        /// 主服务器连接串（已解密）
        /// </summary>
        public static string ConnectionString
        {
            get { return PublicFuction.Decrypt(ConfigurationManager.AppSettings["ConnectionString"]); }
        }
    }
}
