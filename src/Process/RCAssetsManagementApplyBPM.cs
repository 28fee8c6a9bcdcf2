/*
 * Keeps an asset management application row in SH_AssetsManagementApply in step with its approval
 * process, through callbacks that receive a Hashtable of process values. Every callback resolves a
 * decrypted connection string via GetConnStr before running SQL through DataSource. CreateResult
 * links the row found by ManagementApplyNo to the process instance, and the other callbacks then
 * find it by ProcInstID. Cancel, Reject and Deleted write different statuses, and only Reject and
 * Deleted also restore the statuses of the assets on the application's detail rows.
 */
using System;
using System.Data;
using System.Collections;

using COSystemLib.Base;
using COSystemLib;


namespace PrideNex.Process
{
    #region
    /// <summary>
    /// 此类提供资产管理申请的BOM接口
    /// </summary>
    public class RCAssetsManagementApplyBPM : TSBPMHandler
    {
        /// <summary>
        /// 审批成功的回调方法，流程保存时调用
        /// </summary>
        /// <param name="ht">返回的参数，bSuccess成功时1失败时0，rowid 业务对象的ID</param>
        /// <returns>true表示保存申请表，false表示放弃申请</returns>
        public override bool CreateResult(Hashtable ht)
        {

            // Anything but bSuccess "1" returns true without a database call.
            if (ht["bSuccess"].ToString() == "1")
            {
                string connStr = GetConnStr();
                // A missing iProcInstID, procURL or strBOID key throws, because ToString is called
                // on null.
                return UpdateApplyBOID(connStr, ht["iProcInstID"].ToString(), ht["procURL"].ToString(), ht["strBOID"].ToString());
            }
            else
                return true;

        }
        /// <summary>
        /// 返回、退回后再提交方法，任何情况都会触发的
        /// </summary>
        /// <param name="ht">返回的参数，bSuccess成功时1失败时0，rowid 业务对象的ID</param>
        /// <returns>true表示成功</returns>
        public override bool Back(Hashtable ht)
        {
            string connStr = GetConnStr();
            // Back writes status 2 and forwards eAction as BpmBackStatus.
            return UpdateApplyStatus(connStr, 2, ht["eAction"].ToString(), ht["iProcInstID"].ToString());
        }
        /// <summary>
        /// 作废的回调方法
        /// </summary>
        /// <param name="ht">返回的参数，bSuccess成功时1失败时0，rowid 业务对象的ID</param>
        /// <returns>true表示成功</returns>
        public override bool Cancel(Hashtable ht)
        {
            string connStr = GetConnStr();
            // Cancel writes status 3, which does not take the asset-restore branch in
            // UpdateApplyStatus.
            return UpdateApplyStatus(connStr, 3, ht["iProcInstID"].ToString());
        }
        /// <summary>
        /// 拒绝的回调方法
        /// </summary>
        /// <param name="ht">返回的参数，bSuccess成功时1失败时0，rowid 业务对象的ID</param>
        /// <returns>true表示成功</returns>
        public override bool Reject(Hashtable ht)
        {
            string connStr = GetConnStr();
            // Reject writes status 5, so the linked assets get back their OldAssetsStatus in the
            // same batch.
            return UpdateApplyStatus(connStr, 5, ht["iProcInstID"].ToString());
        }
        /// <summary>
        /// 删除的回调方法
        /// </summary>
        /// <param name="ht">返回的参数，bSuccess成功时1失败时0，rowid 业务对象的ID</param>
        /// <returns>true表示成功</returns>
        public override bool Deleted(Hashtable ht)
        {
            string connStr = GetConnStr();
            // Deleted writes status 6 and restores asset statuses just as Reject does.
            return UpdateApplyStatus(connStr, 6,  ht["iProcInstID"].ToString());
        }
        /// <summary>
        /// 审批完成的回调方法，流程结束时调用
        /// </summary>
        /// <param name="ht">返回的参数，bSuccess成功时1失败时0，rowid 业务对象的ID</param>
        /// <returns>true表示成功</returns>
        public override bool Approved(Hashtable ht)
        {
            string connStr = GetConnStr();
            return ApplyBPMSuccess(connStr, ht["iProcInstID"].ToString());

        }
        public string GetConnStr()
        {
            DataTable dt = GetDB();
            // Rows[0] throws IndexOutOfRangeException when the parameter query returns no rows, so
            // every callback depends on that row existing.
            string ConeectionString = dt.Rows[0]["ParamValue"].ToString();
            ConeectionString = COSystemLib.Base.PublicFuction.Decrypt(ConeectionString);
            return ConeectionString;
        }
        public  DataTable GetDB()
        {
            DataTable dt = new DataTable();
            // Same fixed parameter type as the other handlers. The first matching row wins.
            string sql = "select ParamValueID,ParamTypeID,ParamValueName,ParamValue,OrderId from System_ParamValue where ParamTypeID='90100585'";
            ReturnCode mycode = DataSource.Query(sql, null, dt);
            return dt;
        }


        #region 流程状态
        public bool ApplyBPMSuccess(string connectStr, string iProcInstID)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@ProcInstID", SqlDbType.NVarChar, 500, iProcInstID);

            // Approval relies entirely on this procedure, and the result is true only on
            // ErrorCode.Success.
            ReturnCode mycode = DataSource.RunProc("SH_AssetsManagementApply_BPMSuccess", pl, new DataTable());
            return mycode.Code == ErrorCode.Success;
        }

        /// <summary>
        /// 更新BOID
        /// </summary>
        /// <param name="connStr"></param>
        /// <param name="ProcInstID"></param>
        /// <param name="ProcInstUrl"></param>
        /// <param name="BOID"></param>
        /// <returns></returns>
        public bool UpdateApplyBOID(string connStr, string ProcInstID, string ProcInstUrl, string BOID)
        {
            ParameterList parameter = new ParameterList();
            parameter.addParameter("@ProcInstID", SqlDbType.NVarChar, 500, ProcInstID);
            parameter.addParameter("@ProcInstUrl", SqlDbType.NVarChar, 500, ProcInstUrl);
            parameter.addParameter("@BOID", SqlDbType.NVarChar, 500, BOID);

            // Sets CheckStatus 1 and stores the instance id and URL, matching ManagementApplyNo to
            // the strBOID value.
            string sql = "update SH_AssetsManagementApply set CheckStatus=1,ProcInstID=@ProcInstID,ProcInstUrl=@ProcInstUrl where ManagementApplyNo=@BOID";
            ReturnCode rc = DataSource.Execute(sql, parameter);

            if (rc.Code != ErrorCode.Success)
            {
                return false;
            }
            return true;
        }
        //连接数据库，修改状态
        public bool UpdateApplyStatus(string connectStr, int Status, string iProcInstID)
        {
            // The short overload passes an empty BpmBackStatus.
            return UpdateApplyStatus(connectStr, Status, "", iProcInstID);
        }

        public bool UpdateApplyStatus(string connectStr, int Status, string BpmBackStatus, string iProcInstID)
        {
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList parameter = new ParameterList();
                parameter.addParameter("@CheckStatus", SqlDbType.Int, 500, Status);
                parameter.addParameter("@BpmBackStatus", SqlDbType.NVarChar, 500, BpmBackStatus);
                parameter.addParameter("@iProcInstID", SqlDbType.VarChar, 500, iProcInstID);

                // The CRLF lets an optional second UPDATE be appended, so both execute together in
                // one call.
                String sql = "update SH_AssetsManagementApply set CheckStatus=@CheckStatus where ProcInstID=@iProcInstID \r\n";
                // For example, Reject (5) runs both statements: the application row gets
                // CheckStatus 5, and every SH_Assets row joined through
                // SH_AssetsManagementApplyDetail gets its OldAssetsStatus back. Cancel (3) runs
                // only the first statement. The subquery must yield at most one ID.
                if (Status == 5 || Status == 6)
                {
                    sql += "UPDATE   SH_Assets SET AssetsStatus =b.OldAssetsStatus from SH_Assets a inner join SH_AssetsManagementApplyDetail b on a.ID=B.AssetsID where  b.ManagementApplyID=(select ID from SH_AssetsManagementApply  where ProcInstID=@iProcInstID)";
                }
                rc = DataSource.Execute(sql, parameter);

                if (rc.Code != ErrorCode.Success)
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return true;
        }
        #endregion
    }

    #endregion
}
