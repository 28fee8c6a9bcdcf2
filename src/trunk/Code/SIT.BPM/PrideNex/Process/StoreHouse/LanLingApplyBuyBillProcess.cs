/*
 * Keeps a purchase bill's CheckStatus in SH_AssetBuyBill in step with an external workflow
 * instance identified by Incident. The approve, back and reject callbacks write status 1, 3 and 4
 * through UpdateCheckStatus. Each returns true on a positive code and otherwise throws with the
 * summary. After the update, approval also pushes the bill to bidding purchase.
 */
using COSystemLib;
using COSystemLib.Base;
using System;
using System.Collections.Generic;
using System.Data;
using WyglClass;

namespace PrideNex.Process.StoreHouse
{
    public class LanLingApplyBuyBillProcess : TSBPMHandler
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
        /// Uses the inherited WyglConn when it is set and otherwise the default connection; the
        /// update and the follow-up query make the same choice.
        /// </summary>
        public ReturnCode UpdateCheckStatus(int CheckStatus, string BPMIncident)
        {

            // Every bill carrying this incident is updated, so duplicates all receive the new
            // status.
            string selectSql = "update SH_AssetBuyBill set CheckStatus=@CheckStatus where LanLingBPMIncident=@Incident \n";

            ParameterList p = new ParameterList();
            p.addParameter("@CheckStatus", CheckStatus.ToString());
            p.addParameter("@Incident", SqlDbType.VarChar, 50, BPMIncident);

            ReturnCode rc = new ReturnCode();
            if (WyglConn != null)
            {
                rc = DataSource.Execute(WyglConn, selectSql, p);
            }
            else
            {
                rc = DataSource.Execute(selectSql, p);
            }

            // The push runs only for status 1 and only after a successful update; a failed update
            // skips it and its code is returned.
            if (rc.Code > 0 && CheckStatus == 1)
            {
                selectSql = "SELECT ID FROM SH_AssetBuyBill WITH(NOLOCK) WHERE LanLingBPMIncident=@Incident ";
                p = new ParameterList();
                p.addParameter("@Incident", SqlDbType.VarChar, 50, BPMIncident);

                DataTable dt = new DataTable();


                if (WyglConn != null)
                {
                    DataSource.Query(WyglConn, selectSql, p, dt);
                }
                else
                {
                    DataSource.Query(selectSql, p, dt);
                }

                // Only the first matching bill ID is pushed. The push's own outcome does not
                // change rc, which still reflects the update.
                if (dt != null && dt.Rows.Count > 0)
                {
                    WyglClass.StoreHouseNew.AssetBuy AssetBuyBoj = new WyglClass.StoreHouseNew.AssetBuy();
                    AssetBuyBoj.PushBiddingPurchase(PublicFuction.CNullToInt64(dt.Rows[0]["ID"]), WyglConn);
                }
            }

            return rc;
        }
    }
}
