using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Web;
using System.Web.Hosting;
using COSystemLib.Ado;
using Outside;
using PrideNex.OUProviders;
using PrideNex.Process;
using Xunit;

namespace PrideNex.Tests
{
    /// <summary>
    /// ERP 网站页面和定时任务调用的公开类：常用语与常用流程、单点登录验证、附件、自动发起流程、档案利用自动拒绝、
    /// 账号改变监听、呼叫中心统计。外部系统为替身 stubs/Outside（web/App_Data/outside.xml 的地址）
    /// </summary>
    public class PublicCallTests : IDisposable
    {
        private static readonly string bin = AppDomain.CurrentDomain.BaseDirectory;

        static PublicCallTests()
        {
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", bin.TrimEnd('/') + "/");
            // 测试进程中的网站配置（见 Bpm）
            RuntimeHelpers.RunClassConstructor(typeof(Bpm).TypeHandle);
            // 相对路径的系统参数（附件目录）以网站目录为准，同网站启动（web/Global.asax）
            Directory.SetCurrentDirectory(bin);
        }

        public PublicCallTests()
        {
            Db.Reset();
            Db.ResetOutside();
        }

        public void Dispose()
        {
            OutsideServer.Refuse = false;
            HttpContext.Current = null;
        }

        /// <summary>
        /// ERP 页面的请求：会话中的用户 Bpm.UserID、浏览器标识，可带上传文件；应答写入 Output
        /// </summary>
        private class Page : SimpleWorkerRequest
        {
            public readonly MemoryStream Output = new MemoryStream();
            public string Headers = "";
            private readonly byte[] body;
            private readonly string type;

            public Page(string fileName = null, byte[] file = null) : base("Page.aspx", "", new StringWriter())
            {
                if (file == null) return;
                string head = "--b\r\nContent-Disposition: form-data; name=\"file\"; filename=\"" + fileName + "\"\r\nContent-Type: application/octet-stream\r\n\r\n";
                body = Encoding.UTF8.GetBytes(head).Concat(file).Concat(Encoding.UTF8.GetBytes("\r\n--b--\r\n")).ToArray();
                type = "multipart/form-data; boundary=b";
            }

            public HttpContext Open()
            {
                return HttpContext.Current = Bpm.WithSession(new HttpContext(this));
            }

            public override string GetHttpVerbName() { return body == null ? "GET" : "POST"; }
            public override byte[] GetPreloadedEntityBody() { return body; }
            public override bool IsEntireEntityBodyIsPreloaded() { return true; }
            public override void SendResponseFromMemory(byte[] data, int length) { Output.Write(data, 0, length); }
            public override void SendUnknownResponseHeader(string name, string value) { Headers += name + ": " + value + "\n"; }
            public override string GetKnownRequestHeader(int index)
            {
                if (index == HeaderUserAgent) return "Mozilla/5.0";
                if (index == HeaderContentType) return type;
                if (index == HeaderContentLength) return body == null ? null : body.Length.ToString();
                return null;
            }
        }

        /// <summary>等后台任务写下 text（最多 10 秒）</summary>
        private static void WaitFor(Func<string> journal, string text)
        {
            for (int i = 0; i < 100 && !journal().Contains(text); i++)
                System.Threading.Thread.Sleep(100);
            Assert.Contains(text, journal());
        }

        [Fact]
        public void QuickWordsAreReadAddedAndChangedPerUser()
        {
            Db.Add("BPM_Sys_UserQuickWords", new { ID = 1, Content = "同意", OrderID = 0, CreateUserID = 8, CreateDate = "2026-01-02" });
            Db.Add("BPM_Sys_UserQuickWords", new { ID = 2, Content = "不同意", OrderID = 0, CreateUserID = 9, CreateDate = "2026-01-02" });
            UserQuickWords words = new UserQuickWords();
            Assert.Equal(new[] { "同意" }, words.Query(8).Select(w => w.Content));
            Assert.Equal(COSystemLib.ErrorCode.Success, words.Add("已阅", 8).Code);
            Assert.Equal(COSystemLib.ErrorCode.Success, words.UpdateContent(1, "同意。").Code);
            Assert.Contains("insert into BPMDB..BPM_Sys_UserQuickWords(Content,OrderID,CreateUserID)values(@Content,0,@CreateUserID) | @Content=已阅; @CreateUserID=8", Db.Journal());
            Assert.Contains("update BPMDB..BPM_Sys_UserQuickWords set Content=@Content where ID=@ID | @Content=同意。; @ID=1", Db.Journal());
        }

        [Fact]
        public void HabitProcessesAreKeptPerUser()
        {
            Db.Add("HabitProcessConfig", new { ID = 3, BpmVersion = "v5", UserID = "8", ProcessName = "请假申请", CreateAt = "2026-01-02" });
            Db.Add("BPMInstDrafts", new { DraftID = "d1", Comments = "草稿批注" });
            ProcessHabit habit = new ProcessHabit();
            Assert.Equal("请假申请", habit.GetHabitProcess("8", 12).Rows[0]["ProcessName"]);
            Assert.Equal(0, habit.GetHabitProcess("9", 12).Rows.Count);
            Assert.Equal("草稿批注", habit.GetDraftsComments("d1"));
            Assert.Equal("", habit.SetCommonProcess("8", "出差申请", "出差", "v5"));
            Assert.Contains("INSERT INTO BPMDB..HabitProcessConfig ([BpmVersion],[UserID],[ProcessName],[ProcessDescription],[CreateAt]) VALUES (@BpmVersion,@UserID,@ProcessName,@ProcessDescription,GETDATE());", Db.Journal());
            Assert.Contains("@BpmVersion=v5; @UserID=8; @ProcessName=出差申请; @ProcessDescription=出差", Db.Journal());
            habit.DelCommonProcess(new List<string>());
            Assert.DoesNotContain("DELETE", Db.Journal());
            habit.DelCommonProcess(new List<string> { "3", "4" });
            Assert.Contains("DELETE BPMDB..HabitProcessConfig WHERE ID IN (@ID0,@ID1) | @ID0=3; @ID1=4", Db.Journal());
        }

        [Fact]
        public void SSOTokenIsCheckedByTheWorkFlowService()
        {
            new Page().Open();
            Assert.True(LCWebService.CheckSSOTokenByUserCode("zhangsan", "tok-1"));
            Assert.Contains("<token xsi:type=\"xsd:string\">tok-1</token><user_id xsi:type=\"xsd:string\">zhangsan</user_id>", Db.Received());

            Assert.False(LCWebService.CheckSSOTokenByUserCode("zhangsan", ""));
            Assert.Contains("单点登录验证失败！（user：zhangsan，ssotoken：）", Db.Journal());
            Assert.False(LCWebService.CheckSSOTokenByUserCode("zhangsan", "error-token"));
            Assert.Contains("单点登录验证失败！（返回值：1，说明：外部系统拒绝：checkSSOTokenXml，帐号：zhangsan）", Db.Journal());
        }

        [Fact]
        public void UploadedDocumentIsSavedOnDiskOrInOSS()
        {
            string dir = Path.Combine(bin, "App_Data", "formfile");
            Directory.CreateDirectory(dir);
            HttpPostedFile file = new Page("合同.doc", Encoding.UTF8.GetBytes("合同正文")).Open().Request.Files[0];
            Assert.Equal("0-保存成功！", Attachment.SaveDoc(file, dir, "合同.doc", "f-new").Summary);
            Assert.Equal("合同正文", File.ReadAllText(Path.Combine(dir, "合同.doc")));

            Db.Add("YZAppAttachment", new { FileID = "f-oss", Name = "合同.doc", Ext = ".doc", OSS = 1 });
            Assert.Equal("oss-保存成功！", Attachment.SaveDoc(file, dir, "合同.doc", "f-oss").Summary);
            Assert.Contains("Update YZAppAttachment WITH(ROWLOCK) Set URL=@URL,Size=@Size,BucketName=@BucketName,Endpoint=@Endpoint where FileID=@FileID | @FileID=f-oss; @URL=Flow/" + DateTime.Now.ToString("yyyyMM") + "/f-oss", Db.Journal());

            Assert.Equal(-100, Attachment.SaveDoc(file, Path.Combine(dir, "没有的目录"), "合同.doc", "f-new").Code);
        }

        [Fact]
        public void AttachmentIsDownloadedFromTheAttachmentFolder()
        {
            Directory.CreateDirectory(Path.Combine(bin, "App_Data", "attachment"));
            File.WriteAllText(Path.Combine(bin, "App_Data", "attachment", "f-local.txt"), "附件内容");
            Db.Add("YZAppAttachment", new { FileID = "f-local", Name = "说明.txt", Ext = ".txt", OSS = 0, URL = "f-local.txt" });
            Page page = new Page();
            page.Open();
            BPMUpDownFile.DownloadBPMAttachment("f-local");
            Assert.Equal("附件内容", Encoding.UTF8.GetString(page.Output.ToArray()));
            Assert.Contains("Content-Disposition: attachment;filename=" + HttpUtility.UrlEncode("说明.txt"), page.Headers);

            File.WriteAllText(Path.Combine(bin, "App_Data", "attachment", "f-local2.txt"), "附件二");
            Db.Add("YZAppAttachment", new { FileID = "f-local2", Name = "说明二.txt", Ext = ".txt", OSS = 0, URL = "f-local2.txt" });
            page = new Page();
            BPMUpDownFile.DownloadZip("f-local,f-local2", page.Open().Response, false);
            Assert.StartsWith("PK", Encoding.UTF8.GetString(page.Output.ToArray()));
            Assert.Contains("说明二.txt", Encoding.UTF8.GetString(page.Output.ToArray()));

            new Page().Open();
            Assert.Equal("文件不存在！", Assert.Throws<Exception>(() => BPMUpDownFile.DownloadBPMAttachment("没有的附件")).Message);
        }

        [Fact]
        public void WorkflowAttachmentIsTheAttachmentServersStoredFile()
        {
            // 工作流的附件经附件服务（90100580/1）分段下载：其存放目录下的文件，读完为止；没有的文件为“文件不存在！”
            Db.AddOutsideFile("2026/流程附件.doc", "流程附件正文");
            Page page = new Page();
            page.Open();
            BPMUpDownFile.DownFile("12", "流程附件.doc", "2026");
            Assert.Equal("流程附件正文", Encoding.UTF8.GetString(page.Output.ToArray()));
            Assert.Contains("<storepath>2026</storepath><offset>" + Encoding.UTF8.GetByteCount("流程附件正文") + "</offset>", Db.Received());

            new Page().Open();
            Assert.Equal("文件不存在！", Assert.Throws<Exception>(() => BPMUpDownFile.DownFile("12", "流程附件.doc", "2025")).Message);
        }

        [Fact]
        public void NTKODocumentFolderIsUnderTheSite()
        {
            new Page().Open();
            Assert.Equal(Path.Combine(HttpRuntime.AppDomainAppPath, "App_Data/formfile/"), NTKOOffice.ServerPath);
            Assert.True(Directory.Exists(NTKOOffice.ServerPath));
        }

        [Fact]
        public void AutoPostIsConfigured()
        {
            AutoPostTask task = new AutoPostTask();
            Hashtable ht = new Hashtable { { "ProcessType", "请假申请,出差申请" }, { "IsEnable", "是" } };
            Assert.Equal(COSystemLib.ErrorCode.Success, task.Add(ht).Code);
            Assert.Contains("@ProcessType_0=请假申请; @ProcessType_1=出差申请", Db.Journal());

            Db.Add("Proc_BPMProcessAutoPost_Query", new { Total = 1 });
            Db.Add("Proc_BPMProcessAutoPost_Query_2", new { ID = 1, ProcessType = "请假申请" });
            long total;
            Assert.Equal("请假申请", task.Query(new Hashtable { { "PageIndex", 1 } }, out total).Rows[0]["ProcessType"]);
            Assert.Equal(1, total);
            Assert.Equal(0, task.IsRepeat("请假申请"));
            Db.Add("BPM_ProcessAutoPost", new { ID = 1, ProcessType = "请假申请" });
            Assert.Equal(1, task.IsRepeat("请假申请"));
        }

        [Fact]
        public void AutoPostFindsTheTablesAndColumnsOfTheData()
        {
            Db.Add("BPM_请假单", new { TaskID = 1, 请假人UserID = 8 });
            AutoPostTask task = new AutoPostTask();
            Assert.Equal(1, task.IsExistTbName("BPM_请假单"));
            Assert.Equal(0, task.IsExistTbName("BPM_没有的表"));
            Assert.Equal(1, task.IsExistColName("BPM_请假单", "请假人UserID"));
            Assert.Equal(0, task.IsExistColName("BPM_请假单", "没有的列"));
        }

        [Fact]
        public void DueAutoPostStartsTheProcessForEachReceiver()
        {
            new AutoPostTask().Execute();
            Assert.Equal("", Db.Received());

            // 到期：按年（本月）、按月（今天）、按天；未到期：别的月份、停用、别的钟点、别的星期
            DateTime now = DateTime.Now;
            string point = now.Hour + ":00";
            string otherWeekday = new[] { "日", "一", "二", "三", "四", "五", "六" }[((int)now.DayOfWeek + 1) % 7];
            Db.Add("BPM_ProcessAutoPost", new { ID = 1, ProcessType = "请假申请", MainTableName = "BPM_请假单", FirstApprovalAccountField = "Account", FirstApprovalPersonField = "UserName",
                DateUnit = "Y", FrequencyM = now.Month, DatePoint = point, ReceiverRoles = "3", IsEnable = "是" });
            Db.Add("BPM_ProcessAutoPost", new { ID = 2, ProcessType = "出差申请", MainTableName = "BPM_出差单", FirstApprovalAccountField = "Account", FirstApprovalPersonField = "UserName",
                DateUnit = "M", FrequencyD = now.Day, DatePoint = point, ReceiverRoles = "4", IsEnable = "是" });
            Db.Add("BPM_ProcessAutoPost", new { ID = 3, ProcessType = "报销申请", MainTableName = "BPM_报销单", FirstApprovalAccountField = "Account", FirstApprovalPersonField = "UserName",
                DateUnit = "D", DatePoint = point, ReceiverRoles = "3", IsEnable = "是", LastPostDate = now.AddDays(-1) });
            Db.Add("BPM_ProcessAutoPost", new { ID = 4, ProcessType = "年假申请", DateUnit = "Y", FrequencyM = now.Month % 12 + 1, DatePoint = point, ReceiverRoles = "3", IsEnable = "是" });
            Db.Add("BPM_ProcessAutoPost", new { ID = 5, ProcessType = "停用申请", DateUnit = "D", DatePoint = point, ReceiverRoles = "3", IsEnable = "否" });
            Db.Add("BPM_ProcessAutoPost", new { ID = 6, ProcessType = "晚间申请", DateUnit = "D", DatePoint = (now.Hour + 1) % 24 + ":00", ReceiverRoles = "3", IsEnable = "是" });
            Db.Add("BPM_ProcessAutoPost", new { ID = 7, ProcessType = "周报申请", DateUnit = "W", FrequencyW = otherWeekday, DatePoint = point, ReceiverRoles = "3", IsEnable = "是" });
            Db.Add("BPM_ProcessAutoPost", new { ID = 8, ProcessType = "今日已发", DateUnit = "D", DatePoint = point, ReceiverRoles = "3", IsEnable = "是", LastPostDate = now });
            Db.Add("System_RoleUser", new { RoleID = 3, UserID = 8 });
            Db.Add("System_RoleUser", new { RoleID = 3, UserID = 10 });
            Db.Add("System_RoleUser", new { RoleID = 4, UserID = 9 });
            Db.Add("System_Users", new { UserID = 8, Account = "lisi", UserName = "李四", UserStatus = 1 });
            Db.Add("System_Users", new { UserID = 9, Account = "wangwu", UserName = "王五", UserStatus = 1 });
            Db.Add("System_Users", new { UserID = 10, Account = "zhaoliu", UserName = "赵六", UserStatus = 0 });
            foreach (string process in new[] { "请假申请", "出差申请", "报销申请" })
                Db.Add("BPMSysProcessNodes", new { ProcessName = process, ProcessVersion = "2.0", NodeName = "开始" });
            new AutoPostTask().Execute();
            WaitFor(Db.Journal, "@Summary=[请假申请]");
            WaitFor(Db.Journal, "@Summary=[出差申请]");
            WaitFor(Db.Journal, "@Summary=[报销申请]");
            string journal = Db.Journal();
            foreach (int id in new[] { 1, 2, 3 })
                Assert.Contains("update BPM_ProcessAutoPost set LastPostDate = GETDATE() where ID = @ID | @ID=" + id + "\n", journal);
            foreach (int id in new[] { 4, 5, 6, 7, 8 })
                Assert.DoesNotContain("update BPM_ProcessAutoPost set LastPostDate = GETDATE() where ID = @ID | @ID=" + id + "\n", journal);
            string received = Db.Received();
            Assert.Contains("== POST /bpm/BPMSite/XMLService/PostForServer.aspx?NWExID=", received);
            Assert.Contains("<ProcessName>请假申请</ProcessName><ProcessVersion>2.0</ProcessVersion>", received);
            Assert.Contains("<BPM_请假单><Account>lisi</Account><UserName>李四</UserName>", received.Replace("\n", "").Replace(" ", ""));
            Assert.Contains("<BPM_出差单><Account>wangwu</Account><UserName>王五</UserName>", received.Replace("\n", "").Replace(" ", ""));
            Assert.Contains("<BPM_报销单><Account>lisi</Account><UserName>李四</UserName>", received.Replace("\n", "").Replace(" ", ""));
            Assert.Equal(new[] { "出差申请", "报销申请", "请假申请" }, System.Text.RegularExpressions.Regex.Matches(received, "<ProcessName>([^<]*)</ProcessName>")
                .Cast<System.Text.RegularExpressions.Match>().Select(m => m.Groups[1].Value).OrderBy(n => n, StringComparer.Ordinal));
            Assert.DoesNotContain("zhaoliu", received);
            // 明细行（SqlBulkCopy）：每个接收人一行，BPM 站点答 success 为 1
            WaitFor(Db.Journal, "Bulk: BPM_ProcessAutoPostDetail | @PID=1; @ReceiverUserID=8; @ReceiverAccount=lisi; @ReceiverUserName=李四; @ResultMsg={\"success\":true}; @PostResult=1; @PostDate=");
        }

        [Fact]
        public void AutoRejectedBorrowingsAreReportedToTheArchiveSystem()
        {
            Db.Add("Proc_FileFlow_AutoRejected", new { TaskID = 12, uuid = "u-1" });
            Db.Add("Proc_FileFlow_AutoRejected", new { TaskID = 13, uuid = "" });
            new FileUse().AutoRejected();
            Assert.Contains("== POST /archive/token", Db.Received());
            Assert.Contains("\"serviceCode\":\"NSOA001\"", Db.Received());
            Assert.Contains("\"uuid\":\"u-1\",\n\"pass\":\"0\"", Db.Received());
            Assert.Single(Db.Received().Split(new[] { "== POST /archive/service" }, StringSplitOptions.None).Skip(1));
            Assert.Contains("taskid=12;发送审批结果(自动拒绝)返回信息:", Db.Journal());
        }

        [Fact]
        public void ChangedAccountIsRenamedInTheBPMTasks()
        {
            Db.Add("System_Users", new { UserID = 108, Account = "lisi", UserName = "李四" });
            SystemUsers users = new SystemUsers();
            new SystemUserChangeListener(users);
            users.UpdateAccount("108", "lisi");
            Assert.DoesNotContain("BPMInstTasks", Db.Journal());
            users.UpdateAccount("108", "lisi2");
            Assert.Contains("update BPMDB..BPMInstTasks set OwnerAccount=@NewAccount where OwnerAccount=@OldAccount", Db.Journal());
            Assert.Contains("update BPMDB..BPMInstProcSteps set HandlerAccount=@NewAccount where HandlerAccount=@OldAccount", Db.Journal());
            Assert.Contains("| @NewAccount=lisi2; @OldAccount=lisi", Db.Journal());
        }

        [Fact]
        public void CallCentreFiguresComeFromTheCallCentreService()
        {
            Db.AddOutside("CallRecord", new { CallTime = new DateTime(2026, 1, 5, 9, 10, 0), WGId = "WG1", AgentID = "A1", Duration = 120, Satisfied = 1 });
            Db.AddOutside("CallRecord", new { CallTime = new DateTime(2026, 1, 6, 9, 40, 0), WGId = "WG1", AgentID = "A1", Duration = 60, Satisfied = 0 });
            Db.AddOutside("CallRecord", new { CallTime = new DateTime(2026, 1, 6, 14, 0, 0), WGId = "WG1", AgentID = "A2", Duration = 30 });
            Db.AddOutside("CallRecord", new { CallTime = new DateTime(2026, 1, 7, 10, 0, 0), WGId = "WG2", AgentID = "A3", Duration = 90, Satisfied = 1 });
            Db.AddOutside("CallRecord", new { CallTime = new DateTime(2026, 2, 1, 10, 0, 0), WGId = "WG1", AgentID = "A1", Duration = 45, Satisfied = 0 });
            new Page().Open();
            CallCenter center = new CallCenter();
            DateTime begin = new DateTime(2026, 1, 1), end = new DateTime(2026, 1, 31);
            Assert.Equal(50, center.TotalSatisfyRate(begin, end, "WG1"));
            Assert.Equal(100, center.TotalSatisfyRate(begin, end, "WG2"));
            Assert.Equal(210, center.CallDuration(begin, end, "WG1"));
            DataTable days = center.CallEveryDayNum(begin, end, "WG1").Tables[0];
            Assert.Equal("2026-01-05:1 2026-01-06:2", string.Join(" ", days.Rows.Cast<DataRow>().Select(r => r["CallDate"] + ":" + r["Num"])));
            DataTable hours = center.CallPeriodNum(begin, end, "WG1").Tables[0];
            Assert.Equal("9:2 14:1", string.Join(" ", hours.Rows.Cast<DataRow>().Select(r => r["Hour"] + ":" + r["Num"])));

            OutsideServer.Refuse = true;
            Assert.ThrowsAny<Exception>(() => center.TotalSatisfyRate(begin, end, "WG1"));
            Assert.Equal(0, center.CallDuration(begin, end, "WG1"));
        }
    }
}
