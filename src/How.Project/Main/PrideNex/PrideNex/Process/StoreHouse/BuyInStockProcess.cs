using COSystemLib.Base;
using System;
using System.Data;
using System.Xml;

namespace PrideNex.Process.StoreHouse
{
    /// <summary>
    /// 采购入库
    /// </summary>
    public class BuyInStockProcess : TSBPMHandler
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

        /// <summary>
        /// 更新审批状态
        /// </summary>
        public ReturnCode UpdateCheckStatus(int CheckStatus, string XmlData, string BPMIncident)
        {
            ReturnCode rc = new ReturnCode();


            //状态防止重复审核
            string strSql = "SELECT CheckStatus FROM SH_AssetInOutStockBill where BPMIncident=@Incident AND BusType ='9001' ";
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
                if (PublicFuction.CNullToInt(dtTemp.Rows[0]["CheckStatus"]) == 1 ||
                    (PublicFuction.CNullToInt(dtTemp.Rows[0]["CheckStatus"]) == 4)
                    )
                {
                    rc.Code = -100;
                    rc.Summary = "单据不在审批中";
                    return rc;
                }
            }

            strSql = "update SH_AssetInOutStockBill set CheckStatus=@CheckStatus where BPMIncident=@Incident AND BusType ='9001'\n";

            parame = new ParameterList();
            int detailIndex = 0;
            if (!string.IsNullOrEmpty(XmlData))
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                xmlDoc.LoadXml(XmlData);
                foreach (XmlNode node in xmlDoc.SelectNodes("NewDataSet/Proc_HD_StoreHouseBill_DT"))
                {
                    long Id = 0;
                    string NCCode = "";

                    for (int i = 0; i < node.ChildNodes.Count; i++)
                    {
                        if (node.ChildNodes[i].Name == "DetailID")
                        {
                            Id = PublicFuction.CNullToInt64(node.ChildNodes[i].InnerText);
                        }
                        else if (node.ChildNodes[i].Name == "NCCode")
                        {
                            NCCode = PublicFuction.CNullToStr(node.ChildNodes[i].InnerText);
                        }
                    }
                    strSql += "update SH_AssetInOutStockBillDetail set NCCode=@NCCode" + detailIndex + " where ID=" + Id + "\n";
                    parame.addParameter("@NCCode" + detailIndex, NCCode);
                    detailIndex++;
                }
            }
            if (CheckStatus == 1)
            {
                strSql += @"insert into SH_MaterialBalance(MaterialID,StoreHouseID,BatchNo,Amount,Price,Balance,UpdateDate,UpdateUserID,CreateDate,AssetCode,AssetStatus,RKDetailId,MaterialType,NCCode)
select d.MaterialID,b.StoreHouseId,b.BillNo,d.MinUnitAmount,d.StockPrice,d.TotalMoney,GETDATE(),b.CreateUserID,GETDATE(),d.AssetCode,2,d.ID,d.AssetClass,d.NCCode from SH_AssetInOutStockBillDetail d
left join SH_AssetInOutStockBill b on d.BillID=b.ID
where b.BPMIncident=@Incident AND b.BusType ='9001'";
            }
            else if (CheckStatus == 4)
            {
                strSql += @" DECLARE  @tempTable table ( FromDetailID bigint,Amount decimal(18,4)) 
                            INSERT INTO @tempTable (FromDetailID,Amount)
                            SELECT FromDetailID,Sum(Amount) from SH_AssetInOutStockBillDetail A 
	                            INNER JOIN SH_AssetInOutStockBill B on B.ID =A.BillID
                            where B.BPMIncident=@Incident and B.BusType='9001' group by FromDetailID

                            UPDATE A
                            SET A.InStockAmount=A.InStockAmount-B.Amount
                            FROM SH_AssetBuyBillDetail A 
                            INNER JOIN @tempTable B ON A.ID = B.FromDetailID ";
            }

            parame.addParameter("@CheckStatus", CheckStatus.ToString());
            parame.addParameter("@Incident", SqlDbType.VarChar, 50, BPMIncident);
            if (WyglConn != null)
            {
                rc = COSystemLib.DataSource.Execute(WyglConn, strSql, parame);
            }
            else
            {
                rc = COSystemLib.DataSource.Execute(strSql, parame);
            }

            return rc;
        }


    }
}
