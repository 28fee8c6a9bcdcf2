/*
 * Tracks the ApproveResult and BillState of an SH_MaterialBuyBill row across workflow callbacks,
 * finding the bill by the number passed as strBOID. CreateResult binds the bill to a process
 * instance, sets BillState to 0 and ApproveResult to 6, and clears the approval fields, but only
 * when the result is 0, 3 or 4. Back and Cancel write 4 and 3 through UpdateBuyBillStatus. Reject,
 * Deleted and Approved write 2, 5 and 1 through ApproveCloseBuyBill, which also sets BillState 1
 * and IsCheck 1. Both helpers refuse a bill whose IsCheck is already "1", so once the bill is
 * closed they return false for every later callback.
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
    public class RCMaterialBuyBill : TSBPMHandler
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
                // Only a successful start is acted on; any other bSuccess value returns true and
                // leaves the bill untouched.
                if (ht["bSuccess"].ToString() == "1")
                {
                    // The current ApproveResult decides whether the bill may be bound to a new
                    // process.
                    string sql = "SELECT ApproveResult FROM SH_MaterialBuyBill  with (nolock) WHERE BillNo=@BOID";
                    ParameterList queryPl = new ParameterList();
                    queryPl.addParameter("@BOID", SqlDbType.NVarChar, 500, ht["strBOID"].ToString());
                    DataTable dt = new DataTable();
                    DataSource.Query(sql, queryPl, dt);
                    if (dt.Rows.Count > 0)
                    {
                        // Example: a bill at 3 after Cancel, or at 4 after Back, passes and moves
                        // to 6. A bill already running at 6, or closed at 1, 2 or 5, returns
                        // false.
                        if (PublicFuction.CNullToInt(dt.Rows[0]["ApproveResult"]) != 0 && PublicFuction.CNullToInt(dt.Rows[0]["ApproveResult"]) != 3 && PublicFuction.CNullToInt(dt.Rows[0]["ApproveResult"]) != 4)
                        {
                            return false;
                        }
                    }
                    ParameterList pl = new ParameterList();
                    pl.addParameter("@ProcInstID", SqlDbType.NVarChar, 500, ht["iProcInstID"].ToString());
                    pl.addParameter("@ProcInstUrl", SqlDbType.NVarChar, 500, ht["procURL"].ToString());
                    pl.addParameter("@BOID", SqlDbType.NVarChar, 500, ht["strBOID"].ToString());
                    // BillState is set to 0 while the process runs; ApproveCloseBuyBill sets it to
                    // 1 on close. ApproveDate and ApproverID are cleared so the new round starts
                    // without them.
                    sql = "UPDATE SH_MaterialBuyBill SET ProcInstID=@ProcInstID,ProcInstUrl=@ProcInstUrl,BillState=0,ApproveResult=6,ApproveDate=NULL,ApproverID=NULL WHERE BillNo=@BOID";
                    rc = DataSource.Execute(sql, pl);
                    // Execute returns Code 100 on success; any other code becomes false.
                    if (rc.Code != 100)
                    {
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {

                // Exceptions, including one caused by a missing Hashtable key, propagate to the
                // caller.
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
                // Status 4 is accepted by CreateResult, so a sent-back bill can be resubmitted.
                return UpdateBuyBillStatus(4, ht["iProcInstID"].ToString(), ht["strBOID"].ToString(), PublicFuction.CNullToStr(ht["dtTime"]));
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
                // Status 3 is also accepted by CreateResult, so a cancelled bill can be
                // resubmitted.
                return UpdateBuyBillStatus(3, ht["iProcInstID"].ToString(), ht["strBOID"].ToString(), PublicFuction.CNullToStr(ht["dtTime"]));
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
                // A rejection writes 2 and closes the bill.
                return ApproveCloseBuyBill(2, ht["iProcInstID"].ToString(), ht["strBOID"].ToString(), PublicFuction.CNullToStr(ht["dtTime"]));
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
                // A deletion writes 5 and closes the bill.
                return ApproveCloseBuyBill(5, ht["iProcInstID"].ToString(), ht["strBOID"].ToString(), PublicFuction.CNullToStr(ht["dtTime"]));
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
                // An approval writes 1 and closes the bill, with dtTime recorded as ApproveDate.
                return ApproveCloseBuyBill(1, ht["iProcInstID"].ToString(), ht["strBOID"].ToString(), PublicFuction.CNullToStr(ht["dtTime"]));
            }
            catch (Exception ex)
            {

                throw ex;
            }
        }
        #endregion

        #region 扩展方法


        /// <summary>
        /// 修改采购计划单状态
        /// </summary>
        /// <returns>true:成功 false:失败</returns>
        public bool UpdateBuyBillStatus(int Status, string iProcInstID, string BOID, string dtTime)
        {
            ReturnCode rc = new ReturnCode();
            try
            {
                // Back and Cancel also check IsCheck in this handler, so they return false once
                // the bill has been closed.
                string sql = "SELECT ID,IsCheck FROM SH_MaterialBuyBill  with (nolock) WHERE BillNo=@BOID";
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
                pl.addParameter("@ApproveResult", SqlDbType.Int, 500, Status);
                // Only ApproveResult changes here; BillState, IsCheck and ApproveDate stay as they
                // are. The ProcInstID filter restricts the change to the bill bound to this
                // instance.
                sql = "UPDATE SH_MaterialBuyBill SET ApproveResult=@ApproveResult WHERE BillNo=@BOID AND ProcInstID=@ProcInstID";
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

        /// <summary>
        /// 审批与关闭物品申购单流程
        /// </summary>
        /// <returns>true:成功 false:失败</returns>
        public bool ApproveCloseBuyBill(int Status, string iProcInstID, string BOID, string dtTime)
        {
            ReturnCode rc = new ReturnCode();
            try
            {
                // This is the same close guard: an IsCheck of "1" returns false before any write.
                string sql = "SELECT ID,IsCheck FROM SH_MaterialBuyBill  with (nolock) WHERE BillNo=@BOID";
                ParameterList queryPl = new ParameterList();
                queryPl.addParameter("@BOID", SqlDbType.NVarChar, 500, BOID);
                DataTable dt = new DataTable();
                DataSource.Query(sql, queryPl, dt);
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
                pl.addParameter("@ApproveResult", SqlDbType.Int, 500, Status);
                pl.addParameter("@ApproveDate", SqlDbType.NVarChar, 50, dtTime);
                // BillState 1 and IsCheck 1 are written in the same statement, so the IsCheck
                // guards in both helpers reject any later close or status change.
                sql = @"UPDATE SH_MaterialBuyBill SET ApproveResult=@ApproveResult,ApproveDate=@ApproveDate,BillState=1,IsCheck=1
                    WHERE BillNo=@BOID AND ProcInstID=@ProcInstID";
                rc = DataSource.Execute(sql, pl);
                // Code 100 is the success value checked throughout this handler.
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
