/*
 * Sets the check status of the in/out stock bill whose BusType is in 9101–9106 for the current
 * incident, and writes NC codes from XmlData to its details. On status 1 it also rebuilds the
 * details and posts material balance rows. The three overrides pass statuses 1, 3 and 4 and throw
 * with the Summary when Code is zero or less. Everything except two lookup queries is sent as one
 * SQL batch, on WyglConn when it is set.
 */
using COSystemLib;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;
using ServiceLib;
using System;
using System.Collections.Generic;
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
    /// 复制 PrideNex.Process.StoreHouse.UnBuyRKProcess 
    /// </summary>
    public class ThirdUnBuyRKProcess : TSBPMHandler
    {
        /// <summary>
        /// Status 1 runs the detail rebuild and the balance posting.
        /// </summary>
        public override bool LLApproved(string XmlData, List<RKNCAndPriceE> rKNCAndPriceEs)
        {
            //入库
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
        /// Status 3 changes only the header status and the NC codes.
        /// </summary>
        public override bool LLBack(string XmlData, List<RKNCAndPriceE> rKNCAndPriceEs)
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
        /// Status 4 here reverses no purchase amounts; only the header status and the NC codes
        /// change.
        /// </summary>
        public override bool LLReject(string XmlData, List<RKNCAndPriceE> rKNCAndPriceEs)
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
        /// <summary>
        /// Keeps each XML NC code both as an appended update and in ncCodes. The status 1 rebuild
        /// starts from a snapshot read before the batch runs, and the dictionary patches that
        /// snapshot.
        /// </summary>
        public ReturnCode UpdateCheckStatus(int CheckStatus, string XmlData, string BPMIncident)
        {
            string strSql = "update SH_AssetInOutStockBill set CheckStatus=@CheckStatus where LanLingBPMIncident=@Incident AND BusType in (9101,9102,9103,9104,9105,9106) \n";
            //重新生成验收明细单
            Dictionary<long, string> ncCodes = new Dictionary<long, string>();

            if (!string.IsNullOrEmpty(XmlData))
            {
                XmlDocument XmlDoc = new XmlDocument();
                // Malformed XML throws before any SQL is sent.
                XmlDoc.LoadXml(XmlData);
                //更新NC单号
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
                    // Quotes are doubled so the value stays one string literal. Missing elements
                    // leave ID 0 or an empty code.
                    strSql += "update SH_AssetInOutStockBillDetail set NCCode='" + NCCode.Replace("'", "''") + "' where ID=" + detailID + "\n";
                    // With duplicate DetailIDs, the last value wins, matching the order of the
                    // appended updates.
                    ncCodes[detailID] = NCCode;
                }
            }

            if (CheckStatus == 1)
            {
                // Runs now, before the batch, so NCCode in these rows is still the stored value.
                string sqlgetId = @"DECLARE @BillID varchar(50)
SELECT @BillID=ID FROM SH_AssetInOutStockBill with (nolock) where BusType in (9101,9102,9103,9104,9105,9106) and LanLingBPMIncident=@Incident 
SELECT * FROM SH_AssetInOutStockBillDetail WITH (NOLOCK) WHERE BillID=@BillID";
                ParameterList billParams = new ParameterList();
                billParams.addParameter("@Incident", SqlDbType.VarChar, 50, BPMIncident);

                DataTable dtResult = new DataTable();
                if (WyglConn != null)
                    DataSource.Query(WyglConn, sqlgetId, billParams, dtResult);
                else
                    DataSource.Query(sqlgetId, billParams, dtResult);



                // Needs at least one detail row; the bill ID comes from the first row's BillID
                // column.
                long BillID = PublicFuction.CNullToInt64(dtResult.Rows[0]["BillID"]);
                // Copies the XML codes into the snapshot. The DELETE below would otherwise discard
                // the batch's NC updates, and the rebuilt rows would lose them.
                foreach (DataRow row in dtResult.Rows)
                {
                    long rowID = PublicFuction.CNullToInt64(row["ID"]);
                    if (ncCodes.ContainsKey(rowID))
                        row["NCCode"] = ncCodes[rowID];
                }
                //将出入库单明细数据转成实体列表
                List<AssetInOutStockBillDetailE> lstInOutStock = JsonConvert.DeserializeObject<List<AssetInOutStockBillDetailE>>(JsonConvert.SerializeObject(dtResult));

                // The rebuilt rows under the same BillID replace the deleted ones.
                strSql += " DELETE SH_AssetInOutStockBillDetail WHERE BillID=" + BillID + " \n";

                //获取 RBID
                sqlgetId = "SELECT ResID FROM CRM_HouseInfo WHERE ID IN(SELECT HouseId FROM SH_AssetInOutStockBill with (nolock) where BusType in (9101,9102,9103,9104,9105,9106) and  LanLingBPMIncident=@Incident)";
                ParameterList houseParams = new ParameterList();
                houseParams.addParameter("@Incident", SqlDbType.VarChar, 50, BPMIncident);

                DataTable dt = new DataTable();
                if (WyglConn != null)
                    DataSource.Query(WyglConn, sqlgetId, houseParams, dt);
                else
                    DataSource.Query(sqlgetId, houseParams, dt);

                // The house lookup must return a row, or Rows[0] throws.
                string RBID = PublicFuction.CNullToStr(dt.Rows[0][0]);

                #region 调小计算金额的接口【入库明细转换】
                // Converts the patched list with the house's RBID.
                lstInOutStock = new InOutStock().HDBuyInStockListConvert(lstInOutStock, RBID, WyglConn);
                #endregion

                strSql += new InOutStock().BuyBillInStockListSql(BillID.ToString(), lstInOutStock);

                // Reads the rebuilt details, so the balance rows carry the XML NC codes.
                strSql += @"insert into SH_MaterialBalance(MaterialID,StoreHouseID,BatchNo,Amount,Price,Balance,UpdateDate,UpdateUserID,CreateDate,AssetCode,AssetStatus,RKDetailId,MaterialType,NCCode)
select d.MaterialID,b.StoreHouseId,b.BillNo,d.MinUnitAmount,d.StockPrice,d.TotalMoney,GETDATE(),b.CreateUserID,GETDATE(),d.AssetCode,2,d.ID,d.AssetClass,d.NCCode from SH_AssetInOutStockBillDetail d
left join SH_AssetInOutStockBill b on d.BillID=b.ID
where b.LanLingBPMIncident=@Incident AND b.BusType in (9101,9102,9103,9104,9105,9106)";
            }

            ParameterList parameterList = new ParameterList();
            parameterList.addParameter("@CheckStatus", CheckStatus.ToString());
            parameterList.addParameter("@Incident", SqlDbType.VarChar, 50, BPMIncident);
            ReturnCode codeObj = new ReturnCode();
            if (WyglConn != null)
                codeObj = DataSource.Execute(WyglConn, strSql, parameterList);
            else
                codeObj = DataSource.Execute(strSql, parameterList);
            // Callers treat Code > 0 as success.
            return codeObj;
        }

    }
}
