// 替身：处理程序调用的外部系统（费控、档案、V9/V10 平台、第三方 OA、工行、步骤状态接收、泛微待办、业务代理、单点登录 WorkFlowService.jws、附件/呼叫中心 Attach.asmx）的简单替身
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using Formatting = Newtonsoft.Json.Formatting;
using Newtonsoft.Json.Linq;

namespace Outside
{
    /// <summary>
    /// 只听 127.0.0.1。路径的第一段是外部系统（System_ParamValue 中的地址，见 web/App_Data/outside.xml）：
    /// v9、v10、archive、expense、oa、icbc、step、community、cloud、hotent、yz、weaver、proxy、axis、attach。
    /// 按收到的内容应答该系统的成功报文；请求内容含 "error" 或路径含 "/error" 时应答该系统的错误报文。
    /// 每个请求（方法、路径、内容）追加到日志文件。
    /// </summary>
    public static class OutsideServer
    {
        private static HttpListener listener;
        private static string journal;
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
            Console.WriteLine("外部系统替身：http://127.0.0.1:" + port + "/ ，日志 " + journal);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// 启动（本进程已启动时只改日志文件）
        /// </summary>
        public static void Start(int port, string journalPath)
        {
            journal = Path.GetFullPath(journalPath);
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
                        o["total"] = 0;
                        o["children"] = new JArray();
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
                    if (!error && system == "cloud")
                    {
                        o["data"] = new JArray();
                    }
                    if (!error && system == "hotent")
                    {
                        o["rows"] = new JArray();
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
        /// ASMX document/literal（Attach.asmx）：文件下载返回空内容和长度 0，统计返回 0 或空 DataSet；错误时 SOAP Fault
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
            // 附件的内容取其文件名（filename / fileId / FileName）的 UTF-8 字节；分段下载读完后不再带结果
            XmlElement file = (XmlElement)(call["filename"] ?? call["fileId"] ?? call["FileName"]);
            byte[] content = Encoding.UTF8.GetBytes(file == null ? "" : file.InnerText);
            if (name == "DownloadFileLength")
            {
                inner = "<" + name + "Result>" + content.Length + "</" + name + "Result>";
            }
            else if (name == "DownloadFile")
            {
                inner = "<" + name + "Result>" + Convert.ToBase64String(content) + "</" + name + "Result>";
            }
            else if (name.StartsWith("Down"))
            {
                int offset = call["offset"] == null ? 0 : int.Parse(call["offset"].InnerText);
                int buflen = call["buflen"] == null ? content.Length : int.Parse(call["buflen"].InnerText);
                inner = (offset < content.Length ? "<" + name + "Result>" + Convert.ToBase64String(content, offset, Math.Min(buflen, content.Length - offset)) + "</" + name + "Result>" : "")
                    + "<filelen>" + content.Length + "</filelen>";
            }
            else if (name == "TotalSatisfyRate" || name == "CallDuration")
            {
                inner = "<" + name + "Result>0</" + name + "Result>";
            }
            else
            {
                inner = "<" + name + "Result><xs:schema id=\"NewDataSet\" xmlns=\"\" xmlns:xs=\"http://www.w3.org/2001/XMLSchema\" xmlns:msdata=\"urn:schemas-microsoft-com:xml-msdata\">"
                    + "<xs:element name=\"NewDataSet\" msdata:IsDataSet=\"true\"><xs:complexType><xs:choice minOccurs=\"0\" maxOccurs=\"unbounded\" /></xs:complexType></xs:element></xs:schema>"
                    + "<diffgr:diffgram xmlns:msdata=\"urn:schemas-microsoft-com:xml-msdata\" xmlns:diffgr=\"urn:schemas-microsoft-com:xml-diffgram-v1\" /></" + name + "Result>";
            }
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
                + "<" + name + "Response xmlns=\"" + call.NamespaceURI + "\">" + inner + "</" + name + "Response></soap:Body></soap:Envelope>";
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
