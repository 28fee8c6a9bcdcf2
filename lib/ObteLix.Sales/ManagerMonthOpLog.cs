// ObteLix.Sales.ManagerSum：管理者月报操作日志
using System.Data;
using COSystemLib;
using COSystemLib.Base;

namespace ObteLix.Sales.ManagerSum
{
    public class ManagerMonthOpLog
    {
        /// <summary>
        /// 记录用户对月报流程的操作（表 Sales_ManagerMonth_OpLog）
        /// </summary>
        public ReturnCode Save(string UserID, string TaskID)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@UserID", SqlDbType.BigInt, 0, UserID);
            pl.addParameter("@TaskID", SqlDbType.BigInt, 0, TaskID);
            return DataSource.Execute("INSERT INTO Sales_ManagerMonth_OpLog(UserID, TaskID, OpTime) VALUES(@UserID, @TaskID, GETDATE())", pl);
        }
    }
}
