namespace COSystemLib
{
    /// <summary>
    /// 框架公共方法
    /// </summary>
    public class PublicFrame
    {
        /// <summary>
        /// 把数据库的出错信息换成用户能看懂的提示
        /// </summary>
        public string GetReplacedMessage(string message)
        {
            if (message.Contains("PRIMARY KEY") || message.Contains("UNIQUE KEY") || message.Contains("duplicate key"))
                return "数据已存在，不能重复保存！";
            if (message.Contains("REFERENCE") || message.Contains("FOREIGN KEY"))
                return "数据已被引用，不能删除！";
            if (message.Contains("deadlock") || message.Contains("死锁"))
                return "系统繁忙，请稍后重试！";
            return message;
        }
    }
}
