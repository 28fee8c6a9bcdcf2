/*
 * Tracks TaskCheckStatus on an SH_MaterialBuyBillChange row across workflow callbacks and, on
 * approval, copies its change details into the purchase bill. CreateResult binds the change bill
 * to a process instance and sets status 2, but only when the status is 100, 3 or 4. Back and
 * Cancel write 3 and 4 through UpdateBuyBillStatus; Reject, Deleted and Approved write 0, 5 and 1
 * through ApproveCloseBuyBill. Both helpers act only while the status is 2, and every write to the
 * row increments keylock. When the new status is 1, ApproveCloseBuyBill also rewrites
 * SH_MaterialBuyBillDetail lines and the SH_MaterialBuyBill totals in the same transaction batch.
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
    public class RCMaterialBuyBillChange : TSBPMHandler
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
                // Any bSuccess value other than "1" returns true without touching the database.
                if (ht["bSuccess"].ToString() == "1")
                {
                    string sql = "SELECT TaskCheckStatus FROM SH_MaterialBuyBillChange  with (nolock) WHERE BillNo=@BOID";
                    ParameterList queryPl = new ParameterList();
                    queryPl.addParameter("@BOID", SqlDbType.NVarChar, 500, ht["strBOID"].ToString());
                    DataTable dt = new DataTable();
                    DataSource.Query(sql, queryPl, dt);
                    if (dt.Rows.Count > 0)
                    {
                        // Example: a change bill that was sent back (3) or cancelled (4) may start
                        // again and moves to 2. One already at 2, or closed at 0, 1 or 5, returns
                        // false.
                        if (PublicFuction.CNullToInt(dt.Rows[0]["TaskCheckStatus"]) != 100 && PublicFuction.CNullToInt(dt.Rows[0]["TaskCheckStatus"]) != 3 && PublicFuction.CNullToInt(dt.Rows[0]["TaskCheckStatus"]) != 4)
                        {
                            return false;
                        }
                    }
                    ParameterList pl = new ParameterList();
                    pl.addParameter("@ProcInstID", SqlDbType.NVarChar, 500, ht["iProcInstID"].ToString());
                    pl.addParameter("@ProcInstUrl", SqlDbType.NVarChar, 500, ht["procURL"].ToString());
                    pl.addParameter("@BOID", SqlDbType.NVarChar, 500, ht["strBOID"].ToString());
                    // keylock is incremented on every write to this row, here and in both helpers.
                    sql = "UPDATE SH_MaterialBuyBillChange SET ProcInstID=@ProcInstID,ProcInstUrl=@ProcInstUrl,TaskCheckStatus=2,keylock=keylock+1 WHERE BillNo=@BOID";
                    rc = DataSource.Execute(sql, pl);
                    // Execute reports success as Code 100; any other code becomes false.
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
                // Status 3 is accepted again by CreateResult, so the change bill can be
                // resubmitted.
                return UpdateBuyBillStatus(3, ht["iProcInstID"].ToString(), ht["strBOID"].ToString(), PublicFuction.CNullToStr(ht["dtTime"]));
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
                // Status 4 is likewise accepted again by CreateResult.
                return UpdateBuyBillStatus(4, ht["iProcInstID"].ToString(), ht["strBOID"].ToString(), PublicFuction.CNullToStr(ht["dtTime"]));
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
                // A rejection writes 0 and copies nothing into the purchase bill.
                return ApproveCloseBuyBill(0, ht["iProcInstID"].ToString(), ht["strBOID"].ToString(), PublicFuction.CNullToStr(ht["dtTime"]));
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
                // A deletion writes 5 and also copies nothing.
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
                // Status 1 is the only value that triggers the copy of change details into the
                // purchase bill.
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
                // The status must still be 2, the value CreateResult sets. Because this call moves
                // it off 2, a second callback in the same round returns false.
                string sql = "SELECT ID,TaskCheckStatus FROM SH_MaterialBuyBillChange  with (nolock) WHERE BillNo=@BOID";
                ParameterList queryPl = new ParameterList();
                queryPl.addParameter("@BOID", SqlDbType.NVarChar, 500, BOID);
                DataTable dt = new DataTable();
                DataSource.Query(sql, queryPl, dt);
                // When no row is found the guard is skipped, and the UPDATE then matches nothing.
                if (dt.Rows.Count > 0)
                {
                    int status = PublicFuction.CNullToInt(dt.Rows[0]["TaskCheckStatus"]);
                    if (status != 2)
                        return false;

                }
                ParameterList pl = new ParameterList();
                pl.addParameter("@ProcInstID", SqlDbType.NVarChar, 500, iProcInstID);
                pl.addParameter("@BOID", SqlDbType.NVarChar, 500, BOID);
                pl.addParameter("@TaskCheckStatus", SqlDbType.Int, 500, Status);
                // The ProcInstID filter keeps the change to the bill that CreateResult bound to
                // this instance.
                sql = "UPDATE SH_MaterialBuyBillChange SET TaskCheckStatus=@TaskCheckStatus,keylock=keylock+1 WHERE BillNo=@BOID AND ProcInstID=@ProcInstID";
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
                // This is the same guard as in UpdateBuyBillStatus: only a change bill at status 2
                // can be closed, and closing moves it off 2, so each round is closed at most once.
                string sql = "SELECT ID,TaskCheckStatus FROM SH_MaterialBuyBillChange  with (nolock) WHERE BillNo=@BOID";
                ParameterList queryPl = new ParameterList();
                queryPl.addParameter("@BOID", SqlDbType.NVarChar, 500, BOID);
                DataTable dt = new DataTable();
                DataSource.Query(sql, queryPl, dt);
                if (dt.Rows.Count > 0)
                {
                    int status = PublicFuction.CNullToInt(dt.Rows[0]["TaskCheckStatus"]);
                    if (status != 2)
                        return false;

                }
                ParameterList pl = new ParameterList();
                pl.addParameter("@ProcInstID", SqlDbType.NVarChar, 500, iProcInstID);
                pl.addParameter("@BOID", SqlDbType.NVarChar, 500, BOID);
                pl.addParameter("@TaskCheckStatus", SqlDbType.Int, 500, Status);
                pl.addParameter("@CheckDate", SqlDbType.NVarChar, 50, dtTime);
                // CheckDate takes dtTime as given, and keylock is incremented as in the other
                // writes.
                sql = @"UPDATE SH_MaterialBuyBillChange SET TaskCheckStatus=@TaskCheckStatus,CheckDate=@CheckDate,keylock=keylock+1
                    WHERE BillNo=@BOID AND ProcInstID=@ProcInstID";
                // For any other status only the change row's own update runs.
                if (Status == 1)
                {
                    // Overwrites price, quantity, total, supplier and tax rate on each purchase
                    // detail line that has a DetailType 1 change row for this BillNo, matched by
                    // MaterialBuyBillDetailID. The net figures divide by iTaxRate, which is built
                    // from the tax parameter's name with '%' removed: "13%" gives 1.13, so a
                    // BuyPrice of 113 yields a NoTaxPrice of 100. A missing parameter defaults to
                    // '0%', which gives an iTaxRate of 1, so net equals gross.
                    sql += @" UPDATE smbb SET smbb.BuyPrice = changedetail.BuyPrice,smbb.BuyMount = changedetail.BuyMount,smbb.BuyTotalMoney=changedetail.BuyTotalMoney,smbb.PurveyID=changedetail.PurveyID,smbb.TaxRate = changedetail.TaxRate,
                            smbb.NoTaxPrice=changedetail.BuyPrice/changedetail.iTaxRate,smbb.NoTaxAmount=changedetail.BuyTotalMoney/changedetail.iTaxRate
                            FROM SH_MaterialBuyBillDetail  smbb WITH(NOLOCK)
                            LEFT JOIN (
	                            SELECT a.*,CASE WHEN REPLACE(ISNULL(sp.ParamValueName,'0%'),'%','') = 0 THEN 1 ELSE 1+CAST(REPLACE(ISNULL(sp.ParamValueName,'0%'),'%','') AS DECIMAL)/100 END AS iTaxRate FROM SH_MaterialBuyBillChangeDetail a 
	                            LEFT JOIN System_ParamValue sp WITH(NOLOCK) ON a.TaxRate=convert(varchar(20),sp.ParamValueID) AND sp.ParamTypeID = '30506235'
                            ) changedetail ON smbb.ID = changedetail.MaterialBuyBillDetailID
                            LEFT JOIN SH_MaterialBuyBillChange b WITH(NOLOCK) ON changedetail.MaterialBuyBillChangeID = b.ID 
                            WHERE b.BillNo=@BOID AND changedetail.DetailType=1";
                    // Recomputes the purchase bill header from all its detail lines: BuyPrice
                    // becomes the sum of BuyTotalMoney and BuyCount the sum of BuyMount, so lines
                    // totalling 100 and 50 give a BuyPrice of 150. This statement must follow the
                    // detail update so that the sums include the copied values.
                    sql += @" UPDATE SH_MaterialBuyBill SET BuyPrice =b.BuyTotalMoney,BuyCount=b.BuyMount
                    FROM SH_MaterialBuyBill a WITH(NOLOCK)
                    LEFT JOIN  (SELECT MaterialBuyBillID,SUM(BuyMount) AS BuyMount,SUM(BuyTotalMoney) AS BuyTotalMoney FROM SH_MaterialBuyBillDetail WITH(NOLOCK) GROUP BY  MaterialBuyBillID) b ON a.ID=b.MaterialBuyBillID
                    LEFT JOIN SH_MaterialBuyBillChange c WITH(NOLOCK) ON c.MaterialBuyBillID = a.ID
                    WHERE c.BillNo=@BOID";
                    // The three statements are sent as one batch between BEGIN TRANSACTION and
                    // COMMIT TRANSACTION, so they commit as one unit.
                    sql = "BEGIN TRANSACTION \r\n" + sql + " \r\nCOMMIT TRANSACTION";    

                }
                // Both paths run through this one call, and Code 100 means success.
                rc = DataSource.Execute(sql, pl);
                if (rc.Code != 100)
                {
                    return false;
                }
            }
            catch (Exception ex)
            {

                // Exceptions propagate to the caller instead of becoming a false result.
                throw ex;
            }
            return true;

        }

        #endregion
    }
}
