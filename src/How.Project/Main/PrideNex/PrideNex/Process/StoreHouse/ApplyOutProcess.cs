using COSystemLib.Base;
using System;
using System.Data;

namespace PrideNex.Process.StoreHouse
{
    /// <summary>
    /// 申领出库
    /// </summary>
    public class ApplyOutProcess : TSBPMHandler
    {
        /// <summary>
        /// 审批完成
        /// </summary>
        public override bool Approved(string XmlData)
        {
            ReturnCode rc = UpdateCheckStatus(1, Incident);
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
            ReturnCode rc = this.UpdateCheckStatus(3, Incident);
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
            ReturnCode rc = UpdateCheckStatus(4, Incident);
            if (rc.Code > 0)
            {
                return true;
            }
            throw new Exception(rc.Summary);
        }

        public ReturnCode UpdateCheckStatus(int CheckStatus, string BPMIncident)
        {
            ReturnCode rc = new ReturnCode();

            //状态防止重复审核
            string strSql = "SELECT CheckStatus FROM SH_AssetInOutStockBill where BPMIncident=@Incident AND BusType IN (9201,9202,9203,9204,9205,9206,9207,9208,9209,9210,9211)";
            ParameterList parame = new ParameterList();
            parame.addParameter("@Incident", SqlDbType.VarChar, 50, BPMIncident);
            DataTable dtTemp = new DataTable();
            if (WyglConn != null)
            {
                COSystemLib.DataSource.Query(WyglConn, strSql, parame, dtTemp);
            }
            else
            {
                COSystemLib.DataSource.Query(strSql, parame, dtTemp);
            }
            if (dtTemp != null && dtTemp.Rows.Count > 0)
            {
                if (PublicFuction.CNullToInt(dtTemp.Rows[0]["CheckStatus"]) != 2)
                {
                    rc.Code = -100;
                    rc.Summary = "单据不在审批中";
                    return rc;
                }
            }

            rc = new WyglClass.StoreHouseNew.InOutStock().OutBillCheck(CheckStatus, BPMIncident, "9201,9202,9203,9204,9205,9206,9207,9208,9209,9210,9211", WyglConn);


            return rc;
        }



    }
}
