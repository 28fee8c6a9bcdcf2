using System;

namespace COSystemLib.Log
{
    /// <summary>
    /// 日志
    /// </summary>
    public interface ILogger
    {
        /// <summary>记录信息</summary>
        void LogMessage(string message);
        /// <summary>记录异常</summary>
        void LogException(string message, Exception ex);
    }
}
