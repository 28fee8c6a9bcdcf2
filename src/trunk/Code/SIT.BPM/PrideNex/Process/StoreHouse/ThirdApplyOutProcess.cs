/*
 * Maps the workflow callbacks for a third-party requisition out-stock bill to CheckStatus values
 * 1, 3 and 4. UpdateCheckStatus first reads the bill's current status by incident among bus types
 * 9201 to 9211. It refuses any change unless that status is 2, then delegates to
 * ThirdOutBillCheck. Each callback returns true on a positive code and otherwise throws with the
 * summary.
 */
using COSystemLib;
using COSystemLib.Base;
using System;
using System.Data;
using WyglClass;

namespace PrideNex.Process.StoreHouse
{
    /// <summary>
    /// 第三方申请领用
    /// </summary>
    public class ThirdApplyOutProcess : TSBPMHandler
    {
        public override bool LLApproved(string XmlData, System.Collections.Generic.List<WyglClass.StoreHouseNew.Entity.RKNCAndPriceE> rKNCAndPriceEs)
        {
            ReturnCode rc = this.UpdateCheckStatus(1, this.Incident);
            if (rc.Code > 0)
            {
                return true;
            }
            else
            {
                throw new Exception(rc.Summary);
            }
        }
        /// <summary>
        /// 流程中回退为上一审批步骤
        /// </summary>
        /// <param name="XmlData"></param>
        /// <param name="rKNCAndPriceEs"></param>
        /// <returns></returns>
        public override bool LLBack(string XmlData, System.Collections.Generic.List<WyglClass.StoreHouseNew.Entity.RKNCAndPriceE> rKNCAndPriceEs)
        {
            ReturnCode rc = this.UpdateCheckStatus(3, this.Incident);
            if (rc.Code > 0)
            {
                return true;
            }
            else
            {
                throw new Exception(rc.Summary);
            }
        }
        public override bool LLReject(string XmlData, System.Collections.Generic.List<WyglClass.StoreHouseNew.Entity.RKNCAndPriceE> rKNCAndPriceEs)
        {
            ReturnCode rc = this.UpdateCheckStatus(4, this.Incident);
            if (rc.Code > 0)
            {
                return true;
            }
            else
            {
                throw new Exception(rc.Summary);
            }
        }

        /// <summary>
        /// When no bill matches the incident, the guard is skipped and ThirdOutBillCheck still
        /// runs; with several matches, only the first row's status is checked.
        /// </summary>
        public ReturnCode UpdateCheckStatus(int CheckStatus, string BPMIncident)
        {
            ReturnCode rc = new ReturnCode();
            string selectSql = "SELECT CheckStatus FROM SH_AssetInOutStockBill where LanLingBPMIncident=@Incident AND BusType IN (9201,9202,9203,9204,9205,9206,9207,9208,9209,9210,9211)";

            ParameterList p = new ParameterList();
            p.addParameter("@Incident", SqlDbType.VarChar, 50, BPMIncident);

            DataTable dt = new DataTable();

            // Uses the inherited WyglConn when set and otherwise the default connection; the same
            // WyglConn is passed on to ThirdOutBillCheck.
            if (WyglConn != null)
            {
                DataSource.Query(WyglConn, selectSql, p, dt);
            }
            else
            {
                DataSource.Query(selectSql, p, dt);
            }
            
            if (dt != null && dt.Rows.Count > 0)
            {
                // For example, a bill already at status 1 returns code -100 with the
                // not-in-approval message, so a repeated approval changes nothing.
                if(PublicFuction.CNullToInt(dt.Rows[0]["CheckStatus"])!=2)
                {
                    rc.Code=-100;
                    rc.Summary = "单据不在审批中";
                    return rc;
                }
            }
            rc = new WyglClass.StoreHouseNew.InOutStock().ThirdOutBillCheck(CheckStatus, BPMIncident, "9201,9202,9203,9204,9205,9206,9207,9208,9209,9210,9211", WyglConn);

            return rc;
        }
    }
}
