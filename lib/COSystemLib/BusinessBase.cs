namespace COSystemLib
{
    /// <summary>
    /// 业务类基类
    /// </summary>
    public class BusinessBase
    {
        public BusinessBase()
        {
        }

        /// <summary>
        /// tableName：业务主表名
        /// </summary>
        public BusinessBase(string tableName)
        {
        }
    }
}
