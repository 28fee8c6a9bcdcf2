using System;
using System.Collections.Generic;
using System.Linq;
using PrideNex.Process.StoreHouse;
using WyglClass.StoreHouseNew.Entity;
using Xunit;

namespace PrideNex.Tests
{
    /// <summary>
    /// 物业管理（WyglClass）的流程：ESB 回调经 TSBPMHandlerFactory.DoActive，表单数据/蓝凌版本经 TSBPMHandler 的成员，
    /// BPM 流程经 BPM 服务（Bpm.Fire）；检查写入数据库替身日志的命令
    /// </summary>
    public class WyglTests
    {
        public WyglTests()
        {
            Db.Reset();
        }

        #region ESB（TS_WF_Business2BPM 按类名登记）

        /// <summary>
        /// 发一个 ESB 请求（单据 B1，流程实例 5001），各请求都对种子中的单据（同意、驳回、退回是各自的结果），应答须为处理成功，返回本次写入的日志
        /// </summary>
        private static string Esb(string action, string btid, string result = "", string eAction = "")
        {
            Db.Rewind();
            string json = "{\"I_REQUEST\":{\"REQ_BASEINFO\":{\"REQ_TRACE_ID\":\"T1\",\"REQ_BSN_ID\":\"BSN1\",\"BIZTRANSACTIONID\":\"BIZ1\"},\"MESSAGE\":{\"REQ_ITEM\":{"
                + "\"strBTID\":\"" + btid + "\",\"strBOID\":\"B1\",\"bSuccess\":\"1\",\"iProcInstID\":\"5001\",\"procURL\":\"http://127.0.0.1/bpm/task?pid=5001\",\"strMessage\":\"\","
                + "\"strComment\":\"同意\",\"dtTime\":\"2026-12-10 10:00:00\",\"eProcessInstanceResult\":\"" + result + "\",\"strStepName\":\"审批\",\"strApproverId\":\"admin\",\"eAction\":\"" + eAction + "\"}}}}";
            int from = Db.Journal().Length;
            string rsp = new TSBPMHandlerFactory().DoActive(action, json);
            Assert.Contains("\"RSP_STATUS_CODE\": \"S000\"", rsp);
            Assert.Contains("\"RSP_REQ_TRACEID\": \"T1\"", rsp);
            return Db.Journal().Substring(from);
        }

        private static string Create(string btid) { return Esb("createresult", btid); }
        private static string Approve(string btid) { return Esb("approveclose", btid, "1"); }
        private static string Reject(string btid) { return Esb("approveclose", btid, "0"); }
        private static string SendBack(string btid) { return Esb("rework", btid, "", "2"); }

        /// <summary>日志中含 sql 的那一行</summary>
        private static string Line(string journal, string sql)
        {
            string line = journal.Split('\n').FirstOrDefault(l => l.Contains(sql));
            Assert.True(line != null, sql + " 不在日志中：\n" + journal);
            return line;
        }

        [Fact]
        public void EsbUnknownProcessIsRefused()
        {
            string rsp = new TSBPMHandlerFactory().DoActive("createresult", "{\"I_REQUEST\":{\"REQ_BASEINFO\":{\"REQ_TRACE_ID\":\"T9\"},\"MESSAGE\":{\"REQ_ITEM\":{\"strBTID\":\"没有的流程\"}}}}");
            Assert.Contains("\"RSP_STATUS_CODE\": \"E0M1\"", rsp);
            Assert.Contains("ERP系统中未匹配到该流程", rsp);
        }

        [Fact]
        public void RCOutStoreHouseBill()
        {
            Db.Add("SH_StoreHouseBill", new { ID = 11, BillNo = "B1", IsCheck = 0, TaskCheckStatus = 0, StoreHouseID = 3, ProcInstID = "5001" });
            Db.Add("Sh_StoreHouseBillDetail", new { ID = 21, StoreHouseBillID = 11, BillNo = "B1", IsCheck = 0, StoreHouseID = 3, MaterialID = 7, Amount = 2, BatchNo = "P1" });
            Assert.Contains("@ProcInstID=5001; @ProcInstUrl=http://127.0.0.1/bpm/task?pid=5001&key=1548308; @BOID=B1", Line(Create("RCOutStoreHouseBill"), "SET ProcInstID=@ProcInstID,ProcInstUrl=@ProcInstUrl,TaskCheckStatus=1"));
            string approve = Approve("RCOutStoreHouseBill");
            Assert.Contains("@ID=11", Line(approve, "UPDATE SH_StoreHouseBill SET IsCheck=1,TaskCheckStatus=2"));
            Line(approve, "m.Amount=m.Amount-d.Amount,m.FreezeAmount=m.FreezeAmount-d.Amount");
            string reject = Line(Reject("RCOutStoreHouseBill"), "SET TaskCheckStatus=@TaskCheckStatus,CheckDate=GetDate(),IsCheck=1");
            Assert.Contains("FreezeAmount=FreezeAmount-@Amount0", reject);
            Assert.Contains("@TaskCheckStatus=3; @BOID=B1; @ProcInstID=5001; @Amount0=2; @MaterialID0=7; @StoreHouseID0=3; @BatchNo0=P1", reject);
            Assert.Contains("@TaskCheckStatus=4", Line(SendBack("RCOutStoreHouseBill"), "UPDATE SH_StoreHouseBill SET TaskCheckStatus=@TaskCheckStatus WHERE"));
        }

        [Fact]
        public void RCOutStoreHouseBillCheckedIsNotApprovedAgain()
        {
            Db.Add("SH_StoreHouseBill", new { ID = 11, BillNo = "B1", IsCheck = 1 });
            string rsp = new TSBPMHandlerFactory().DoActive("approveclose", "{\"I_REQUEST\":{\"REQ_BASEINFO\":{},\"MESSAGE\":{\"REQ_ITEM\":{\"strBTID\":\"RCOutStoreHouseBill\",\"strBOID\":\"B1\",\"eProcessInstanceResult\":\"1\"}}}}");
            Assert.Contains("\"RESULT\": 1", rsp);
            Assert.DoesNotContain("UPDATE", Db.Journal());
        }

        [Fact]
        public void RCMoveStoreHouseBill()
        {
            Db.Add("SH_StoreHouseBill", new { ID = 12, BillNo = "B1", IsCheck = 0, TaskCheckStatus = 4, StoreHouseID = 3, InStoreHouseID = 4 });
            Line(Create("RCMoveStoreHouseBill"), "SET ProcInstID=@ProcInstID,ProcInstUrl=@ProcInstUrl,TaskCheckStatus=1");
            string approve = Approve("RCMoveStoreHouseBill");
            Assert.Contains("@ID=12", Line(approve, "UPDATE SH_StoreHouseBill SET IsCheck=1,TaskCheckStatus=2"));
            Line(approve, "SELECT d.MaterialID,b.InStoreHouseID,d.BatchNo");
            Assert.Contains("@TaskCheckStatus=3", Line(Reject("RCMoveStoreHouseBill"), "SET TaskCheckStatus=@TaskCheckStatus,CheckDate=@CheckDate,IsCheck=1"));
            Assert.Contains("@TaskCheckStatus=4", Line(SendBack("RCMoveStoreHouseBill"), "UPDATE SH_StoreHouseBill SET TaskCheckStatus=@TaskCheckStatus WHERE"));
        }

        [Fact]
        public void RCInStoreHouseBill()
        {
            Db.Add("SH_StoreHouseBill", new { ID = 13, BillNo = "B1", IsCheck = 0, TaskCheckStatus = 0 });
            Line(Create("RCInStoreHouseBill"), "SET ProcInstID=@ProcInstID,ProcInstUrl=@ProcInstUrl,TaskCheckStatus=1");
            string approve = Approve("RCInStoreHouseBill");
            Assert.Contains("@ID=13", Line(approve, "UPDATE SH_StoreHouseBill SET IsCheck=1,TaskCheckStatus=2"));
            Line(approve, "INSERT INTO SH_MaterialBalance(");
            Assert.Contains("@TaskCheckStatus=3", Line(Reject("RCInStoreHouseBill"), "SET TaskCheckStatus=@TaskCheckStatus,CheckDate=@CheckDate,IsCheck=1"));
            Assert.Contains("@TaskCheckStatus=4", Line(SendBack("RCInStoreHouseBill"), "UPDATE SH_StoreHouseBill SET TaskCheckStatus=@TaskCheckStatus WHERE"));
        }

        [Fact]
        public void RCMaterialApplyBill()
        {
            Db.Add("SH_StoreHouseBill", new { ID = 14, BillNo = "B1", IsCheck = 0, TaskCheckStatus = 0 });
            Line(Create("RCMaterialApplyBill"), "SET ProcInstID=@ProcInstID,ProcInstUrl=@ProcInstUrl,TaskCheckStatus=1");
            Assert.Contains("@TaskCheckStatus=2", Line(Approve("RCMaterialApplyBill"), "SET TaskCheckStatus=@TaskCheckStatus,CheckDate=@CheckDate,IsCheck=1"));
            Assert.Contains("@TaskCheckStatus=3", Line(Reject("RCMaterialApplyBill"), "SET TaskCheckStatus=@TaskCheckStatus,CheckDate=@CheckDate,IsCheck=1"));
            Assert.Contains("@TaskCheckStatus=4", Line(SendBack("RCMaterialApplyBill"), "UPDATE SH_StoreHouseBill SET TaskCheckStatus=@TaskCheckStatus WHERE"));
        }

        [Fact]
        public void RCMaterialApplyBuyBill()
        {
            Line(Create("RCMaterialApplyBuyBill"), "UPDATE SH_MaterialApplyBuyBill SET ProcInstID=@ProcInstID,ProcInstUrl=@ProcInstUrl,ApproveResult=2");
            Assert.Contains("@ApproveResult=1; @CanApplyIn=1", Line(Approve("RCMaterialApplyBuyBill"), "UPDATE SH_MaterialApplyBuyBill SET ApproveResult=@ApproveResult,ApproveDate=@ApproveDate,CheckDate=@CheckDate,CanApplyIn=@CanApplyIn,IsCheck=1"));
            Assert.Contains("@ApproveResult=0; @CanApplyIn=0", Line(Reject("RCMaterialApplyBuyBill"), "CanApplyIn=@CanApplyIn,IsCheck=1"));
            Assert.Contains("@ApproveResult=3", Line(SendBack("RCMaterialApplyBuyBill"), "UPDATE SH_MaterialApplyBuyBill SET ApproveResult=@ApproveResult,ApproveDate=@ApproveDate WHERE"));
        }

        [Fact]
        public void RCMaterialBuyBill()
        {
            Line(Create("RCMaterialBuyBill"), "UPDATE SH_MaterialBuyBill SET ProcInstID=@ProcInstID,ProcInstUrl=@ProcInstUrl,BillState=0,ApproveResult=6");
            Assert.Contains("@ApproveResult=1", Line(Approve("RCMaterialBuyBill"), "UPDATE SH_MaterialBuyBill SET ApproveResult=@ApproveResult,ApproveDate=@ApproveDate,BillState=1,IsCheck=1"));
            Assert.Contains("@ApproveResult=2", Line(Reject("RCMaterialBuyBill"), "BillState=1,IsCheck=1"));
            Assert.Contains("@ApproveResult=4", Line(SendBack("RCMaterialBuyBill"), "UPDATE SH_MaterialBuyBill SET ApproveResult=@ApproveResult WHERE"));
        }

        [Fact]
        public void RCMaterialBuyBillChange()
        {
            Line(Create("RCMaterialBuyBillChange"), "UPDATE SH_MaterialBuyBillChange SET ProcInstID=@ProcInstID,ProcInstUrl=@ProcInstUrl,TaskCheckStatus=2");
            string approve = Line(Approve("RCMaterialBuyBillChange"), "SET TaskCheckStatus=@TaskCheckStatus,CheckDate=@CheckDate,keylock=keylock+1");
            Assert.Contains("UPDATE SH_MaterialBuyBill SET BuyPrice =b.BuyTotalMoney,BuyCount=b.BuyMount", approve);
            Assert.Contains("@TaskCheckStatus=1", approve);
            Assert.Contains("@TaskCheckStatus=0", Line(Reject("RCMaterialBuyBillChange"), "SET TaskCheckStatus=@TaskCheckStatus,CheckDate=@CheckDate,keylock=keylock+1"));
            Assert.Contains("@TaskCheckStatus=3", Line(SendBack("RCMaterialBuyBillChange"), "SET TaskCheckStatus=@TaskCheckStatus,keylock=keylock+1 WHERE"));
        }

        [Fact]
        public void RCAssetsAllocationBPM()
        {
            Assert.Contains("@BOID=B1", Line(Create("RCAssetsAllocationBPM"), "update SH_AssetsAllocation set CheckStatus=1,ProcInstID=@ProcInstID,ProcInstUrl=@ProcInstUrl where AllocationNo=@BOID"));
            string approve = Approve("RCAssetsAllocationBPM");
            Assert.Contains("@ProcInstID=5001", Line(approve, "Proc: SH_AssetsApply_BPMSuccess"));
            Assert.Contains("@ProcInstID=5001", Line(approve, "Proc: SH_AssetsAllocation_BPMSuccess"));
            Assert.Contains("@CheckStatus=7", Line(Reject("RCAssetsAllocationBPM"), "update SH_AssetsAllocation set CheckStatus=@CheckStatus where ProcInstID=@iProcInstID"));
            Assert.Contains("@CheckStatus=2; @BpmBackStatus=2; @iProcInstID=5001", Line(SendBack("RCAssetsAllocationBPM"), "update SH_AssetsAllocation set CheckStatus=@CheckStatus"));
        }

        [Fact]
        public void RCAssetsApplyBPM()
        {
            // 单据 B1 已由 createresult 记下流程实例 5001，另一张单据是别的流程实例
            Db.Add("SH_AssetsApplyUse", new { ID = 91, ApplyUseNo = "B1", ProcInstID = "5001", CheckStatus = 6 });
            Db.Add("SH_AssetsApplyUse", new { ID = 92, ApplyUseNo = "B2", ProcInstID = "5002", CheckStatus = 6 });
            Assert.Contains("Write: UPDATE SH_AssetsApplyUse (1) | @CheckStatus=6; @ProcInstID=5001", Create("RCAssetsApplyBPM"));
            Assert.Contains("@ProcInstID=5001", Line(Approve("RCAssetsApplyBPM"), "Proc: SH_AssetsApply_BPMSuccess"));
            Assert.Contains("Write: UPDATE SH_AssetsApplyUse (1) | @CheckStatus=7;", Reject("RCAssetsApplyBPM"));
            string back = SendBack("RCAssetsApplyBPM");
            Assert.Contains("@CheckStatus=2; @BpmBackStatus=2; @iProcInstID=5001", Line(back, "update SH_AssetsApplyUse set CheckStatus=@CheckStatus"));
            Assert.Contains("Write: UPDATE SH_AssetsApplyUse (1) | @CheckStatus=2; @BpmBackStatus=2", back);
        }

        [Fact]
        public void RCAssetsManagementApplyBPM()
        {
            Line(Create("RCAssetsManagementApplyBPM"), "update SH_AssetsManagementApply set CheckStatus=1,ProcInstID=@ProcInstID,ProcInstUrl=@ProcInstUrl where ManagementApplyNo=@BOID");
            Assert.Contains("@ProcInstID=5001", Line(Approve("RCAssetsManagementApplyBPM"), "Proc: SH_AssetsManagementApply_BPMSuccess"));
            string reject = Line(Reject("RCAssetsManagementApplyBPM"), "update SH_AssetsManagementApply set CheckStatus=@CheckStatus");
            Assert.Contains("@CheckStatus=5", reject);
            Assert.Contains("SET AssetsStatus =b.OldAssetsStatus", reject);
            Assert.Contains("@CheckStatus=2; @BpmBackStatus=2; @iProcInstID=5001", Line(SendBack("RCAssetsManagementApplyBPM"), "update SH_AssetsManagementApply set CheckStatus=@CheckStatus"));
        }

        [Fact]
        public void RCAssetsManagementComplateBPM()
        {
            Line(Create("RCAssetsManagementComplateBPM"), "update SH_AssetsManagementComplate set CheckStatus=1,ProcInstID=@ProcInstID,ProcInstUrl=@ProcInstUrl where ManagementComplateNo=@BOID");
            Assert.Contains("@ProcInstID=5001", Line(Approve("RCAssetsManagementComplateBPM"), "Proc: SH_AssetsManagementComplate_BPMSuccess"));
            string reject = Line(Reject("RCAssetsManagementComplateBPM"), "update SH_AssetsManagementComplate set CheckStatus=@CheckStatus");
            Assert.Contains("@CheckStatus=5", reject);
            Assert.Contains("ManagementStatus=0", reject);
            Assert.Contains("@CheckStatus=2; @BpmBackStatus=2; @iProcInstID=5001", Line(SendBack("RCAssetsManagementComplateBPM"), "update SH_AssetsManagementComplate set CheckStatus=@CheckStatus"));
        }

        #endregion

        #region 表单数据（XmlData）与蓝凌（LL/RK）版本：经 TSBPMHandlerFactory（Incident 为 iProcInstID 5001）；带表单数据、NC 明细或分区库连接的成员（ESB 不带）直接调用

        private const string Xml = "<NewDataSet><Proc_HD_StoreHouseBill_DT><DetailID>41</DetailID><NCCode>NC-1</NCCode></Proc_HD_StoreHouseBill_DT></NewDataSet>";

        private static List<RKNCAndPriceE> NC()
        {
            return new List<RKNCAndPriceE> { new RKNCAndPriceE { DetailID = 41, NCCode = "NC-1", Price = 12.5m } };
        }

        /// <summary>调用一个成员（对种子中的单据），返回本次写入的日志</summary>
        private static string Run(Func<bool> member)
        {
            Db.Rewind();
            int from = Db.Journal().Length;
            Assert.True(member());
            return Db.Journal().Substring(from);
        }

        /// <summary>审批中（CheckStatus=2）的资产出入库单（外部流程实例 5001）</summary>
        private static void InOutBill(string busType)
        {
            Db.Add("SH_AssetInOutStockBill", new { ID = 40, BillNo = "ZC1", BusType = busType, CheckStatus = 2, BPMIncident = "5001", LanLingBPMIncident = "5001", StoreHouseId = 3, CreateUserID = 8 });
        }

        [Fact]
        public void ApplyBuyBillProcess()
        {
            Db.Add("SH_AssetBuyBill", new { ID = 31, BPMIncident = "5001", IsBidding = 1 });
            string approve = Approve("ApplyBuyBillProcess");
            Assert.Contains("@CheckStatus=1; @Incident=5001", Line(approve, "update SH_AssetBuyBill set CheckStatus=@CheckStatus where BPMIncident=@Incident"));
            Assert.Contains("@BuyBillID=31", Line(approve, "Proc: SH_BiddingPurchase_Push"));
            Assert.Contains("@CheckStatus=3", SendBack("ApplyBuyBillProcess"));
            Assert.Contains("@CheckStatus=4", Reject("ApplyBuyBillProcess"));
        }

        [Fact]
        public void ApplyOutProcess()
        {
            InOutBill("9201");
            string approve = Line(Approve("ApplyOutProcess"), "b.BPMIncident=@Incident AND b.BusType IN (9201,9202,9203,9204,9205,9206,9207,9208,9209,9210,9211)");
            Assert.Contains("m.Amount=m.Amount-d.MinUnitAmount,m.FreezeAmount=m.FreezeAmount-d.MinUnitAmount", approve);
            Assert.Contains("@CheckStatus=1; @Incident=5001", approve);
            Assert.DoesNotContain("SH_MaterialBalance", Line(SendBack("ApplyOutProcess"), "@CheckStatus=3"));
            Assert.Contains("SET m.FreezeAmount=m.FreezeAmount-d.MinUnitAmount", Line(Reject("ApplyOutProcess"), "@CheckStatus=4"));
        }

        [Fact]
        public void ApplyOutProcessRefusesBillNotInApproval()
        {
            Db.Add("SH_AssetInOutStockBill", new { ID = 40, BusType = "9201", CheckStatus = 1, BPMIncident = "5001" });
            string rsp = new TSBPMHandlerFactory().DoActive("approveclose", "{\"I_REQUEST\":{\"REQ_BASEINFO\":{},\"MESSAGE\":{\"REQ_ITEM\":{\"strBTID\":\"ApplyOutProcess\",\"iProcInstID\":\"5001\",\"eProcessInstanceResult\":\"1\"}}}}");
            Assert.Contains("\"RSP_STATUS_CODE\": \"E0M1\"", rsp);
            Assert.Contains("单据不在审批中", rsp);
            Assert.DoesNotContain("UPDATE", Db.Journal());
        }

        [Fact]
        public void AssetBFProcess()
        {
            InOutBill("9401");
            string approve = Line(Approve("AssetBFProcess"), "b.BusType IN (9401)");
            Assert.Contains("SET m.AssetStatus=@AssetStatus", approve);
            Assert.Contains("@AssetStatus=4", approve);
            Assert.Contains("@CheckStatus=3", SendBack("AssetBFProcess"));
            Assert.Contains("@CheckStatus=4", Reject("AssetBFProcess"));
        }

        [Fact]
        public void AssetDBProcess()
        {
            InOutBill("9301");
            Assert.Contains("SET m.StoreHouseID=b.InStoreHouseId", Line(Approve("AssetDBProcess"), "b.BusType IN (9301,9302)"));
            Assert.Contains("@CheckStatus=3", Line(SendBack("AssetDBProcess"), "b.BusType IN (9301,9302)"));
            Assert.Contains("@CheckStatus=4", Line(Reject("AssetDBProcess"), "b.BusType IN (9301,9302)"));
        }

        [Fact]
        public void BFCLProcess()
        {
            InOutBill("9601");
            Assert.Contains("m.Amount=m.Amount-d.MinUnitAmount", Line(Approve("BFCLProcess"), "b.BusType IN (9601)"));
            Assert.Contains("@CheckStatus=3", SendBack("BFCLProcess"));
            Assert.Contains("@CheckStatus=4", Reject("BFCLProcess"));
        }

        [Fact]
        public void BuyInStockProcess()
        {
            InOutBill("9001");
            var h = new BuyInStockProcess { Incident = "5001" };
            string approve = Line(Run(() => h.Approved(Xml)), "update SH_AssetInOutStockBill set CheckStatus=@CheckStatus where BPMIncident=@Incident AND BusType ='9001'");
            Assert.Contains("update SH_AssetInOutStockBillDetail set NCCode=@NCCode0 where ID=41", approve);
            Assert.Contains("insert into SH_MaterialBalance(", approve);
            Assert.Contains("@NCCode0=NC-1; @CheckStatus=1; @Incident=5001", approve);
            Assert.Contains("@CheckStatus=3", Run(() => h.Back("")));
            Assert.Contains("SET A.InStockAmount=A.InStockAmount-B.Amount", Line(Run(() => h.Reject("")), "@CheckStatus=4"));
        }

        [Fact]
        public void UnBuyRKProcess()
        {
            var h = new UnBuyRKProcess { Incident = "5001" };
            string approve = Line(Run(() => h.Approved(Xml)), "update SH_AssetInOutStockBill set CheckStatus=@CheckStatus where BPMIncident=@Incident AND BusType in (9101");
            Assert.Contains("update SH_AssetInOutStockBillDetail set NCCode='NC-1' where ID=41", approve);
            Assert.Contains("insert into SH_MaterialBalance(", approve);
            Assert.Contains("@CheckStatus=3", Run(() => h.Back("")));
            Assert.Contains("@CheckStatus=4", Run(() => h.Reject("")));
        }

        [Fact]
        public void LanLingApplyBuyBillProcess()
        {
            Db.Add("SH_AssetBuyBill", new { ID = 32, LanLingBPMIncident = "5001", IsBidding = 0 });
            string approve = Approve("LanLingApplyBuyBillProcess");
            Assert.Contains("@CheckStatus=1; @Incident=5001", Line(approve, "update SH_AssetBuyBill set CheckStatus=@CheckStatus where LanLingBPMIncident=@Incident"));
            Assert.Contains("@BuyBillID=32", Line(approve, "SELECT IsBidding FROM SH_AssetBuyBill"));
            Assert.DoesNotContain("Proc:", approve);
            Assert.Contains("@CheckStatus=3", SendBack("LanLingApplyBuyBillProcess"));
            Assert.Contains("@CheckStatus=4", Reject("LanLingApplyBuyBillProcess"));
        }

        [Fact]
        public void ThirdApplyOutProcess()
        {
            InOutBill("9201");
            Assert.Contains("m.Amount=m.Amount-d.MinUnitAmount", Line(Approve("ThirdApplyOutProcess"), "b.LanLingBPMIncident=@Incident AND b.BusType IN (9201"));
            Assert.Contains("@CheckStatus=3", SendBack("ThirdApplyOutProcess"));
            Assert.Contains("SET m.FreezeAmount=m.FreezeAmount-d.MinUnitAmount", Line(Reject("ThirdApplyOutProcess"), "@CheckStatus=4"));
        }

        [Fact]
        public void ThirdAssetDBProcessOnPartitionDb()
        {
            InOutBill("9302");
            var h = new ThirdAssetDBProcess { Incident = "5001", WyglConn = new System.Data.SqlClient.SqlConnection(COSystemLib.Base.PublicFuction.Decrypt(System.Configuration.ConfigurationManager.AppSettings["ConnectionString"])) };
            Assert.Contains("SET m.StoreHouseID=b.InStoreHouseId", Line(Run(() => h.LLApproved("", null)), "b.LanLingBPMIncident=@Incident AND b.BusType IN (9301,9302)"));
            Assert.Contains("@CheckStatus=3", Run(() => h.LLBack("", null)));
            Assert.Contains("@CheckStatus=4", Run(() => h.LLReject("", null)));
        }

        [Fact]
        public void ThirdBFCLProcess()
        {
            var h = new ThirdBFCLProcess { Incident = "5001" };
            string approve = Run(() => h.LLApproved("", NC()));
            Assert.Contains("@NCCode=NC-1; @Price=12.5; @ID=41", Line(approve, "UPDATE SH_AssetInOutStockBillDetail SET NCCode=@NCCode,Price=@Price,TotalMoney=Amount*@Price WHERE ID=@ID"));
            Assert.Contains("m.Amount=m.Amount-d.MinUnitAmount", Line(approve, "b.LanLingBPMIncident=@Incident AND b.BusType IN (9601)"));
            Assert.Contains("@CheckStatus=3", Run(() => h.LLBack("", null)));
            Assert.Contains("@CheckStatus=4", Run(() => h.LLReject("", null)));
        }

        [Fact]
        public void ThirdInventoryProcess()
        {
            Assert.Contains("@TaskStatus=4; @Incident=5001", Line(Approve("ThirdInventoryProcess"), "UPDATE SH_AssetInventoryPlanDetail SET TaskStatus=@TaskStatus WHERE LanLingBPMIncident=@Incident"));
            Assert.Contains("@TaskStatus=5", SendBack("ThirdInventoryProcess"));
            Assert.Contains("@TaskStatus=6", Reject("ThirdInventoryProcess"));
        }

        /// <summary>退回、拒绝；入库通过（DECLARE @BillID ... 读出单据明细后重写）见 SqlBatchTests</summary>
        [Fact]
        public void ThirdBuyInStockProcess()
        {
            var h = new ThirdBuyInStockProcess { Incident = "5001" };
            string back = Run(() => h.RKBack("", NC()));
            Assert.Contains("@NCCode=NC-1; @Price=12.5; @ID=41", Line(back, "UPDATE SH_AssetInOutStockBillDetail SET NCCode=@NCCode,Price=@Price"));
            Assert.Contains("@CheckStatus=3; @Incident=5001", Line(back, "update SH_AssetInOutStockBill set CheckStatus=@CheckStatus where LanLingBPMIncident=@Incident AND BusType ='9001'"));
            Assert.Contains("SET InStockAmount=InStockAmount-B.Amount", Line(Run(() => h.LLReject("", null)), "@CheckStatus=4"));
        }

        /// <summary>同上</summary>
        [Fact]
        public void UnBuyRKProcessChangesNoBillOfAnotherIncident()
        {
            // 种子的单据没有 BPMIncident 列（即为 NULL）：没有单据属于流程实例 5001
            Db.Add("SH_AssetInOutStockBill", new { ID = 81, BusType = 9101, CheckStatus = 2 });
            Db.Add("SH_AssetInOutStockBill", new { ID = 82, BusType = 9101, CheckStatus = 2 });
            Assert.Contains("Write: UPDATE SH_AssetInOutStockBill (0)", Approve("UnBuyRKProcess"));
        }

        [Fact]
        public void ThirdUnBuyRKProcess()
        {
            var h = new ThirdUnBuyRKProcess { Incident = "5001" };
            Assert.Contains("update SH_AssetInOutStockBillDetail set NCCode='NC-1' where ID=41", Line(Run(() => h.LLBack(Xml, null)), "@CheckStatus=3"));
            Assert.Contains("@CheckStatus=4; @Incident=5001", Line(Run(() => h.LLReject("", null)), "where LanLingBPMIncident=@Incident AND BusType in (9101"));
        }

        #endregion

        #region BPM 服务（Bpm.Fire），处理类按 "Wygl.类名" 登记

        /// <summary>
        /// 触发处理类的事件，结果须为成功（"" / true / RCode 0000），返回本次写入的日志
        /// </summary>
        private static string Fire(string cls, string eventName, int taskId, int stepId, string body, params string[] args)
        {
            string name = "Wygl." + cls.Substring(cls.LastIndexOf('.') + 1);
            Db.Add("WF_Business2BPM", new { ID = 9900, BPMName = name, DllName = "PrideNex", FullClassName = cls, Status = 0 });
            int from = Db.Journal().Length;
            var r = Bpm.Fire(eventName, name, taskId, stepId, body, args);
            Bpm.Ok(r);
            if (r["RCode"] != null) Assert.Contains((string)r["RCode"], new[] { "0000", "" });
            else if (r["result"].Type == Newtonsoft.Json.Linq.JTokenType.String) Assert.Equal("", (string)r["result"]);
            return Db.Journal().Substring(from);
        }

        private static string Json(int taskId, object recordId)
        {
            return "{\"taskid\":\"" + taskId + "\",\"stepid\":\"5\",\"StepID\":\"5\",\"BPM_标准_物料申购审核\":{\"RecordID\":\"" + recordId + "\"}}";
        }

        [Fact]
        public void OutStoreHouseBillApproved()
        {
            Db.Add("SH_StoreHouseBill", new { ID = 51, TaskID = 301, IsCheck = 0 });
            string j = Fire("PrideNex.Process.OutStoreHouseBill", "Approved", 301, 0, "");
            Assert.Contains("@ID=51; @UserID=" + Bpm.UserID + "; @CheckUserID=" + Bpm.UserID, Line(j, "UPDATE SH_StoreHouseBill SET IsCheck=1,TaskCheckStatus=2"));
            Assert.Contains("m.Amount=m.Amount-d.Amount,m.FreezeAmount=m.FreezeAmount-d.Amount", j);
        }

        [Fact]
        public void InStoreHouseBillApproved()
        {
            Db.Add("SH_StoreHouseBill", new { ID = 52, TaskID = 302, IsCheck = 0 });
            string j = Line(Fire("PrideNex.Process.InStoreHouseBill", "Approved", 302, 0, ""), "UPDATE SH_StoreHouseBill SET IsCheck=1,TaskCheckStatus=2");
            Assert.Contains("INSERT INTO SH_MaterialBalance(", j);
            Assert.Contains("@ID=52", j);
        }

        [Fact]
        public void MoveStoreHouseBillApprovedAndRejected()
        {
            // select RecordID ... 按位置读：种子中 RecordID 不在第一列
            Db.Add("BPM_调拨单审批流程", new { TaskID = 302, Title = "别的调拨", RecordID = 52 });
            Db.Add("BPM_调拨单审批流程", new { TaskID = 303, Title = "调拨", RecordID = 53 });
            Db.Add("SH_StoreHouseBill", new { ID = 53, TaskID = 303, IsCheck = 0 });
            string approve = Line(Fire("PrideNex.Process.MoveStoreHouseBill", "Approved", 303, 0, ""), "UPDATE SH_StoreHouseBill SET IsCheck=1,TaskCheckStatus=2");
            Assert.Contains("SELECT d.MaterialID,b.InStoreHouseID", approve);
            Assert.Contains("@ID=53", approve);
            Assert.Contains("@ID=53", Line(Fire("PrideNex.Process.MoveStoreHouseBill", "Reject", 303, 0, "", "fromBPM=true"), "UPDATE SH_StoreHouseBill SET IsCheck=3,TaskCheckStatus=3"));
        }

        [Fact]
        public void MoveStoreHouseBillFinishWithoutItsBillFails()
        {
            // 表单的 RecordID 找不到调拨单：审核没有做，不能当作完成
            var r = Bpm.Fire("DoCustomBusiness", "调拨单审批流程", 303, 5, Bpm.Form("BPM_调拨单审批流程", new { RecordID = 53 }), "IsFinished=1");
            Assert.Equal("审核处理失败", (string)r["result"]);
            Db.Add("BPM_调拨单审批流程", new { TaskID = 303, Title = "调拨", RecordID = 53 });
            Assert.Equal("审核处理失败", (string)Bpm.Fire("Approved", "调拨单审批流程", 303, 5, "")["result"]);
        }

        [Fact]
        public void StoreHouse58LossStoreHouseBillApproved()
        {
            Db.Add("SH_StoreHouseBill", new { ID = 54, IsCheck = 0 });
            Assert.Contains("@ID=54", Line(Fire("PrideNex.Process.StoreHouse58.LossStoreHouseBill", "Approved", 304, 5, Json(304, 54)), "UPDATE SH_StoreHouseBill SET IsCheck=1,TaskCheckStatus=2"));
        }

        [Fact]
        public void StoreHouse58MoveStoreHouseBillApproved()
        {
            Db.Add("SH_StoreHouseBill", new { ID = 55, TaskID = 305, IsCheck = 0 });
            string j = Line(Fire("PrideNex.Process.StoreHouse58.MoveStoreHouseBill", "Approved", 305, 5, Json(305, 55)), "UPDATE SH_StoreHouseBill SET IsCheck=1,TaskCheckStatus=2");
            Assert.Contains("SELECT d.MaterialID,b.InStoreHouseID", j);
            Assert.Contains("@ID=55", j);
        }

        [Fact]
        public void StoreHouse58OutStoreHouseBillApproved()
        {
            Db.Add("SH_StoreHouseBill", new { ID = 56, TaskID = 306, IsCheck = 0 });
            Assert.Contains("@ID=56", Line(Fire("PrideNex.Process.StoreHouse58.OutStoreHouseBill", "Approved", 306, 5, Json(306, 56)), "UPDATE SH_StoreHouseBill SET IsCheck=1,TaskCheckStatus=2"));
        }

        [Fact]
        public void AssetManageApplyApprovedAndRejected()
        {
            Db.Add("SH_AssetsManagementApply", new { ID = 57, ProcInstID = 307, CheckStatus = 1 });
            Assert.Contains("@ProcInstID=307", Line(Fire("PrideNex.Process.AssetManageApply", "Approved", 307, 0, ""), "Proc: SH_AssetsManagementApply_BPMSuccess"));
            string reject = Line(Fire("PrideNex.Process.AssetManageApply", "Reject", 307, 0, "", "fromBPM=true"), "UPDATE SH_AssetsManagementApply SET CheckStatus=@CheckStatus WHERE ID=@ID");
            Assert.Contains("SET AssetsStatus=b.OldAssetsStatus", reject);
            Assert.Contains("@CheckStatus=3; @ID=57", reject);
        }

        [Fact]
        public void AssetsAllocationApprovedAndRejected()
        {
            Db.Add("SH_AssetsAllocation", new { ID = 58, ProcInstID = 308, CheckStatus = 1 });
            string approve = Fire("PrideNex.Process.AssetsAllocation", "Approved", 308, 0, "");
            Assert.Contains("@ProcInstID=308", Line(approve, "Proc: SH_AssetsApply_BPMSuccess"));
            Assert.Contains("@ProcInstID=308", Line(approve, "Proc: SH_AssetsAllocation_BPMSuccess"));
            Assert.Contains("@CheckStatus=3; @ID=58", Line(Fire("PrideNex.Process.AssetsAllocation", "Reject", 308, 0, "", "fromBPM=true"), "UPDATE SH_AssetsAllocation SET CheckStatus=@CheckStatus WHERE ID=@ID"));
        }

        [Fact]
        public void CrossGroupMoveProcessFinished()
        {
            string j = Fire("PrideNex.Process.StoreHouse.CrossGroupMoveProcess", "DoCustomBusiness", 309, 0, Bpm.Form("BPM_跨集团调拨出库审批流程", new { billId = 61, DBID = 1 }), "IsFinished=1");
            Assert.Contains("@CheckStatus=2; @TaskID=309; @ID=61", j);
            Line(j, "UPDATE SH_AssetInOutStockBill SET CheckStatus=@CheckStatus,BPMIncident=@TaskID WHERE ID=@ID | @CheckStatus=1; @TaskID=309; @ID=61");
            Assert.Contains("@ID=61", Line(j, "SET m.Amount=m.Amount-d.MinUnitAmount,m.FreezeAmount=m.FreezeAmount-d.MinUnitAmount FROM SH_MaterialBalance m INNER JOIN SH_AssetInOutStockBillDetail d ON m.ID=d.FromDetailID INNER JOIN SH_AssetInOutStockBill b ON d.BillID=b.ID WHERE d.BillID=@ID"));
        }

        [Fact]
        public void CrossGroupMoveProcessRejected()
        {
            // SELECT billId,DBID ... 按位置读：种子中两列不在前面
            Db.Add("BPM_跨集团调拨出库审批流程", new { TaskID = 308, Title = "别的调拨", DBID = 1, billId = 60 });
            Db.Add("BPM_跨集团调拨出库审批流程", new { TaskID = 309, Title = "跨集团调拨", DBID = 1, billId = 61 });
            Assert.Contains("@TaskID=309; @ID=61", Line(Fire("PrideNex.Process.StoreHouse.CrossGroupMoveProcess", "Reject", 309, 0, "", "fromBPM=true"), "UPDATE SH_AssetInOutStockBill SET CheckStatus=@CheckStatus,BPMIncident=@TaskID WHERE ID=@ID"));
        }

        [Fact]
        public void CompensationProcessRejected()
        {
            Db.Add("BPM_赔偿审批流程", new { CompensationID = 62, DBID = 1, TaskID = 310 });
            Assert.Contains("@CheckStatus=4; @TaskID=310; @ID=62", Line(Fire("PrideNex.Process.StoreHouse.CompensationProcess", "Reject", 310, 0, "", "fromBPM=true"), "UPDATE SH_AssetCompensation SET CheckStatus=@CheckStatus,TaskID=@TaskID WHERE ID=@ID"));
        }

        [Fact]
        public void UnBuyInStockProcessStart()
        {
            Db.Add("SH_AssetInOutStockBill", new { ID = 63, BillNo = "ZC2", CheckStatus = 0 });
            string form = Bpm.Form("BPM_资产非购置入库流程", new { BillNo = "ZC2" });
            Assert.Contains("@BPMIncident=311; @BillNo=ZC2", Line(Fire("PrideNex.Process.StoreHouse.UnBuyInStockProcess", "DoCustomBusiness", 311, 0, form, "IsFinished=0"), "update SH_AssetInOutStockBill set BPMIncident=@BPMIncident,CheckStatus=2 where BillNo=@BillNo"));
        }

        [Fact]
        public void UnBuyInStockProcessRefusesBillInApproval()
        {
            Db.Add("SH_AssetInOutStockBill", new { ID = 63, BillNo = "ZC2", CheckStatus = 2 });
            Db.Add("WF_Business2BPM", new { ID = 9900, BPMName = "Wygl.UnBuyInStockProcess", DllName = "PrideNex", FullClassName = "PrideNex.Process.StoreHouse.UnBuyInStockProcess", Status = 0 });
            var r = Bpm.Fire("DoCustomBusiness", "Wygl.UnBuyInStockProcess", 311, 0, Bpm.Form("BPM_资产非购置入库流程", new { BillNo = "ZC2" }), "IsFinished=0");
            Assert.False((bool)r["ok"]);
            Assert.Contains("该单据已提交审核", (string)r["message"]);
            Assert.DoesNotContain("update SH_AssetInOutStockBill", Db.Journal());
        }

        [Fact]
        public void MaterialOutStockProcessFinished()
        {
            Db.Add("SH_AssetInOutStockBill", new { ID = 64, BillNo = "ZC3", CheckStatus = 0, BusType = 9201 });
            Db.Add("SH_AssetInOutStockBillDetail", new { ID = 65, BillID = 64, FromDetailID = 31, MinUnitAmount = 1 });
            Db.Add("SH_MaterialBalance", new { ID = 31, Amount = 5, FreezeAmount = 1, AssetStatus = 0 });
            string j = Fire("PrideNex.Process.StoreHouse.MaterialOutStockProcess", "DoCustomBusiness", 312, 0, Bpm.Form("BPM_资产领用管理流程", new { BillNo = "ZC3" }), "IsFinished=1");
            Line(j, "update SH_AssetInOutStockBill set BPMIncident=@BPMIncident,CheckStatus=2 where BillNo=@BillNo | @BPMIncident=312; @BillNo=ZC3");
            Assert.Contains("@CheckStatus=1; @Incident=312", Line(j, "b.BPMIncident=@Incident AND b.BusType IN (9201,9202,9203,9204,9205,9206,9207,9208)"));
            Assert.Contains("Write: UPDATE SH_MaterialBalance (1)", j);
            // 同一流程的完成回调再来一次，不再扣减库存
            int from = Db.Journal().Length;
            Bpm.Ok(Bpm.Fire("DoCustomBusiness", "Wygl.MaterialOutStockProcess", 312, 3, Bpm.Form("BPM_资产领用管理流程", new { BillNo = "ZC3" }), "IsFinished=1"));
            Assert.Contains("Write: UPDATE SH_MaterialBalance (0)", Db.Journal().Substring(from));
        }

        [Fact]
        public void InventoryProcessApprovedBooksSurplus()
        {
            Db.Add("BPM_盘点审批流程", new { PlanDetailID = 71, DBID = 1, DraftAccount = "zs", DraftPerson = "张三", DraftUserID = 8, TaskID = 313 });
            Db.Add("System_Users", new { UserID = 8, Account = "zs", DepartmentID = 21 });
            Db.Add("SH_AssetInventoryDetail", new { ID = 72, PlanDetailID = 71, StoreHouseID = 3, iMaterialID = 7, iMaterialCode = "M7", iMaterialType = 3, AdjustAmount = 1, AccountPrice = 100, NCCode = "NC7", AssetCode = "A7", Brand = "b", Spec = "s", Model = "m", MinUnitName = "个", Invoice = "", Warranty = "", WarrantyPeriod = "", ProductionDate = "", IRemark = "" });
            Db.Add("SH_StoreHouse", new { ID = 3, DepartmentID = 2, HouseId = 5 });
            Db.Add("SH_AssetInOutStockBill", new { ID = 64, BillNo = "ZC1" });
            string j = Line(Fire("PrideNex.Process.StoreHouse.InventoryProcess", "Approved", 313, 0, ""), "INSERT INTO SH_AssetInOutStockBill(");
            // 盘盈单的标识 65 写进明细，在库台账按明细（ID 1）加一行
            Db.Journaled("Write: INSERT SH_AssetInOutStockBillDetail (1) | @BillID=65;*@ID=1");
            Db.Journaled("Write: INSERT SH_MaterialBalance (1) | @MaterialID=7;*@RKDetailId=1;");
            Assert.Contains("VALUES(@BillID,7,N'M7',3,", j);
            Assert.Contains("UPDATE SH_AssetInventoryPlanDetail SET TaskStatus=4 WHERE ID=@InventoryPlanDetailId", j);
            Assert.Contains("@BusType=9102; @CompanyId=2; @HouseId=5; @StoreHouseId=3; @HouseType=1", j);
            // 申请部门是制单人（System_Users.UserID = DraftUserID）的部门
            Assert.Contains("@IsContainFixedAsset=1; @InventoryPlanDetailId=71; @ApplyUserAccount=zs; @ApplyUserName=张三; @ApplyDeptId=21;", j);
        }

        [Fact]
        public void DecorateApplyStartAndReject()
        {
            string form = Bpm.Form("Wygl_Tenement_FitmentMaster", new { ID = 64, HouseID = 65, ProcessState = 1 });
            string j = Fire("PrideNex.Process.DecorateApply", "DoCustomBusiness", 314, 0, form, "IsFinished=0");
            Assert.Contains("@ID=64; @TaskID=314", Line(j, "UPDATE Wygl_Tenement_FitmentMaster SET TaskID=@TaskID WHERE ID=@ID"));
            Assert.Contains("@ProcessState=1; @HouseID=65; @IsChecked=1", Line(j, "UPDATE Wygl_Tenement_FitmentMaster SET IsChecked=@IsChecked"));
            Assert.Contains("@TaskID=314; @ProcessState=4", Line(Fire("PrideNex.Process.DecorateApply", "Reject", 314, 0, "", "fromBPM=true"), "UPDATE Wygl_Tenement_FitmentMaster SET ProcessState=@ProcessState WHERE TaskID=@TaskID"));
        }

        [Fact]
        public void FitmentApplyRejectAndDelete()
        {
            Assert.Contains("@TaskID=315; @ProcessState=4", Line(Fire("PrideNex.Process.FitmentApply", "Reject", 315, 0, "", "fromBPM=true"), "UPDATE Wygl_Tenement_FitmentMaster SET ProcessState=@ProcessState WHERE TaskID=@TaskID"));
            Assert.Contains("@TaskID=315; @ProcessState=0", Line(Fire("PrideNex.Process.FitmentApply", "TaskDelete", 315, 0, "", "fromBPM=true"), "UPDATE Wygl_Tenement_FitmentMaster SET ProcessState=@ProcessState,TaskID=0 WHERE TaskID=@TaskID"));
        }

        [Fact]
        public void FitmentApplyFinishedMarksTheHouseChecked()
        {
            Db.Add("Wygl_Tenement_FitmentMaster", new { ID = 64, HouseID = 65, TaskID = 317, ProcessState = 1, IsChecked = 0 });
            string j = Fire("PrideNex.Process.FitmentApply", "DoCustomBusiness", 317, 3, Bpm.Form("Wygl_Tenement_FitmentMaster", new { ID = 64, HouseID = 65, ProcessState = 1 }), "IsFinished=1");
            Assert.Contains("Write: UPDATE Wygl_Tenement_FitmentMaster (1) | @ProcessState=5", j);
            Assert.Contains("Write: UPDATE Wygl_Tenement_FitmentMaster (1) | @IsChecked=1;", j);
        }

        [Fact]
        public void MaterialReturnBillApproved()
        {
            Db.Add("SH_Material_Returned", new { ID = 66, TaskID = 316, IsCheck = 0 });
            string j = Line(Fire("PrideNex.Process.MaterialReturnBill", "Approved", 316, 0, ""), "UPDATE SH_Material_Returned SET IsCheck=@IsCheck");
            Assert.Contains("SET m.Amount=m.Amount-d.Amount", j);
            Assert.Contains("@ID=66; @IsCheck=1", j);
        }

        [Fact]
        public void DepositBackMoneyProcessDeleteCancelsDepositRefund()
        {
            Db.Add("BPM_dd退款审批流程", new { 押金编号 = "YJ001", TaskID = 317 });
            Assert.Contains("@DepositNo=YJ001; @CancelType=1; @UserID=" + Bpm.UserID, Line(Fire("PrideNex.Process.DepositBackMoneyProcess", "TaskDelete", 317, 0, "", "fromBPM=true"), "Proc: Wygl_Charge_DepositSingle_Cancel"));
        }

        [Fact]
        public void GeneralInformationProcessFinishedSetsAccount()
        {
            Db.Add("BPM_ELRALOR_通用信息服务申请子表", new { TaskID = 318, 申请人AD账号 = "zhangsan", 使用人工号 = "A001" });
            Db.Add("BPM_ELRALOR_通用信息服务申请单", new { TaskID = 318, 申请服务类型 = 1 });
            Assert.Contains("@Account=zhangsan; @certificateName=A001", Fire("PrideNex.Process.GeneralInformationProcess", "DoCustomBusiness", 318, 0, "", "IsFinished=1"));
        }

        [Fact]
        public void ArchivesRollFinished()
        {
            Assert.Contains("Proc: Office_BPM_ArchivesRoll | @TaskID=319; @UserID=" + Bpm.UserID, Fire("PrideNex.Process.ArchivesRoll", "DoCustomBusiness", 319, 5, "", "IsFinished=1"));
        }

        [Fact]
        public void MinTotalModifyApproveApproved()
        {
            Assert.Contains("Proc: Sales_MinTotalModifyApprove_BPM_Approved | @TaskID=320; @UserID=" + Bpm.UserID, Fire("PrideNex.Process.MinTotalModifyApprove", "Approved", 320, 0, ""));
        }


        [Fact]
        public void MaterialApplyBuyBillApprovedSplitsBuyBillsBySupplier()
        {
            // 预算控制（30502020/5，outside.xml 已开）经外部系统替身
            Db.ResetOutside();
            Db.Add("System_ParamValue", new { ParamTypeID = 30502020, ParamValueID = 109, ParamValue = "1" });
            Db.Add("BPM_标准_物料申购审核", new { RecordID = 67, TaskID = 321, State = "Approved" });
            Db.Add("System_RoleCode_Get", new { Code = "CG&0001" });
            Db.Add("SH_MaterialApplyBuyBillDetail", new { BuyPrice = 100, BuyCount = 2, PurveyID = 9, Purvey = "供应商甲", MaterialApplyBuyBillID = 67 });
            string j = Line(Fire("PrideNex.Process.MaterialApplyBuyBill", "Approved", 321, 0, ""), "update SH_MaterialApplyBuyBill set IsCheck=@Status");
            Assert.Contains("insert into SH_MaterialBuyBill(BillNo,", j);
            Assert.Contains("@BillNo1=CG0001; @PurveyID1=9; @PurveyName1=供应商甲", j);
            Assert.Contains("@Status=1; @RecordID=67", j);
        }

        [Fact]
        public void RoomDiscountProcessRunsItsProcedure()
        {
            Assert.Contains("@TaskID=322; @StepID=; @IsSaved=; @IsFinished=0; @UserID=" + Bpm.UserID, Line(Fire("PrideNex.Process.RoomDiscountProcess", "DoCustomBusiness", 322, 0, "", "IsFinished=0"), "Proc: Wygl_RoomDiscountProcess_BPM_CustomBusiness"));
        }


        [Fact]
        public void StoreHouse58MaterialBuyBillApproved()
        {
            Assert.Contains("@TaskID=323", Line(Fire("PrideNex.Process.StoreHouse58.MaterialBuyBill", "Approved", 323, 5, Json(323, 68)), "update SH_MaterialBuyBill set BillState=1,IsCheck=1"));
        }

        [Fact]
        public void StoreHouse58StoreHouseInBillSettlementRejected()
        {
            Assert.Contains("UPDATE SH_StoreHouseBill SET SettlementTaskID='' WHERE SettlementTaskID=@TaskID | @TaskID=324", Fire("PrideNex.Process.StoreHouse58.StoreHouseInBillSettlementProcess", "Rejected", 324, 5, Json(324, 69)));
        }

        [Fact]
        public void AgencyCommissionConfirmRunsItsProcedure()
        {
            Assert.Contains("@TaskID=325; @StepID=; @IsSaved=; @IsFinished=0; @UserID=" + Bpm.UserID, Line(Fire("PrideNex.Process.AgencyCommissionConfirm", "DoCustomBusiness", 325, 0, "", "IsFinished=0"), "Proc: Rent_AgencyCommission_BPM_CustomBusiness"));
        }

        [Fact]
        public void ApplyCertificateRejectReleasesCertificates()
        {
            Assert.Contains("@TaskID=326", Line(Fire("PrideNex.Process.ApplyCertificate", "Reject", 326, 0, "", "fromBPM=true"), "UPDATE Office_Certificate_Task SET Status=3"));
        }

        [Fact]
        public void ShouldChargeDiscountRunsItsProcedure()
        {
            Assert.Contains("@TaskID=327; @StepID=; @IsSaved=; @IsFinished=0; @UserID=" + Bpm.UserID, Line(Fire("PrideNex.Process.ShouldChargeDiscount", "DoCustomBusiness", 327, 0, "", "IsFinished=0"), "Proc: Wygl_ShouldChargeDiscount_BPM_CustomBusiness"));
        }

        #endregion
    }
}
