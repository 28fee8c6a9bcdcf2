using System.Data;
using System.Web;
using COSystemLib.Base;

namespace COSystemLib.Ado
{
    /// <summary>
    /// 系统操作日志（表 System_OperationLog）
    /// </summary>
    public class SystemOperationLog
    {
        public ReturnCode add(string summary)
        {
            return add(summary, "0");
        }

        /// <summary>
        /// 写一条日志，typeID 为日志类型（如 10400510 业务审批）
        /// </summary>
        public ReturnCode add(string summary, string typeID)
        {
            HttpContext ctx = HttpContext.Current;
            ParameterList pl = new ParameterList();
            pl.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            pl.addParameter("@Summary", SqlDbType.NVarChar, 4000, summary);
            pl.addParameter("@IP", SqlDbType.VarChar, 50, ctx != null ? ctx.Request.UserHostAddress : "");
            pl.addParameter("@TypeID", SqlDbType.BigInt, 0, typeID);
            return DataSource.Execute("INSERT INTO System_OperationLog(UserID,Summary,OperatorDate,IP,TypeID) VALUES(@UserID,@Summary,GETDATE(),@IP,@TypeID)", pl);
        }
    }
}
