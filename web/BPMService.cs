using System;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.SessionState;
using System.Xml;
using COSystemLib;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;
using Newtonsoft.Json;

namespace PrideNex.Web
{
    /// <summary>
    /// BPM服务：BPM引擎（fromBPM=true）或业务页面（fromBPM=false）在流程事件时调用，
    /// 按流程名在 WF_Business2BPM 找到处理类并调用事件。
    /// POST BPMService.ashx?event=Reject&amp;process=流程名&amp;taskid=..&amp;stepid=..&amp;fromBPM=true，正文为表单XML（或 DataJson）。
    /// 应答 JSON：{"ok":true,"result":事件返回值} / {"ok":true,"RCode":..,"RMsg":..}（DataJson 方式）/ {"ok":false,"message":拒绝原因}
    /// </summary>
    public class BPMService : IHttpHandler, IRequiresSessionState
    {
        public bool IsReusable
        {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            NameValueCollection args = context.Request.QueryString;
            string body;
            using (StreamReader sr = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                body = sr.ReadToEnd();
            string result = Fire(args["event"], args["process"], PublicFuction.CNullToInt(args["taskid"]), PublicFuction.CNullToInt(args["stepid"]), args, body);
            context.Response.ContentType = "application/json";
            context.Response.ContentEncoding = Encoding.UTF8;
            context.Response.Write(result);
        }

        /// <summary>
        /// 调用流程 processName 的处理类的事件 eventName，返回应答 JSON
        /// </summary>
        /// <param name="args">事件参数：fromBPM, Method, IsFinished, isSaved, isBatchApproved, fromStepID, toStepIDs, toStepName, userid</param>
        /// <param name="body">表单XML，或 DataJson</param>
        public static string Fire(string eventName, string processName, int taskId, int stepId, NameValueCollection args, string body)
        {
            try
            {
                // 当前用户（处理类读 Session["UserID"]）
                if (!string.IsNullOrEmpty(args["userid"]) && HttpContext.Current != null && HttpContext.Current.Session != null)
                    HttpContext.Current.Session["UserID"] = args["userid"];

                Type type = GetHandlerType(processName);
                MethodInfo method = type.GetMethod(eventName ?? "", BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.IgnoreCase);
                if (method == null)
                    throw new NSBPMException(string.Format("{0} 没有事件 {1}", type.FullName, eventName));

                object handler = null;
                if (!method.IsStatic)
                {
                    bool withTask = type.GetConstructor(new[] { typeof(int), typeof(string) }) != null;
                    handler = withTask ? Activator.CreateInstance(type, taskId, processName) : Activator.CreateInstance(type);
                    CustomBPMHandler bpmHandler = handler as CustomBPMHandler;
                    if (bpmHandler != null)
                    {
                        if (!withTask)
                            bpmHandler.TaskID = taskId;
                        bpmHandler.StepID = stepId;
                        bpmHandler.StepName = BPMUtility.GetStepName(stepId);
                        bpmHandler.ActionType = eventName;
                    }
                }

                // 参数按名称取（重写的方法按基类的参数名）
                ParameterInfo[] ps = method.GetBaseDefinition().GetParameters();
                object[] values = new object[ps.Length];
                for (int i = 0; i < ps.Length; i++)
                    values[i] = GetArgument(ps[i], taskId, stepId, args, body);

                object ret;
                try
                {
                    ret = method.Invoke(handler, values);
                }
                catch (TargetInvocationException ex)
                {
                    throw ex.InnerException;
                }

                // DataJson 方式：回传 RCode/RMsg
                int codeIndex = Array.FindIndex(ps, p => p.Name == "RCode");
                if (codeIndex >= 0)
                {
                    int msgIndex = Array.FindIndex(ps, p => p.Name == "RMsg");
                    return JsonConvert.SerializeObject(new { ok = true, RCode = values[codeIndex], RMsg = msgIndex >= 0 ? values[msgIndex] : null });
                }
                return JsonConvert.SerializeObject(new { ok = true, result = ret });
            }
            catch (Exception ex)
            {
                return JsonConvert.SerializeObject(new { ok = false, message = ex.Message });
            }
        }

        /// <summary>
        /// 流程的处理类（WF_Business2BPM：BPMName，Status = 0 在用）
        /// </summary>
        private static Type GetHandlerType(string processName)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@BPMName", SqlDbType.NVarChar, 200, processName);
            DataTable dt = new DataTable();
            ReturnCode rc = DataSource.Query("SELECT DllName, FullClassName FROM WF_Business2BPM WITH(NOLOCK) WHERE BPMName = @BPMName AND Status = 0", pl, dt);
            if (rc.Code < 0)
                throw new NSBPMException(rc.Summary);
            if (dt.Rows.Count == 0)
                throw new NSBPMException(string.Format("流程 {0} 没有登记处理类", processName));
            string dllName = PublicFuction.CNullToStr(dt.Rows[0]["DllName"]);
            string fullClassName = PublicFuction.CNullToStr(dt.Rows[0]["FullClassName"]);
            return Assembly.Load(dllName).GetType(fullClassName, true);
        }

        /// <summary>
        /// 事件参数：请求参数中同名者（不区分大小写），TaskID/StepID/doc/DataJson 取自任务、步骤和正文
        /// </summary>
        private static object GetArgument(ParameterInfo p, int taskId, int stepId, NameValueCollection args, string body)
        {
            Type t = p.ParameterType.IsByRef ? p.ParameterType.GetElementType() : p.ParameterType;
            string name = p.Name;
            if (t == typeof(XmlDocument))
            {
                // 没有表单（如批量同意）时为 null
                if (string.IsNullOrEmpty(body))
                    return null;
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(body);
                return doc;
            }
            if (name == "DataJson")
                return body;
            if (name == "RCode" || name == "RMsg")
                return "";

            // TaskID/StepID 总取自任务、步骤（stepid=0 即提交，StepID 为空），不取请求参数原文
            string value = name.ToLower() == "taskid" || name.ToLower() == "stepid" ? null : args[name];
            if (value == null)
            {
                switch (name.ToLower())
                {
                    case "taskid": value = taskId.ToString(); break;
                    case "stepid": value = stepId == 0 ? "" : stepId.ToString(); break;
                    case "istaskfinish": value = args["IsFinished"]; break;
                    case "fromstepids": value = args["fromStepID"]; break;
                }
            }
            if (t == typeof(string))
                return value ?? "";
            if (t == typeof(bool))
                return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
            if (t == typeof(int))
                return PublicFuction.CNullToInt(value);
            if (t == typeof(int[]))
                return (value ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => PublicFuction.CNullToInt(s)).ToArray();
            return null;
        }
    }
}
