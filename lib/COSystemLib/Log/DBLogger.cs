using System;
using COSystemLib.Ado;

namespace COSystemLib.Log
{
    /// <summary>
    /// 写入数据库操作日志（System_OperationLog）
    /// </summary>
    public class DBLogger : ILogger
    {
        public void LogMessage(string message)
        {
            new SystemOperationLog().add(message);
        }

        public void LogException(string message, Exception ex)
        {
            LogMessage(message + "：" + ex);
        }
    }
}
