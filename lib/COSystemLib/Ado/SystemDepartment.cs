using System.Data;

namespace COSystemLib.Ado
{
    /// <summary>
    /// 部门（表 System_Department）
    /// </summary>
    public class SystemDepartment
    {
        /// <summary>
        /// 查询部门，条件以 " AND ..." 开头，表别名 A
        /// </summary>
        public DataTable Query(string condition)
        {
            DataTable dt = new DataTable();
            DataSource.Query("SELECT A.* FROM System_Department A WITH(NOLOCK) WHERE 1=1 " + condition, null, dt);
            return dt;
        }
    }
}
