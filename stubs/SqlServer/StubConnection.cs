// 替身：SQL Server 及 ERP 数据库的简单替身（数据来自 DataSet XML 文件），连接
using System;
using System.Data;
using System.Data.Common;
using System.IO;

namespace SqlServerStub
{
    /// <summary>
    /// 连接串：Data Source=.;AttachDbFilename=数据文件或目录;Workstation ID=日志文件（相对 AppDomain 基目录）
    /// </summary>
    public sealed class StubConnection : DbConnection
    {
        private string connectionString = "";
        private ConnectionState state = ConnectionState.Closed;
        internal readonly StubSession Session = new StubSession();

        public override string ConnectionString
        {
            get { return connectionString; }
            set { connectionString = value ?? ""; }
        }

        /// <summary>数据文件（.xml）或目录的完整路径</summary>
        internal string DataPath { get { return getPath("AttachDbFilename"); } }
        /// <summary>所连的库（Initial Catalog），未给出为 ""</summary>
        internal string Catalog { get { return getValue("Initial Catalog") ?? getValue("Database") ?? ""; } }
        /// <summary>日志文件的完整路径，未配置时为 null</summary>
        internal string JournalPath { get { return getPath("Workstation ID"); } }

        /// <summary>连接串中 key 的值，没有或为空时为 null</summary>
        private string getValue(string key)
        {
            var sb = new DbConnectionStringBuilder { ConnectionString = connectionString };
            object v;
            return sb.TryGetValue(key, out v) && !string.IsNullOrEmpty(Convert.ToString(v)) ? Convert.ToString(v) : null;
        }

        private string getPath(string key)
        {
            string v = getValue(key);
            return v == null ? null : Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, v.Replace('\\', '/')));
        }

        public override string Database { get { return "ERP"; } }
        public override string DataSource { get { return "."; } }
        public override string ServerVersion { get { return "10.50.0000"; } }
        public override ConnectionState State { get { return state; } }
        public override void ChangeDatabase(string databaseName) { }
        public override void Open() { state = ConnectionState.Open; }
        public override void Close() { state = ConnectionState.Closed; }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) { throw new NotSupportedException(); }

        protected override DbCommand CreateDbCommand()
        {
            return new StubCommand { Connection = this };
        }
    }
}
