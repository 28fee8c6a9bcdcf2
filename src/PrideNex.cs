/*
 * Checks a single sign-on token for a user account by calling a remote workflow web service and
 * reading the returnCode of its XML reply; only a code of 0 counts as valid. Every failure path
 * returns false and logs the reason. Except for empty input, each failure also shows a message
 * through PublicFuction.PopMsg.
 */
using System;
using System.Xml;
using Newtonsoft.Json;
using COSystemLib.Base;
using COSystemLib.Log;
using System.Security.Cryptography;
using BPM;
using COSystemLib.BPMWorkFlow;
using COSystemLib.Ado;
using BPM.Client;
using COSystemLib;

namespace PrideNex
{
    public class LCWebService
    {
        /// <summary>
        /// 通过用户帐号检查SSOToken验证状态
        /// </summary>
        public static bool CheckSSOTokenByUserCode(string user,string ssotoken)
        {
            SystemOperationLog log = new SystemOperationLog();
            // Empty input is rejected before any remote call, and the log records only whether a
            // token was given, masking its value.
            if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(ssotoken))
            {
                log.add("单点登录验证失败！（user：" + user + "，ssotoken：" + (string.IsNullOrEmpty(ssotoken) ? string.Empty : "***") + "）");
                return false;
            }
            LORDERO.WorkFlowServiceService Service = new LORDERO.WorkFlowServiceService();
            string serviceUrl = String.Empty;
            // The service address comes from a system parameter, with a built-in address used when
            // it is empty.
            serviceUrl = new SystemParamValue().getParamValue("100804", "7");
            if(string.IsNullOrEmpty(serviceUrl))
            {
                serviceUrl = "http://203.0.113.10:6060/axis/WorkFlowService.jws";
            }
            Service.Url = serviceUrl;
            try
            {
                String restr = Service.checkSSOTokenXml(ssotoken, user);
                XmlDocument doc = new XmlDocument();
                // The reply must be XML with a root element holding returnCode and returnMsg; a
                // missing node or malformed XML throws and lands in the catch below.
                doc.LoadXml(restr);
                XmlNode node = doc.SelectSingleNode("root");
                string returnCode = node.SelectSingleNode("returnCode").InnerText;
                string returnMsg = node.SelectSingleNode("returnMsg").InnerText;
                if ("0".Equals(returnCode))
                {
                    return true;
                }
                else
                {
                    PublicFuction.PopMsg("单点登录验证失败：" + returnMsg);                    
                    log.add("单点登录验证失败！（返回值：" + returnCode + "，说明：" + returnMsg + "，帐号：" + user + "）");
                    return false;
                }
            }
            catch (Exception ex)
            {
                PublicFuction.PopMsg("接口调用失败！");
                log.add("单点登录接口调用失败！（地址：" + Service.Url + "帐号：" + user + "，消息：" + ex.Message + "）");
                return false;
            }

        }
    }
}
