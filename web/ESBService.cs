using System.IO;
using System.Text;
using System.Web;

namespace PrideNex.Web
{
    /// <summary>
    /// ESB接口：POST ESBService.ashx?action=createresult|approveclose|rework，正文为 ESB 请求报文（JSON），
    /// 交给 TSBPMHandlerFactory.DoActive，应答其返回的 JSON
    /// </summary>
    public class ESBService : IHttpHandler
    {
        public bool IsReusable
        {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            string json;
            using (StreamReader sr = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                json = sr.ReadToEnd();
            context.Response.ContentType = "application/json";
            context.Response.ContentEncoding = Encoding.UTF8;
            context.Response.Write(new TSBPMHandlerFactory().DoActive(context.Request.QueryString["action"], json));
        }
    }
}
