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
        public override DbCommand CreateCommand() { return new StubCommand(); }
        public override DbParameter CreateParameter() { return new StubParameter(); }
        public override DbDataAdapter CreateDataAdapter() { return new StubDataAdapter(); }
        public override DbConnectionStringBuilder CreateConnectionStringBuilder() { return new DbConnectionStringBuilder(); }
    }

    /// <summary>
    /// 数据适配器：DbDataAdapter.Fill 通过 SelectCommand 取数
    /// </summary>
    public sealed class StubDataAdapter : DbDataAdapter
    {
    }
}
