/*
 * Handles callbacks from an ESB about BPM process events and forwards them to business handlers
 * loaded by reflection. DoActive first calls ResIni to parse the request JSON into requestE and
 * load routing values from system parameters. It then looks up the assembly and class registered
 * for the request's strBTID, maps the action and its result code to an event name, and calls the
 * matching TSBPMHandler method with a Hashtable of request fields. The instance fields carry this
 * per-request state to the finally block, which always builds the JSON response, so a reply is
 * produced even when parsing, lookup or the handler fails.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using WyglClass.StoreHouse.Model;
using System.Reflection;
using System.Data;
using COSystemLib.Base;
using COSystemLib;
using COSystemLib.Log;
using COSystemLib.Ado;

namespace PrideNex
{
/// <summary>
    /// bpm接口工厂
    /// </summary>
    public class TSBPMHandlerFactory
    {
        /// <summary>
        /// 日志handler
        /// </summary>
        private static ILogger dbLog = new DBLogger();
        /// <summary>
        /// These fields hold state for one request; ResIni and DoActive fill them, and they are
        /// read when the response JSON is assembled.
        /// </summary>
        private string BSID;//类型ID
        private string SRCSYS;//源系统
        private string TARSYS;//目标系统
        private string ServerName;//REST服务名
        private string RSP_STATUS_CODE;//返回码
        private string RSP_STATUS_MSG;//返回消息
        private string REQ_TRACE_ID;
        private string RSP_BSN_ID;
        private string BIZTRANSACTIONID;
        private string success;
        private string error;

        private string RESULT;

        private ESBReqEntity requestE;

        /// <summary>
        /// ResIni must run before anything reads requestE. On any parse or lookup error it sets
        /// status E0Y1 and rethrows, and DoActive's catch keeps that code because it is already
        /// set.
        /// </summary>
        public void ResIni(string json)
        {
            try {
                DataTable dt = new DataTable();
                requestE = new ESBReqEntity();
                requestE = JsonConvert.DeserializeObject<ESBReqEntity>(json);
                dt = new SystemParamValue().findByType("30502006");
                // Parameter rows 4 to 7 of this type supply the type ID, source system, target
                // system and service name. A missing row leaves that value empty rather than
                // failing.
                DataRow[] dr = dt.Select("ParamValueID = 4");
                BSID = dr.Length > 0 ? PublicFuction.CNullToStr(dr[0]["ParamValue"]) : string.Empty;


                dr = dt.Select("ParamValueID = 5");
                SRCSYS = dr.Length > 0 ? PublicFuction.CNullToStr(dr[0]["ParamValue"]) : string.Empty;


                dr = dt.Select("ParamValueID = 6");
                TARSYS = dr.Length > 0 ? PublicFuction.CNullToStr(dr[0]["ParamValue"]) : string.Empty;


                dr = dt.Select("ParamValueID = 7");
                ServerName = dr.Length > 0 ? PublicFuction.CNullToStr(dr[0]["ParamValue"]) : string.Empty;

                // These values are copied from the request's base info and echoed into the
                // response's RSP_REQ_TRACEID, RSP_BSN_ID and BIZTRANSACTIONID fields.
                REQ_TRACE_ID = requestE.I_REQUEST.REQ_BASEINFO.REQ_TRACE_ID;
                RSP_BSN_ID = requestE.I_REQUEST.REQ_BASEINFO.REQ_BSN_ID;
                BIZTRANSACTIONID = requestE.I_REQUEST.REQ_BASEINFO.BIZTRANSACTIONID;
            }
            catch (Exception ex)
            {
                RSP_STATUS_CODE = "E0Y1";
                RSP_STATUS_MSG = "报文解析失败";
                throw ex;
            }
        }

        /// <summary>
        /// 处理方法调度
        /// </summary>
        /// <param name="action">动作</param>
        /// <param name="json">处理的json参数</param>
        /// <returns>json返回值</returns>
        public string DoActive(string action, string json)
        {
            // The raw request is logged before parsing, so even unparseable input is recorded.
            dbLog.LogMessage("ESB请求动作" + action + ",ESB请求参数：" + json);
            string resJson = string.Empty;
            string eventName = string.Empty;
            StringBuilder resSb = new StringBuilder();
            try {
                ResIni(json);
                Hashtable par = new Hashtable();
                bool execReturn = true;

                string strBTID = PublicFuction.CNullToStr(requestE.I_REQUEST.MESSAGE.REQ_ITEM.strBTID);
                //获取流程对应的DLL信息
                DataTable ProcessSet = QueryProcessDll(strBTID);
                // Exactly one active mapping row is required; none or duplicates both fail with an
                // exception and status E0M1.
                if (ProcessSet.Rows.Count != 1)
                    throw new Exception("ERP系统中未匹配到该流程");
                DataRow dll = ProcessSet.Rows[0];
                string DllName = PublicFuction.CNullToStr(dll["DllName"]);
                string ClassName = PublicFuction.CNullToStr(dll["FullClassName"]);

                if (string.IsNullOrEmpty(DllName) || string.IsNullOrEmpty(ClassName))
                    throw new Exception("ERP系统中未找到相对应的处理业务");
                TSBPMHandler handler = new TSBPMHandler();
                // Class names match case-insensitively. If the created object is not a
                // TSBPMHandler, handler becomes null and the later call throws into the catch.
                object aObj = Assembly.Load(DllName).CreateInstance(ClassName, true);
                handler = aObj as TSBPMHandler;
                // Each action fills the Hashtable keys its handler expects. An unknown action
                // leaves eventName empty, which the second switch rejects.
                switch (action.ToLower())
                {
                    case "createresult"://流程创建动作
                        eventName = "createresult";
                        par.Add("strBTID", requestE.I_REQUEST.MESSAGE.REQ_ITEM.strBTID);
                        par.Add("strBOID", requestE.I_REQUEST.MESSAGE.REQ_ITEM.strBOID);
                        par.Add("bSuccess", requestE.I_REQUEST.MESSAGE.REQ_ITEM.bSuccess);
                        par.Add("iProcInstID", requestE.I_REQUEST.MESSAGE.REQ_ITEM.iProcInstID);
                        // procURL is passed on with a key derived from the instance ID, appended
                        // by ProcUrlConvert.
                        par.Add("procURL", ProcUrlConvert(requestE.I_REQUEST.MESSAGE.REQ_ITEM.procURL, requestE.I_REQUEST.MESSAGE.REQ_ITEM.iProcInstID));
                        par.Add("strMessage", requestE.I_REQUEST.MESSAGE.REQ_ITEM.strMessage);
                        break;
                    case "approveclose"://流程审批完成动作
                        par.Add("strBTID", requestE.I_REQUEST.MESSAGE.REQ_ITEM.strBTID);
                        par.Add("strBOID", requestE.I_REQUEST.MESSAGE.REQ_ITEM.strBOID);
                        par.Add("iProcInstID", requestE.I_REQUEST.MESSAGE.REQ_ITEM.iProcInstID);
                        par.Add("strComment", requestE.I_REQUEST.MESSAGE.REQ_ITEM.strComment);
                        par.Add("dtTime", requestE.I_REQUEST.MESSAGE.REQ_ITEM.dtTime);
                        // eProcessInstanceResult values 0, 1 and 2 select reject, approved and
                        // deleted. Any other value leaves eventName empty and ends in the
                        // unrecognised-action exception.
                        if (requestE.I_REQUEST.MESSAGE.REQ_ITEM.eProcessInstanceResult == "0")
                        { eventName = "reject"; }
                        if (requestE.I_REQUEST.MESSAGE.REQ_ITEM.eProcessInstanceResult == "1")
                        { eventName = "approved"; }
                        if (requestE.I_REQUEST.MESSAGE.REQ_ITEM.eProcessInstanceResult == "2")
                        { eventName = "deleted"; }
                        break;
                    case "rework":
                        par.Add("strBTID", requestE.I_REQUEST.MESSAGE.REQ_ITEM.strBTID);
                        par.Add("strBOID", requestE.I_REQUEST.MESSAGE.REQ_ITEM.strBOID);
                        par.Add("iProcInstID", requestE.I_REQUEST.MESSAGE.REQ_ITEM.iProcInstID);
                        par.Add("strStepName", requestE.I_REQUEST.MESSAGE.REQ_ITEM.strStepName);
                        par.Add("strApproverId", requestE.I_REQUEST.MESSAGE.REQ_ITEM.strApproverId);
                        par.Add("eAction", requestE.I_REQUEST.MESSAGE.REQ_ITEM.eAction);
                        par.Add("strComment", requestE.I_REQUEST.MESSAGE.REQ_ITEM.strComment);
                        par.Add("dtTime", requestE.I_REQUEST.MESSAGE.REQ_ITEM.dtTime);
                        // eAction 2 means back and 3 means cancel; other values fall through to
                        // the exception.
                        if (requestE.I_REQUEST.MESSAGE.REQ_ITEM.eAction == "2")
                        { eventName = "back"; }
                        if (requestE.I_REQUEST.MESSAGE.REQ_ITEM.eAction == "3")
                        { eventName = "cancel"; }
                        break;
                    default:
                        break;
                }
                switch (eventName.ToLower())
                {
                    case "createresult":
                        execReturn = handler.CreateResult(par);
                        break;
                    case "back":
                        execReturn = handler.Back(par);
                        break;
                    case "cancel":
                        execReturn = handler.Cancel(par);
                        break;
                    case "reject":
                        execReturn = handler.Reject(par);
                        break;
                    case "approved":
                        execReturn = handler.Approved(par);
                        break;
                    case "deleted":
                        execReturn = handler.Deleted(par);
                        break;
                    default:
                        throw new Exception("不能识别的流程动作!");
                }
                // Only a true result sets status S000 and RESULT 0; false gives RESULT 1 with the
                // error text.
                if (execReturn)
                {
                    RSP_STATUS_CODE = "S000";
                    RSP_STATUS_MSG = "处理成功";
                    success = "处理成功";
                    RESULT = "0";
                }
                else
                {
                    error = "处理失败";
                    RESULT = "1";
                }

            }
            catch (Exception ex)
            {
                // A code already set, such as E0Y1 from ResIni, is kept; other failures get E0M1
                // with the exception message.
                if (string.IsNullOrEmpty(RSP_STATUS_CODE))
                {
                    RSP_STATUS_CODE = "E0M1";
                    RSP_STATUS_MSG = ex.Message;
                }
                error = "处理失败";
                RESULT = "1";
            }
            finally
            {
                // This block runs on every path, so the caller always receives a response body.
                // String values taken from the request or the exception are escaped through
                // JsonEsc.
                resSb.Append("{");
                resSb.Append("  \"E_RESPONSE\": {");
                resSb.Append("    \"RSP_BASEINFO\": {");
                resSb.Append("      \"RSP_TRACE_ID\": \"" + System.Guid.NewGuid().ToString("N") + "\",");
                resSb.Append("      \"RSP_REQ_TRACEID\": \"" + JsonEsc(REQ_TRACE_ID) + "\",");
                // The send time is written as a bare number of digits in yyyyMMddHHmmss form, not
                // as a quoted string.
                resSb.Append("      \"RSP_SEND_TIME\": " + long.Parse(DateTime.Now.ToString("yyyyMMddHHmmss")) + ",");
                resSb.Append("      \"RSP_SRC_SYS\": \"" + SRCSYS + "\",");
                resSb.Append("      \"RSP_TAR_SYS\": \"" + TARSYS + "\",");
                resSb.Append("      \"RSP_SERVER_NAME\": \"" + ServerName + "\",");
                resSb.Append("      \"RSP_BSN_ID\": \"" + JsonEsc(RSP_BSN_ID) + "\",");
                resSb.Append("      \"RSP_RETRY_TIMES\": 1,");
                resSb.Append("      \"RSP_STATUS_CODE\": \"" + RSP_STATUS_CODE + "\",");
                resSb.Append("      \"RSP_STATUS_MSG\": \"" + JsonEsc(RSP_STATUS_MSG) + "\",");
                resSb.Append("      \"BIZTRANSACTIONID\": \"" + JsonEsc(BIZTRANSACTIONID) + "\",");
                resSb.Append("      \"RESULT\": " + RESULT);
                resSb.Append("    },");
                resSb.Append("    \"MESSAGE\": {");
                resSb.Append("      \"RSP_ITEM\": {");
                resSb.Append("        \"success\": \"" + success + "\",");
                resSb.Append("        \"error\": \"" + error + "\"");
                resSb.Append("      }");
                resSb.Append("    }");
                resSb.Append("  }");
                resSb.Append("}");
            }
            resJson = resSb.ToString();
            dbLog.LogMessage("ERP响应ESB结果：" + resJson);
            return resJson;
        }


        /// <summary>
        /// 提供ESB服务调用查询流程定义
        /// </summary>
        /// <param name="ProcessName"></param>
        /// <returns></returns>
        public DataTable QueryProcessDll(string ProcessName)
        {
            // Only mappings with Status 0 are returned; DoActive passes strBTID as the BPM name.
            string str_sql = @"select FullClassName,DllName from TS_WF_Business2BPM where BPMName=@BPMName and Status=0";
            ParameterList list = new ParameterList();
            list.addParameter("@BPMName", ProcessName);
            DataTable dataTable = new DataTable();
            DataSource.Query(str_sql, list, dataTable);
            return dataTable;
        }

        private static string JsonEsc(string s)
        {
            // JsonConvert.ToString returns a quoted, escaped JSON literal. Cutting its first and
            // last characters leaves only the escaped text to place between the builder's own
            // quotes, and null is treated as empty.
            string q = JsonConvert.ToString(s ?? string.Empty);
            return q.Substring(1, q.Length - 2);
        }

        public string ProcUrlConvert(string Url, string ProcInstID)
        {
            string ProcURl = string.Empty;
            // An empty URL gives an empty result; otherwise &key= is appended. With instance ID 1,
            // a URL ending in ?id=5 ends in ?id=5&key=83178.
            if (!string.IsNullOrEmpty(Url))
            {
                ProcURl = string.Format("{0}&key={1}", Url, GetEnCodeStr(ProcInstID));
            }
            return ProcURl;
        }


        /// <summary>
        /// 加密
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public string GetEnCodeStr(string str)
        {
            string endStr = "";
            if (str != null && str.Length > 0)
            {
                // The ID must parse as a long or a FormatException is thrown. For 1: 1*33-666+9999
                // = 9366, and times 888 gives 8317008.
                str = ((long.Parse(str) * 33) - 666 + 9999) * 888 + "";
                int length = str.ToString().Length;
                // Two digits are cut from around the middle. 8317008 has 7 digits, so the digits
                // at index 4 and 5 go and 83178 remains. For ID 100, the value 11218104 has 8
                // digits, index 4 and 5 go, and 112104 remains.
                if (length % 2 == 0)
                {
                    endStr = str.Remove(length / 2, 2);
                }
                else
                {
                    endStr = str.Remove(length / 2 + 1, 2);
                }
            }
            return endStr;
        }
    }
}
