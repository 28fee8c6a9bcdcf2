using System;
using System.Data;
using COSystemLib.Ado;
using COSystemLib.Base;

namespace COSystemLib.Log
{
    /// <summary>
    /// 写入数据库操作日志（System_OperationLog）
    /// </summary>
    public class DBLogger : ILogger
    {
        public void LogMessage(string message)
        {
            Write(message);
        }

        public void LogException(string message, Exception ex)
        {
            Write(message + "：" + ex);
        }

        private void Write(string summary)
        {
            string sql = @"INSERT INTO dbo.System_OperationLog( UserID ,Summary ,OperatorDate ,IP ,TypeID )
                            VALUES (@UserID,@Summary,GETDATE(),'',0)";
            ParameterList pl = new ParameterList();
            pl.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            pl.addParameter("@Summary", SqlDbType.NVarChar, 0, summary);
            DataSource.Execute(sql, pl);
        }
    }
}
