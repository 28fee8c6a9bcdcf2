/*
 * Forwards every BPM lifecycle event to an external business HTTP endpoint rather than handling it
 * locally. Each override calls ProxyRequest with its event name. ProxyRequest posts the task
 * context (task, step, process, action) as JSON, plus any extra entries, such as the form
 * converted from XML to JSON. The response is read as a message for string-returning events or as
 * a flag for bool-returning "Before" events. Begin and end messages and exceptions are written to
 * the database log.
 */
using System;
using System.Web;
using System.Xml;
using System.Collections;

using COSystemLib.BPMWorkFlow;
using COSystemLib.Base;
using COSystemLib.Log;
using COSystemLib.Ado;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PrideNex.Process
{
    public class Proxy : CustomBPMHandler
    {
        /// <summary>
        /// 数据库日志对象
        /// </summary>
        ILogger dbLog = new DBLogger();
        /// <summary>
        /// 业务接口地址
        /// </summary>
        string apiUrl = new SystemParamValue().getParamValue("100808", "1");

        public Proxy()
        {
            processName = "";
        }

        public Proxy(int taskid)
            : base(taskid)
        {
            base.TaskID = taskid;
            processName = "";
        }

        public Proxy(int taskid, string processName)
            : base(taskid, processName)
        {
        }


        /// <summary>
        /// 业务代理请求
        /// </summary>
        /// <typeparam name="T">返回值类型</typeparam>
        /// <param name="actionName">执行方法</param>
        /// <param name="otherHt">参数集</param>
        /// <returns></returns>
        public T ProxyRequest<T>(string actionName, Hashtable otherHt = null)
        {
            dbLog.LogMessage(string.Format("开始业务代理的{0}事件转发处理", actionName));
            T result;
            try
            {
                // The base context keys are added first. Extra entries can only add new keys and
                // can never override these.
                Hashtable ht = new Hashtable()
                {
                    {"TaskID",base.TaskID},
                    {"StepID",base.StepID},
                    {"StepName",base.StepName},
                    {"ProcessName",base.processName},
                    {"ActionName",actionName},
                    {"ActionType",base.ActionType}                     
                };
                if (otherHt != null)
                {
                    foreach (DictionaryEntry item in otherHt)
                    {
                        if (!ht.ContainsKey(item.Key))
                        {
                            ht.Add(item.Key, item.Value);
                        }
                    }
                }
                string JsonStr = JsonConvert.SerializeObject(ht);
                string httpResult = HttpHelper.Post(apiUrl, JsonStr, "");
                JObject JsonObj = JObject.Parse(httpResult);
                // For string results the response's errorMsg is returned, and an empty message
                // means no error to BPM.
                if (typeof(T) == typeof(string))//需要返回提示信息
                {
                    result = (T)Convert.ChangeType(
                        PublicFuction.CNullToStr(JsonObj["errorMsg"])
                        , typeof(T));
                }
                else //需要返回true或false
                {
                    // For other result types the value passed on is the comparison "resultCode <
                    // 0". A missing resultCode goes through CNullToInt before the comparison.
                    result = (T)Convert.ChangeType(
                        (PublicFuction.CNullToInt(JsonObj["resultCode"]) < 0)
                        , typeof(T));
                }
            }
            catch (Exception ex)
            {
                dbLog.LogException("业务代理处理异常", ex);
                // On any failure, including HTTP errors or a response that is not JSON, string
                // callers get the exception message and other callers get false.
                if (typeof(T) == typeof(string))//需要返回提示信息
                {
                    result = (T)Convert.ChangeType(
                        PublicFuction.CNullToStr(ex.Message)
                        , typeof(T));
                }
                else
                {
                    result = (T)Convert.ChangeType(false, typeof(T));
                }
            }
            dbLog.LogMessage(string.Format("结束业务代理的{0}事件转发处理", actionName));
            return result;
        }

        public override bool BeforeRecedeRestart(bool fromBPM)
        {
            return ProxyRequest<bool>("BeforeRecedeRestart");
        }

        public override string RecedeRestart(bool fromBPM)
        {
            return ProxyRequest<string>("RecedeRestart");
        }

        public override bool BeforeReject(bool fromBPM)
        {
            return ProxyRequest<bool>("BeforeReject");
        }

        public override string Reject(bool fromBPM)
        {
            return ProxyRequest<string>("Reject");
        }


        public override bool BeforeDelete(bool fromBPM)
        {
            return ProxyRequest<bool>("BeforeDelete");
        }

        public override string TaskDelete(bool fromBPM)
        {
            return ProxyRequest<string>("TaskDelete");
        }

        public override bool BeforeJump(bool fromBPM, int[] fromStepIds, string toStepName)
        {
            return ProxyRequest<bool>("BeforeJump");
        }

        public override string Jump(bool fromBPM, int[] fromStepIds, string toStepName)
        {
            return ProxyRequest<string>("Jump");
        }

        public override string TaskDestroy(bool fromBPM)
        {
            return ProxyRequest<string>("TaskDestroy");
        }

        public override bool BeforeRecedeBack(int fromStepID, int[] toStepIDs)
        {
            return ProxyRequest<bool>("BeforeRecedeBack");
        }

        public override string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs)
        {
            return ProxyRequest<string>("RecedeBack");
        }

        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            Hashtable ht = new Hashtable();
            if (doc != null)
            {
                // Converts the whole form XML to JSON so the endpoint gets the form's structure
                // along with IsFinished. When doc is null, only the base context is sent.
                string FormJsonStr = JsonConvert.SerializeXmlNode(doc);
                JObject formObj = JObject.Parse(FormJsonStr);
                ht.Add("IsFinished", IsFinished);
                ht.Add("Form", formObj);
            }
            return ProxyRequest<string>("DoCustomBusiness", ht);
        }

        public override string PickBackRestart(bool fromBPM)
        {
            return ProxyRequest<string>("PickBackRestart");
        }

        public override bool BeforePickBackRestart(bool fromBPM)
        {
            return ProxyRequest<bool>("BeforePickBackRestart");
        }

        public override string Abort(bool fromBPM)
        {
            return ProxyRequest<string>("Abort");
        }

        public override bool BeforeAbort(bool fromBPM)
        {
            return ProxyRequest<bool>("BeforeAbort");
        }

        public override string Continue(bool fromBPM)
        {
            return ProxyRequest<string>("Continue");
        }

        public override bool BeforeContinue(bool fromBPM)
        {
            return ProxyRequest<bool>("BeforeContinue");
        }

        public override bool BeforeApproved()
        {
            return ProxyRequest<bool>("BeforeApproved");
        }

        public override string Approved()
        {
            return ProxyRequest<string>("Approved");
        }

        public override string StepBtachApproved(bool isTaskFinish, int stepid)
        {
            string b = string.Empty;

            // Runs the per-step event first. The whole-task Approved event is forwarded only if
            // the step returned no error and the batch finished the task.
            b = StepApproved(stepid);

            if (string.IsNullOrEmpty(b))
            {
                if (isTaskFinish)
                {
                    b = Approved();
                }
            }

            return b;
        }

        public override string StepApproved(int stepid)
        {
            return ProxyRequest<string>("StepApproved");
        }

        public override bool BeforeStepApproved(bool isBatchApproved, string Method, XmlDocument doc)
        {
            Hashtable ht = new Hashtable();
            if (doc != null)
            {
                // Sends the form as JSON before approval so the endpoint can check it. IsFinished
                // is not included here.
                string FormJsonStr = JsonConvert.SerializeXmlNode(doc);
                JObject formObj = JObject.Parse(FormJsonStr);
                ht.Add("Form", formObj);
            }
            return ProxyRequest<bool>("BeforeStepApproved", ht);
        }
    }
}
