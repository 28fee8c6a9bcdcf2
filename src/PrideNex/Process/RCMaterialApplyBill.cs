/*
 * Keeps the TaskCheckStatus, process-instance link and close flag of an SH_StoreHouseBill row in
 * step with workflow callbacks, each of which finds the bill by the number passed as strBOID.
 * CreateResult binds a bill to a new process instance and marks it 1, but only when its status is
 * 0, 4 or 5. Back and Cancel pass 4 and 5 to UpdateApplyStatus, which leaves the bill open so
 * CreateResult will accept it again. Reject, Deleted and Approved pass 3, 6 and 2 to
 * ApproveCloseApply, which also sets IsCheck to 1. After that, ApproveCloseApply returns false for
 * any further call on the same bill.
 */
using System;
using System.Data;
using COSystemLib;
using COSystemLib.Base;
using Newtonsoft.Json;
using System.Collections;

namespace PrideNex.Process
{
    /// <summary>
    /// 流程交互接口类
    /// </summary>
    public class RCMaterialApplyBill : TSBPMHandler
    {
        #region 流程接口类

        /// <summary>
        /// 创建结果集
        /// </summary>
        /// <param name="ht">参数集</param>
        /// <returns>true:成功 false:失败</returns>
        public override bool CreateResult(Hashtable ht)
        {
            ReturnCode rc = new ReturnCode();
            try
            {
                // Only a successful start touches the database; any other bSuccess value falls
                // through and returns true. A missing key makes the Hashtable indexer return null,
                // so ToString throws and the catch rethrows it.
                if (ht["bSuccess"].ToString() == "1")
                {
                    // The current status is read first so that a bill already in a running process
                    // is not bound to a second instance.
                    string sql = "SELECT TaskCheckStatus FROM SH_StoreHouseBill  with (nolock) WHERE BillNo=@BOID";
                    ParameterList queryPl = new ParameterList();
                    queryPl.addParameter("@BOID", SqlDbType.NVarChar, 500, ht["strBOID"].ToString());
                    DataTable dt = new DataTable();
                    DataSource.Query(sql, queryPl, dt);
                    // With no matching row the guard is skipped and the UPDATE below still runs,
                    // but it matches nothing.
                    if (dt.Rows.Count > 0)
                    {
                        // Example: after Back the status is 4, so the bill passes and is set to 1.
                        // While a process is running the status is 1, and the method returns false
                        // without writing.
                        if (PublicFuction.CNullToInt(dt.Rows[0]["TaskCheckStatus"]) != 0 && PublicFuction.CNullToInt(dt.Rows[0]["TaskCheckStatus"]) != 4 && PublicFuction.CNullToInt(dt.Rows[0]["TaskCheckStatus"]) != 5)
                        {
                            return false;
                        }
                    }
                    ParameterList pl = new ParameterList();
                    pl.addParameter("@ProcInstID", SqlDbType.NVarChar, 500, ht["iProcInstID"].ToString());
                    pl.addParameter("@ProcInstUrl", SqlDbType.NVarChar, 500, ht["procURL"].ToString());
                    pl.addParameter("@BOID", SqlDbType.NVarChar, 500, ht["strBOID"].ToString());
                    // The stored instance ID matters later: every other callback filters on both
                    // BillNo and ProcInstID, so they only reach the bill tied to this instance.
                    sql = "UPDATE SH_StoreHouseBill SET ProcInstID=@ProcInstID,ProcInstUrl=@ProcInstUrl,TaskCheckStatus=1 WHERE BillNo=@BOID";
                    rc = DataSource.Execute(sql, pl);
                    // DataSource.Execute reports success as Code 100; any other code is returned
                    // as false.
                    if (rc.Code != 100)
                    {
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {

                // Exceptions reach the caller instead of being turned into a false result.
                throw ex;
            }
            return true;
        }

        /// <summary>
        /// 回退任务
        /// </summary>
        /// <param name="ht">参数集</param>
        /// <returns>true:成功 false:失败</returns>
        public override bool Back(Hashtable ht)
        {
            try
            {
               // Status 4 goes through UpdateApplyStatus, which leaves IsCheck alone, so
               // CreateResult can later accept the bill again.
               return UpdateApplyStatus(4, ht["iProcInstID"].ToString(), ht["strBOID"].ToString(), PublicFuction.CNullToStr(ht["dtTime"]));
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        /// <summary>
        /// 取消任务
        /// </summary>
        /// <param name="ht">参数集</param>
        /// <returns>true:成功 false:失败</returns>
        public override bool Cancel(Hashtable ht)
        {

            try
            {
                // Status 5 likewise keeps the bill open, and 5 is one of the values CreateResult
                // accepts for resubmission.
                return UpdateApplyStatus(5, ht["iProcInstID"].ToString(), ht["strBOID"].ToString(), PublicFuction.CNullToStr(ht["dtTime"]));
            }
            catch (Exception ex)
            {

                throw ex;
            }
        }

        /// <summary>
        /// 拒绝流程
        /// </summary>
        /// <param name="ht">参数集</param>
        /// <returns>true:成功 false:失败</returns>
        public override bool Reject(Hashtable ht)
        {

            try
            {
                // Status 3 closes the bill through ApproveCloseApply, and CreateResult will not
                // restart from 3.
                return ApproveCloseApply(3, ht["iProcInstID"].ToString(), ht["strBOID"].ToString(), PublicFuction.CNullToStr(ht["dtTime"]));
            }
            catch (Exception ex)
            {

                throw ex;
            }

        }

        /// <summary>
        /// 删除流程
        /// </summary>
        /// <param name="ht">参数集</param>
        /// <returns>true:成功 false:失败</returns>
        public override bool Deleted(Hashtable ht)
        {
            try
            {
                // Status 6 closes the bill the same way a rejection does.
                return ApproveCloseApply(6, ht["iProcInstID"].ToString(), ht["strBOID"].ToString(), PublicFuction.CNullToStr(ht["dtTime"]));
            }
            catch (Exception ex)
            {

                throw ex;
            }

        }

        /// <summary>
        /// 完成流程
        /// </summary>
        /// <param name="ht">参数集</param>
        /// <returns>true:成功 false:失败</returns>
        public override bool Approved(Hashtable ht)
        {
            try
            {
                // Status 2 closes the bill and records dtTime as its CheckDate.
                return ApproveCloseApply(2, ht["iProcInstID"].ToString(), ht["strBOID"].ToString(), PublicFuction.CNullToStr(ht["dtTime"]));
            }
            catch (Exception ex)
            {

                throw ex;
            }
        }
        #endregion

        #region 扩展方法


        /// <summary>
        /// 修改云物料领料单状态
        /// </summary>
        /// <returns>true:成功 false:失败</returns>
        public bool UpdateApplyStatus(int Status, string iProcInstID, string BOID, string dtTime)
        {
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList pl = new ParameterList();
                pl.addParameter("@ProcInstID", SqlDbType.NVarChar, 500, iProcInstID);
                pl.addParameter("@BOID", SqlDbType.NVarChar, 500, BOID);
                pl.addParameter("@TaskCheckStatus", SqlDbType.Int, 500, Status);
                // Matching on ProcInstID as well as BillNo means a callback from any instance
                // other than the one CreateResult stored changes nothing.
                string sql = "UPDATE SH_StoreHouseBill SET TaskCheckStatus=@TaskCheckStatus WHERE BillNo=@BOID AND ProcInstID=@ProcInstID";
                rc = DataSource.Execute(sql, pl);
                // The same Code 100 success convention as in CreateResult applies here.
                if (rc.Code != 100)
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

        /// <summary>
        /// 审批与关闭领料单流程
        /// </summary>
        /// <returns>true:成功 false:失败</returns>
        public bool ApproveCloseApply(int Status, string iProcInstID, string BOID, string dtTime)
        {
            ReturnCode rc = new ReturnCode();
            try
            {
                // IsCheck is read to stop a second close: a bill whose IsCheck is "1" returns
                // false before anything is written.
                string sql = "SELECT ID,IsCheck FROM SH_StoreHouseBill  with (nolock) WHERE BillNo=@BOID";
                ParameterList queryPl = new ParameterList();
                queryPl.addParameter("@BOID", SqlDbType.NVarChar, 500, BOID);
                DataTable dt = new DataTable();
                DataSource.Query(sql, queryPl, dt);
                // When no row is found the guard is skipped, and the UPDATE then matches nothing.
                if (dt.Rows.Count > 0)
                {
                    if (dt.Rows[0]["IsCheck"].ToString() == "1")
                    {
                        return false;
                    }
                }
                ParameterList pl = new ParameterList();
                pl.addParameter("@ProcInstID", SqlDbType.NVarChar, 500, iProcInstID);
                pl.addParameter("@BOID", SqlDbType.NVarChar, 500, BOID);
                pl.addParameter("@TaskCheckStatus", SqlDbType.Int, 500, Status);
                // dtTime is passed as text and written unchanged into CheckDate.
                pl.addParameter("@CheckDate", SqlDbType.NVarChar, 50, dtTime);
                // Writing IsCheck=1 makes the close one-time, because the guard above turns any
                // later Reject, Deleted or Approved for this bill into false.
                sql = @"UPDATE SH_StoreHouseBill SET TaskCheckStatus=@TaskCheckStatus,CheckDate=@CheckDate,IsCheck=1
                    WHERE BillNo=@BOID AND ProcInstID=@ProcInstID";
                rc = DataSource.Execute(sql, pl);
                if (rc.Code != 100)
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
}
