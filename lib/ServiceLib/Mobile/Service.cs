using System;
using System.Data;
using COSystemLib;
using COSystemLib.Ado;
using COSystemLib.Base;

namespace ServiceLib.Mobile
{
    /// <summary>
    /// 移动端工单服务：工单流程与处理进度
    /// </summary>
    public class Service
    {
        /// <summary>
        /// 取工单下一步的流程及处理人（存储过程 SR_GetNextProcessUser，结果含 FlowId）
        /// </summary>
        /// <param name="Style">工单类型（8 投诉）</param>
        /// <param name="PrecinctID">管理处ID</param>
        /// <param name="StepNo">步骤序号</param>
        /// <param name="IsFirst">是否第一步</param>
        /// <param name="ServiceTypeID">报事分类ID</param>
        /// <param name="UserID">当前处理人ID</param>
        public DataTable GetNextProcessUser(string Style, string PrecinctID, string StepNo, string IsFirst, string ServiceTypeID, string UserID)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@Style", SqlDbType.VarChar, 20, Style);
            pl.addParameter("@PrecinctID", SqlDbType.VarChar, 20, PrecinctID);
            pl.addParameter("@StepNo", SqlDbType.VarChar, 20, StepNo);
            pl.addParameter("@IsFirst", SqlDbType.VarChar, 20, IsFirst);
            pl.addParameter("@ServiceTypeID", SqlDbType.VarChar, 20, ServiceTypeID);
            pl.addParameter("@UserID", SqlDbType.VarChar, 20, UserID);
            DataTable dt = new DataTable();
            DataSource.RunProc("SR_GetNextProcessUser", pl, dt);
            return dt;
        }

        /// <summary>
        /// 插入工单流程进度（SR_WF_Suprogres），方便在工单界面查看处理进度
        /// </summary>
        public ReturnCode InsertSrWfSuprogres(string FlowID, long ServicesID, string Title, int Status)
        {
            string strSql = @"INSERT INTO SR_WF_Suprogres(FlowID,ServicesID,Title,Status,CreateUserID,CreateDate)
                VALUES(@FlowID,@ServicesID,@Title,@Status,@CreateUserID,GETDATE())";
            ParameterList pl = new ParameterList();
            pl.addParameter("@FlowID", SqlDbType.VarChar, 50, FlowID);
            pl.addParameter("@ServicesID", SqlDbType.BigInt, 0, ServicesID);
            pl.addParameter("@Title", SqlDbType.NVarChar, 200, Title);
            pl.addParameter("@Status", SqlDbType.Int, 0, Status);
            pl.addParameter("@CreateUserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            ReturnCode rc = DataSource.Execute(strSql, pl);
            if (rc.Code >= 0)
            {
                rc.Summary = "已重新生成投诉单";
            }
            return rc;
        }
    }
}
