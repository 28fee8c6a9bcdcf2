/*
 * Sets the check status of the in/out stock bill whose BusType is in 9101–9106, matched by its
 * BPMIncident column, and writes NC codes from XmlData to its details. On status 1 it also posts
 * material balance rows. Approved, Back and Reject pass statuses 1, 3 and 4 and throw with the
 * Summary when Code is zero or less. Unlike the third-party variant, it rebuilds no details and
 * reads no snapshot.
 */
using COSystemLib;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;
using ServiceLib;
using System;
using System.Linq;
using System.Web;
using System.Xml;
using System.Data;
using WyglClass.StoreHouseNew.Entity;
using Newtonsoft.Json;
using WyglClass.StoreHouseNew;

namespace PrideNex.Process.StoreHouse
{
    /// <summary>
    /// 复制与 UnBuyInStockProcess 合并
    /// </summary>
    public class UnBuyRKProcess : TSBPMHandler
    {
        /// <summary>
        /// Status 1 adds the balance posting.
        /// </summary>
        public override bool Approved(string XmlData)
        {
            ReturnCode codeObj = UpdateCheckStatus(1, XmlData, Incident);
            if (codeObj.Code > 0)
            {
                return true;
            }
            else
            {
                throw new Exception(codeObj.Summary);
            }
        }
        /// <summary>
        /// Status 3 updates only the header status and the NC codes.
        /// </summary>
        public override bool Back(string XmlData)
        {
            //数据打回
            ReturnCode codeObj = UpdateCheckStatus(3, XmlData, Incident);
            if (codeObj.Code > 0)
            {
                return true;
            }
            else
            {
                throw new Exception(codeObj.Summary);
            }
        }
        /// <summary>
        /// Status 4 reverses no amounts.
        /// </summary>
        public override bool Reject(string XmlData)
        {
            //数据打回
            ReturnCode codeObj = UpdateCheckStatus(4, XmlData, Incident);
            if (codeObj.Code > 0)
            {
                return true;
            }
            else
            {
                throw new Exception(codeObj.Summary);
            }
        }
        public ReturnCode UpdateCheckStatus(int CheckStatus, string XmlData, string BPMIncident)
        {
            ReturnCode rtnCode = new ReturnCode();
            // The header update comes first; the NC updates and the insert are appended to the
            // same batch.
            string strSql = "update SH_AssetInOutStockBill set CheckStatus=@CheckStatus where BPMIncident=@Incident AND BusType in (9101,9102,9103,9104,9105,9106) \n";
            // An empty XmlData skips the NC updates; the status change still runs.
            if (!string.IsNullOrEmpty(XmlData))
            {
                XmlDocument XmlDoc = new XmlDocument();
                XmlDoc.LoadXml(XmlData);
                foreach (XmlNode node in XmlDoc.SelectNodes("NewDataSet/Proc_HD_StoreHouseBill_DT"))
                {
                    long detailID = 0;
                    string NCCode = "";
                    for (int i = 0; i < node.ChildNodes.Count; i++)
                    {
                        if (node.ChildNodes[i].Name == "DetailID")
                        {
                            detailID = PublicFuction.CNullToInt64(node.ChildNodes[i].InnerText);
                        }
                        else if (node.ChildNodes[i].Name == "NCCode")
                        {
                            NCCode = PublicFuction.CNullToStr(node.ChildNodes[i].InnerText);
                        }
                    }
                    // Quotes are doubled so the value stays one literal. Missing elements leave ID
                    // 0 or an empty code, and duplicate IDs resolve to the last update.
                    strSql += "update SH_AssetInOutStockBillDetail set NCCode='" + NCCode.Replace("'", "''") + "' where ID=" + detailID + "\n";
                }
            }

            if (CheckStatus == 1)
            {
                // Placed after the NC updates in the same batch, so the balance rows take the new
                // codes. The WHERE on b's columns keeps only this incident's details.
                strSql += @"insert into SH_MaterialBalance(MaterialID,StoreHouseID,BatchNo,Amount,Price,Balance,UpdateDate,UpdateUserID,CreateDate,AssetCode,AssetStatus,RKDetailId,MaterialType,NCCode)
select d.MaterialID,b.StoreHouseId,b.BillNo,d.MinUnitAmount,d.StockPrice,d.TotalMoney,GETDATE(),b.CreateUserID,GETDATE(),d.AssetCode,2,d.ID,d.AssetClass,d.NCCode from SH_AssetInOutStockBillDetail d
left join SH_AssetInOutStockBill b on d.BillID=b.ID
where b.BPMIncident=@Incident AND b.BusType in (9101,9102,9103,9104,9105,9106)";
            }

            ParameterList parameterList = new ParameterList();
            parameterList.addParameter("@CheckStatus", CheckStatus.ToString());
            parameterList.addParameter("@Incident", SqlDbType.VarChar, 50, BPMIncident);
            // Runs on WyglConn when set, otherwise on the default connection, and returns the
            // result unchanged.
            if (WyglConn != null)
                rtnCode = DataSource.Execute(WyglConn, strSql, parameterList);
            else
                rtnCode = DataSource.Execute(strSql, parameterList);
            return rtnCode;

        }
    }
}
