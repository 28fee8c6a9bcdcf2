/*
 * Handles the inventory-count approval workflow. Each callback finds the count plan detail and its
 * sub-database for the task, then either updates the plan's task status through
 * Inventory.UpdatePlanTaskStatus or, at completion, posts the count result. Recall and recede
 * write status 5, delete and reject write status 6, and the initiating step writes status 3.
 * Completion can come from DoCustomBusiness with IsFinished "1" or from Approved; it decrypts the
 * sub-database connection string for the DBID and calls FinishInventory, which turns surplus rows
 * into an in-stock bill or, when there are none, writes status 4. Every callback returns the
 * ReturnCode summary on failure and an empty string otherwise.
 */
using COSystemLib;
using COSystemLib.Ado;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Xml;
using WyglClass;

namespace PrideNex.Process.StoreHouse
{
    /// <summary>
    /// 盘点审批
    /// </summary>
    public class InventoryProcess : CustomBPMHandler
    {
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            // Starts at code 100 so that a step which is neither the first nor the last runs no
            // branch and returns an empty string.
            ReturnCode rc = new ReturnCode();
            rc.Code = 100;

            // PlanDetailID and DBID are each taken from the first table under XForm/FormData that
            // holds a non-empty value for them; when a node is missing, the value is an empty
            // string.
            XmlNode formDataNode = doc.SelectSingleNode("XForm/FormData");
            string planDetailId = GetNodeValueFromParentNode("PlanDetailID", formDataNode);
            string dBId = GetNodeValueFromParentNode("DBID", formDataNode);

            // An empty step name is treated the same as the named initiating step, so the plan
            // gets status 3 when the process starts.
            if (StepName == "" || StepName == "项目资产管理员发起")//第一步
            {
                rc = new WyglClass.StoreHouseNew.Inventory().UpdatePlanTaskStatus(3, TaskID, planDetailId, dBId);
            }

            // If one call is both the first step and the end, the finishing result replaces the
            // status-3 result in rc, so only the later outcome is reported.
            if (IsFinished == "1")//流程结束
            {
                string connStr = new WyglClass.StoreHouseNew.Inventory().QuerySubHouseConnStr(dBId);//根据DBID查询连接字符串
                // The connection string is stored encrypted and must be decrypted before use. The
                // resulting connection is passed to FinishInventory and from there to the
                // WyglClass queries and bill creation.
                SqlConnection subConn = new SqlConnection(PublicFuction.Decrypt(connStr));
                // planDetailId must parse as Int64; an empty value from the form makes Int64.Parse
                // throw FormatException.
                rc = FinishInventory(Int64.Parse(planDetailId), dBId, subConn);
            }
            // Only negative codes count as failure; zero or positive codes fall through to the
            // empty-string result.
            if (rc.Code < 0)
            {
                return rc.Summary;
            }
            return string.Empty;
        }

        /// <summary>
        /// Takes the plan detail and DBID from the approval record rather than the form, and sets
        /// the plan to status 5.
        /// </summary>
        public override string PickBackRestart(bool fromBPM)
        {
            ReturnCode rc = new ReturnCode();


            // GetTaskPlanDetailID returns six comma-joined fields, for example
            // "123,7,acct,name,45,88", so str[0] is the plan detail ID "123" and str[1] is the
            // DBID "7". When no record exists the string is empty, str has one element, and str[1]
            // throws IndexOutOfRangeException.
            string[] str = PublicFuction.CNullToStr(GetTaskPlanDetailID(this.TaskID)).Split(',');

            string PlanDetailID = str[0];
            string DBID = str[1];

            //设置盘点计划单状态为已撤回
            rc = new WyglClass.StoreHouseNew.Inventory().UpdatePlanTaskStatus(5, this.TaskID.ToString(), PlanDetailID, DBID);


            if (rc.Code < 0)
            {
                return rc.Summary;
            }
            return string.Empty;
        }

        /// <summary>
        /// Does the same lookup and status-5 update as PickBackRestart, run when the task is sent
        /// back to restart.
        /// </summary>
        public override string RecedeRestart(bool fromBPM)
        {
            ReturnCode rc = new ReturnCode();

            string[] str = PublicFuction.CNullToStr(GetTaskPlanDetailID(this.TaskID)).Split(',');

            string PlanDetailID = str[0];
            string DBID = str[1];

            //设置盘点计划单状态为已撤回
            rc = new WyglClass.StoreHouseNew.Inventory().UpdatePlanTaskStatus(5, this.TaskID.ToString(), PlanDetailID, DBID);

            if (rc.Code < 0)
            {
                return rc.Summary;
            }
            return string.Empty;
        }

        /// <summary>
        /// On deletion the plan is set to status 6.
        /// </summary>
        public override string TaskDelete(bool fromBPM)
        {
            ReturnCode rc = new ReturnCode();

            string[] str = PublicFuction.CNullToStr(GetTaskPlanDetailID(this.TaskID)).Split(',');

            string PlanDetailID = str[0];
            string DBID = str[1];

            rc = new WyglClass.StoreHouseNew.Inventory().UpdatePlanTaskStatus(6, this.TaskID.ToString(), PlanDetailID, DBID);

            if (rc.Code < 0)
            {
                return rc.Summary;
            }
            return string.Empty;
        }

        /// <summary>
        /// Rejection writes status 6, the same as TaskDelete, so the plan record does not tell the
        /// two apart.
        /// </summary>
        public override string Reject(bool fromBPM)
        {
            ReturnCode rc = new ReturnCode();

            string[] str = PublicFuction.CNullToStr(GetTaskPlanDetailID(this.TaskID)).Split(',');

            string PlanDetailID = str[0];
            string DBID = str[1];

            rc = new WyglClass.StoreHouseNew.Inventory().UpdatePlanTaskStatus(6, this.TaskID.ToString(), PlanDetailID, DBID);

            if (rc.Code < 0)
            {
                return rc.Summary;
            }
            return string.Empty;
        }


        /// <summary>
        /// Runs the same completion path that DoCustomBusiness runs for IsFinished "1", but takes
        /// the plan detail ID and DBID from the approval record instead of the form.
        /// </summary>
        public override string Approved()
        {
            ReturnCode rc = new ReturnCode();

            string[] str = PublicFuction.CNullToStr(GetTaskPlanDetailID(this.TaskID)).Split(',');

            string PlanDetailID = str[0];
            string DBID = str[1];

            string connStr = new WyglClass.StoreHouseNew.Inventory().QuerySubHouseConnStr(DBID);//根据DBID查询连接字符串
            SqlConnection subConn = new SqlConnection(PublicFuction.Decrypt(connStr));

            rc = FinishInventory(Int64.Parse(PlanDetailID), DBID, subConn);

            if (rc.Code < 0)
            {
                return rc.Summary;
            }
            return string.Empty;
        }

        /// <summary>
        /// 从父节点获取子节点值
        /// </summary>
        /// <param name="nodeName"></param>
        /// <param name="parentNode"></param>
        /// <returns></returns>
        private string GetNodeValueFromParentNode(string nodeName, XmlNode parentNode)
        {
            // Searches one level below parentNode. Each child (a form table) is asked for a direct
            // child named nodeName, and the first one with non-empty text wins; a null parent or
            // no match returns an empty string.
            string nodeValue = "";

            if (parentNode != null)
            {
                foreach (XmlNode node in parentNode.ChildNodes)
                {
                    XmlNode selectNode = node.SelectSingleNode(nodeName);
                    if (selectNode != null)
                    {
                        string tempValue = selectNode.InnerText;
                        if (tempValue.Length > 0)
                        {
                            nodeValue = tempValue;
                            break;
                        }
                    }
                }
            }

            return nodeValue;
        }

        /// <summary>
        /// Reads the approval record for the task and flattens its first row to
        /// "PlanDetailID,DBID,DraftAccount,DraftPerson,DepartmentID,UserID". Callers split this on
        /// commas and use positions 0 to 5.
        /// </summary>
        private string GetTaskPlanDetailID(int taskID)
        {

            StringBuilder sbSql = new StringBuilder();

            string result = string.Empty;


            sbSql.Append("SELECT pd.PlanDetailID,pd.DBID,pd.DraftAccount,pd.DraftPerson,su.DepartmentID,su2.UserID  \r\n");
            // The approval table is qualified with the workflow database name from BPMDBSetting,
            // while System_Users is resolved in the connection's default database.
            sbSql.Append("FROM " + BPMDBSetting.DBName + "..BPM_盘点审批流程 pd WITH (NOLOCK) \r\n");
            // System_Users is joined twice: by DraftUserID to get the drafter's department, and by
            // DraftAccount to get the user ID. LEFT JOIN keeps the row, with empty fields, when
            // either user is not found.
            sbSql.Append("LEFT JOIN System_Users su WITH (NOLOCK) ON pd.DraftUserID = su.UserID \r\n");
            sbSql.Append("LEFT JOIN System_Users su2 WITH (NOLOCK) ON pd.DraftAccount = su2.Account \r\n");
            sbSql.Append("WHERE TaskID = @TaskID");

            ParameterList arrList = new ParameterList();
            arrList.addParameter("@TaskID", taskID.ToString());

            DataTable dt = new DataTable();

            ReturnCode rc = DataSource.Query(sbSql.ToString(), arrList, dt);

            // With no matching row the result stays empty; if several rows match, only the first
            // is used.
            if (dt != null && dt.Rows.Count > 0)
            {
                result = dt.Rows[0][0].CNullToStr() + "," + dt.Rows[0][1].CNullToStr()
                     + "," + dt.Rows[0][2].CNullToStr() + "," + dt.Rows[0][3].CNullToStr()
                     + "," + dt.Rows[0][4].CNullToStr() + "," + dt.Rows[0][5].CNullToStr();
            }
            return result;
        }

        /// <summary>
        /// Posts the count result on the sub-database connection. When the surplus query returns
        /// rows, one in-stock bill is built from the first row's storehouse plus one detail per
        /// row, saved by AddPYInStock, and that ReturnCode is returned. When the query returns no
        /// rows, the plan is set to status 4 instead. CKBillNo receives the bill number through the
        /// ref parameter but is not part of the result.
        /// </summary>
        public ReturnCode FinishInventory(long PlanDetailID, string DBID, SqlConnection WyglConn = null)
        {
            ReturnCode rc = new ReturnCode();

            string CKBillNo = "无";
            //生成盘盈入库单
            DataTable dt = new WyglClass.StoreHouseNew.Inventory().QueryPanYiAsset(PlanDetailID, WyglConn);
            if (dt.Rows.Count > 0)
            {
                // The drafter's account, name, department and user ID from the approval record, at
                // indices 2 to 5, become the applicant and creator of the bill.
                string[] str = PublicFuction.CNullToStr(GetTaskPlanDetailID(this.TaskID)).Split(',');

                //入库单
                var inStock = new WyglClass.StoreHouseNew.Entity.AssetInOutStockBillE();


                //入库单主表内容

                var ht = new WyglClass.StoreHouseNew.StoreHouse().QueryStoreHouseInfoById(PublicFuction.CNullToInt64(dt.Rows[0]["StoreHouseID"]), WyglConn);
                // If the storehouse record is missing, the method ends with code -100 and the
                // warehouse-permission message in the else branch, and nothing is saved.
                if (ht != null && ht.Rows.Count > 0)
                {
                    DataRow row = ht.Rows[0];


                    inStock.CompanyId = PublicFuction.CNullToStr(row["DepartmentID"]);
                    inStock.HouseId = PublicFuction.CNullToStr(row["HouseId"]);
                    inStock.InOutStockDate = DateTime.Now.ToString("yyyy-MM-dd");
                    inStock.IsContainFixedAsset = 0;
                    inStock.BusType = "9102";
                    // The header's storehouse comes from the first surplus row, the same value
                    // used for the storehouse lookup above.
                    inStock.StoreHouseId = PublicFuction.CNullToInt64(dt.Rows[0]["StoreHouseID"]);
                    inStock.HouseType = 1;//资产仓库
                    inStock.InventoryPlanDetailId = PlanDetailID;


                    inStock.ApplyUserAccount = str[2];
                    inStock.ApplyUserName = str[3];
                    inStock.ApplyDeptId = str[4];
                    inStock.CreateUserID = PublicFuction.CNullToInt64(str[5]);

                    //入库单子表内容
                    var dlist = new System.Collections.Generic.List<WyglClass.StoreHouseNew.Entity.AssetInOutStockBillDetailE>();
                    WyglClass.StoreHouseNew.Entity.AssetInOutStockBillDetailE ndetail;

                    // Each surplus row becomes one detail line; the surplus query names its
                    // material columns with an i prefix (iMaterialID, iMaterialCode,
                    // iMaterialType).
                    foreach (DataRow row1 in dt.Rows)
                    {
                        ndetail = new WyglClass.StoreHouseNew.Entity.AssetInOutStockBillDetailE();
                        ndetail.MaterialID = PublicFuction.CNullToInt64(row1["iMaterialID"]);
                        ndetail.MaterialCode = PublicFuction.CNullToStr(row1["iMaterialCode"]);
                        ndetail.AssetClass = PublicFuction.CNullToInt(row1["iMaterialType"]);
                        ndetail.NCCode = PublicFuction.CNullToStr(row1["NCCode"]);
                        ndetail.AssetCode = PublicFuction.CNullToStr(row1["AssetCode"]);
                        ndetail.Brand = PublicFuction.CNullToStr(row1["Brand"]);
                        ndetail.Spec = PublicFuction.CNullToStr(row1["Spec"]);
                        ndetail.Model = PublicFuction.CNullToStr(row1["Model"]);
                        // MinUnitName fills both Unit and MinUnitName, and AdjustAmount fills both
                        // Amount and MinUnitAmount, with UnitConvertRate left at 0.
                        ndetail.Unit = PublicFuction.CNullToStr(row1["MinUnitName"]);
                        ndetail.MinUnitName = PublicFuction.CNullToStr(row1["MinUnitName"]);
                        ndetail.Amount = PublicFuction.CNullToDec(row1["AdjustAmount"]);
                        ndetail.Price = PublicFuction.CNullToDec(row1["AccountPrice"]);
                        ndetail.MinUnitAmount = PublicFuction.CNullToDec(row1["AdjustAmount"]);
                        ndetail.StockPrice = PublicFuction.CNullToDec(row1["AccountPrice"]);
                        ndetail.UnitConvertRate = 0;
                        // The line total is adjusted quantity times account price, for example 3 ×
                        // 25.50 = 76.50.
                        ndetail.TotalMoney = PublicFuction.CNullToDec(row1["AdjustAmount"]) * PublicFuction.CNullToDec(row1["AccountPrice"]);
                        ndetail.Invoice = PublicFuction.CNullToStr(row1["Invoice"]);
                        ndetail.Warranty = PublicFuction.CNullToStr(row1["Warranty"]);
                        ndetail.WarrantyPeriod = PublicFuction.CNullToStr(row1["WarrantyPeriod"]);
                        ndetail.ProductionDate = PublicFuction.CNullToStr(row1["ProductionDate"]);
                        ndetail.PicFileID = 0;
                        ndetail.Remark = PublicFuction.CNullToStr(row1["IRemark"]);
                        ndetail.FromDetailID = 0;

                        // The header flag starts at 0 and becomes 1 once any detail has AssetClass
                        // 3; nothing sets it back to 0.
                        if (ndetail.AssetClass == 3) inStock.IsContainFixedAsset = 1;

                        dlist.Add(ndetail);
                    }
                    // The header and all details are saved in one call on the same connection. Its
                    // ReturnCode is what FinishInventory returns, and the status-4 update below
                    // does not run on this branch.
                    rc = new WyglClass.StoreHouseNew.InOutStock().AddPYInStock(inStock, dlist, ref CKBillNo, WyglConn);

                }
                else
                {
                    rc.Code = -100;
                    rc.Summary = "盘盈入库，需要该仓库的入库权限！";
                }
            }
            else
            {
                // With no surplus rows, no bill is created and only the plan status changes;
                // TaskID here is the handler's own task, not a parameter.
                rc = new WyglClass.StoreHouseNew.Inventory().UpdatePlanTaskStatus(4, TaskID.ToString(), PlanDetailID.ToString(), DBID);
            }
            return rc;
        }

        /// <summary>
        /// 盘点审批通过后，盘亏出库单自动生成
        /// </summary>
        /// <param name="PlanDetailID"></param>
        /// <param name="WyglConn"></param>
        /// <returns></returns>
        public string SaveCKBill(long PlanDetailID, SqlConnection WyglConn = null)
        {

            // Builds and saves an out-stock bill from the count's loss rows and returns text
            // rather than a ReturnCode. The text is the new bill number on success, the initial
            // value when there are no loss rows, or the failure text when the storehouse lookup or
            // the save fails. The rc codes and summaries set below are not returned.
            string CKBillNo = "无";

            ReturnCode rc = new ReturnCode();

            //生成盘亏出库单
            DataTable dt1 = new WyglClass.StoreHouseNew.Inventory().QueryPanKuiAsset(PlanDetailID, WyglConn);
            if (dt1.Rows.Count > 0)
            {
                //出库单
                var outStock = new WyglClass.StoreHouseNew.Entity.AssetInOutStockBillE();

                //出库单主表内容

                var ht = new WyglClass.StoreHouseNew.StoreHouse().QueryStoreHouseInfoById(PublicFuction.CNullToInt64(dt1.Rows[0]["StoreHouseID"]), WyglConn);
                // A missing storehouse record returns the failure text at once, before any bill is
                // built.
                if (ht == null || ht.Rows.Count == 0) return "生成失败!";
                DataRow row = ht.Rows[0];

                outStock.CompanyId = PublicFuction.CNullToStr(row["DepartmentID"]);
                outStock.HouseId = PublicFuction.CNullToStr(row["HouseId"]);
                // Unlike FinishInventory, this bill records the storehouse manager and contact
                // from the storehouse row.
                outStock.StockManager = PublicFuction.CNullToStr(row["SHManageUserName"]);
                outStock.StockManagerUserID = PublicFuction.CNullToStr(row["SHManageUserID"]);
                outStock.StockManagerContact = PublicFuction.CNullToStr(row["Contacts"]);
                outStock.InOutStockDate = DateTime.Now.ToString("yyyy-MM-dd");
                outStock.IsContainFixedAsset = 0;
                // The applicant is the current SystemUsers session user, not the drafter from the
                // approval record.
                outStock.ApplyUserAccount = SystemUsers.Account;
                outStock.ApplyUserName = SystemUsers.UserName;
                outStock.ApplyDeptId = SystemUsers.DepartmentID.ToString();
                outStock.BusType = "9209";//9209 盘亏出库
                outStock.StoreHouseId = PublicFuction.CNullToInt64(dt1.Rows[0]["StoreHouseID"]);
                outStock.HouseType = 1;//资产仓库
                outStock.InventoryPlanDetailId = PlanDetailID;

                //出库单子表内容
                var dlist = new System.Collections.Generic.List<WyglClass.StoreHouseNew.Entity.AssetInOutStockBillDetailE>();
                WyglClass.StoreHouseNew.Entity.AssetInOutStockBillDetailE ndetail;

                // Loss rows use plain column names (MaterialID, AssetClass, StockPrice), keep
                // their source row ID in FromDetailID and carry their PicFileID over.
                foreach (DataRow row1 in dt1.Rows)
                {
                    ndetail = new WyglClass.StoreHouseNew.Entity.AssetInOutStockBillDetailE();
                    ndetail.MaterialID = PublicFuction.CNullToInt64(row1["MaterialID"]);
                    ndetail.MaterialCode = PublicFuction.CNullToStr(row1["MaterialCode"]);
                    ndetail.AssetClass = PublicFuction.CNullToInt(row1["AssetClass"]);
                    ndetail.NCCode = PublicFuction.CNullToStr(row1["NCCode"]);
                    ndetail.AssetCode = PublicFuction.CNullToStr(row1["AssetCode"]);
                    ndetail.Brand = PublicFuction.CNullToStr(row1["Brand"]);
                    ndetail.Spec = PublicFuction.CNullToStr(row1["Spec"]);
                    ndetail.Model = PublicFuction.CNullToStr(row1["Model"]);
                    ndetail.Unit = PublicFuction.CNullToStr(row1["MinUnitName"]);
                    ndetail.Amount = PublicFuction.CNullToDec(row1["AdjustAmount"]);
                    ndetail.Price = PublicFuction.CNullToDec(row1["StockPrice"]);
                    // Amount keeps the sign of AdjustAmount, while MinUnitAmount and TotalMoney
                    // use its absolute value. For example, -2 at 10.00 gives Amount -2,
                    // MinUnitAmount 2 and TotalMoney 20.00.
                    ndetail.MinUnitAmount = Math.Abs(PublicFuction.CNullToDec(row1["AdjustAmount"]));
                    ndetail.StockPrice = PublicFuction.CNullToDec(row1["StockPrice"]);
                    ndetail.UnitConvertRate = 0;
                    ndetail.TotalMoney = Math.Abs(PublicFuction.CNullToDec(row1["AdjustAmount"])) * PublicFuction.CNullToDec(row1["StockPrice"]);
                    ndetail.Invoice = PublicFuction.CNullToStr(row1["Invoice"]);
                    ndetail.Warranty = PublicFuction.CNullToStr(row1["Warranty"]);
                    ndetail.WarrantyPeriod = PublicFuction.CNullToStr(row1["WarrantyPeriod"]);
                    ndetail.ProductionDate = PublicFuction.CNullToStr(row1["ProductionDate"]);
                    ndetail.PicFileID = PublicFuction.CNullToInt64(row1["PicFileID"]);
                    ndetail.Remark = PublicFuction.CNullToStr(row1["IRemark"]);
                    ndetail.FromDetailID = PublicFuction.CNullToInt64(row1["ID"]);
                    if (ndetail.AssetClass == 3) outStock.IsContainFixedAsset = 1;

                    dlist.Add(ndetail);
                }
                rc = new WyglClass.StoreHouseNew.InOutStock().AddBillOutStock(outStock, dlist, ref CKBillNo, WyglConn);

                // AddBillOutStock fills CKBillNo through the ref parameter; the bill number is
                // returned only when the code is positive.
                if (rc.Code > 0)
                {
                    rc.Summary = CKBillNo;
                }
                else
                {
                    CKBillNo = "生成失败!";
                }
            }
            else
            {
                rc.Code = -100;
                rc.Summary = "无盘亏资产,无需生成盘亏出库单";
            }

            return CKBillNo;

        }
    }
}
