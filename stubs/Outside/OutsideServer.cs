// 替身：处理程序调用的外部系统（费控、档案、V9/V10 平台、第三方 OA、工行、步骤状态接收、泛微待办、业务代理、单点登录 WorkFlowService.jws、附件/呼叫中心 Attach.asmx）的简单替身；呼叫中心与第三方待办答自记录文件，附件下载答自记录文件旁 attachments 目录中的文件
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using Formatting = Newtonsoft.Json.Formatting;
using Newtonsoft.Json.Linq;

namespace Outside
{
    /// <summary>
    /// 只听 127.0.0.1。路径的第一段是外部系统（System_ParamValue 中的地址，见 web/App_Data/outside.xml）：
    /// v9、v10、archive、expense、oa、icbc、step、community、cloud、hotent、yz、weaver、proxy、axis、attach。
    /// 按收到的内容应答该系统的成功报文；请求内容含 "error" 或路径含 "/error" 时应答该系统的错误报文。
    /// 每个请求（方法、路径、内容）追加到日志文件。
    /// 呼叫中心、云客服待办、宏天待办、YZ 可发起流程按记录文件（DataSet XML，默认日志旁的 outside.records）应答；
    /// 附件下载答记录文件旁 attachments 目录中的文件。
    /// </summary>
    public static class OutsideServer
    {
        private static HttpListener listener;
        private static string journal;
        private static string records;
        private static readonly object journalLock = new object();
        private static long lastID;

        /// <summary>
        /// 测试用：为 true 时每个请求都应答该系统的错误报文
        /// </summary>
        public static bool Refuse;

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8091;
            string path = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data/outside.journal");
            Start(port, path);
            if (args.Length > 2)
            {
                records = Path.GetFullPath(args[2]);
            }
            Console.WriteLine("外部系统替身：http://127.0.0.1:" + port + "/ ，日志 " + journal + " ，记录 " + records);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// 启动（本进程已启动时只改日志文件）；记录文件为日志旁的 outside.records，附件在它旁边的 attachments 目录
        /// </summary>
        public static void Start(int port, string journalPath)
        {
            journal = Path.GetFullPath(journalPath);
            records = Path.Combine(Path.GetDirectoryName(journal), "outside.records");
            Directory.CreateDirectory(Path.GetDirectoryName(journal));
            if (listener != null)
            {
                return;
            }
            HttpListener l = new HttpListener();
            l.Prefixes.Add("http://127.0.0.1:" + port + "/");
            l.Start();
            listener = l;
            l.BeginGetContext(OnContext, l);
        }

        private static void OnContext(IAsyncResult ar)
        {
            HttpListener l = (HttpListener)ar.AsyncState;
            HttpListenerContext ctx;
            try
            {
                ctx = l.EndGetContext(ar);
                l.BeginGetContext(OnContext, l);
            }
            catch (Exception)
            {
                return;
            }
            try
            {
                Handle(ctx);
            }
            catch (Exception)
            {
                // 对方已断开
            }
        }

        private static void Handle(HttpListenerContext ctx)
        {
            string body;
            using (StreamReader reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }
            string path = ctx.Request.Url.AbsolutePath;
            string query = ctx.Request.Url.Query;
            lock (journalLock)
            {
                File.AppendAllText(journal, "== " + ctx.Request.HttpMethod + " " + path + query + "\n" + body + "\n", new UTF8Encoding(false));
            }
            bool error = Refuse || (path + query + body).IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0;
            string system = path.Trim('/').Split('/')[0].ToLower();
            string contentType = "application/json;charset=utf-8";
            string answer;
            int status = 200;
            try
            {
                switch (system)
                {
                    case "axis":
                        contentType = "text/xml;charset=utf-8";
                        answer = Axis(body, ctx.Request.Url.GetLeftPart(UriPartial.Path), error);
                        break;
                    case "attach":
                        contentType = "text/xml;charset=utf-8";
                        answer = Asmx(body, error);
                        if (error)
                        {
                            status = 500;
                        }
                        break;
                    default:
                        answer = Json(system, path, body, error);
                        break;
                }
            }
            catch (Exception ex)
            {
                status = 400;
                answer = ex.Message;
                contentType = "text/plain;charset=utf-8";
            }
            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = contentType;
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        private static string Json(string system, string path, string body, bool error)
        {
            string refusal = "外部系统拒绝：" + path;
            JObject o = new JObject();
            switch (system)
            {
                case "v9":
                    // NW 总线：[{"Request":{"Head":{"NWCode":..},"Data":{..}}}]
                    JObject request = (JObject)JArray.Parse(body)[0]["Request"];
                    JObject data = request["Data"] as JObject;
                    if (data != null && data["eventname"] != null)
                    {
                        o["resultCode"] = error ? "500" : "200";
                        o["resultMsg"] = error ? refusal : "成功";
                        return o.ToString(Formatting.None);
                    }
                    JObject respData = new JObject();
                    respData["NWRespCode"] = error ? "9999" : "0000";
                    respData["NWErrMsg"] = error ? refusal : "";
                    if (!error)
                    {
                        JObject record = new JObject();
                        record["result"] = true;
                        record["message"] = "";
                        record["id"] = data != null && data["id"] != null ? data["id"] : new JValue(Interlocked.Increment(ref lastID));
                        respData["Record"] = new JArray(record);
                    }
                    JObject response = new JObject();
                    response["Head"] = request["Head"];
                    response["Data"] = respData;
                    return new JArray(new JObject(new JProperty("Response", response))).ToString(Formatting.None);
                case "v10":
                    o["resultCode"] = error ? "500" : "200";
                    o["resultMsg"] = error ? refusal : "成功";
                    if (!error && path.EndsWith("/getToken"))
                    {
                        o["resultData"] = new JObject(new JProperty("token", Guid.NewGuid().ToString("N")));
                    }
                    return o.ToString(Formatting.None);
                case "archive":
                    if (path.EndsWith("/token"))
                    {
                        // OAuth2 client_credentials
                        if (error)
                        {
                            o["error"] = "invalid_client";
                            o["error_description"] = refusal;
                        }
                        else
                        {
                            o["access_token"] = Guid.NewGuid().ToString("N");
                        }
                        return o.ToString(Formatting.None);
                    }
                    JObject answerMeta = new JObject();
                    answerMeta["respCode"] = error ? "9999" : "0000";
                    answerMeta["respMsg"] = error ? refusal : "成功";
                    o["meta"] = answerMeta;
                    return o.ToString(Formatting.None);
                case "expense":
                    if (path.EndsWith("/token"))
                    {
                        if (error)
                        {
                            o["errcode"] = "40001";
                            o["errmsg"] = refusal;
                        }
                        else
                        {
                            o["access_token"] = Guid.NewGuid().ToString("N");
                        }
                        return o.ToString(Formatting.None);
                    }
                    o["errcode"] = error ? "1" : "0";
                    o["errmsg"] = error ? refusal : "";
                    return o.ToString(Formatting.None);
                case "weaver":
                    o["operResult"] = error ? "0" : "1";
                    o["message"] = error ? refusal : "成功";
                    return o.ToString(Formatting.None);
                case "yz":
                    // YZSoft BPM 流程目录
                    o["success"] = !error;
                    if (error)
                    {
                        o["errorMessage"] = refusal;
                    }
                    else
                    {
                        // 该帐号可发起的流程（表 YzProcess：Account、ProcessName）
                        JArray children = Rows("YzProcess", body);
                        o["total"] = children.Count;
                        o["children"] = children;
                    }
                    return o.ToString(Formatting.None);
                case "bpm":
                    // BPM 站点发起流程（XMLService/PostForServer.aspx）：调用方看应答中有无 success
                    if (error)
                    {
                        o["errorMessage"] = refusal;
                    }
                    else
                    {
                        o["success"] = true;
                    }
                    return o.ToString(Formatting.None);
                case "proxy":
                    o["resultCode"] = error ? -1 : 0;
                    o["errorMsg"] = error ? refusal : "";
                    return o.ToString(Formatting.None);
                default:
                    // oa、icbc、step、community、cloud、hotent：{"code":"0","msg":..}
                    o["code"] = error ? "1" : "0";
                    o["msg"] = error ? refusal : "成功";
                    // 该帐号的待办：云客服（表 CloudWaitTask）、宏天（表 HotentTodo），各列即 DataItem / RowItem 的属性
                    if (!error && system == "cloud")
                    {
                        o["data"] = Rows("CloudWaitTask", body);
                    }
                    if (!error && system == "hotent")
                    {
                        o["rows"] = Rows("HotentTodo", body);
                    }
                    return o.ToString(Formatting.None);
            }
        }

        /// <summary>
        /// Axis RPC/encoded（WorkFlowService.jws）：各方法返回 &lt;root&gt;&lt;returnCode/&gt;&lt;returnMsg/&gt;&lt;/root&gt;
        /// </summary>
        private static string Axis(string body, string serviceUrl, bool error)
        {
            XmlElement call = SoapCall(body);
            string root = "<root><returnCode>" + (error ? "1" : "0") + "</returnCode><returnMsg>" + (error ? "外部系统拒绝：" + call.LocalName : "成功") + "</returnMsg></root>";
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
                + "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"><soapenv:Body>"
                + "<ns1:" + call.LocalName + "Response soapenv:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\" xmlns:ns1=\"" + serviceUrl + "\">"
                + "<" + call.LocalName + "Return xsi:type=\"xsd:string\">" + SecurityElement(root) + "</" + call.LocalName + "Return>"
                + "</ns1:" + call.LocalName + "Response></soapenv:Body></soapenv:Envelope>";
        }

        /// <summary>
        /// ASMX document/literal（Attach.asmx）：文件下载返回附件目录中该文件的字节，呼叫中心统计取自记录；错误时 SOAP Fault
        /// </summary>
        private static string Asmx(string body, bool error)
        {
            XmlElement call = SoapCall(body);
            string name = call.LocalName;
            string inner;
            if (error)
            {
                return "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><soap:Fault><faultcode>soap:Server</faultcode><faultstring>"
                    + SecurityElement("外部系统拒绝：" + name) + "</faultstring></soap:Fault></soap:Body></soap:Envelope>";
            }
            // 附件的内容为附件目录中的文件；没有该文件时长度为 0、不带结果；分段下载读完后不再带结果
            byte[] content = Attachment(call);
            int length = content == null ? 0 : content.Length;
            if (name == "DownloadFileLength")
            {
                inner = "<" + name + "Result>" + length + "</" + name + "Result>";
            }
            else if (name == "DownloadFile")
            {
                inner = content == null ? "" : "<" + name + "Result>" + Convert.ToBase64String(content) + "</" + name + "Result>";
            }
            else if (name.StartsWith("Down"))
            {
                int offset = call["offset"] == null ? 0 : int.Parse(call["offset"].InnerText);
                int buflen = call["buflen"] == null ? length : int.Parse(call["buflen"].InnerText);
                inner = (offset < length ? "<" + name + "Result>" + Convert.ToBase64String(content, offset, Math.Min(buflen, length - offset)) + "</" + name + "Result>" : "")
                    + "<filelen>" + length + "</filelen>";
            }
            else
            {
                inner = CallCenter(call);
            }
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
                + "<" + name + "Response xmlns=\"" + call.NamespaceURI + "\">" + inner + "</" + name + "Response></soap:Body></soap:Envelope>";
        }

        /// <summary>
        /// 附件服务的文件：记录文件旁 attachments 目录下，请求的路径（storepath / userpath / Path，可空）中的文件（filename / fileId / FileName）；
        /// 没有该文件时为 null
        /// </summary>
        private static byte[] Attachment(XmlElement call)
        {
            XmlElement file = call["filename"] ?? call["fileId"] ?? call["FileName"];
            XmlElement dir = call["storepath"] ?? call["userpath"] ?? call["Path"];
            if (file == null)
            {
                return null;
            }
            string folder = Path.Combine(Path.GetDirectoryName(records), "attachments");
            string path = Path.GetFullPath(Path.Combine(folder, (dir == null ? "" : dir.InnerText).Replace('\\', '/'), file.InnerText));
            if (!File.Exists(path))
            {
                return null;
            }
            return File.ReadAllBytes(path);
        }

        /// <summary>
        /// 呼叫中心的 …Result 元素：期间（BeginDate..EndDate，按日期含两端）、工作组 strWGId（空为全部）内的通话（表 CallRecord：CallTime、WGId、
        /// AgentID、Duration 秒、Satisfied 1 满意 / 0 不满意 / 空为未评价）。满意率 = 满意 / 已评价，通话时长为合计，
        /// 按时段、按日为通话数；考勤为该座席（AgentID，空为全部）期间内的考勤记录（表 AgentAttend：AgentID、AttendDate ...）
        /// </summary>
        private static string CallCenter(XmlElement call)
        {
            DateTime begin = DateTime.Parse(call["BeginDate"].InnerText, CultureInfo.InvariantCulture).Date;
            DateTime end = DateTime.Parse(call["EndDate"].InnerText, CultureInfo.InvariantCulture).Date;
            if (call.LocalName == "AgentOpAttendCheck")
            {
                DataTable attend = Records("AgentAttend");
                DataTable found = attend.Clone();
                foreach (DataRow r in attend.Rows)
                {
                    DateTime day = DateTime.Parse(Text(r, "AttendDate"), CultureInfo.InvariantCulture).Date;
                    if (day >= begin && day <= end && (Text(call, "AgentID") == "" || Text(r, "AgentID") == Text(call, "AgentID")))
                    {
                        found.ImportRow(r);
                    }
                }
                return DataSetXml(call, found);
            }
            int rated = 0, satisfied = 0, duration = 0;
            SortedDictionary<string, int> counts = new SortedDictionary<string, int>(StringComparer.Ordinal);
            foreach (DataRow r in Records("CallRecord").Rows)
            {
                DateTime time = DateTime.Parse(Text(r, "CallTime"), CultureInfo.InvariantCulture);
                if (time.Date < begin || time.Date > end || (Text(call, "strWGId") != "" && Text(r, "WGId") != Text(call, "strWGId")))
                {
                    continue;
                }
                if (Text(r, "Satisfied") != "")
                {
                    rated++;
                    satisfied += Text(r, "Satisfied") == "1" ? 1 : 0;
                }
                duration += Text(r, "Duration") == "" ? 0 : int.Parse(Text(r, "Duration"));
                string key = call.LocalName == "CallPeriodNum" ? time.Hour.ToString("00") : time.ToString("yyyy-MM-dd");
                counts[key] = counts.ContainsKey(key) ? counts[key] + 1 : 1;
            }
            switch (call.LocalName)
            {
                case "TotalSatisfyRate":
                    return "<TotalSatisfyRateResult>" + XmlConvert.ToString(rated == 0 ? 0 : (double)satisfied / rated) + "</TotalSatisfyRateResult>";
                case "CallDuration":
                    return "<CallDurationResult>" + duration + "</CallDurationResult>";
                default:
                    // CallPeriodNum：Hour（时）、Num；CallEveryDayNum：CallDate（日期）、Num
                    DataTable dt = new DataTable(call.LocalName);
                    dt.Columns.Add(call.LocalName == "CallPeriodNum" ? "Hour" : "CallDate", call.LocalName == "CallPeriodNum" ? typeof(int) : typeof(string));
                    dt.Columns.Add("Num", typeof(int));
                    foreach (KeyValuePair<string, int> c in counts)
                    {
                        dt.Rows.Add(c.Key, c.Value);
                    }
                    return DataSetXml(call, dt);
            }
        }

        /// <summary>
        /// 记录文件中的表（没有文件或没有该表时为空表）
        /// </summary>
        private static DataTable Records(string table)
        {
            DataSet ds = new DataSet();
            if (File.Exists(records))
            {
                ds.ReadXml(records);
            }
            return ds.Tables.Contains(table) ? ds.Tables[table] : new DataTable(table);
        }

        /// <summary>
        /// 表中帐号为请求的 account 的行，Account 以外的各列为属性
        /// </summary>
        private static JArray Rows(string table, string body)
        {
            string account = (string)JObject.Parse(body)["account"];
            DataTable dt = Records(table);
            JArray rows = new JArray();
            foreach (DataRow r in dt.Rows)
            {
                if (Text(r, "Account") != account)
                {
                    continue;
                }
                JObject row = new JObject();
                foreach (DataColumn c in dt.Columns)
                {
                    if (c.ColumnName != "Account" && !r.IsNull(c))
                    {
                        row[c.ColumnName] = Convert.ToString(r[c]);
                    }
                }
                rows.Add(row);
            }
            return rows;
        }

        private static string Text(DataRow r, string column)
        {
            return r.Table.Columns.Contains(column) ? Convert.ToString(r[column]) : "";
        }

        private static string Text(XmlElement call, string name)
        {
            return call[name] == null ? "" : call[name].InnerText;
        }

        /// <summary>
        /// 返回 DataSet 的 …Result 元素（在请求的命名空间中）：架构加 diffgram
        /// </summary>
        private static string DataSetXml(XmlElement call, DataTable dt)
        {
            DataSet ds = new DataSet("NewDataSet");
            ds.Tables.Add(dt);
            StringBuilder sb = new StringBuilder();
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.OmitXmlDeclaration = true;
            settings.ConformanceLevel = ConformanceLevel.Fragment;
            using (XmlWriter w = XmlWriter.Create(sb, settings))
            {
                w.WriteStartElement(call.LocalName + "Result", call.NamespaceURI);
                ((IXmlSerializable)ds).WriteXml(w);
                w.WriteEndElement();
            }
            return sb.ToString();
        }

        private static XmlElement SoapCall(string body)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(body);
            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("soap", "http://schemas.xmlsoap.org/soap/envelope/");
            XmlNode soapBody = doc.SelectSingleNode("/soap:Envelope/soap:Body", ns);
            foreach (XmlNode n in soapBody.ChildNodes)
            {
                if (n is XmlElement)
                {
                    return (XmlElement)n;
                }
            }
            throw new Exception("SOAP 请求没有方法元素");
        }

        private static string SecurityElement(string text)
        {
            return System.Security.SecurityElement.Escape(text);
        }
    }
}
