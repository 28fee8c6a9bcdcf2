using COSystemLib.Base;
using System;
using System.Data;

namespace PrideNex.Process.StoreHouse
{
    public class BFCLProcess : TSBPMHandler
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

        /// <summary>
        /// 更新审批状态
        /// </summary>
        public ReturnCode UpdateCheckStatus(int CheckStatus, string BPMIncident)
        {
            ReturnCode rc = new ReturnCode();

            //状态防止重复审核
            string strSql = "SELECT CheckStatus FROM SH_AssetInOutStockBill where BusType='9601' and BPMIncident=@Incident";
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
            rc = new WyglClass.StoreHouseNew.InOutStock().BFCLBillCheck(CheckStatus, BPMIncident, WyglConn);

            return rc;
        }



    }
}
