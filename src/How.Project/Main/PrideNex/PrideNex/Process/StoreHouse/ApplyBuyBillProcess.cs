using COSystemLib.Base;
using System;
using System.Data;

namespace PrideNex.Process.StoreHouse
{
    /// <summary>
    /// 采购执行
    /// </summary>
    public class ApplyBuyBillProcess : TSBPMHandler
    {
        /// <summary>
        /// 审批完成
        /// </summary>
        public override bool Approved(string XmlData)
        {
            ReturnCode rc = UpdateCheckStatus(1, XmlData, Incident);
            if (rc.Code > 0)
            {
                return true;
            }
            throw new Exception(rc.Summary);
        }



        /// <summary>
        /// 回退
        /// </summary>
        public override bool Back(string XmlData)
        {
            ReturnCode rc = this.UpdateCheckStatus(3, XmlData, Incident);
            if (rc.Code > 0)
            {
                return true;
            }
            throw new Exception(rc.Summary);
        }





        /// <summary>
        /// 拒绝
        /// </summary>
        public override bool Reject(string XmlData)
        {
            ReturnCode rc = UpdateCheckStatus(4, XmlData, Incident);
            if (rc.Code > 0)
            {
                return true;
            }
            throw new Exception(rc.Summary);
        }

        public ReturnCode UpdateCheckStatus(int CheckStatus, string XmlData, string BPMIncident)
        {
            string strSql = "update SH_AssetBuyBill set CheckStatus=@CheckStatus where BPMIncident=@Incident \n";
            ParameterList parame = new ParameterList();
            parame.addParameter("@CheckStatus", CheckStatus.ToString());
            parame.addParameter("@Incident", SqlDbType.VarChar, 50, BPMIncident);
            ReturnCode rc = new ReturnCode();
            if (WyglConn != null)
            {
                rc = COSystemLib.DataSource.Execute(WyglConn, strSql, parame);
            }
            else
            {
                rc = COSystemLib.DataSource.Execute(strSql, parame);
            }
            if (rc.Code > 0)
            {
                if (CheckStatus == 1)//审批通过
                {
                    //如果是竞标采购单,还需要推送竞标采购
                    strSql = "SELECT ID FROM SH_AssetBuyBill WITH(NOLOCK) WHERE BPMIncident=@Incident ";
                    parame = new ParameterList();
                    parame.addParameter("@Incident", SqlDbType.VarChar, 50, BPMIncident);
                    DataTable dtBuyBill = new DataTable();
                    if (WyglConn != null)
                    {
                        COSystemLib.DataSource.Query(WyglConn, strSql, parame, dtBuyBill);
                    }
                    else
                    {
                        COSystemLib.DataSource.Query(strSql, parame, dtBuyBill);
                    }

                    if (dtBuyBill != null && dtBuyBill.Rows.Count > 0)
                    {
                        WyglClass.StoreHouseNew.AssetBuy Buy = new WyglClass.StoreHouseNew.AssetBuy();
                        if (WyglConn != null)
                        {
                            Buy.PushBiddingPurchase(PublicFuction.CNullToInt64(dtBuyBill.Rows[0]["ID"]), WyglConn);
                        }
                        else
                        {
                            Buy.PushBiddingPurchase(PublicFuction.CNullToInt64(dtBuyBill.Rows[0]["ID"]), null);
                        }
                    }

                }
            }
            return rc;
        }
    }
}
