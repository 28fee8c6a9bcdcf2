using System.Data;

namespace COSystemLib.Base
{
    /// <summary>
    /// 数据访问基类
    /// </summary>
    public class NSDAOBase
    {
        /// <summary>
        /// 表名（可带库名前缀）
        /// </summary>
        protected string TableName { get; set; }

        /// <summary>
        /// 按条件查询本表，条件以 " and ..." 开头，表别名 a
        /// </summary>
        protected NSList<T> QueryByCondition<T>(string condition, string order) where T : NSEntityBase, new()
        {
            string sql = "SELECT a.* FROM " + TableName + " a WITH(NOLOCK) WHERE 1=1 " + condition;
            if (!string.IsNullOrEmpty(order)) sql += " ORDER BY " + order;
            DataTable dt = new DataTable();
            DataSource.Query(sql, null, dt);
            return new NSList<T>(dt);
        }
    }
}
