/*
 * Forwards workflow events to external HTTP services, driven by enabled rows in WF_EventAgent that
 * match the process name and the event name. Each lifecycle override passes its event name to
 * Agent. Agent reads the first matching row and builds a request: a JSON body carrying Base64 XML
 * form data for "v10" rows, or a packaged parameter list for "v9" rows. It then posts the request,
 * parses resultCode and resultMsg from the reply, and writes a row to BPM_EventBusinessOpLog.
 * Service base addresses are looked up once and cached in static fields that all instances share.
 * A StateSync row turns a non-200 reply into an exception, which the engine receives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using BPM;
using BPM.Client;
using COSystemLib.Ado;
using COSystemLib.BPMWorkFlow;
using COSystemLib.Base;
using COSystemLib.Log;
using COSystemLib.OfficeMacro;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data;

using COSystemLib;
using COSystemLib.Base;
using System.Collections;

namespace PrideNex.Process
{
    /// <summary>
    /// 代办任务事件方法
    /// </summary>
    public class EventAgent : CustomBPMHandler
    {
        #region 字段

        /// <summary>
        /// logger 
        /// </summary>
        static ILogger logger = new DBLogger();

        /// <summary>
        /// V9 接口地址
        /// </summary>
        private static string _V9_URL = "";

        /// <summary>
        /// V10 .net 接口地址
        /// </summary>
        private static string _V10_URL = "";
        #endregion

        // BPM服务以 (taskid, processName) 构造：Agent 按流程名查 WF_EventAgent
        public EventAgent() { }
        public EventAgent(int taskid, string processName) : base(taskid, processName) { }

        #region 属性
        /// <summary>
        /// 获取V9接口主机名
        /// </summary>
        private static string V9_URL
        {
            get
            {
                // The empty string marks "not loaded yet", so the parameter lookup runs on first
                // access and the result is kept for the life of the process. If the lookup itself
                // yields an empty value, it is repeated on the next access.
                if (_V9_URL.Equals(""))
                {
                    _V9_URL = new SystemParamValue().getParamValue("9010050005", "1");
                }
                return _V9_URL;
            }
        }

        /// <summary>
        /// 获取V10接口主机名
        /// </summary>
        private static string V10_URL
        {
            get
            {
                // Same lazy caching as V9_URL, but for the V10 base address; both are shared by
                // every EventAgent instance.
                if (_V10_URL.Equals(""))
                {
                    _V10_URL = new SystemParamValue().getParamValue("90100516", "8");
                }
                return _V10_URL;
            }
        }
        #endregion

        #region 通用方法
        /// <summary>
        /// 查询当前流程配置接口
        /// </summary>
        /// <returns></returns>       
        public DataTable GetAgentList(string en)
        {
            DataTable dt = new DataTable();
            ParameterList pl = new ParameterList();
            // processName comes from the constructor arguments, so an instance built with the
            // parameterless constructor matches rows only by whatever the base class holds.
            pl.addParameter("@ProcessName", processName);
            pl.addParameter("@EventName", en);
            // Agent reads only Rows[0], so when several enabled rows share a process and event
            // name, only the first one returned takes effect.
            string sql = @"select * from WF_EventAgent with(nolock) where Enable = 1 and ProcessName=@ProcessName and EventName = @EventName";
            DataSource.Query(sql, pl, dt);
            return dt;
        }

        /// <summary>
        /// GetLastStepID
        /// </summary>
        /// <returns></returns>
        public int GetLastStepID()
        {
            // -1 is returned only when the query yields no row at all; otherwise the value is
            // whatever CNullToInt makes of MAX(StepID). Agent sends it as laststepid in the V10
            // body.
            int laststepid = -1;
            DataTable dt = new DataTable();
            string sql = $@"select MAX(StepID) LastStepID from {BPMDBSetting.DBNameSql}BPMInstProcSteps where TaskID = {TaskID}";
            DataSource.Query(sql, null, dt);
            if (dt != null && dt.Rows.Count > 0)
            {
                laststepid = PublicFuction.CNullToInt(dt.Rows[0][0]);
            }
            return laststepid;
        }

        #region V9报文处理
        /// <summary>
        /// 包装V9 请求报文规则
        /// </summary>
        /// <param name="NWCode">NWCode</param>
        /// <param name="param">参数</param>
        /// <returns></returns>
        private string GetV9PackageContent(string NWCode, Hashtable param)
        {
            StringBuilder sb = new StringBuilder();
            // The caller's Hashtable is modified here, and uid is added only when it is absent, so
            // a uid the caller supplied is kept.
            if (!param.ContainsKey("uid"))
            {
                param.Add("uid", SystemUsers.UserID);
            }
            IDictionaryEnumerator enu = param.GetEnumerator();
            // Key order in the output follows Hashtable enumeration, not insertion order, so
            // receivers must read fields by name.
            while (enu.MoveNext())
            {
                sb.Append("\"" + enu.Key + "\":\"" + enu.Value + "\",");
            }
            // Drops the trailing comma left by the loop; with an empty table nothing is removed
            // and Data stays empty.
            if (sb.Length > 0)
            {
                sb.Remove(sb.Length - 1, 1);
            }
            // Example: NWCode "Order_Sync" with taskid 5 gives [{"Request": {"Head": {"NWCode":
            // "Order_Sync"}, "Data": {"taskid":"5",...}}}], with every value written as a JSON
            // string.
            string strReqXml = @"[{""Request"": {""Head"": {""NWCode"": """ + NWCode + @"""}, ""Data"": {" + sb.ToString() + @"}}}]";
            return strReqXml;
        }
        #endregion

        #region V10 报文处理  2020-4-7
        /// <summary>
        /// 获取 .NET 项目统一session
        /// </summary>
        /// <returns></returns>
        private string GetV10Token()
        {
            string token = string.Empty;
            SystemParamValue spv = new SystemParamValue();
            // All three settings come from the same parameter group, and entry 8 is also the base
            // read by V10_URL, so the token endpoint sits under the V10 service address.
            string url = spv.GetParamValue(90100516L, 8) + "/api/oauth/oauth/getToken";
            string appId = spv.GetParamValue(90100516L, 3);
            string appSecret = spv.GetParamValue(90100516L, 7);
            string userCode = SystemUsers.Account;

            DateTime dtStart = new System.DateTime(1970, 1, 1, 8, 0, 0);
            // Seconds elapsed since the fixed epoch at 08:00 local time. On a clock set to UTC+8
            // this equals the Unix timestamp; for example, 100 seconds after that instant it gives
            // "100".
            string timestamp = Convert.ToInt32((DateTime.Now - dtStart).TotalSeconds).ToString();

            Dictionary<string, string> dicParm = new Dictionary<string, string>();
            dicParm.Add("appid", appId);
            dicParm.Add("appsecret", appSecret);
            dicParm.Add("useraccount", userCode);
            dicParm.Add("timestamp", timestamp);
            url = url + $"?appid={appId}&appsecret={appSecret}&useraccount={userCode}&timestamp={timestamp}";
            string responseBody = string.Empty;
            responseBody = PublicFunction.GetWebRequest(url, null, "GET");
            try
            {
                // A reply that does not parse, or has no resultCode, throws and is rethrown to
                // Agent. A parsed reply whose code is not "200" returns an empty token instead.
                JObject jo = JObject.Parse(responseBody);
                string resultCode = jo.SelectToken("resultCode").ToString();
                if (resultCode.Equals("200"))
                {
                    token = jo.SelectToken("resultData.token").ToString();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return token;
        }


        #endregion
        #endregion

        #region 静态方法
        /// <summary>
        /// 记录日志
        /// </summary>
        /// <param name="ServiceName"></param>
        /// <param name="NWCode"></param>
        /// <param name="EventName"></param>
        /// <param name="TaskID"></param>
        /// <param name="StepID"></param>
        /// <param name="CurrUserID"></param>
        /// <param name="FailReason"></param>
        /// <param name="RequestData"></param>
        /// <param name="HandleStatus"></param>
        private static void WriteJavaEventLog(string ServiceName, string NWCode, string EventName, string TaskID, string StepID, string CurrUserID,
            string FailReason, string RequestData, int HandleStatus)
        {
            try
            {
                // HandleStatus is 0 for a recorded success or tolerated failure and 1 for a
                // failure, as Agent passes it.
                string Sql = @"INSERT INTO BPM_EventBusinessOpLog (TaskID,StepID,EventName,ServiceName,NWCode,
                            RequestData,HandleStatus,FailReason,TypeID,CreateDate,CreateUserID)
                            VALUES (@TaskID,@StepID,@EventName,@ServiceName,@NWCode,@RequestData,@HandleStatus,@FailReason,@TypeID,GETDATE(),@CreateUserID)";
                ParameterList pl = new ParameterList();
                pl.addParameter("@TaskID", TaskID);
                pl.addParameter("@StepID", StepID);
                pl.addParameter("@EventName", EventName);
                pl.addParameter("@ServiceName", ServiceName);
                pl.addParameter("@NWCode", NWCode);
                // The size int.MaxValue requests an unbounded nvarchar, so the full request body,
                // including the Base64 form data, is stored.
                pl.addParameter("@RequestData", SqlDbType.NVarChar, int.MaxValue, RequestData);
                pl.addParameter("@HandleStatus", SqlDbType.Int, 0, HandleStatus);
                pl.addParameter("@FailReason", FailReason);
                // Only a "v10" service name (in any case) gets TypeID 6; every other service name
                // stores NULL.
                pl.addParameter("@TypeID", ServiceName.ToLower().Equals("v10") ? "6" : null);
                pl.addParameter("@CreateUserID", CurrUserID);
                BPMDataSource.Execute(Sql, pl);
            }
            catch (Exception ex)
            {
                logger.LogException("事件日志记录异常", ex);
            }

        }
        #endregion

        #region 业务表数据
        /// <summary>
        /// Turns a form cell into text for the XML: null becomes empty, a DateTime uses a fixed
        /// 24-hour pattern such as "2000-01-02 13:04:05", a byte array becomes Base64, and anything
        /// else uses ToString.
        /// </summary>
        private string FormatValue(object value)
        {
            if (value == null)
                return string.Empty;
            if (value is DateTime)
                return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss");
            if (value is byte[])
            {
                return Convert.ToBase64String((byte[])value);
            }
            return value.ToString();
        }

        /// <summary>
        /// Wraps all rows of one form table in a Data element; a table with no rows still yields an
        /// empty Data element.
        /// </summary>
        private void WriteData(FlowDataTable table, StringBuilder sb)
        {
            sb.AppendLine("<Data>");

            foreach (FlowDataRow row in table.Rows)
            {
                WriteRow(table, row, sb);
            }

            sb.AppendLine("</Data>");
        }

        private void WriteRow(FlowDataTable table, FlowDataRow row, StringBuilder sb)
        {

            sb.AppendLine("<Row>");

            // Each column becomes an element named after its key. Only the value passes through
            // SecurityElement.Escape, which replaces <, >, &, quotes and apostrophes with
            // entities; the key is written unchanged.
            foreach (string key in row.Keys)
            {
                sb.Append("<");
                sb.Append(key);
                sb.Append(">");
                sb.Append(System.Security.SecurityElement.Escape(FormatValue(row[key])));
                sb.Append("</");
                sb.Append(key);
                sb.Append(">");
                sb.AppendLine();
            }
            sb.AppendLine("</Row>");
        }

        /// <summary>
        /// 使用Base64对字符串进行编码
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public string Base64Encode(string source)
        {
            // UTF-8 is the default, and GetFormReadData relies on it when encoding the form XML.
            return Base64Encode(Encoding.UTF8, source);
        }

        /// <summary>
        /// 使用Base64对字符串进行编码
        /// </summary>
        /// <param name="encodeType">编码类型</param>
        /// <param name="source"></param>
        /// <returns></returns>
        public string Base64Encode(Encoding encodeType, string source)
        {
            string result = string.Empty;
            // Converting bytes to Base64 does not fail on valid bytes, so the result is normally
            // the encoded text rather than the original string.
            byte[] bytes = encodeType.GetBytes(source);
            try
            {
                result = Convert.ToBase64String(bytes);
            }
            catch
            {
                result = source;
            }

            return result;
        }

        /// <summary>
        /// 使用Base64对字符串进行解码
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        public string Base64Decode(string result)
        {
            // Reverses Base64Encode(string) when the same UTF-8 encoding is used.
            return Base64Decode(Encoding.UTF8, result);
        }


        /// <summary>
        /// 使用Base64对结果集进行解码
        /// </summary>
        /// <param name="encodeType">编码类型</param>
        /// <param name="result"></param>
        /// <returns></returns>
        public static string Base64Decode(Encoding encodeType, string result)
        {
            string decode = string.Empty;
            byte[] bytes = Convert.FromBase64String(result);
            try
            {
                decode = encodeType.GetString(bytes);
            }
            catch
            {
                decode = result;
            }

            return decode;
        }


        /// <summary>
        /// XML数据读取
        /// </summary>
        /// <param name="taskID"></param>
        /// <returns></returns>
        public string GetFormReadData(int taskID)
        {
            StringBuilder sb = new StringBuilder();
            List<FlowDataTable> values = new List<FlowDataTable>();
            using (BPMConnection con = new BPMConnection())
            {
                // The connection is opened only for reading the form data and is closed by the
                // using block, including when the method returns from inside it.
                con.WebOpen();
                FlowDataSet ds = BPMProcess.GetFormDataForRead(con, taskID);

                sb.AppendLine("<Result>");
                // Each table becomes an element named after the table. DataSource is added only
                // for a non-default source, IsRepeatableTable only when true, and AllowAddRecord
                // only when false, so absent attributes mean the defaults.
                foreach (FlowDataTable table in ds.Tables)
                {
                    sb.Append("<");
                    sb.Append(table.TableName);
                    if (!TableIdentityHelper.IsDefaultDataSource(table.DataSourceName))
                        sb.Append(" DataSource=\"" + table.DataSourceName + "\"");
                    if (table.IsRepeatableTable)
                        sb.Append(" IsRepeatableTable=\"true\"");
                    if (!table.AllowAddRecord)
                        sb.Append(" AllowAddRecord=\"false\"");
                    sb.Append(">");
                    sb.AppendLine();

                    WriteData(table, sb);

                    sb.AppendLine("</" + table.TableName + ">");
                }
                sb.AppendLine("</Result>");
                // Example: a repeatable table Items with one row qty=2 gives <Result><Items
                // IsRepeatableTable="true"><Data><Row><qty>2</qty></Row></Data></Items></Result>.
                // That text is Base64 encoded so it fits in the JSON body as a single string.
                return Base64Encode(sb.ToString());
            }
        }
        #endregion

        /// <summary>
        /// 根据流程名称及事件名称查询接口配置表并进行请求处理 2020年4月28日
        /// 说明: 更改V10、V9代办方法接口地址处理  2020年9月27日17:21:54
        /// </summary>
        /// <param name="en"></param>
        public void Agent(string en)
        {
            logger.LogMessage($"流程事件触发:{en}");
            string url = ""; string sysCode = ""; string api = "";
            int StateSync = 0; int authValidate = 0;
            string requestBody = ""; string responseBody = "";
            try
            {
                // If no enabled configuration row exists for this process and event, nothing is
                // sent or logged and the event passes silently.
                DataTable dt = GetAgentList(en);
                if (dt != null && dt.Rows.Count > 0)
                {
                    logger.LogMessage("流程事件：" + en + ",流程名称：" + processName + ",TaskID：" + TaskID + "，StepID：" + StepID + ",开始处理");
                    #region
                    sysCode = PublicFuction.CNullToStr(dt.Rows[0]["SysCode"]);
                    api = PublicFuction.CNullToStr(dt.Rows[0]["API"]);
                    StateSync = PublicFuction.CNullToInt(dt.Rows[0]["StateSync"]);
                    authValidate = PublicFuction.CNullToInt(dt.Rows[0]["Auth"]);
                    string formData = "";
                    // The last step id and form data are gathered for every system code, although
                    // only the V10 body uses them.
                    int laststepid = GetLastStepID();
                    // Form data is read only for a positive taskID; otherwise requestBody in the
                    // V10 body is an empty string.
                    if (taskID > 0)
                    {
                        formData = GetFormReadData(taskID);
                    }
                    // A system code other than v10 or v9 leaves responseBody empty. JObject.Parse
                    // then throws, so the catch block logs the event as failed and rethrows.
                    switch (sysCode.ToLower())
                    {
                        case "v10":
                            // Any API value containing "http" is taken as a complete address.
                            // Otherwise it is appended to the cached V10 base: "flow/notify"
                            // becomes V10_URL + "/flow/notify".
                            if (api.ToLower().Contains("http"))
                            {
                                url = api;
                            }
                            else
                            {
                                url = V10_URL + "/" + api;
                            }
                            // The anonymous property names become the JSON keys: processName,
                            // nodeName, TaskID, StepID, laststepid, operatingID, currEvent and
                            // requestBody.
                            var v10_body = new { processName, nodeName = StepName, TaskID, StepID, laststepid, operatingID = SystemUsers.Account, currEvent = en, requestBody = formData };
                            requestBody = JsonConvert.SerializeObject(v10_body);
                            // With Auth = 1, a new token is requested on every event and sent in a
                            // "token" header.
                            if (authValidate == 1)
                            {
                                string token = GetV10Token();
                                Dictionary<string, string> headers = new Dictionary<string, string>();
                                headers.Add("token", token);
                                responseBody = HttpHelper.PostHeader(url, requestBody, headers);
                            }
                            else
                            {
                                responseBody = HttpHelper.Post(url, requestBody, "application/json");
                            }
                            break;
                        case "v9":
                            // Only the text before the first underscore, lower-cased, selects the
                            // service path: "Order_Sync" becomes V9_URL + "/order/service". The
                            // full API value is still sent as NWCode and eventname.
                            url = V9_URL + "/" + api.Split('_')[0].ToLower() + "/service";
                            Hashtable param = new Hashtable();
                            param.Add("taskid", TaskID);
                            param.Add("stepid", StepID);
                            param.Add("curruserid", SystemUsers.UserID);
                            param.Add("eventname", api);
                            // Adding uid here means GetV9PackageContent finds it present and does
                            // not add it again.
                            param.Add("uid", SystemUsers.UserID);
                            requestBody = GetV9PackageContent(api, param);
                            responseBody = HttpHelper.Post(url, requestBody, "");
                            break;
                    }
                    #endregion
                    logger.LogMessage("请求地址：" + url);
                    logger.LogMessage("请求报文：" + requestBody);
                    logger.LogMessage("响应报文：" + responseBody);
                    // The reply must be JSON; an empty or non-JSON reply throws here and is
                    // handled by the catch block as a failure.
                    JObject jo = JObject.Parse(responseBody);
                    string resultCode = PublicFuction.CNullToStr(jo.SelectToken("resultCode"));
                    string resultMsg = PublicFuction.CNullToStr(jo.SelectToken("resultMsg"));
                    //记录日志
                    if (resultCode == "200" || StateSync == 0)
                    {
                        // Inside this branch the status expression is always 0. Failures with
                        // StateSync 1 are not logged here; they reach the catch block through the
                        // throw below and are logged there with status 1.
                        WriteJavaEventLog(sysCode, api, en, PublicFuction.CNullToStr(TaskID), PublicFuction.CNullToStr(StepID), SystemUsers.UserID.ToString(),
                            resultMsg, requestBody, (resultCode == "200" || StateSync == 0) ? 0 : 1);
                    }
                    //待办任务事件同步时，调用失败,返回原流程节点
                    if (StateSync == 1)
                    {
                        if (resultCode != "200")
                        {
                            throw new NSBPMException(resultMsg);
                        }
                    }
                    logger.LogMessage("流程事件：" + en + ",流程名称：" + processName + ",TaskID：" + TaskID + "，StepID：" + StepID + ",处理成功");
                }                  
            }
            catch (Exception e)
            {
                // Every failure arrives here, whether in configuration lookup, form reading, HTTP,
                // parsing or the StateSync check. sysCode, api and requestBody hold whatever had
                // been set before the failure, possibly empty strings.
                logger.LogMessage("流程事件：" + en + ",流程名称：" + processName + ",TaskID：" + TaskID + "，StepID：" + StepID + ",处理异常");
                WriteJavaEventLog(sysCode, api, en, PublicFuction.CNullToStr(TaskID), PublicFuction.CNullToStr(base.StepID), SystemUsers.UserID.ToString(), e.Message, requestBody, 1);
                // Rethrown as NSBPMException with only the message, so the engine sees the failure
                // text but not the original exception type.
                throw new NSBPMException(e.Message);
            }
        }
        #region ICustomBPMHandler 成员    

        #region 撤回/否决/删除/跳转/撤销

        /// <summary>
        /// In these overrides the return value never changes: Before* methods return true and the
        /// others return "". Only an exception from Agent can stop or fail the engine action.
        /// </summary>
        public override bool BeforeRecedeRestart(bool fromBPM)
        {
            Agent("BeforeRecedeRestart");
            return true;
        }

        public override string RecedeRestart(bool fromBPM)
        {
            Agent("RecedeRestart");
            return "";
        }

        public override bool BeforeReject(bool fromBPM)
        {
            Agent("BeforeReject");
            return true;
        }

        public override string Reject(bool fromBPM)
        {
            Agent("Reject");
            return "";
        }


        public override bool BeforeDelete(bool fromBPM)
        {

            Agent("BeforeDelete");
            return true;
        }

        public override string TaskDelete(bool fromBPM)
        {
            Agent("TaskDelete");
            return "";
        }

        /// <summary>
        /// The jump source and target are not passed on; the external service receives only the
        /// event name plus the task and step context that Agent reads itself.
        /// </summary>
        public override bool BeforeJump(bool fromBPM, int[] fromStepIds, string toStepName)
        {
            Agent("BeforeJump");
            return true;
        }



        public override string Jump(bool fromBPM, int[] fromStepIds, string toStepName)
        {
            Agent("Jump");
            return "";
        }

        public override string TaskDestroy(bool fromBPM)
        {
            Agent("TaskDestroy");
            return "";
        }



        /// <summary>
        /// Unlike the other Before* handlers, this one has no fromBPM flag. The step ids are still
        /// not forwarded.
        /// </summary>
        public override bool BeforeRecedeBack(int fromStepID, int[] toStepIDs)
        {

            Agent("BeforeRecedeBack");
            return true;
        }

        public override string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs)
        {
            Agent("RecedeBack");
            return "";
        }

        #endregion

        /// <summary>
        /// 系统的「体系工具>>数据接口」里面配置节点自定义方法，触发时触发此方法
        /// </summary>
        /// <param name="TaskID"></param>
        /// <param name="StepID"></param>
        /// <param name="Method"></param>
        /// <param name="IsFinished"></param>
        /// <param name="doc"></param>
        /// <param name="isSaved"></param>
        /// <returns></returns>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            // The checks are independent, so one call can raise several events. Example: StepID
            // "30", StepName "开始", IsFinished "0" raises TaskReStart and then StepApproved.
            // IsFinished "1" raises only Approved, even with an empty TaskID. The TaskID and
            // StepID parameters decide only which events fire; Agent uses the instance's own task
            // and step values.
            if (TaskID != "" && StepID == "")
            {
                Agent("TaskStart");
            }
            if (TaskID != "" && StepID != "0" && StepID != "" && this.StepName == "开始")
            {
                Agent("TaskReStart");
            }
            if (TaskID != "" && StepID != "" & IsFinished != "1")
            {
                Agent("StepApproved");
            }
            if (IsFinished == "1")
            {
                Approved();
            }
            return "";
        }

        #region 弃于本版本继续使用
        public override string PickBackRestart(bool fromBPM)
        {
            Agent("PickBackRestart");
            return "";
        }

        public override bool BeforePickBackRestart(bool fromBPM)
        {
            Agent("BeforePickBackRestart");
            return true;
        }


        public override string Abort(bool fromBPM)
        {
            Agent("Abort");
            return "";
        }
        public override bool BeforeAbort(bool fromBPM)
        {
            Agent("BeforeAbort");
            return true;
        }


        public override string Continue(bool fromBPM)
        {
            Agent("Continue");
            return "";
        }

        public override bool BeforeContinue(bool fromBPM)
        {
            Agent("BeforeContinue");
            return true;
        }


        public override bool BeforeApproved()
        {
            Agent("BeforeApproved");
            return true;
        }

        public override string Approved()
        {
            Agent("Approved");
            return "";
        }

        public override string StepBtachApproved(bool isTaskFinish, int stepid)
        {
            string ret = string.Empty;

            // StepApproved returns "" unless Agent throws, so Approved runs whenever isTaskFinish
            // is true. The stepid argument does not reach Agent.
            ret = this.StepApproved(stepid);

            if (string.IsNullOrEmpty(ret))
            {
                if (isTaskFinish == true)
                {
                    ret = this.Approved();
                }
            }

            return ret;
        }

        public override string StepApproved(int stepid)
        {
            Agent("StepApproved");
            return "";
        }

        public override bool BeforeStepApproved(bool isBatchApproved, string Method, XmlDocument doc)
        {
            // A TaskID of -1 switches the event name to BeforeTaskStart, so a separate
            // WF_EventAgent row is needed to handle that case.
            if (this.TaskID == -1)
            {
                Agent("BeforeTaskStart");
            }
            else
            {
                Agent("BeforeStepApproved");
            }
            return true;
        }

        public override string RecedeToPrevStep(bool fromBPM)
        {
            Agent("RecedeToPrevStep");
            return "";
        }

        public override bool BeforeRecedeToPrevStep(bool fromBPM)
        {
            Agent("BeforeRecedeToPrevStep");
            return true;
        }
        #endregion
        #endregion
    }
}
