using System.Data;
using System.Data.SqlClient;
using COSystemLib;
using COSystemLib.Base;

namespace WyglClass
{
    /// <summary>
    /// 分区库的数据访问：连接为空（不分区、未配置分区）时用默认库
    /// </summary>
    internal static class WyglDataSource
    {
        public static ReturnCode Query(SqlConnection conn, string sql, ParameterList pl, DataTable dt)
        {
            return conn == null ? DataSource.Query(sql, pl, dt) : DataSource.Query(conn, sql, pl, dt);
        }

        public static ReturnCode Execute(SqlConnection conn, string sql, ParameterList pl)
        {
            return conn == null ? DataSource.Execute(sql, pl) : DataSource.Execute(conn, sql, pl);
        }

        public static ReturnCode RunProc(SqlConnection conn, string proc, ParameterList pl, DataTable dt)
        {
            return conn == null ? DataSource.RunProc(proc, pl, dt) : DataSource.RunProc(conn, proc, pl, dt);
        }
    }
}
