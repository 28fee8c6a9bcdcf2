using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security;
using System.Web;
using System.Web.SessionState;
using Newtonsoft.Json.Linq;
using PrideNex.Web;

namespace PrideNex.Tests
{
    /// <summary>
    /// 在带会话（Session["UserID"]）的 HttpContext 中调用 BPM 服务（BPMService.ashx 的同一代码）
    /// </summary>
    public static class Bpm
    {
        /// <summary>会话中的当前用户</summary>
        public const string UserID = "8";

        static Bpm()
        {
            // Mono 的 System.Web 初始化（HttpRuntime）时把 ConfigurationManager 换成网站配置（只认 web.config），
            // 测试进程中便读不到本程序的 .config（appSettings、DbProviderFactories）；初始化后换回原来的
            FieldInfo configSystem = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
            object client = ConfigurationManager.AppSettings != null && configSystem != null ? configSystem.GetValue(null) : null;
            RuntimeHelpers.RunClassConstructor(typeof(HttpRuntime).TypeHandle);
            if (client != null)
                configSystem.SetValue(null, client);
        }

        /// <summary>
        /// 触发流程事件，例如 Bpm.Fire("Reject", "报事审批流程", 12, 3, form, "fromBPM=true")；
        /// args 为 "名=值"（fromBPM, Method, IsFinished, isSaved, isBatchApproved, fromStepID, toStepIDs, toStepName, userid）。
        /// 返回应答：{"ok":true,"result":..} / {"ok":true,"RCode":..,"RMsg":..} / {"ok":false,"message":..}
        /// </summary>
        public static JObject Fire(string eventName, string processName, int taskId, int stepId, string body, params string[] args)
        {
            // 请求参数同 BPMService.ashx 收到的：带 taskid、stepid
            NameValueCollection nv = new NameValueCollection { { "taskid", taskId.ToString() }, { "stepid", stepId.ToString() } };
            foreach (string a in args)
            {
                int i = a.IndexOf('=');
                nv[a.Substring(0, i)] = a.Substring(i + 1);
            }
            string answer = null;
            InRequest(() => answer = BPMService.Fire(eventName, processName, taskId, stepId, nv, body));
            return JObject.Parse(answer);
        }

        /// <summary>应答为成功</summary>
        public static void Ok(JObject r)
        {
            Xunit.Assert.True((bool)r["ok"], (string)r["message"]);
        }

        /// <summary>
        /// 在带会话的 HttpContext（Session["UserID"] = userId，默认 Bpm.UserID）中执行 action
        /// </summary>
        public static void InRequest(Action action, string userId = UserID)
        {
            HttpContext.Current = WithSession(new HttpContext(new HttpRequest("BPMService.ashx", "http://127.0.0.1/BPMService.ashx", ""), new HttpResponse(new StringWriter())), userId);
            try
            {
                action();
            }
            finally
            {
                HttpContext.Current = null;
            }
        }

        /// <summary>给请求加上会话，Session["UserID"] = userId</summary>
        public static HttpContext WithSession(HttpContext ctx, string userId = UserID)
        {
            SessionStateUtility.AddHttpSessionStateToContext(ctx, new HttpSessionStateContainer("test", new SessionStateItemCollection(),
                new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            ctx.Session["UserID"] = userId;
            return ctx;
        }

        /// <summary>
        /// 表单XML：&lt;XForm&gt;&lt;Header&gt;&lt;Method&gt;..&lt;/Method&gt;&lt;/Header&gt;&lt;FormData&gt;&lt;表名&gt;&lt;列&gt;值..，
        /// 例如 Bpm.Form("BPM_报事审批单", new { ID = 5, Remark = "x" })；多个表依次给出 表名, 行, 表名, 行 ...
        /// </summary>
        public static string Form(params object[] tablesAndRows)
        {
            string data = "";
            for (int i = 0; i + 1 < tablesAndRows.Length; i += 2)
            {
                string cols = string.Concat(tablesAndRows[i + 1].GetType().GetProperties()
                    .Select(p => string.Format("<{0}>{1}</{0}>", p.Name, SecurityElement.Escape(System.Convert.ToString(p.GetValue(tablesAndRows[i + 1], null), System.Globalization.CultureInfo.InvariantCulture)))));
                data += string.Format("<{0}>{1}</{0}>", tablesAndRows[i], cols);
            }
            return "<XForm><Header><Method>Post</Method></Header><FormData>" + data + "</FormData></XForm>";
        }

        /// <summary>表单XML："表/列=值/列=值"，多个表以 ";" 分隔（用于 InlineData）</summary>
        public static string Form(string spec)
        {
            string data = string.Concat(spec.Split(';').Where(t => t != "").Select(t =>
            {
                string[] p = t.Split('/');
                return "<" + p[0] + ">" + string.Concat(p.Skip(1).Select(c => string.Format("<{0}>{1}</{0}>", c.Split('=')[0], SecurityElement.Escape(c.Substring(c.IndexOf('=') + 1))))) + "</" + p[0] + ">";
            }));
            return "<XForm><Header><Method>Post</Method></Header><FormData>" + data + "</FormData></XForm>";
        }
    }
}
