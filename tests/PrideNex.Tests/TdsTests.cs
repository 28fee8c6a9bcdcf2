using Xunit;

namespace PrideNex.Tests
{
    /// <summary>
    /// 处理类自己的 SqlClient 代码（SqlCommand、SqlDataAdapter、事务、SqlBulkCopy）经数据库替身的 TDS 监听执行：经 BPM 服务触发，查日志
    /// </summary>
    public class TdsTests
    {
        private const int TaskID = 12;
        private const string Kz = "BPM_ELRALOR_NORVIVIA_政策性小业主空置房费用减免申请";

        public TdsTests()
        {
            Db.Reset();
        }

        [Fact]
        public void MessageSend_StartMarksMessageGroupInApprovalInItsPartition()
        {
            // 分区库 1 即种子 System_ParamValue 90100585/1
            Bpm.Ok(Bpm.Fire("DoCustomBusiness", "项目级短信审批流程", TaskID, 0, Bpm.Form("BPM_项目级短信审批流程/MessageGroupCode=MG01/DBAccessID=1"), "isSaved=0", "IsFinished=0"));
            Db.Journaled("Text: UPDATE CRM_MessageGroup SET FlowTaskID=@TaskID,MessageGroupStatus=1 WHERE MessageGroupCode=@MessageCode*| @MessageCode=MG01; @TaskID=12");
        }

        [Fact]
        public void RepairService_SubmitRecordsTicketTaskWithSerialNumFromBpmDb()
        {
            Db.Add("BPMInstTasks", new { SerialNum = "BS0012", TaskID });
            Bpm.Ok(Bpm.Fire("DoCustomBusiness", "报事审批单", TaskID, 0, Bpm.Form("BPM_报事审批单/BusinessID=77"), "isSaved=0", "IsFinished=0"));
            Db.Journaled("Text: SELECT SerialNum FROM BPMInstTasks where TaskID=@TaskID | @TaskID=12");
            Db.Journaled("insert into SR_Services_bpm*| @ServicesID=77; @TaskType=0; @TaskID=12; @TaskState=2; @SerialNum=BS0012; @CreateUserID=8");
        }

        [Fact]
        public void ShouldChargeDiscountKz_HumanStepEndedCopiesTheApplicationToThePartitionInATransaction()
        {
            Db.Add(Kz, new { TaskID, DBID = 1, HouseID = 501, DiscountSum = "120.5" });
            Db.Add(Kz + "子表", new { TaskID, ChargeItemID = 3, Amount = "60" });
            Assert.Equal("0000", (string)Bpm.Fire("HumanStepEnded", "政策性小业主空置房费用减免申请", TaskID, 3, "{\"taskid\":12}")["RCode"]);
            string journal = Db.Journal();
            // 分区库先删后插，同在一个事务中
            Assert.Contains("Tran: begin\nText: DELETE FROM " + Kz + " WHERE TaskID=12\nWrite: DELETE " + Kz + " (1)\nBulk: " + Kz + " | @TaskID=12; @DBID=1; @HouseID=501; @DiscountSum=120.5\nTran: commit\n", journal);
            Assert.Contains("Tran: begin\nText: DELETE FROM " + Kz + "子表 WHERE TaskID=12\nWrite: DELETE " + Kz + "子表 (1)\nBulk: " + Kz + "子表 | @TaskID=12; @ChargeItemID=3; @Amount=60\nTran: commit\n", journal);
        }

        [Fact]
        public void ShouldChargeDiscountKz_WithoutItsPartitionDeletesNothingFromTheMainDatabase()
        {
            // 分区 5 没有配置（System_ParamValue 90100585/5）：分区库的删除、同步不执行，主库的申请留着
            Db.Add(Kz, new { TaskID, DBID = 5, HouseID = 501 });
            Assert.Equal("0000", (string)Bpm.Fire("HumanStepEnded", "政策性小业主空置房费用减免申请", TaskID, 3, "{\"taskid\":12}")["RCode"]);
            Assert.DoesNotContain("DELETE FROM " + Kz, Db.Journal());
            Db.Journaled("Write: UPDATE " + Kz + " (1) | @IsSubmitCheck=1");
        }

        [Fact]
        public void ShouldChargeDiscountNew_CopiesByTheColumnNamesOfThePartitionAndRollsBackWhenItsTableDiffers()
        {
            Db.Add("WF_Business2BPM", new { ID = 9202, BusinessCode = 1002, BPMName = "应收数减免申请(事件回调)", DllName = "PrideNex", FullClassName = "PrideNex.Process.ShouldChargeDiscountNew", Status = 0 });
            Db.Add("Wygl_BPM_ShouldChargeDiscount", new { ID = 7021, TaskID, Number = "JM-7021", DBID = 1 });
            Db.Add("Wygl_BPM_ShouldChargeDiscountInfo", new { TaskID, ChargeItemID = 3 });
            // 分区库 1 的明细表有主库表没有的列（写入加上的列只在分区库中）
            string part = COSystemLib.Base.PublicFuction.Decrypt(new COSystemLib.Ado.SystemParamValue().getParamValue("90100585", "1"));
            Assert.Equal(COSystemLib.ErrorCode.Success, COSystemLib.DataSource.Execute(new System.Data.SqlClient.SqlConnection(part), "update Wygl_BPM_ShouldChargeDiscountInfo set RefundSum=0 where TaskID=0", null).Code);
            Bpm.Ok(Bpm.Fire("HumanStepEnded", "应收数减免申请(事件回调)", TaskID, 3, "{\"taskid\":12}"));
            // 主表按分区库表的列名（syscolumns）复制，不带 ID
            Assert.Contains("Write: DELETE Wygl_BPM_ShouldChargeDiscount (1)\nBulk: Wygl_BPM_ShouldChargeDiscount | @TaskID=12; @Number=JM-7021; @DBID=1\nTran: commit\n", Db.Journal());
            Assert.Contains("Write: DELETE Wygl_BPM_ShouldChargeDiscountInfo (1)\nTran: rollback\n", Db.Journal());
            Assert.DoesNotContain("Bulk: Wygl_BPM_ShouldChargeDiscountInfo", Db.Journal());
            // 明细复制失败，分区库原有的明细随删除一起回滚，还在
            var left = new System.Data.DataTable();
            COSystemLib.DataSource.Query(new System.Data.SqlClient.SqlConnection(part), "select ChargeItemID from Wygl_BPM_ShouldChargeDiscountInfo where TaskID=12", null, left);
            Assert.Equal(1, left.Rows.Count);
            Db.Journaled("INSERT INTO dbo.System_OperationLog*@Summary=*TaskID=12 异常[");
        }
    }
}
