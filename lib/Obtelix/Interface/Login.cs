// Obtelix.Interface：移动端登录令牌
using System.Data;
using COSystemLib;
using COSystemLib.Base;

namespace Obtelix.Interface
{
    public class Login
    {
        /// <summary>
        /// 保存用户+设备的登录令牌（表 System_MobileTokenKey）
        /// </summary>
        public void MobileTokenKeySave(string UserIDMac, string NWExID)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@UserIDMac", SqlDbType.VarChar, 200, UserIDMac);
            pl.addParameter("@NWExID", SqlDbType.VarChar, 500, NWExID);
            DataSource.Execute("DELETE FROM System_MobileTokenKey WHERE UserIDMac = @UserIDMac; INSERT INTO System_MobileTokenKey(UserIDMac, NWExID, KeyTime) VALUES(@UserIDMac, @NWExID, GETDATE())", pl);
        }
    }
}
