namespace COSystemLib
{
    /// <summary>
    /// 业务类基类
    /// </summary>
    public class BusinessBase
    {
        /// <summary>
        /// 业务主表名
        /// </summary>
        protected string TableName;

        public BusinessBase()
        {
        }

        public BusinessBase(string tableName)
        {
            TableName = tableName;
        }
    }
}
