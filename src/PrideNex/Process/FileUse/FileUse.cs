/*
 * Connects the approve, reject and abort events of a BPM workflow to an external archive system
 * over HTTP, and keeps a local borrow-list table in step with it. Before each approval it reads
 * form fields from the XML document. Depending on the current step name and those fields, it then
 * posts a pass or fail result, sets the borrow-status column, posts the amount, or returns
 * borrowed items. Reject and abort post a fail result at any step. The list uuid and access token
 * are loaded on first use and cached; loading the token also fills the service URL that every post
 * uses. Outgoing payloads go to the operation log with the token masked.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Data;
using System.Xml;
using System.Data.SqlClient;
using COSystemLib;
using COSystemLib.Base;
using COSystemLib.Ado;
using COSystemLib.BPMWorkFlow;
using Obtelix.Interface.CloudCustomerPlatform;

namespace PrideNex.Process
{
    /// <summary>
    /// 档案利用流程BPM类
    /// </summary>
    public class FileUse : CustomBPMHandler
    {
        #region 自定义属性

        /// <summary>
        /// Read as a flag: 0 makes the "档案利用提示" step post a pass result, and 1 makes the "档案归还情况"
        /// step return the listed items.
        /// </summary>
        private int HasEntity;
        /// <summary>
        /// 对应档案中心标的额度
        /// </summary>
        private decimal Amount;
        /// <summary>
        /// 对应档案中心借阅表单id
        /// </summary>
        private string _listUUID;
        /// <summary>
        /// 是否需要领导审批 0:不需要 1:需要
        /// </summary>
        private int IsNeedLeaderApprove;
        /// <summary>
        /// 是否批准 0:不批准 1:批准
        /// </summary>
        private int IsApprove;
        /// <summary>
        /// token信息
        /// </summary>
        private string _token;
        #endregion 自定义属性
        /// <summary>
        /// 
        /// </summary>
        public string tokenUrl = string.Empty;
        /// <summary>
        /// 
        /// </summary>
        public string serviceUrl = string.Empty;
        /// <summary>
        /// 
        /// </summary>
        public string client_id = string.Empty;
        /// <summary>
        /// 
        /// </summary>
        public string client_secret = string.Empty;

        /// <summary>
        /// 档案利用流程构造函数
        /// </summary>
        public FileUse()
        {
            processName = "02.02.10 档案利用流程";
        }
        public FileUse(int taskid)
            : base(taskid)
        {
            processName = "02.02.10 档案利用流程";
        }
        public FileUse(int taskid, string processName)
            : base(taskid, processName)
        {
            processName = "02.02.10 档案利用流程";
        }

        protected string ListUUID
        {
            get
            {
                // An empty result is not cached, so each read retries the database lookup until a
                // uuid is found; a non-empty uuid set by InitData skips the lookup.
                if (string.IsNullOrEmpty(_listUUID))
                {
                    _listUUID = GetListUuid();
                }
                return _listUUID;
            }
        }
        /// <summary>
        /// 
        /// </summary>
        public string Token
        {
            get
            {
                // Reading Token is also what sets tokenUrl, client_id, client_secret and
                // serviceUrl. Every post method reads Token in its guard before it uses
                // serviceUrl, so that order must be kept.
                if (string.IsNullOrEmpty(_token))
                {
                    _token = GetToken();
                }
                return _token;
            }
        }
        /// <summary>
        /// 初始化数据
        /// </summary>
        /// <param name="xmlDoc"></param>
        private void InitData(XmlDocument xmlDoc)
        {
            // 初始化自定义属性值
            HasEntity = PublicFuction.CNullToInt(xmlDoc.SelectSingleNode("XForm/FormData/BPM_2017_020210档案利用流程/HasEntity").InnerText);
            // Each of these five nodes must exist in the form XML, because InnerText is read
            // straight from the SelectSingleNode result.
            Amount = PublicFuction.CNullToDec(xmlDoc.SelectSingleNode("XForm/FormData/BPM_2017_020210档案利用流程/金额").InnerText);
            _listUUID = PublicFuction.CNullToStr(xmlDoc.SelectSingleNode("XForm/FormData/BPM_2017_020210档案利用流程/uuid").InnerText);
            IsNeedLeaderApprove = PublicFuction.CNullToInt(xmlDoc.SelectSingleNode("XForm/FormData/BPM_2017_020210档案利用流程/是否需要领导审批").InnerText);
            IsApprove = PublicFuction.CNullToInt(xmlDoc.SelectSingleNode("XForm/FormData/BPM_2017_020210档案利用流程/是否批准").InnerText);
        }

        /// <summary>
        /// 步骤审批前的触发方法
        /// TaskIdea---办理说明意见；TaskIdeaValue---办理说明意见内容
        ///AttachmentID---附件列表；AttachmentName---附件列表名称
        ///TargetStep---转交步骤名称；TargetStepId---转交步骤ID
        ///TargetActors---转交步骤人员账号，多个账号以逗号分隔
        ///SaveFormData---保存表单数据; Action---新增则表单数据和改变的按钮名称一样，如果保存按钮写成"保存"
        ///Method--操作动作 Abort 或South.Reject分别代表撤销和拒绝，其它代表同意；
        ///isBatchApproved---是否批量审批标识。如果启用批量审批功能，并且传入的参数为true，表示接口此时对应的是批量审批功能。
        ///重要说明--如果要动态赋值【期望日期】的值，请对  $XForm$/date/d --即doc 对应的 Attribute名称属性赋值为YYYY-MM-DD，也可以赋值为英文完整日期
        /// </summary>
        /// <param name="Method">
        /// 1、Abort --- 撤销
        /// 2、Process --- 同意
        /// 3、Reject --- 拒绝
        /// </param>
        /// <returns></returns>
        public override bool BeforeStepApproved(bool isBatchApproved, string Method, XmlDocument doc)
        {
            // 初始化数据
            InitData(doc);

            // The string comparison is exact and case-sensitive. Any other Method value, such as
            // Abort or Reject, returns true with no external call.
            if (Method.Equals("Process"))
            {
                try
                {
                    XmlNodeList list = doc.GetElementsByTagName("ConsignEnabled");
                    // If a ConsignEnabled element appears anywhere in the document, the step
                    // passes without contacting the archive system.
                    if (list.Count > 0)//委託
                    {
                        return true;
                    }

                    switch (base.StepName)
                    {
                        case "档案外借确认":
                            //不需要领导审批
                            if (IsNeedLeaderApprove == 0)
                            {
                                // SendCheckStatus runs first. If the archive system answers with a
                                // code other than 0000 it throws, so the local status and amount
                                // are not updated for a rejected result.
                                SendCheckStatus("1");
                                UpdateBorrowStatus(1);
                                UpdateMoney();
                            }
                            break;
                        case "评审意见汇总":
                            // Code value 0 takes the pass path here. Any other value posts a fail
                            // result, and neither the local status nor the amount changes.
                            if (IsApprove == 0)//评审结果 同意
                            {
                                SendCheckStatus("1");
                                UpdateBorrowStatus(1);
                                UpdateMoney();
                            }
                            else
                            {
                                SendCheckStatus("0");
                            }
                            break;
                        case "档案利用提示":
                            if (HasEntity == 0)
                            {
                                SendCheckStatus("1");
                            }
                            break;
                        case "档案归还情况"://看清单并更改清单状态
                            if (HasEntity == 1)
                            {
                                #region 使用库位档案
                                DataTable dtDetail = BorrowDetail();
                                string uuids = string.Empty;
                                foreach (DataRow dr in dtDetail.Rows)
                                {
                                    // Builds a comma-joined list, e.g. rows "a" and "b" give
                                    // "a,b," and then "a,b" after the trim. With no rows the
                                    // string stays empty, so nothing is posted and the status is
                                    // left alone.
                                    uuids = uuids + PublicFuction.CNullToStr(dr["uuid"]) + ",";
                                }
                                uuids = uuids.TrimEnd(',');
                                if (!string.IsNullOrEmpty(uuids))
                                {
                                    ReturnBackFile(uuids);
                                    // Local status is reset to 0 only after the archive system has
                                    // accepted the return.
                                    UpdateBorrowStatus(0);
                                }
                                #endregion
                            }
                            break;
                        default:
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Wrapping turns any failure, whether HTTP, parsing or database, into the
                    // workflow exception type, which carries only the original message.
                    throw new NSBPMException(ex.Message);
                }
            }
            return true;
        }
        /// <summary>
        /// 步骤退回前的触发方法
        /// TaskIdea---办理说明意见；TaskIdeaValue---办理说明意见内容
        ///AttachmentID---附件列表；AttachmentName---附件列表名称
        ///TargetStep---转交步骤名称；TargetStepId---转交步骤ID
        ///TargetActors---转交步骤人员账号，多个账号以逗号分隔
        ///SaveFormData---保存表单数据; Action---新增则表单数据和改变的按钮名称一样，如果保存按钮写成"保存"
        /// return:返回true则继续执行，反之则中断；
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override bool BeforeReject(bool fromBPM)
        {
            try
            {
                // Posts a fail result for the whole list whatever the current step is. If the post
                // fails, the exception stops the reject.
                SendCheckStatus("0");
            }
            catch (Exception e)
            {
                throw new NSBPMException(e.Message);
            }
            return true;
        }
        /// <summary>
        /// 步骤撤销前的触发方法
        /// TaskIdea---办理说明意见；TaskIdeaValue---办理说明意见内容
        ///AttachmentID---附件列表；AttachmentName---附件列表名称
        ///TargetStep---转交步骤名称；TargetStepId---转交步骤ID
        ///TargetActors---转交步骤人员账号，多个账号以逗号分隔
        ///SaveFormData---保存表单数据; Action---新增则表单数据和改变的按钮名称一样，如果保存按钮写成"保存"
        /// 1、true --- BPM办理界面点击撤销
        /// 2、false --- 办理后点击撤销
        /// return:返回true则继续执行，反之则中断；
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override bool BeforeAbort(bool fromBPM)
        {
            try
            {
                // Same as the reject hook: a fail result is posted, and a failed post stops the
                // abort.
                SendCheckStatus("0");
            }
            catch (Exception e)
            {
                throw new NSBPMException(e.Message);
            }
            return true;
        }
        private string GetListUuid()
        {

            
            string uid = string.Empty;
            DataTable dt = new DataTable();
            string DBName = new SystemParamValue().getParamValue("100801", "2");
            string strSql = string.Empty;
            // The database name comes from a system parameter and is prefixed with "..". The first
            // matching row's uuid is returned, or an empty string when none exists.
            strSql = "select uuid from " + DBName + "..BPM_2017_020210档案利用流程 where TaskID=" + TaskID ;
            DataSource.Query(strSql, null, dt);
            if (dt.Rows.Count > 0)
            {   
                uid = PublicFuction.CNullToStr(dt.Rows[0][0]);
            }
            return uid;
        }
        //获取token
        private string GetToken()
        {
            string strToken = string.Empty;
            // Rows with ParamValueID 1 to 4 must all be present, since each Select result is
            // indexed at [0]. When the table is null, an empty token is returned and the URL
            // fields stay empty.
            DataTable dt = new SystemParamValue().queryParam(90100905);
            if (dt != null)
            {
                tokenUrl = PublicFuction.CNullToStr(dt.Select("ParamValueID=1")[0]["ParamValue"]);
                client_id = PublicFuction.CNullToStr(dt.Select("ParamValueID=3")[0]["ParamValue"]);
                client_secret = PublicFuction.CNullToStr(dt.Select("ParamValueID=4")[0]["ParamValue"]);
                serviceUrl = PublicFuction.CNullToStr(dt.Select("ParamValueID=2")[0]["ParamValue"]);

                // Form-encoded client-credentials request; the id and secret are inserted without
                // URL encoding.
                string postData = "client_id=" + client_id + "&client_secret=" + client_secret + "&grant_type=client_credentials&scope=ALL&state=6";

                InterfaceHelper client1 = new InterfaceHelper();
                string token = client1.PostHttp(tokenUrl, postData);
                // The raw response is logged only after the access_token value has been masked.
                AddLog("taskid="+TaskID+";身份验证获取接口信息:"+HideAccessToken(token));
                try
                {
                    TokenEntity o = Newtonsoft.Json.JsonConvert.DeserializeObject<TokenEntity>(token);
                    strToken = o.access_token;
                }
                catch (Exception e)
                {
                    // A reply that is not valid JSON becomes a fixed message. A valid reply with
                    // no access_token yields null, which the callers' IsNullOrEmpty guards reject.
                    throw new NSBPMException(string.Format("获取档案系统授权令牌失败，请稍后再试!"));
                }
            }
            return strToken;
        }
        /// <summary>
        /// token验证
        /// </summary>
        public class TokenEntity
        {
            /// <summary>
            /// Mirrors the token reply; only access_token is read in this class.
            /// </summary>
            public string access_token { get; set; }
            public string expires_in { get; set; }
            public string state { get; set; }
            public string error { get; set; }
            public string error_description { get; set; }
        }
        /// <summary>
        /// 接口返回信息
        /// </summary>
        public class ResponseData
        {
            /// <summary>
            /// Only meta.respCode and meta.respMsg are read from replies here.
            /// </summary>
            public Meta meta { get; set; }
        }
        /// <summary>
        /// 接口返回报文头
        /// </summary>
        public class Meta
        {
            public string ver { get; set; }
            public string serviceCode { get; set; }
            public string state { get; set; }
            public string respCode { get; set; }
            public string respMsg { get; set; }
        }
        /// <summary>
        /// 发送审批结果
        /// </summary>
        private void SendCheckStatus(string pass)
        {

            // Reading Token here also loads serviceUrl for the post below.
            if (string.IsNullOrEmpty(ListUUID) || string.IsNullOrEmpty(Token))
            {
                throw new Exception("清单标识为空或未获取到档案系统授权令牌");
            }

            InterfaceHelper client11 = new InterfaceHelper();
            StringBuilder sbData1 = new StringBuilder();
            sbData1.AppendLine("{");

            sbData1.AppendLine("\"meta\":{");
            sbData1.AppendLine("\"ver\":\"01\",");
            sbData1.AppendLine("\"serviceCode\":\"NSOA001\",");
            sbData1.AppendLine("\"state\":\"132713\",");
            // Values are concatenated into the JSON text without escaping, so the token and uuid
            // must not contain quote or backslash characters or the body stops being valid JSON.
            sbData1.AppendLine("\"token\":\"" + Token + "\"");
            sbData1.AppendLine("},");
            sbData1.AppendLine("\"data\":{");
            sbData1.AppendLine("\"uuid\":\"" + ListUUID + "\",");
            // pass is sent as a string: "1" for a pass result and "0" for a fail result, as the
            // callers use it.
            sbData1.AppendLine("\"pass\":\"" + pass + "\"");
            sbData1.AppendLine("}");
            sbData1.AppendLine("}");
            AddLog("taskid=" + TaskID + ";发送审批结果报文:" + HideToken(sbData1.ToString(), Token));
            string responseStr = client11.PostHttp(serviceUrl, sbData1.ToString(), "application/json;charset=utf-8");
            AddLog("taskid=" + TaskID + ";发送审批结果返回信息:" + responseStr);
            ResponseData result = Newtonsoft.Json.JsonConvert.DeserializeObject<ResponseData>(responseStr);
            // Only code 0000 counts as success. Any other code throws with the service's message,
            // which aborts the calling workflow hook.
            if (!result.meta.respCode.Equals("0000"))
            {
                throw new Exception(result.meta.respMsg);
            }

        }
        /// <summary>
        /// 获取利用清单
        /// </summary>
        /// <returns></returns>
        private DataTable BorrowDetail()
        {
            // Returns every column of this task's list rows filtered by UseType=4; the caller
            // reads only the uuid column.
            DataTable dt = new DataTable();
            string DBName = new SystemParamValue().getParamValue("100801", "2");
            string strSql = string.Empty;
            strSql = "select * from " + DBName + "..BPM_档案利用流程_利用清单 where UseType=4 and TaskID=" + TaskID;
            DataSource.Query(strSql, null, dt);
            return dt;
        }
        /// <summary>
        /// 归还档案
        /// </summary>
        /// <param name="uuids"></param>
        private void ReturnBackFile(string uuids)
        {

            // The guard requires ListUUID even though this body sends only the item uuids.
            if (string.IsNullOrEmpty(ListUUID) || string.IsNullOrEmpty(Token))
            {
                throw new Exception("清单标识为空或未获取到档案系统授权令牌");
            }
           
            InterfaceHelper client = new InterfaceHelper();
            StringBuilder sbData = new StringBuilder();
            sbData.AppendLine("{");

            sbData.AppendLine("\"meta\":{");
            sbData.AppendLine("\"ver\":\"01\",");
            sbData.AppendLine("\"serviceCode\":\"NSOA002\",");
            sbData.AppendLine("\"state\":\"123345\",");
            sbData.AppendLine("\"token\":\"" + Token + "\"");
            sbData.AppendLine("},");
            sbData.AppendLine("\"data\":{");

            // All item uuids go in one comma-separated string under the single uuid key.
            sbData.AppendLine("\"uuid\":\"" + uuids + "\"");
            sbData.AppendLine("}");
            sbData.AppendLine("}");
            AddLog("taskid=" + TaskID + ";归还档案发送报文:" + HideToken(sbData.ToString(), Token));
            string responseStr = client.PostHttp(serviceUrl, sbData.ToString(), "application/json;charset=utf-8");
            AddLog("taskid=" + TaskID + ";归还档案返回信息:" + responseStr);
            ResponseData result = Newtonsoft.Json.JsonConvert.DeserializeObject<ResponseData>(responseStr);
            if (!result.meta.respCode.Equals("0000"))
            {
                throw new Exception(result.meta.respMsg);
            }

        }
        /// <summary>
        /// 更新借阅清单
        /// </summary>
        /// <param name="status"></param>
        private void UpdateBorrowStatus(int status)
        {
            string DBName = new SystemParamValue().getParamValue("100801", "2");
            string strSql = string.Empty;
            // Sets BorrowStatus on every UseType=4 row of this task at once: the callers pass 1
            // after approval and 0 after a return.
            strSql = "update " + DBName + "..BPM_档案利用流程_利用清单  set BorrowStatus=" + status + " where UseType=4 and TaskID=" + TaskID ;
            DataSource.Execute(strSql, null);
        }

        private static void AddLog(string msg)
        {
            // Uses parameters for the values, and stamps the current user, the server time, an
            // empty IP and type 0. The summary is declared as VarChar of length 500.
            string strSql = @"INSERT INTO dbo.System_OperationLog(UserID,Summary,OperatorDate,IP,TypeID )
                            VALUES (@UserID,@Summary,GETDATE(),'',0)";
            ParameterList param = new ParameterList();
            param.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            param.addParameter("@Summary", SqlDbType.VarChar, 500, msg);
            DataSource.Execute(strSql, param);
        }

        private static string HideToken(string text, string token)
        {
            // The empty-token guard matters because string.Replace throws ArgumentException when
            // the value to replace is empty.
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(token))
            {
                return text;
            }
            // Replaces every occurrence, so a token echoed in several places is masked everywhere.
            return text.Replace(token, "***");
        }

        private static string HideAccessToken(string response)
        {
            if (string.IsNullOrEmpty(response))
            {
                return response;
            }
            // Matches the key with optional spaces around the colon, e.g. {"access_token" : "abc"}
            // becomes {"access_token":"***"}; other fields pass through unchanged.
            return Regex.Replace(response, "\"access_token\"\\s*:\\s*\"[^\"]*\"", "\"access_token\":\"***\"");
        }

        private void UpdateMoney()
        {
            if (string.IsNullOrEmpty(ListUUID) || string.IsNullOrEmpty(Token))
            {
                throw new Exception("清单标识为空或未获取到档案系统授权令牌");
            }

            InterfaceHelper client = new InterfaceHelper();
            StringBuilder sbData = new StringBuilder();
            sbData.AppendLine("{");

            sbData.AppendLine("\"meta\":{");
            sbData.AppendLine("\"ver\":\"01\",");
            sbData.AppendLine("\"serviceCode\":\"NSOA005\",");
            sbData.AppendLine("\"state\":\"123345\",");
            sbData.AppendLine("\"token\":\"" + Token + "\"");
            sbData.AppendLine("},");
            sbData.AppendLine("\"data\":{");

            sbData.AppendLine("\"brrwtUuid\":\"" + ListUUID + "\",");
            // The decimal is written unquoted as a JSON number, e.g. Amount 1500.50 gives
            // "brrwtAmount":1500.50.
            sbData.AppendLine("\"brrwtAmount\":" + Amount);
            sbData.AppendLine("}");
            sbData.AppendLine("}");
            AddLog("taskid=" + TaskID + ";更新借阅表单标的额度发送报文:" + HideToken(sbData.ToString(), Token));
            string responseStr = client.PostHttp(serviceUrl, sbData.ToString(), "application/json;charset=utf-8");
            // Unlike the other posts, the reply is only logged, so a non-0000 code does not throw
            // here.
            AddLog("taskid=" + TaskID + ";更新借阅表单标的额度返回信息:" + responseStr);
        }

        /// <summary>
        /// 对自动拒绝的借阅表单，向档案系统发送不通过的审批结果
        /// </summary>
        public void AutoRejected()
        {
            DataSet ds = new DataSet();
            // The stored procedure's first result set must exist and have uuid and TaskID columns;
            // each row is one list to mark as failed.
            DataSource.RunProc("Proc_FileFlow_AutoRejected", null, ds);
            if (ds != null)
            {
                DataTable dtAuto = ds.Tables[0];
                // The token is read once before the loop, which also sets serviceUrl, so all rows
                // share one token and one URL.
                string strToken = Token;
                string uuid = string.Empty;
                foreach (DataRow row in dtAuto.Rows)
                {
                    uuid = PublicFuction.CNullToStr(row["uuid"]);
                    // Rows with an empty uuid are skipped; each request uses the row's own uuid
                    // rather than ListUUID.
                    if (!string.IsNullOrEmpty(uuid) && !string.IsNullOrEmpty(uuid))
                    {
                        InterfaceHelper client11 = new InterfaceHelper();
                        StringBuilder sbData1 = new StringBuilder();
                        sbData1.AppendLine("{");

                        sbData1.AppendLine("\"meta\":{");
                        sbData1.AppendLine("\"ver\":\"01\",");
                        sbData1.AppendLine("\"serviceCode\":\"NSOA001\",");
                        sbData1.AppendLine("\"state\":\"132713\",");
                        sbData1.AppendLine("\"token\":\"" + strToken + "\"");
                        sbData1.AppendLine("},");
                        sbData1.AppendLine("\"data\":{");
                        sbData1.AppendLine("\"uuid\":\"" + uuid + "\",");
                        // The constant 0 is concatenated as text, giving "pass":"0", the same fail
                        // result SendCheckStatus sends.
                        sbData1.AppendLine("\"pass\":\"" + 0 + "\"");
                        sbData1.AppendLine("}");
                        sbData1.AppendLine("}");
                        AddLog("taskid=" + PublicFuction.CNullToInt64(row["TaskID"]) + ";发送审批结果(自动拒绝)报文:" + HideToken(sbData1.ToString(), strToken));
                        // Replies are logged but not checked, so a failing row does not stop the
                        // loop unless PostHttp itself throws.
                        string responseStr = client11.PostHttp(serviceUrl, sbData1.ToString(), "application/json;charset=utf-8");
                        AddLog("taskid=" + PublicFuction.CNullToInt64(row["TaskID"]) + ";发送审批结果(自动拒绝)返回信息:" + responseStr);
                    }
                }
            }
        }
    }
}
