/*
 * Keeps the approval state of a 内部领用单 row in SH_StoreHouseBill in step with a BPM process
 * instance. The workflow engine calls the overridden handlers with a Hashtable context keyed by
 * strBOID (the BillNo), iProcInstID, procURL, bSuccess and dtTime. CreateResult binds the bill to
 * a new instance. Back and Cancel only rewrite TaskCheckStatus through
 * UpdateMoveStoreHouseBillStatus. Reject and Deleted go through CloseMoveStoreHouseBill, which
 * also sets IsCheck=1. Approved runs the stock check in StoreHouseBill, and both Approved and
 * CloseMoveStoreHouseBill refuse a bill whose IsCheck is already 1, so closing cannot be repeated.
 */
using System;
using System.Collections;
using System.Data;
using COSystemLib.Base;
using WyglClass.StoreHouse;
using COSystemLib;
namespace PrideNex.Process
{
    /// <summary>
    /// 物品管理 - 内部领用单BPM类。
    /// </summary>
    public class RCMoveStoreHouseBill : TSBPMHandler
    {
        #region 系统类型
        /// <summary>
        /// 创建流程
        /// </summary>
        /// <param name="ht"></param>
        /// <returns></returns>
        public override bool CreateResult(Hashtable ht)
        {
            ReturnCode _rtnCode = new ReturnCode();
            try
            {
                // Only a successful process creation touches the bill; for any other bSuccess
                // value the method returns true without reading or writing the database. A missing
                // key makes ht[...] null, and ToString then throws.
                if (ht["bSuccess"].ToString() == "1")
                {
                    ParameterList _parQuery = new ParameterList();
                    _parQuery.addParameter("@BOID", SqlDbType.NVarChar, 500, ht["strBOID"].ToString());
                    // Reads the current workflow status so that a bill already under or past
                    // approval is not bound to a second process instance.
                    string strSql = "SELECT TaskCheckStatus FROM SH_StoreHouseBill  with (nolock) WHERE BillNo=@BOID";
                    DataTable datasource = new DataTable();
                    DataSource.Query(strSql, _parQuery, datasource);
                    if (datasource.Rows.Count > 0)
                    {
                        // Creation is allowed only from the canCreate, despeans and chehui states;
                        // any other status returns false and leaves ProcInstID unchanged. If no
                        // row matches the BillNo, this check is skipped and the update below
                        // matches no rows.
                        if (PublicFuction.CNullToInt(datasource.Rows[0]["TaskCheckStatus"]) != (int)BillTaskFlow.canCreate
                            && PublicFuction.CNullToInt(datasource.Rows[0]["TaskCheckStatus"]) != (int)BillTaskFlow.despeans
                            && PublicFuction.CNullToInt(datasource.Rows[0]["TaskCheckStatus"]) != (int)BillTaskFlow.chehui)
                        {
                            return false;
                        }
                    }
                    ParameterList _par = new ParameterList();
                    _par.addParameter("@ProcInstID", SqlDbType.NVarChar, 500, ht["iProcInstID"].ToString());
                    _par.addParameter("@ProcInstUrl", SqlDbType.NVarChar, 500, ht["procURL"].ToString());
                    _par.addParameter("@BOID", SqlDbType.NVarChar, 500, ht["strBOID"].ToString());
                    // Stores the instance id and URL and moves the bill to status 1. The stored
                    // ProcInstID is required in the WHERE clause of every later status update, so
                    // this step must come first.
                    strSql = "UPDATE SH_StoreHouseBill SET ProcInstID=@ProcInstID,ProcInstUrl=@ProcInstUrl,TaskCheckStatus=1 WHERE BillNo=@BOID";
                    _rtnCode = DataSource.Execute(strSql, _par);
                    // Any return code other than 100 from DataSource.Execute is treated as
                    // failure.
                    if (_rtnCode.Code != 100)
                    {
                        return false;
                    }
                }
            }
            catch (Exception _err)
            {
                throw _err;
            }
            return true;
        }

        /// <summary>
        /// 打回
        /// </summary>
        /// <param name="ht"></param>
        /// <returns></returns>
        public override bool Back(Hashtable ht)
        {
            try
            {
                // Sends the bill back for changes by writing backChange. IsCheck and CheckDate are
                // left as they are.
                return UpdateMoveStoreHouseBillStatus((int)BillTaskFlow.backChange, ht["iProcInstID"].ToString(), ht["strBOID"].ToString(), PublicFuction.CNullToStr(ht["dtTime"]));
            }
            catch (Exception _err)
            {
                throw _err;
            }
        }

        /// <summary>
        /// 取消
        /// </summary>
        /// <param name="ht"></param>
        /// <returns></returns>
        public override bool Cancel(Hashtable ht)
        {
            try
            {
                // Cancel uses the same status-only update as Back, so the bill is not closed.
                return UpdateMoveStoreHouseBillStatus((int)BillTaskFlow.cancel, ht["iProcInstID"].ToString(), ht["strBOID"].ToString(), PublicFuction.CNullToStr(ht["dtTime"]));
            }
            catch (Exception _err)
            {
                throw _err;
            }
        }
        /// <summary>
        /// 拒绝
        /// </summary>
        /// <param name="ht"></param>
        /// <returns></returns>
        public override bool Reject(Hashtable ht)
        {
            try
            {
                // Reject closes the bill. Besides the status, CloseMoveStoreHouseBill stamps
                // CheckDate with dtTime and sets IsCheck=1.
                return CloseMoveStoreHouseBill((int)BillTaskFlow.reject, ht["iProcInstID"].ToString(), ht["strBOID"].ToString(), PublicFuction.CNullToStr(ht["dtTime"]));
            }
            catch (Exception _err)
            {
                throw _err;
            }
        }
        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="ht"></param>
        /// <returns></returns>
        public override bool Deleted(Hashtable ht)
        {
            try
            {
                // Deletion closes the bill the same way as Reject; only the stored status value
                // differs.
                return CloseMoveStoreHouseBill((int)BillTaskFlow.Delete, ht["iProcInstID"].ToString(), ht["strBOID"].ToString(), PublicFuction.CNullToStr(ht["dtTime"]));
            }
            catch (Exception _err)
            {
                throw _err;
            }
        }
        /// <summary>
        /// 审批（流程定义使用脚本方式检查当前操作人，不允许审批已经处理过审批的操作人）
        /// </summary>
        /// <param name="ht">存放流程上下文的ht</param>
        /// <returns>返回true/false</returns>
        public override bool Approved(Hashtable ht)
        {
            try
            {
                ParameterList _par = new ParameterList();
                _par.addParameter("@BOID", SqlDbType.NVarChar, 500, ht["strBOID"].ToString());
                string _strSql = "SELECT ID,IsCheck FROM SH_StoreHouseBill  with (nolock) WHERE BillNo=@BOID";
                DataTable _dataSource = new DataTable();
                DataSource.Query(_strSql, _par, _dataSource);

                // If no bill matches this BillNo, approval fails in the else branch below.
                if (_dataSource.Rows.Count > 0)
                {
                    if (_dataSource.Rows[0]["IsCheck"].ToString() == "1")   //已财务审批
                    {
                        return false;
                    }

                    // The stock-side check on the bill's ID must return a positive value; zero or
                    // a negative result blocks approval.
                    if (new StoreHouseBill().MoveBillCheck(_dataSource.Rows[0]["ID"].ToString(), "", "''") <= 0)
                    {
                        return false;
                    }

                    ParameterList _parRequery = new ParameterList();
                    _parRequery.addParameter("@BOID", SqlDbType.NVarChar, 500, ht["strBOID"].ToString());
                    DataSource.Query(_strSql, _parRequery, _dataSource);
                }
                else
                {
                    return false;
                }
            }
            catch (Exception _err)
            {
                throw _err;
            }
            return true;
        }
        #endregion

        #region 其它方法
        /// <summary>
        /// 更新内部领用单状态
        /// </summary>
        /// <param name="Status">-1未处理 1处理中 2已处理 3拒绝 4退回 5取消 6删除</param>
        public bool UpdateMoveStoreHouseBillStatus(int Status, string iProcInstID, string BOID, string dtTime)
        {
            ReturnCode _rtnCode = new ReturnCode();
            try
            {
                ParameterList _par = new ParameterList();
                _par.addParameter("@ProcInstID", SqlDbType.NVarChar, 500, iProcInstID);
                _par.addParameter("@BOID", SqlDbType.NVarChar, 500, BOID);
                _par.addParameter("@TaskCheckStatus", SqlDbType.Int, 500, Status);
                // Both BillNo and ProcInstID must match. A callback from any instance other than
                // the one stored by CreateResult therefore updates no row.
                string _strSql = "UPDATE SH_StoreHouseBill SET TaskCheckStatus=@TaskCheckStatus WHERE BillNo=@BOID AND ProcInstID=@ProcInstID";
                _rtnCode = DataSource.Execute(_strSql, _par);
                // Only code 100 yields true.
                if (_rtnCode.Code != 100)
                {
                    return false;
                }
            }
            catch (Exception _err)
            {
                throw _err;
            }
            return true;
        }

        /// <summary>
        /// 关闭内部领用单
        /// </summary>
        /// <param name="BOID">内部领用单ID</param>
        /// <param name="Status">-1未处理 1处理中 2已处理 3拒绝 4退回 5取消 6删除</param>
        public bool CloseMoveStoreHouseBill(int Status, string iProcInstID, string BOID, string dtTime)
        {
            ReturnCode _rtnCode = new ReturnCode();
            try
            {
                ParameterList _parQuery = new ParameterList();
                _parQuery.addParameter("@BOID", SqlDbType.NVarChar, 500, BOID);
                // Checks IsCheck first. A bill whose IsCheck is already 1 is not closed again, and
                // the method returns false without writing.
                string _strSql = "SELECT ID,IsCheck FROM SH_StoreHouseBill  with (nolock) WHERE BillNo=@BOID";
                DataTable _dataSource = new DataTable();
                DataSource.Query(_strSql, _parQuery, _dataSource);
                if (_dataSource.Rows.Count > 0)
                {
                    if (_dataSource.Rows[0]["IsCheck"].ToString() == "1")
                    {
                        return false;
                    }
                }

                ParameterList _par = new ParameterList();
                _par.addParameter("@ProcInstID", SqlDbType.NVarChar, 500, iProcInstID);
                _par.addParameter("@BOID", SqlDbType.NVarChar, 500, BOID);
                _par.addParameter("@TaskCheckStatus", SqlDbType.Int, 500, Status);
                _par.addParameter("@CheckDate", SqlDbType.NVarChar, 50, dtTime);
                // Writes the status, CheckDate from the caller's dtTime and IsCheck=1 in one
                // statement. The row is matched on BillNo and ProcInstID, as in the status-only
                // update.
                _strSql = @"UPDATE SH_StoreHouseBill SET TaskCheckStatus=@TaskCheckStatus,CheckDate=@CheckDate,IsCheck=1
                    WHERE BillNo=@BOID AND ProcInstID=@ProcInstID";
                _rtnCode = DataSource.Execute(_strSql, _par);
                if (_rtnCode.Code != 100)
                {
                    return false;
                }
            }
            catch (Exception _err)
            {
                throw _err;
            }
            return true;
        }
        #endregion
    }
}
