using System;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PrideNex.Tests
{
    /// <summary>
    /// 用到 ServiceLib、HumanResourceLib、AdministrationLib、BudgetManageLib 的流程处理类：经 BPM 服务触发，查数据库日志
    /// </summary>
    public class SmallLibsTests
    {
        public SmallLibsTests()
        {
            Db.Reset();
        }

        [Fact]
        public void UserAchievements_DoCustomBusiness_RunsAchievementsProc()
        {
            Bpm.Ok(Bpm.Fire("DoCustomBusiness", "绩效考核", 401, 7, Bpm.Form("BPM_绩效考核", new { ID = 1 })));
            Assert.Contains("Proc: HR_BPM_Achievements | @TaskID=401; @StepID=7; @UserID=8", Db.Journal());
        }

        [Fact]
        public void RepairService_Reject_ClosesTicketAndCreatesUpgradedOne()
        {
            Db.Add("System_ParamValue", new { ParamTypeID = 90100585, ParamValueID = 1, ParamValueName = "分区1", ParamValue = Db.MainConn });
            Db.Add("SR_Services_bpm", new { TaskID = 501, ServicesID = 77 });
            Db.Add("SR_Services", new
            {
                ID = 77, ServicesID = "BX001", UpgradeTimes = 0, IsToUpgrade = 0, PrecinctID = 3, CustomerID = "C1", CustomerTypeID = "1",
                CustomerName = "王五", CustomerRoomID = "R1", CustomerRoomName = "1-101", ContactName = "王五", ContactPhone = "13800000000",
                ContactAddress = "1幢", AgentName = "", AgentPhoto = "", Sources = "1", Title = "漏水投诉", Content = "厨房漏水",
                AppointDate = new DateTime(2026, 12, 1), ExpectedDate = new DateTime(2026, 12, 2), ReceptionUserID = 1, CustomerManager = 2,
                Annex = "", RecordingAnnex = "", Costs = 0, IsRepeat = "0", RelatedServicesID = "", Remark = "", HouseType = "1",
                ItemTypeID = "1", LeaderRemark = ""
            });
            Db.Add("Sr_GetServiceTypeByStyle", new { ServiceTypeID = 12, ServiceLevelID = 2 });

            Bpm.Ok(Bpm.Fire("Reject", "报事审批单", 501, 9, "", "fromBPM=true"));

            string journal = Db.Journal();
            Assert.Contains("update SR_Services_bpm set TaskState=@TaskState where TaskID=@TaskID | @TaskState=0; @TaskID=501", journal);
            Assert.Contains("Proc: Services_UpgradeClose | @UserID=8; @ServicesID=77", journal);
            Assert.Contains("Proc: SR_GetNextProcessUser | @Style=8; @PrecinctID=3", journal);
            Assert.Contains("Proc: SR_Services_Add | @PrecinctID=3;", journal);
            Assert.Contains("@ServiceTypeID=12;", journal);
            Assert.Contains("Text: UPDATE SR_Services SET", journal);
            Assert.Contains("@ServicesID=BX001-1", journal);
            Assert.Contains("INSERT INTO SR_WF_Suprogres(FlowID,ServicesID,Title,Status,CreateUserID,CreateDate) VALUES(@FlowID,@ServicesID,@Title,@Status,@CreateUserID,GETDATE()) | @FlowID=8; @ServicesID=1; @Title=漏水投诉; @Status=1", journal);
        }

        [Fact]
        public void RentTenantQuitHouse_Reject_RunsRejectProcAndReportsItsMessage()
        {
            Db.Add("Rent_TenantQuitHouse_BPM_Reject", new { Result = "-1|退房单已结算，不能驳回" });
            JObject answer = Bpm.Fire("Reject", "租户退房审批单", 502, 4, "", "fromBPM=true");
            Assert.Contains("Proc: Rent_TenantQuitHouse_BPM_Reject | @TaskID=502; @UserID=8", Db.Journal());
            Assert.Equal("退房单已结算，不能驳回", (string)answer["result"]);
        }

        [Fact]
        public void SalaryGrantConfirm_Post_StartsDetailAndFinishes()
        {
            string form = Bpm.Form("HR_Salary_GrantConfirm_Process", new { GrantConfirmDetailID = 31, StepFlag = 1 });
            Bpm.Ok(Bpm.Fire("DoCustomBusiness", "薪资发放确认流程", 503, 2, form, "Method=Post", "IsFinished=0"));
            string journal = Db.Journal();
            Assert.Contains("update HR_Salary_GrantConfirm_Detail set TaskID = @TaskID , TaskStatus=@TaskStatus", journal);
            Assert.Contains("@TaskID=503; @TaskStatus=1; @GrantConfirmDetailID=31", journal);
            Assert.Contains("update HR_Salary_GrantConfirm set UnConfirmCount=@UnConfirmCount", journal);
        }

        [Fact]
        public void DocumentRelease_Finish_SendsDocument()
        {
            Db.Add("BPM_YJL_发文审批流程城市公司", new
            {
                TaskID = 601, Number = "城发〔2026〕5号", 主题 = "关于年终检查的通知", 公文内容 = "各部门：……", 来源 = 1, 分类 = 2, 附件 = 0,
                主送人 = "张三", 主送人_Account = "zhangsan", 主送部门 = "综合部", 主送部门_ID = "11", 抄送人 = "", 抄送人_Account = "",
                抄送部门 = "", 抄送部门_ID = "", 发文单位_ID = "5", 发文单位 = "城市公司", 有效期 = "2027-12-31", 紧急程度 = "急", DraftAccount = "lisi"
            });
            Bpm.Ok(Bpm.Fire("DoCustomBusiness", "发文审批流程-城市公司", 601, 5, Bpm.Form("BPM_YJL_发文审批流程城市公司", new { TaskID = 601 }), "IsFinished=1"));
            string journal = Db.Journal();
            Assert.Contains("Proc: Office_Document_Send", journal);
            Assert.Contains("@Title=关于年终检查的通知", journal);
            Assert.Contains("@ChiefRelateDepID=11", journal);

            // 找不到发文单时拒绝
            Db.Reset();
            JObject refused = Bpm.Fire("DoCustomBusiness", "发文审批流程-城市公司", 602, 5, Bpm.Form("BPM_YJL_发文审批流程城市公司", new { TaskID = 602 }), "IsFinished=1");
            Assert.False((bool)refused["ok"]);
            Assert.DoesNotContain("Office_Document_Send", Db.Journal());
        }

        [Fact]
        public void StampLend_Reject_ReleasesStampsAndRefusesJump()
        {
            Bpm.Ok(Bpm.Fire("Reject", "印章外借审批流程", 701, 3, "", "fromBPM=true"));
            Assert.Contains("UPDATE Office_Stamp SET Status=1 WHERE ID IN (SELECT StampID FROM Office_Stamp_LendTask WHERE TaskID=@TaskID AND Status IN (0,1)) UPDATE Office_Stamp_LendTask SET Status=3 WHERE TaskID=@TaskID AND Status IN (0,1) | @TaskID=701", Db.Journal());

            JObject refused = Bpm.Fire("BeforeJump", "印章外借审批流程", 701, 3, "", "toStepName=开始");
            Assert.False((bool)refused["ok"]);
            Assert.Contains("流程设置不允许调度，请重新发起流程!", (string)refused["message"]);
        }

        [Fact]
        public void StampSeal_Finish_CountsSeals()
        {
            // 两张子表的印章（GetBPMTable：DECLARE、SELECT @BPMDB = ...、exec(@SQL) 连接 BPMInstTasks）
            Db.Add("BPMInstTasks", new { TaskID = 702, SerialNum = "GZ-702" });
            Db.Add("BPMInstTasks", new { TaskID = 709, SerialNum = "GZ-709" });
            Db.Add("BPM_合同协议审批及盖章流程_子表", new { TaskID = 702, 印章ID = 3 });
            Db.Add("BPM_公章合同章审批流程_子表", new { TaskID = 702, 印章ID = 4 });
            Db.Add("BPM_公章合同章审批流程_子表", new { TaskID = 709, 印章ID = 8 });
            Db.Add("BPM_公章合同章审批流程_子表", new { TaskID = 702, 印章ID = 5 });
            Bpm.Ok(Bpm.Fire("DoCustomBusiness", "公章合同章审批流程", 702, 6, Bpm.Form("BPM_公章合同章审批流程", new { TaskID = 702 }), "IsFinished=1"));
            Assert.Contains("Text: UPDATE Office_Stamp SET SealCount=ISNULL(SealCount,0)+1 WHERE ID IN (3,4,5)\n", Db.Journal());
        }

        [Fact]
        public void HR_BeforePostJoin_RefusesIdCardAlreadyInTalentPool()
        {
            Db.Add("WEB_JobSeeker", new { ID = 5, IdType = 1, IdCard = "330100199001011234", Name = "赵六" });
            string form = Bpm.Form("BPM_录用", new { 是否新建员工 = 1, 身份证号码 = "330100199001011234", 姓名 = "赵六" });
            JObject refused = Bpm.Fire("BeforeStepApproved", "录用审批流程", 0, 0, form, "Method=Post");
            Assert.False((bool)refused["ok"]);
            Assert.Contains("该证件号码的人员【赵六】在人才库中已存在，不能新增！", (string)refused["message"]);
            Assert.Contains("FROM WEB_JobSeeker WITH(NOLOCK) WHERE IdCard=@IdCard AND ID<>@ID | @IdCard=330100199001011234; @ID=0", Db.Journal());
        }

        [Fact]
        public void UserAppoint_TaskDelete_RunsBusiness2BPM()
        {
            JObject answer = Bpm.Fire("TaskDelete", "人事任免流程", 621, 0, "{\"taskid\":621,\"StepID\":\"\"}");
            Bpm.Ok(answer);
            string journal = Db.Journal();
            Assert.Contains("Proc: HR_BMP_Business2BPM", journal);
            Assert.Contains("@ActionName=Delete", journal);
            Assert.Contains("@TaskID=621", journal);
        }

        [Fact]
        public void CallCenterWorkflow_Save_LinksRecordAndMarksItProcessing()
        {
            string form = "<XForm><Header><Method>Post</Method><StepName>填写投诉单</StepName></Header><FormData><BPM_投诉处理单><RecordID>41</RecordID></BPM_投诉处理单></FormData></XForm>";
            Bpm.Ok(Bpm.Fire("DoCustomBusiness", "投诉处理流程", 631, 0, form, "IsFinished=0", "isSaved=1"));
            string journal = Db.Journal();
            Assert.Contains("update CRM_Record set TaskID=@TaskID where ID=@RecordID | @TaskID=631; @RecordID=41", journal);
            Assert.Contains("UPDATE CRM_Record SET Status=@Status WHERE ID=@ID | @Status=1; @ID=41", journal);
        }

        [Fact]
        public void NewsRelease_Finish_PublishesNews()
        {
            Db.Add("BPM_ELRALOR_新闻发布流程城市公司", new
            {
                TaskID = 611, 发布标题 = "公司年会通知", 发布栏目 = "3", 新闻内容 = "年会将于12月30日举行", DraftAccount = "lisi", Department = "综合部",
                发布日期 = "2026-12-10", 生效日期 = "2026-12-10", 有效天数 = 30, 添加附件 = 0, 电脑端显示图片 = 0, 发布位置 = "1,2", 属性设置 = "2",
                显示天数 = 7, 是否禁止评论 = 0, 滚动天数 = 3, 置顶天数 = 0, 浏览权限 = "0", BrowseU_Account = "", BrowseD_DepFullName = ""
            });
            Bpm.Ok(Bpm.Fire("DoCustomBusiness", "新闻发布审批流程-城市公司", 611, 5, Bpm.Form("BPM_ELRALOR_新闻发布流程城市公司", new { TaskID = 611 }), "IsFinished=1"));
            string journal = Db.Journal();
            Assert.Contains("Proc: HR_Recruitting_Resource_Add", journal);
            Assert.Contains("@Title=公司年会通知", journal);
            Assert.Contains("@PowerType=0", journal);
        }
        [Fact]
        public void Purchasing_StepStatesArePushedToBudgetPlatform()
        {
            // 预算平台在外部系统替身上（地址见 web/App_Data/outside.xml）
            Db.ResetOutside();

            Bpm.Ok(Bpm.Fire("DoCustomBusiness", "采购审批流程", 641, 3, Bpm.Form("BPM_采购审批", new { TaskID = 641 }), "IsFinished=1"));
            Bpm.Ok(Bpm.Fire("Reject", "02.03.09 采购审批流程", 642, 4, "", "fromBPM=true"));

            string posted = Db.Received();
            Assert.Contains("== POST /v9/ns-face-finance/service\n", posted);
            Assert.Contains("\"NWCode\":\"Fin_ForeignBudget_BPMStep\"", posted);
            Assert.Contains("\"Data\":{\"TaskID\":\"641\",\"StepID\":\"3\",\"sucStatus\":\"1\",\"BillType\":0}", posted);
            Assert.Contains("\"Data\":{\"TaskID\":\"642\",\"StepID\":\"4\",\"sucStatus\":\"2\",\"BillType\":0}", posted);
        }
        [Fact]
        public void UserJoin_Rejected_ReportsProcRefusal()
        {
            Db.Add("HR_BMP_Business2BPM", new { Result = "-1|录用人员已入职，不能驳回" });
            JObject answer = Bpm.Fire("Rejected", "录用流程", 661, 0, "{\"taskid\":661,\"StepID\":\"3\"}");
            Assert.Equal("录用人员已入职，不能驳回", (string)answer["RMsg"]);
            Assert.Equal("-1", (string)answer["RCode"]);
            Assert.Contains("Proc: HR_BMP_Business2BPM", Db.Journal());
            Assert.Contains("@ActionName=Reject", Db.Journal());
        }

        [Fact]
        public void PerGrantApply_Reject_MarksGrantsRejected()
        {
            Bpm.Ok(Bpm.Fire("Reject", "并购绩效奖金发放流程", 662, 3, "", "fromBPM=true"));
            Assert.Contains("update HR_Per_Grant set FinishedAt=getdate(),State='Rejected' where TaskID = 662", Db.Journal());
        }

        [Fact]
        public void TrainingAuthentication_Post_LinksStudent()
        {
            string form = Bpm.Form("BPM_见习经理实岗见习备案流程表", new { TrainingStudentID = 61, StepFlag = 1 });
            Bpm.Ok(Bpm.Fire("DoCustomBusiness", "见习经理实岗见习备案流程", 663, 2, form, "Method=Post"));
            Assert.Contains("update HR_Training_Student set MemoProcessTaskID = @TaskID , MemoProcessTaskState=@TaskStatus where ID=@TrainingStudentID", Db.Journal());
            Assert.Contains("@TaskID=663; @TaskStatus=Running; @TrainingStudentID=61", Db.Journal());
        }

        [Fact]
        public void UserScore_DoCustomBusiness_LogsAndAddsScore()
        {
            Bpm.Ok(Bpm.Fire("DoCustomBusiness", "员工积分流程", 664, 2, Bpm.Form("BPM_员工积分调整", new { TaskID = 664 }), "IsFinished=1"));
            string journal = Db.Journal();
            Assert.Contains("INSERT INTO System_EHR_OperationLog(UserID,TypeID,TypeName,KeyID,Summary,OperatorDate,IP)", journal);
            Assert.Contains("@UserID=8; @TypeID=1040051155; @TypeName=积分调整", journal);
            Assert.Contains("Proc: HR_BPM_AddUserScore | @TaskID=664; @StepID=2", journal);
        }

        [Fact]
        public void Knowledge_Finish_RunsKnowledgeProc()
        {
            Bpm.Ok(Bpm.Fire("DoCustomBusiness", "内部公文书面评审表", 665, 5, Bpm.Form("BPM_内部公文书面评审表", new { TaskID = 665 }), "IsFinished=1"));
            Assert.Contains("Proc: Office_BPM_Knowledge | @TaskID=665; @UserID=8", Db.Journal());
        }

        [Fact]
        public void Reimbursement_DoCustomBusiness_StampsMonthImport()
        {
            Bpm.Ok(Bpm.Fire("DoCustomBusiness", "合同费用报销（新）", 666, 0, Bpm.Form("BPM_合同费用报销", new { 费用月份 = "2026-11" })));
            Assert.Contains("update 费用报销导入结果表 set TaskID = @TaskID where Status = 1 and Month = @Month | @TaskID=666; @Month=202611", Db.Journal());
        }

        [Fact]
        public void ShouldChargeDelayDiscount_Reject_RunsRejectProc()
        {
            Bpm.Ok(Bpm.Fire("Reject", "违约金减免流程", 667, 3, "", "fromBPM=true"));
            Assert.Contains("Proc: Wygl_ShouldChargeDelayDiscount_BPM_Reject | @TaskID=667; @UserID=8", Db.Journal());
        }
    }
}
