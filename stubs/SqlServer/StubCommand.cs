// 替身：SQL Server 及 ERP 数据库的简单替身（数据来自 DataSet XML 文件），ADO.NET 命令
using System;
using System.Data;
using System.Data.Common;

namespace SqlServerStub
{
    /// <summary>
    /// 命令：交给 StubEngine 执行（数据文件、日志、临时表取自连接）
    /// </summary>
    public sealed class StubCommand : DbCommand
    {
        private readonly StubParameterCollection parameters = new StubParameterCollection();

        public override string CommandText { get; set; } = "";
        public override int CommandTimeout { get; set; } = 30;
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get; set; }
        protected override DbTransaction DbTransaction { get; set; }
        protected override DbParameterCollection DbParameterCollection { get { return parameters; } }

        public override void Cancel() { }
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() { return new StubParameter(); }

        public override int ExecuteNonQuery()
        {
            int affected;
            Run(out affected);
            return affected;
        }

        /// <summary>第一个结果集的第一行第一列，没有时为 null</summary>
        public override object ExecuteScalar()
        {
            int affected;
            DataTable[] tables = Run(out affected);
            return tables.Length > 0 && tables[0].Rows.Count > 0 && tables[0].Columns.Count > 0 ? tables[0].Rows[0][0] : null;
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            int affected;
            DataTable[] tables = Run(out affected);
            return new DataTableReader(tables.Length > 0 ? tables : new[] { new DataTable() });
        }

        private DataTable[] Run(out int affected)
        {
            var conn = DbConnection as StubConnection;
            if (conn != null) conn.Session.Database = conn.Catalog;
            return StubEngine.Execute(CommandText, CommandType, parameters.Items, conn == null ? null : conn.DataPath,
                conn == null ? null : conn.JournalPath, conn == null ? new StubSession() : conn.Session, out affected);
        }
    }
}
