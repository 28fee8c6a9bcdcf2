using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using COSystemLib.Base;

namespace COSystemLib
{
    /// <summary>
    /// 数据访问：连接串取 appSettings["ConnectionString"]（加密），
    /// 数据提供程序取 appSettings["DbProviderName"]（默认 System.Data.SqlClient）。
    /// 成功 Code = 100，出错 Code = -1，Summary/Message 为出错信息。
    /// </summary>
    public static class DataSource
    {
        public static ReturnCode Execute(string sql)
        {
            return Run(null, sql, CommandType.Text, null, null, null, 0);
        }

        public static ReturnCode Execute(string sql, ParameterList pl)
        {
            return Run(null, sql, CommandType.Text, pl, null, null, 0);
        }

        public static ReturnCode Execute(SqlConnection conn, string sql, ParameterList pl)
        {
            return RunOn(conn, sql, CommandType.Text, pl, null, null, 0);
        }

        public static ReturnCode Query(string sql, DataTable dt)
        {
            return Run(null, sql, CommandType.Text, null, dt, null, 0);
        }

        public static ReturnCode Query(string sql, DataSet ds)
        {
            return Run(null, sql, CommandType.Text, null, null, ds, 0);
        }

        public static ReturnCode Query(string sql, ParameterList pl, DataTable dt)
        {
            return Run(null, sql, CommandType.Text, pl, dt, null, 0);
        }

        public static ReturnCode Query(SqlConnection conn, string sql, ParameterList pl, DataTable dt)
        {
            return RunOn(conn, sql, CommandType.Text, pl, dt, null, 0);
        }

        public static ReturnCode QueryDataSet(string sql, ParameterList pl, DataSet ds)
        {
            return Run(null, sql, CommandType.Text, pl, null, ds, 0);
        }

        public static ReturnCode RunProc(string proc, ParameterList pl)
        {
            return Run(null, proc, CommandType.StoredProcedure, pl, null, null, 0);
        }

        public static ReturnCode RunProc(string proc, ParameterList pl, DataTable dt)
        {
            return Run(null, proc, CommandType.StoredProcedure, pl, dt, null, 0);
        }

        public static ReturnCode RunProc(string proc, ParameterList pl, DataSet ds)
        {
            return Run(null, proc, CommandType.StoredProcedure, pl, null, ds, 0);
        }

        public static ReturnCode RunProc(SqlConnection conn, string proc, ParameterList pl, DataTable dt)
        {
            return RunOn(conn, proc, CommandType.StoredProcedure, pl, dt, null, 0);
        }

        public static ReturnCode RunProc(SqlConnection conn, string proc, ParameterList pl, DataSet ds)
        {
            return RunOn(conn, proc, CommandType.StoredProcedure, pl, null, ds, 0);
        }

        public static ReturnCode RunProc(SqlConnection conn, string proc, ParameterList pl, DataTable dt, int timeout)
        {
            return RunOn(conn, proc, CommandType.StoredProcedure, pl, dt, null, timeout);
        }

        // 传入的连接为 null（如未找到分区）时同 ADO.NET：出错，不执行
        private static ReturnCode RunOn(SqlConnection sqlConn, string text, CommandType type, ParameterList pl, DataTable dt, DataSet ds, int timeout)
        {
            if (sqlConn == null)
            {
                ReturnCode rc = new ReturnCode();
                rc.Code = -1;
                rc.Summary = rc.Message = "Connection property has not been initialized.";
                return rc;
            }
            return Run(sqlConn, text, type, pl, dt, ds, timeout);
        }

        private static ReturnCode Run(SqlConnection sqlConn, string text, CommandType type, ParameterList pl, DataTable dt, DataSet ds, int timeout)
        {
            ReturnCode rc = new ReturnCode();
            try
            {
                DbProviderFactory factory = DbProviderFactories.GetFactory(ConfigurationManager.AppSettings["DbProviderName"] ?? "System.Data.SqlClient");
                using (DbConnection conn = factory.CreateConnection())
                using (DbCommand cmd = conn.CreateCommand())
                {
                    // 传入的 SqlConnection 只取其连接串（分区服务器），统一走同一个提供程序
                    conn.ConnectionString = sqlConn != null ? sqlConn.ConnectionString : SysConfig.ConnectionString;
                    cmd.CommandText = text;
                    cmd.CommandType = type;
                    if (timeout > 0) cmd.CommandTimeout = timeout;
                    if (pl != null)
                    {
                        foreach (ParameterList.Parameter p in pl.Items)
                        {
                            DbParameter dp = cmd.CreateParameter();
                            dp.ParameterName = p.Name;
                            if (p.Type.HasValue)
                            {
                                if (dp is SqlParameter) ((SqlParameter)dp).SqlDbType = p.Type.Value;
                                else dp.DbType = new SqlParameter { SqlDbType = p.Type.Value }.DbType;
                                if (p.Size > 0) dp.Size = p.Size;
                            }
                            dp.Value = p.Value ?? DBNull.Value;
                            cmd.Parameters.Add(dp);
                        }
                    }
                    conn.Open();
                    if (dt == null && ds == null)
                    {
                        cmd.ExecuteNonQuery();
                    }
                    else
                    {
                        using (DbDataReader reader = cmd.ExecuteReader())
                        {
                            int i = 0;
                            do
                            {
                                DataTable t = dt;
                                if (ds != null)
                                {
                                    t = i < ds.Tables.Count ? ds.Tables[i] : ds.Tables.Add(i == 0 ? "Table" : "Table" + i);
                                }
                                Fill(reader, t);
                                i++;
                            } while (ds != null && reader.NextResult());
                        }
                    }
                }
                rc.Code = ErrorCode.Success;
            }
            catch (Exception ex)
            {
                rc.Code = -1;
                rc.Summary = rc.Message = ex.Message;
            }
            return rc;
        }

        // 按列名装入结果集，表里没有的列自动添加（同名列依次加 1、2…）
        private static void Fill(DbDataReader reader, DataTable t)
        {
            int[] map = new int[reader.FieldCount];
            for (int i = 0; i < map.Length; i++)
            {
                string baseName = reader.GetName(i);
                if (string.IsNullOrEmpty(baseName)) baseName = "Column" + (i + 1);
                string name = baseName;
                for (int n = 1; Array.IndexOf(map, t.Columns.IndexOf(name), 0, i) >= 0; n++)
                    name = baseName + n;
                if (!t.Columns.Contains(name)) t.Columns.Add(name, reader.GetFieldType(i));
                map[i] = t.Columns.IndexOf(name);
            }
            object[] values = new object[map.Length];
            while (reader.Read())
            {
                reader.GetValues(values);
                DataRow row = t.NewRow();
                for (int i = 0; i < map.Length; i++) row[map[i]] = values[i];
                t.Rows.Add(row);
            }
        }
    }
}
