// 替身：SQL Server 及 ERP 数据库的简单替身（数据来自 DataSet XML 文件），ADO.NET 提供程序工厂
using System.Data.Common;

namespace SqlServerStub
{
    /// <summary>
    /// 提供程序工厂，配置中以不变名 PrideNex.SqlServerStub 注册
    /// </summary>
    public sealed class StubProviderFactory : DbProviderFactory
    {
        public static readonly StubProviderFactory Instance = new StubProviderFactory();

        public override DbConnection CreateConnection() { return new StubConnection(); }
    }
}
