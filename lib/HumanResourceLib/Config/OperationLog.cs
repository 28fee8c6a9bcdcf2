using System.Data;
using COSystemLib;
using COSystemLib.Ado;
using COSystemLib.Base;

namespace HumanResourceLib.Config
{
    /// <summary>
    /// 人事操作日志，写入构造时指定的日志表（如 System_EHR_OperationLog）
    /// </summary>
    public class OperationLog
    {
        private string tableName;

        public OperationLog(string TableName)
        {
            tableName = TableName;
        }

        /// <summary>
        /// 记录一条操作日志
        /// </summary>
        /// <param name="TypeID">日志类型（功能点）ID</param>
        /// <param name="TypeName">日志类型名称</param>
        /// <param name="KeyID">业务主键</param>
        /// <param name="Summary">日志内容</param>
        /// <param name="IP">客户端IP</param>
        public ReturnCode AddLog(string TypeID, string TypeName, string KeyID, string Summary, string IP)
        {
            string strSql = "INSERT INTO " + tableName + "(UserID,TypeID,TypeName,KeyID,Summary,OperatorDate,IP) VALUES(@UserID,@TypeID,@TypeName,@KeyID,@Summary,GETDATE(),@IP)";
            ParameterList pl = new ParameterList();
            pl.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            pl.addParameter("@TypeID", SqlDbType.VarChar, 20, TypeID);
            pl.addParameter("@TypeName", SqlDbType.NVarChar, 100, TypeName);
            pl.addParameter("@KeyID", SqlDbType.VarChar, 50, KeyID);
            pl.addParameter("@Summary", SqlDbType.NVarChar, 2000, Summary);
            pl.addParameter("@IP", SqlDbType.VarChar, 50, IP);
            return DataSource.Execute(strSql, pl);
        }
    }
}
