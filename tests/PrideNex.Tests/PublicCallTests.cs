using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Hosting;
using System.Web.SessionState;
using COSystemLib.Ado;
using COSystemLib.BPMWorkFlow;
using Outside;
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
        private static readonly string outside = Path.Combine(bin, "App_Data", "outside.journal");

        static PublicCallTests()
        {
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", bin);
            // 相对路径的系统参数（附件目录）以网站目录为准，同网站启动（web/Global.asax）
//CWD
            try
            {
                // 外部系统替身开在种子地址的端口（web/App_Data/outside.xml）
                //OutsideServer.Start(18091, outside);
            }
            catch (System.Net.Sockets.SocketException)
            {
                // 已由 OutsideTests 启动
            }
        }

        public PublicCallTests()
        {
            //Db.Reset();
            File.WriteAllText(outside, "");
            OutsideServer.Refuse = false;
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
                HttpContext ctx = new HttpContext(this);
                SessionStateUtility.AddHttpSessionStateToContext(ctx, new HttpSessionStateContainer("test", new SessionStateItemCollection(),
                    new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
                ctx.Session["UserID"] = Bpm.UserID;
                return HttpContext.Current = ctx;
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

        [Fact]
        public void SSOTokenIsCheckedByTheWorkFlowService()
        {
            string v = Environment.GetEnvironmentVariable("V"); string a = v;
            if (v == "1") new Page().Open();
            if (v == "2" || v == "3") HttpContext.Current = new HttpContext(new HttpRequest(v == "2" ? "BPMService.ashx" : "Page.aspx", "http://127.0.0.1/" + (v == "2" ? "BPMService.ashx" : "Page.aspx"), ""), new HttpResponse(new StringWriter()));
            if (v == "4") { new Page().Open(); HttpContext.Current = null; new Page().Open(); }
            if (v == "5") { Bpm.Fire("Approved", "x", 12, 3, "", "fromBPM=true"); new Page().Open(); }
            string b = System.Configuration.ConfigurationManager.AppSettings["DbProviderName"];
            Activator.CreateInstance(typeof(LCWebService).Assembly.GetType("PrideNex.BPMAttach.Attach"));
            string c = System.Configuration.ConfigurationManager.AppSettings["DbProviderName"];
            Assert.True(LCWebService.CheckSSOTokenByUserCode("zhangsan", "tok-1"), a + "|" + b + "|" + c);
            Assert.Contains("<token xsi:type=\"xsd:string\">tok-1</token><user_id xsi:type=\"xsd:string\">zhangsan</user_id>", File.ReadAllText(outside));

            Assert.False(LCWebService.CheckSSOTokenByUserCode("zhangsan", ""));
            Assert.Contains("单点登录验证失败！（user：zhangsan，ssotoken：）", Db.Journal());
            Assert.False(LCWebService.CheckSSOTokenByUserCode("zhangsan", "error-token"));
            Assert.Contains("单点登录验证失败！（返回值：1，说明：外部系统拒绝：checkSSOTokenXml，帐号：zhangsan）", Db.Journal());
        }
    }
}
