using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using COSystemLib.Base;

namespace COSystemLib.BPMWorkFlow
{
    /// <summary>
    /// BPM数据库的数据访问：连接串取 appSettings["ConnectionString_BPM"]（加密），提供程序同 DataSource
    /// </summary>
    public static class BPMDataSource
    {
        private static SqlConnection Connection()
        {
            return new SqlConnection(PublicFuction.Decrypt(ConfigurationManager.AppSettings["ConnectionString_BPM"]));
        }

        public static ReturnCode Query(string sql, ParameterList pl, DataTable dt)
        {
            using (SqlConnection cn = Connection())
                return DataSource.Query(cn, sql, pl, dt);
        }

        public static ReturnCode Execute(string sql, ParameterList pl)
        {
            using (SqlConnection cn = Connection())
                return DataSource.Execute(cn, sql, pl);
        }
    }
}
