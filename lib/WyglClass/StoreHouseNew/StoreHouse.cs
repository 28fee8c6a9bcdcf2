using System.Data;
using System.Data.SqlClient;
using COSystemLib;
using COSystemLib.Base;

namespace WyglClass.StoreHouseNew
{
    /// <summary>
    /// 仓库（SH_StoreHouse）
    /// </summary>
    public class StoreHouse
    {
        public DataTable QueryStoreHouseInfoById(long ID, SqlConnection WyglConn)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@ID", SqlDbType.BigInt, 0, ID);
            DataTable dt = new DataTable();
            WyglDataSource.Query(WyglConn, "SELECT * FROM SH_StoreHouse WITH(NOLOCK) WHERE ID=@ID", pl, dt);
            return dt;
        }
    }
}
