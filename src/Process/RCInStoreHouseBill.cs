/*
 * Drives the approval lifecycle of a stock-in bill in SH_StoreHouseBill, with callbacks that find
 * the bill by BillNo (strBOID) and, after creation, also by the stored ProcInstID. TaskCheckStatus
 * tracks the process: CreateResult writes 1, Back 4, Cancel 5, Reject 3 and Deleted 6, while
 * IsCheck marks a bill as finished. CreateResult accepts only a bill at 0, 4 or 5, so a bill can
 * be resubmitted after Back or Cancel. Reject and Deleted close the bill through
 * CloseStoreHouseBill. Approved passes an unfinished bill to InBillCheck. Both refuse a bill whose
 * IsCheck is already 1.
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
    /// 此类提供入库单的BOM接口
    /// </summary>
    public class RCInStoreHouseBill : TSBPMHandler
    {
        /// <summary>
        /// 审批成功的回调方法，流程保存时调用
        /// </summary>
        /// <param name="ht">返回的参数，bSuccess成功时1失败时0，rowid 业务对象的ID</param>
        /// <returns>true表示保存申请表，false表示放弃申请</returns>
        public override bool CreateResult(Hashtable ht)
        {
            ReturnCode rc = new ReturnCode();
            try
            {
                // Any bSuccess other than "1" skips all work and returns true.
                if (ht["bSuccess"].ToString() == "1")
                {
                    ParameterList queryParameter = new ParameterList();
                    queryParameter.addParameter("@BOID", SqlDbType.NVarChar, 500, ht["strBOID"].ToString());
                    // The with (nolock) hint reads without waiting on locks, so the status seen
                    // may include uncommitted changes.
                    string strSql = @"SELECT TaskCheckStatus FROM SH_StoreHouseBill  with (nolock) WHERE BillNo=@BOID";
                    DataTable StoreHouseBillInfo = new DataTable();
                    DataSource.Query(strSql, queryParameter, StoreHouseBillInfo);
                    // When no bill matches, the status check is skipped and the update below still
                    // runs.
                    if (StoreHouseBillInfo.Rows.Count > 0)
                    {
                        // Only 0, 4 and 5 may start a process. A bill at 1, left by an earlier
                        // CreateResult, returns false. So does a bill at 3 or 6, closed by Reject
                        // or Deleted. A bill sent back (4) passes and is moved to 1.
                        if (PublicFuction.CNullToInt(StoreHouseBillInfo.Rows[0]["TaskCheckStatus"]) != 0 && PublicFuction.CNullToInt(StoreHouseBillInfo.Rows[0]["TaskCheckStatus"]) != 4 && PublicFuction.CNullToInt(StoreHouseBillInfo.Rows[0]["TaskCheckStatus"]) != 5)
                        {
                            return false;
                        }
                    }

                    ParameterList parameter = new ParameterList();
                    parameter.addParameter("@ProcInstID", SqlDbType.NVarChar, 500, ht["iProcInstID"].ToString());
                    parameter.addParameter("@ProcInstUrl", SqlDbType.NVarChar, 500, ht["procURL"].ToString());
                    parameter.addParameter("@BOID", SqlDbType.NVarChar, 500, ht["strBOID"].ToString());
                    // Moving TaskCheckStatus to 1 makes a repeated CreateResult for the same bill
                    // fail the check above until Back or Cancel changes it.
                    strSql = @"UPDATE SH_StoreHouseBill SET ProcInstID=@ProcInstID,ProcInstUrl=@ProcInstUrl,TaskCheckStatus=1 WHERE BillNo=@BOID";
                    rc = DataSource.Execute(strSql, parameter);
                    if (rc.Code != ErrorCode.Success)
                    {
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return true;
        }

        /// <summary>
        /// 返回、退回后再提交方法，任何情况都会触发的
        /// </summary>
        /// <param name="ht">返回的参数，bSuccess成功时1失败时0，rowid 业务对象的ID</param>
        /// <returns>true表示成功</returns>
        public override bool Back(Hashtable ht)
        {
            try
            {
                // Back writes 4 without setting IsCheck, so the bill stays open and CreateResult
                // will accept it again.
                return UpdateStoreHouseBillStatus(4, ht["iProcInstID"].ToString(), ht["strBOID"].ToString(),PublicFuction.CNullToStr(ht["dtTime"]));
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 作废的回调方法
        /// </summary>
        /// <param name="ht">返回的参数，bSuccess成功时1失败时0，rowid 业务对象的ID</param>
        /// <returns>true表示成功</returns>
        public override bool Cancel(Hashtable ht)
        {
            try
            {
                // Cancel writes 5, another status that CreateResult accepts for resubmission.
                return UpdateStoreHouseBillStatus(5, ht["iProcInstID"].ToString(), ht["strBOID"].ToString(), PublicFuction.CNullToStr(ht["dtTime"]));
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 拒绝的回调方法
        /// </summary>
        /// <param name="ht">返回的参数，bSuccess成功时1失败时0，rowid 业务对象的ID</param>
        /// <returns>true表示成功</returns>
        public override bool Reject(Hashtable ht)
        {
            try
            {
                // Reject closes the bill with status 3. After that, CreateResult, Approved and
                // later closes all refuse it.
                return CloseStoreHouseBill(3, ht["iProcInstID"].ToString(), ht["strBOID"].ToString(), PublicFuction.CNullToStr(ht["dtTime"]));
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 删除的回调方法
        /// </summary>
        /// <param name="ht">返回的参数，bSuccess成功时1失败时0，rowid 业务对象的ID</param>
        /// <returns>true表示成功</returns>
        public override bool Deleted(Hashtable ht)
        {
            try
            {
                // Deleted closes the bill with status 6, through the same path as Reject.
                return CloseStoreHouseBill(6, ht["iProcInstID"].ToString(), ht["strBOID"].ToString(), PublicFuction.CNullToStr(ht["dtTime"]));
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 审批完成的回调方法，流程结束时调用
        /// </summary>
        /// <param name="ht">返回的参数，bSuccess成功时1失败时0，rowid 业务对象的ID</param>
        /// <returns>true表示成功</returns>
        public override bool Approved(Hashtable ht)
        {
            try
            {
                ParameterList queryParameter = new ParameterList();
                queryParameter.addParameter("@BOID", SqlDbType.NVarChar, 500, ht["strBOID"].ToString());
                // ID is needed for InBillCheck, and IsCheck guards against handling a finished
                // bill twice.
                string strSql = @"SELECT ID,IsCheck FROM SH_StoreHouseBill  with (nolock) WHERE BillNo=@BOID";
                DataTable StoreHouseBillInfo = new DataTable();
                DataSource.Query(strSql, queryParameter, StoreHouseBillInfo);
                if (StoreHouseBillInfo.Rows.Count > 0)
                {
                    // A bill already closed or checked is refused, so Approved after Reject or
                    // Deleted returns false.
                    if (StoreHouseBillInfo.Rows[0]["IsCheck"].ToString() == "1")
                    {
                        return false;
                    }
                    // InBillCheck receives the bill ID and two literal strings, each made of two
                    // single quotes. A result of zero or less counts as failure.
                    if (new WyglClass.StoreHouse.StoreHouseBill().InBillCheck(StoreHouseBillInfo.Rows[0]["ID"].ToString(), "''", "''") <= 0)
                    {
                        return false;
                    }
                }
                else
                {
                    // A missing bill returns false here, whereas CreateResult and
                    // CloseStoreHouseBill go on to run their updates.
                    return false;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return true;
        }

        //更新入库单审批状态
        public bool UpdateStoreHouseBillStatus(int Status, string iProcInstID, string BOID,string dtTime)
        {
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList parameter = new ParameterList();
                parameter.addParameter("@ProcInstID", SqlDbType.NVarChar, 500, iProcInstID);
                parameter.addParameter("@BOID", SqlDbType.NVarChar, 500, BOID);
                parameter.addParameter("@TaskCheckStatus", SqlDbType.Int, 500, Status);
                // Both the bill number and the instance id stored by CreateResult must match, so a
                // callback carrying another process instance changes no row.
                String sql = "UPDATE SH_StoreHouseBill SET TaskCheckStatus=@TaskCheckStatus WHERE BillNo=@BOID AND ProcInstID=@ProcInstID";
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

        //关闭入库单
        public bool CloseStoreHouseBill(int Status, string iProcInstID, string BOID,string dtTime)
        {
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList queryParameter = new ParameterList();
                queryParameter.addParameter("@BOID", SqlDbType.NVarChar, 500, BOID);
                string strSql = @"SELECT ID,IsCheck FROM SH_StoreHouseBill  with (nolock) WHERE BillNo=@BOID";
                DataTable StoreHouseBillInfo = new DataTable();
                DataSource.Query(strSql, queryParameter, StoreHouseBillInfo);
                // A missing row does not stop the update below.
                if (StoreHouseBillInfo.Rows.Count > 0)
                {
                    if (StoreHouseBillInfo.Rows[0]["IsCheck"].ToString() == "1")
                    {
                        //如果已经审核
                        return false;
                    }
                }

                ParameterList parameter = new ParameterList();
                parameter.addParameter("@ProcInstID", SqlDbType.NVarChar, 500, iProcInstID);
                parameter.addParameter("@BOID", SqlDbType.NVarChar, 500, BOID);
                parameter.addParameter("@TaskCheckStatus", SqlDbType.Int, 500, Status);
                // dtTime is stored as received, as text up to 50 characters, in CheckDate.
                parameter.addParameter("@CheckDate", SqlDbType.NVarChar, 50, dtTime);
                // Setting IsCheck 1 together with the closing status makes both Approved and any
                // later close refuse this bill.
                strSql = @"UPDATE SH_StoreHouseBill SET TaskCheckStatus=@TaskCheckStatus,CheckDate=@CheckDate,IsCheck=1
                    WHERE BillNo=@BOID AND ProcInstID=@ProcInstID";
                rc = DataSource.Execute(strSql, parameter);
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
    }

    #endregion
}
