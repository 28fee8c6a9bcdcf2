/*
 * Drives the approval lifecycle of a 物品出库单 row in SH_StoreHouseBill from BPM callbacks. Each
 * callback receives a Hashtable context with strBOID (the BillNo), iProcInstID, procURL, bSuccess
 * and dtTime. CreateResult binds the bill to its process instance, Back and Cancel rewrite only
 * TaskCheckStatus, and Reject and Deleted close the bill. Closing also walks the bill's detail
 * lines and subtracts each line's Amount from FreezeAmount in SH_MaterialBalance, in the same
 * batch as the header update. Approved runs OutBillCheck and refuses bills whose IsCheck is
 * already 1.
 */
using System;
using System.Collections;
using System.Data;
using COSystemLib;
using COSystemLib.Base;
using WyglClass.StoreHouse;

namespace PrideNex.Process
{
    /// <summary>
    /// 物品管理 - 物品出库单BPM类。
    /// </summary>
    public class RCOutStoreHouseBill : TSBPMHandler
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
                // When bSuccess is anything other than "1", nothing is written and true is
                // returned. Context values here are read through CNullToStr, whereas the other
                // handlers call ToString directly and throw if a key is missing.
                if (ht["bSuccess"].ToString() == "1")
                {
                    //根据相同业务类型的单据只能审批一次，需判断创建时状态只有‘可创建’、‘作废’、‘撤回’
                    ParameterList _parQuery = new ParameterList();
                    _parQuery.addParameter("@BOID", SqlDbType.NVarChar, 500, PublicFuction.CNullToStr(ht["strBOID"]));
                    string _strSql = "SELECT TaskCheckStatus FROM SH_StoreHouseBill  with (nolock) WHERE BillNo=@BOID";
                    DataTable _dataSource = new DataTable();
                    DataSource.Query(_strSql, _parQuery, _dataSource);
                    // If no row matches, the status check is skipped and the update runs against
                    // no rows. Otherwise, any status outside the three listed states returns
                    // false.
                    if (_dataSource.Rows.Count > 0)
                    {
                        if (PublicFuction.CNullToInt(_dataSource.Rows[0]["TaskCheckStatus"]) != (int)BillTaskFlow.canCreate
                            && PublicFuction.CNullToInt(_dataSource.Rows[0]["TaskCheckStatus"]) != (int)BillTaskFlow.despeans
                            && PublicFuction.CNullToInt(_dataSource.Rows[0]["TaskCheckStatus"]) != (int)BillTaskFlow.chehui)
                        {
                            return false;
                        }
                    }
                    ParameterList _par = new ParameterList();
                    _par.addParameter("@ProcInstID", SqlDbType.NVarChar, 500, PublicFuction.CNullToStr(ht["iProcInstID"]));
                    _par.addParameter("@ProcInstUrl", SqlDbType.NVarChar, 500, PublicFuction.CNullToStr(ht["procURL"]));
                    _par.addParameter("@BOID", SqlDbType.NVarChar, 500, PublicFuction.CNullToStr(ht["strBOID"]));
                    // The ProcInstID stored here is required in the WHERE clause of every later
                    // status update and close.
                    _strSql = "UPDATE SH_StoreHouseBill SET ProcInstID=@ProcInstID,ProcInstUrl=@ProcInstUrl,TaskCheckStatus=1 WHERE BillNo=@BOID";
                    _rtnCode = DataSource.Execute(_strSql, _par);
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
                // Back and Cancel change only TaskCheckStatus; frozen amounts and IsCheck stay as
                // they are.
                return UpdateStoreHouseBillStatus((int)BillTaskFlow.backChange, ht["iProcInstID"].ToString(), ht["strBOID"].ToString(), PublicFuction.CNullToStr(ht["dtTime"]));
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
                return UpdateStoreHouseBillStatus((int)BillTaskFlow.cancel, ht["iProcInstID"].ToString(), ht["strBOID"].ToString(), PublicFuction.CNullToStr(ht["dtTime"]));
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
                // Reject and Deleted both release frozen stock through CloseStoreHouseBill and
                // differ only in the status they write.
                return CloseStoreHouseBill((int)BillTaskFlow.reject, ht["iProcInstID"].ToString(), ht["strBOID"].ToString(), PublicFuction.CNullToStr(ht["dtTime"]));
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
                return CloseStoreHouseBill((int)BillTaskFlow.Delete, ht["iProcInstID"].ToString(), ht["strBOID"].ToString(), PublicFuction.CNullToStr(ht["dtTime"]));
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

                if (_dataSource.Rows.Count > 0)
                {
                    if (_dataSource.Rows[0]["IsCheck"].ToString() == "1")   //已财务审批
                    {
                        return false;
                    }

                    // OutBillCheck on the bill's ID must return a positive value; zero or less
                    // blocks approval.
                    if (new StoreHouseBill().OutBillCheck(_dataSource.Rows[0]["ID"].ToString(), "", "") <= 0)
                    {
                        return false;
                    }
                }
                else
                {
                    // An unknown BillNo is refused.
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
        /// 更新物品出库单状态
        /// </summary>
        /// <param name="Status">-1未处理 1处理中 2已处理 3拒绝 4退回 5取消 6删除</param>
        public bool UpdateStoreHouseBillStatus(int Status,string iProcInstID,string BOID, string dtTime)
        {
            ReturnCode _rtnCode = new ReturnCode();
            try
            {
                ParameterList _par = new ParameterList();
                _par.addParameter("@ProcInstID", SqlDbType.NVarChar, 500, iProcInstID);
                _par.addParameter("@BOID", SqlDbType.NVarChar, 500, BOID);
                _par.addParameter("@TaskCheckStatus", SqlDbType.Int, 500, Status);
                // Matching both BillNo and ProcInstID means a callback from any instance other
                // than the one bound in CreateResult updates nothing.
                string _strSql = "UPDATE SH_StoreHouseBill SET TaskCheckStatus=@TaskCheckStatus WHERE BillNo=@BOID AND ProcInstID=@ProcInstID";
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

        /// <summary>
        /// 关闭物品出库单
        /// </summary>
        /// <param name="BOID">物品出库单ID</param>
        /// <param name="Status">-1未处理 1处理中 2已处理 3拒绝 4退回 5取消 6删除</param>
        public bool CloseStoreHouseBill(int Status, string iProcInstID, string BOID, string dtTime)
        {
            ReturnCode _rtnCode = new ReturnCode();
            try
            {
                ParameterList _parQuery = new ParameterList();
                _parQuery.addParameter("@BOID", SqlDbType.NVarChar, 500, BOID);
                // Returns one row per detail line, each carrying the header's IsCheck and
                // StoreHouseID. A bill without detail lines yields no rows, so the IsCheck guard
                // is skipped and only the header update runs.
                string _strSql = @"SELECT b.IsCheck,b.StoreHouseID,a.Amount,a.MaterialID,a.BatchNo FROM Sh_StoreHouseBillDetail a with (nolock) 
                                LEFT JOIN Sh_StoreHouseBill b with (nolock)  ON a.StoreHouseBillID = b.ID WHERE BillNo=@BOID";
                DataTable _dataSource = new DataTable();
                DataSource.Query(_strSql, _parQuery, _dataSource);
                if (_dataSource.Rows.Count > 0)
                {
                    // IsCheck on the first row stands for the whole bill. A value of 1 means the
                    // bill is already closed, so the frozen amounts are not released a second
                    // time.
                    if (_dataSource.Rows[0]["IsCheck"].ToString() == "1")
                    {
                        return false;
                    }
                }

                ParameterList _par = new ParameterList();
                _par.addParameter("@TaskCheckStatus", SqlDbType.Int, 500, Status);
                _par.addParameter("@BOID", SqlDbType.NVarChar, 500, BOID);
                _par.addParameter("@ProcInstID", SqlDbType.NVarChar, 500, iProcInstID);
                // CheckDate here comes from the database clock (GetDate()), not from dtTime. Each
                // statement ends with a newline so that the appended updates form one batch.
                _strSql = " UPDATE SH_StoreHouseBill SET TaskCheckStatus=@TaskCheckStatus,CheckDate=GetDate(),IsCheck=1 WHERE BillNo=@BOID AND ProcInstID=@ProcInstID \n";
                // Appends one FreezeAmount update per detail line, with parameter names suffixed
                // by the row index. Example: two lines produce @Amount0, @MaterialID0 and so on,
                // plus @Amount1, @MaterialID1 and so on, giving three UPDATE statements in total.
                for (int i = 0; i < _dataSource.Rows.Count; i++)
                {
                    //释放料具在库台账记录的冻结数量
                    _par.addParameter("@Amount" + i, SqlDbType.Decimal, 0, _dataSource.Rows[i]["Amount"]);
                    _par.addParameter("@MaterialID" + i, SqlDbType.BigInt, 0, _dataSource.Rows[i]["MaterialID"]);
                    // StoreHouseID is read from row 0 for every line, since all rows come from the
                    // same header.
                    _par.addParameter("@StoreHouseID" + i, SqlDbType.BigInt, 0, _dataSource.Rows[0]["StoreHouseID"]);
                    _par.addParameter("@BatchNo" + i, SqlDbType.NVarChar, 500, _dataSource.Rows[i]["BatchNo"].ToString());
                    // A balance row is matched on material, store house and batch together; a line
                    // with no matching balance row changes nothing.
                    _strSql += " UPDATE SH_MaterialBalance SET FreezeAmount=FreezeAmount-@Amount" + i + " WHERE MaterialID=@MaterialID" + i + " AND StoreHouseID=@StoreHouseID" + i + " AND BatchNo=@BatchNo" + i + " \n";
                }
                DataTable _dataSource2 = new DataTable();
                // The whole batch is sent in one Query call, and only a return code of 100 gives
                // true.
                _rtnCode = DataSource.Query(_strSql, _par, _dataSource2);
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
