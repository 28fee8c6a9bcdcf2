using Xunit;

namespace PrideNex.Tests
{
    /// <summary>
    /// BPM服务（BPMService.Fire）：按 WF_Business2BPM 找处理类并调用事件
    /// </summary>
    public class BPMServiceTests
    {
        public BPMServiceTests()
        {
            Db.Reset();
        }

        [Fact]
        public void EventReachesRegisteredHandlerWithSessionUser()
        {
            var r = Bpm.Fire("Approved", "延期签约审批流程", 12, 3, Bpm.Form("BPM_延期签约审批", new { ID = 1 }), "fromBPM=true");
            Bpm.Ok(r);
            Assert.Contains("Proc: Sales_ReserveDelaySignApprove_BPM_Approved | @TaskID=12; @UserID=" + Bpm.UserID, Db.Journal());
        }

        [Fact]
        public void HandlerRefusalAnswersItsMessage()
        {
            Db.Add("Sales_ReserveDelaySignApprove_BPM_BeforeDelete", new { R = "-1|已签约，不能拒绝" });
            var r = Bpm.Fire("BeforeReject", "延期签约审批流程", 12, 3, "", "fromBPM=true");
            Assert.False((bool)r["ok"]);
            Assert.Equal("已签约，不能拒绝", (string)r["message"]);
        }

        [Fact]
        public void UnknownOrDisabledProcessIsRefused()
        {
            Db.Add("WF_Business2BPM", new { ID = 9001, BPMName = "停用流程", DllName = "PrideNex", FullClassName = "PrideNex.Process.ReserveDelaySignApprove", Status = 1 });
            foreach (string process in new[] { "没有的流程", "停用流程" })
            {
                var r = Bpm.Fire("Approved", process, 12, 3, "", "fromBPM=true");
                Assert.False((bool)r["ok"]);
                Assert.Contains(process, (string)r["message"]);
            }
            Assert.DoesNotContain("Proc:", Db.Journal());
        }
    }
}
