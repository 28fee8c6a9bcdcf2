// Obtelix.Interface.CloudCustomerPlatform：菜单权限
using System.Data;
using COSystemLib;
using COSystemLib.Base;

namespace Obtelix.Interface.CloudCustomerPlatform
{
    public class SystemMenu
    {
        /// <summary>
        /// 用户是否有菜单权限（视图 View_System_UserMenu）
        /// </summary>
        public bool IsMenuRightByUserID(long UserID, string MenuID)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@UserID", SqlDbType.BigInt, 0, UserID);
            pl.addParameter("@MenuID", SqlDbType.VarChar, 50, MenuID);
            DataTable dt = new DataTable();
            DataSource.Query("SELECT MenuID FROM View_System_UserMenu WITH(NOLOCK) WHERE UserID = @UserID AND MenuID = @MenuID", pl, dt);
            return dt.Rows.Count > 0;
        }
    }
}
