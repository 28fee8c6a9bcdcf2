/*
 * Builds and sends the approval result of a travel application to an external service when the
 * workflow step named "审批意见" is approved. DoCustomBusiness and StepApproved both check that step
 * name, and StepApproved calls SendTravelApproveData. SendTravelApproveData reads the application
 * header, then calls GetStaffInfo and GetVoyageInfo, whose JSON fragments are spliced into a
 * hand-built request in that order. The request is posted through TravelInterface, and both
 * request and response go to the operation log through AddLog. A non-zero errcode or any exception
 * yields false, which StepApproved rethrows as NSBPMException so the step does not complete.
 */
using System;
using System.Data;
using System.Text;
using System.Xml;
using COSystemLib;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;
using Ado = COSystemLib.Ado;
using Obtelix.Interface;
using Newtonsoft.Json;

namespace PrideNex.Process
{
    /// <summary>
    /// 2019-第三方费控系统出差申请流程自定义处理类 
    /// </summary>
    public class TravelApply : CustomBPMHandler
    {
        #region 变量
        //第三方费控系统表所在数据库
        public string BPMDBName;
        #endregion

        #region 构造器
        /// <summary>
        /// Every constructor resolves BPMDBName first because each query in this class uses it as
        /// the "{0}..table" database prefix, so it must be a database name reachable from the
        /// default connection.
        /// </summary>
        public TravelApply()
        {
            BPMDBName = new Ado.SystemParamValue().getParamValue("100801","2");
            // Sets the inherited processName after the base constructor has run, so this value is
            // the one the handler carries.
            processName = "10.2.07 出差申请单";
        }

        public TravelApply(int taskid)
            : base(taskid)
        {
            BPMDBName = new Ado.SystemParamValue().getParamValue("100801","2");
            processName = "10.2.07 出差申请单";
        }
        public TravelApply(int taskid, string processName)
            : base(taskid, processName)
        {
            BPMDBName = new Ado.SystemParamValue().getParamValue("100801","2");
            processName = "10.2.07 出差申请单";
        }
        #endregion

        /// <summary>
        /// 步骤审批通过后的业务逻辑
        /// </summary>
        /// <param name="stepid"></param>
        /// <returns></returns>
        public override string StepApproved(int stepid)
        {
            // Everything thrown inside, including the interface error raised below, is caught and
            // rethrown as a fresh NSBPMException that keeps only the message text.
            try
            {
                // Only this step triggers the push; every other step falls through and returns an
                // empty string.
                if (base.StepName== "审批意见")
                {
                    string msg = String.Empty;
                    // msg is filled by SendTravelApproveData with either the service's errmsg or
                    // an exception message, and is only used when the call reports failure.
                    bool isSuccess = SendTravelApproveData(out msg);
                    if (!isSuccess)
                    {
                        throw new NSBPMException("接口出错:" + msg);
                    }
                }
                
            }
            catch (Exception e)
            {
                throw new NSBPMException(e.Message);
            }
            // An empty string is returned on success; failure is signalled only by the exception.
            return string.Empty;
        }

        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            // Repeats the step-name check, converts StepID with CNullToInt and discards
            // StepApproved's return value, so an interface failure reaches the workflow only as an
            // exception.
            if (base.StepName== "审批意见")
                StepApproved(PublicFuction.CNullToInt(StepID));
            return string.Empty;
        }

        #region 保存日志信息到数据库
        /// <summary>
        /// Writes one row to System_OperationLog with the current system user, the database
        /// server's time, an empty IP and TypeID 0; the summary is bound as a 500-length VarChar
        /// parameter.
        /// </summary>
        private static void AddLog(string msg)
        {
            string sql = @"INSERT INTO dbo.System_OperationLog(UserID,Summary,OperatorDate,IP,TypeID )
                            VALUES (@UserID,@Summary,GETDATE(),'',0)";
            ParameterList pl = new ParameterList();
            pl.addParameter("@UserID", SqlDbType.BigInt, 0, Ado.SystemUsers.UserID);
            pl.addParameter("@Summary", SqlDbType.VarChar, 500, msg);
            DataSource.Execute(sql, pl);
        }
        #endregion

        /// <summary>
        /// 获取出差申请单送审员工信息
        /// </summary>
        /// <returns>员工信息</returns>
        /// <example><list type="员工信息JSON结构">
        /// "staffList": [{
        ///         "department": "部门名称",
        ///         "departmentNO": "部门编号",
        ///         "empID": "员工编号",
        ///         "staffName": "员工姓名"
        ///    }]
        /// </list></example>
        private string GetStaffInfo(int TaskID)
        {
            // Reads every staff row of the travel application for the given task, left-joining
            // users by Account and departments by DepartmentID.
            DataTable dt = new DataTable();
            //2019-获取第三方费控系统送审员工信息SQL
            StringBuilder sbSql = new StringBuilder();
            sbSql.Append("            select c.DepartmentCode,c.DepartmentName,b.mdid,b.UserName");
            sbSql.AppendFormat("      from {0}..BPM_2019_出差申请单子表 a",BPMDBName);
            sbSql.Append("            left join system_users b");
            sbSql.Append("            on a.Account = b.Account");
            sbSql.Append("            left join System_Department c");
            sbSql.Append("            on b.DepartmentID = c.DepartmentID");
            // TaskID is an int, so it is formatted straight into the SQL text as a number.
            sbSql.AppendFormat("      where a.TaskID={0}",TaskID);
            DataSource.Query(sbSql.ToString(), null, dt);
            StringBuilder sb = new StringBuilder();
            // The fragment opens with the "staffList" key and closes with "],", because
            // SendTravelApproveData places it inside the applyList object ahead of voyageList.
            sb.AppendLine("\t\t\t\"staffList\": [");
            // A comma goes between objects but not after the last one; with two rows the output is
            // {...},{...}, and with no rows it is an empty array.
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                sb.AppendLine("{");
                // When the left joins find no match, the columns are DBNull, whose ToString is an
                // empty string, so the JSON fields come out empty rather than failing.
                sb.AppendLine("\"department\": \"" + PublicFuction.CNullToStr(dt.Rows[i]["DepartmentName"].ToString()) + "\",");
                sb.AppendLine("\"departmentNO\": \"" + PublicFuction.CNullToStr(dt.Rows[i]["DepartmentCode"].ToString()) + "\",");
                sb.AppendLine("\"empID\": \"" + PublicFuction.CNullToStr(dt.Rows[i]["mdid"].ToString()) + "\",");
                sb.AppendLine("\"staffName\": \"" + PublicFuction.CNullToStr(dt.Rows[i]["UserName"].ToString()) + "\"");
                sb.AppendLine("}");
                if (i != dt.Rows.Count - 1)
                {
                    sb.AppendLine(",");
                }
            }
            sb.AppendLine("],");
            return sb.ToString();
        }
        /// <summary>
        /// 获取出差申请单行程信息
        /// </summary>
        /// <returns>行程信息</returns>
        /// <example><list type="行程信息JSON结构">
        /// "voyageList": [{
        ///      "beginDate": "开始时间",
        ///      "endDate": "结束时间",
        ///      "fromCity": "出发地",
        ///      "toCity": "到达地",
        ///      "travelNo": 1,
        ///      "travelType": 0,
        ///      "travelTypeName": "飞机",
        ///      "voyageType": 0,
        ///      "voyageTypeName": "往返"
        ///    }]
        /// </list></example>
        private string GetVoyageInfo(string beginDate,string backDate)
        {
            //2019-获取第三方费控系统行程信息SQL
            DataTable dt = new DataTable();
            StringBuilder sbSql = new StringBuilder();
            sbSql.Append("          select 出发日期,出发地,到达地,住宿方式,是否往返,");
            // The name of the lodging type is selected by the query but is not written into the
            // JSON below.
            sbSql.Append("          case 住宿方式 when '1' then '拼间' when '2' then '单间' when '3' then '不住宿' end as 住宿方式名称,");
            // Transport code '4' is reported as '3', and both codes are named 其他, so travelType
            // and travelTypeName stay consistent; for example, a row with 交通工具 = '4' gives
            // travelType 3 and travelTypeName 其他.
            sbSql.Append("          case 交通工具 when '4' then '3' else 交通工具 end as 交通工具,");
            sbSql.Append("          case 交通工具 when '0' then '飞机' when '1' then '火车' when '2' then '汽车' when '3' then '其他' when '4' then '其他' end as 交通工具名称");
            sbSql.AppendFormat("    from {0}..BPM_2019_出差申请单行程子表",BPMDBName);
            // Filters on the handler's TaskID property, because the method takes only the two
            // dates as parameters.
            sbSql.AppendFormat("    where 1= 1 and  TaskID={0}", TaskID);
            DataSource.Query(sbSql.ToString(), null, dt);
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("\"voyageList\": [");
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                //出发日期相同
                string voyageType = PublicFuction.CNullToStr(dt.Rows[i]["是否往返"].ToString()) == "0" ? "单程" : "往返";
                // Each itinerary row becomes one object, separated by commas in the same way as in
                // GetStaffInfo.
                sb.AppendLine("{");
                // Every leg is given the trip's overall start and end dates from the header, not
                // the row's own 出发日期.
                sb.AppendLine("\"beginDate\": \"" + beginDate + "\",");
                sb.AppendLine("\"endDate\": \"" + backDate + "\",");
                sb.AppendLine("\"fromCity\": \"" + PublicFuction.CNullToStr(dt.Rows[i]["出发地"].ToString()) + "\",");
                sb.AppendLine("\"toCity\": \"" + PublicFuction.CNullToStr(dt.Rows[i]["到达地"].ToString()) + "\",");
                // travelNo is the 1-based position of the row in the query result, so the first
                // leg is 1.
                sb.AppendLine("\"travelNo\": " + (i + 1) + ",");
                // travelType and voyageType are written without quotes as JSON numbers, so the
                // code columns must hold numeric text for the payload to parse.
                sb.AppendLine("\"travelType\": " + PublicFuction.CNullToStr(dt.Rows[i]["交通工具"].ToString()) + ",");
                sb.AppendLine("\"travelTypeName\": \"" + PublicFuction.CNullToStr(dt.Rows[i]["交通工具名称"].ToString()) + "\",");
                sb.AppendLine("\"voyageType\":" + PublicFuction.CNullToStr(dt.Rows[i]["是否往返"].ToString()) + ",");
                // voyageTypeName is 单程 only when 是否往返 is "0"; any other value, including empty, is
                // named 往返.
                sb.AppendLine("\"voyageTypeName\": \"" + voyageType + "\"");
                sb.AppendLine("}");
                if (i != dt.Rows.Count - 1)
                {
                    sb.AppendLine(",");
                }
            }
            // The array ends without a trailing comma because voyageList is the last member of the
            // applyList object.
            sb.AppendLine("]");
            return sb.ToString();
        }
        /// <summary>
        /// 出差申请单审批结果推送
        /// </summary>
        /// <param name="msg">返回消息</param>
        /// <returns>是否成功</returns>
        /// <remarks><list type="审批结果推送报文格式">
        /// jsonStr={
        ///        "access_token": "令牌",  
        ///        "data": [{
        ///            "applyId": "申请单号",
        ///            "applyList": [{
        ///                "staffList": [{
        ///                    "department": "部门名称",
        ///                    "departmentNO": "部门编号",
        ///                    "empID": "员工编号",
        ///                    "staffName": "员工姓名"
        ///                }],
        ///                "voyageList": [{
        ///                    "beginDate": "开始时间",
        ///                    "endDate": "结束时间",
        ///                    "fromCity": "出发地",
        ///                    "toCity": "到达地",
        ///                    "travelNo": 1,
        ///                    "travelType": 0,
        ///                    "travelTypeName": "飞机",
        ///                    "voyageType": 0,
        ///                    "voyageTypeName": "单程"
        ///                }]
        ///            }],
        ///            "applyPassState": 0,
        ///            "applyPurpose": "出差",
        ///            "applyReason": "申请单号-时间-业务板块",
        ///            "applyState": 1,
        ///            "costCenterName": "部门名称",
        ///            "costCenterNo": "部门编号",
        ///            "costCenterType": 1,
        ///            "handoverStaff": {
        ///                "department": "部门名称",
        ///                "departmentNO": "部门编号",
        ///                "empID": "员工编号",
        ///                "staffName": "员工姓名"
        ///            },
        ///            "submitStaff": {
        ///                "department": "部门名称",
        ///                "departmentNO": "部门编号",
        ///                "empID": "员工编号",
        ///                "staffName": "员工姓名"
        ///            },
        ///            "urgentType": "0"
        ///        }],
        ///        "requestid": "请求标识",
        ///        "version": "版本"
        ///}
        /// </list></remarks>
        private bool SendTravelApproveData(out string msg)
        {
            // The result starts as true and is set to false only by the two failure paths inside
            // the try block.
            bool isSuccess = true;
            msg = string.Empty;
            TravelInterface travelInterface = new TravelInterface();
            StringBuilder sb = new StringBuilder();
            DataTable dt = new DataTable();
            //2019-获取第三方费控系统申请单基础信息SQL
            StringBuilder sbSql = new StringBuilder();
            // Reads the header row and joins the drafter (DraftAccount) to users and departments;
            // the drafter's department later serves as the cost center and as both staff objects.
            sbSql.Append("        select a.Number,a.返程日期,a.出差开始时间,a.出差结束时间,c.DepartmentCode as 送审人部门ID,c.DepartmentName as 送审人部门名称,b.mdid as 送审人主数据编号,b.UserName as 送审人姓名,a.业务板块");
            sbSql.AppendFormat("  from {0}..BPM_2019_出差申请单 as a",BPMDBName);
            sbSql.Append("        left join system_users b on a.DraftAccount = b.Account");
            sbSql.Append("        left join System_Department c on b.DepartmentID = c.DepartmentID");
            sbSql.AppendFormat("  where a.TaskID={0}", taskID);
            DataSource.Query(sbSql.ToString(), null, dt);

            //接口数据构造 按照此模式循环单据
            sb.AppendLine("{");
            // The token is fetched once and reused, so the same string can be masked when the
            // request is logged.
            string token = travelInterface.GetToken();
            sb.AppendLine("\t\"access_token\": \""+token+"\",");
            sb.AppendLine("\t\"data\": [{");
            // Only the first header row is read. It is read before the try block, so a task with
            // no header row throws here, and StepApproved turns that into an NSBPMException.
            sb.AppendLine("\t\t\"applyId\": \"" + PublicFuction.CNullToStr(dt.Rows[0]["Number"]) + "\",");
            sb.AppendLine("\t\t\"applyList\": [{");
            //送审员工信息
            sb.AppendLine(GetStaffInfo(base.TaskID));
            //行程信息
            sb.AppendLine(GetVoyageInfo
                (
                    PublicFuction.CNullToStr(dt.Rows[0]["出差开始时间"]),
                    PublicFuction.CNullToStr(dt.Rows[0]["出差结束时间"])
                ));
            // Closes the single applyList object that wraps the staff and voyage fragments.
            sb.AppendLine("\t\t}],");
            sb.AppendLine("\t\t\"applyPassState\":0,");
            sb.AppendLine("\t\t\"applyPurpose\": \"出差\",");
            // applyReason joins the application number, the server's current time and the business
            // segment with hyphens; for example, number "A1" and segment "S" give "A1-<time in the
            // server culture's default format>-S".
            sb.AppendLine("\t\t\"applyReason\": \"" + PublicFuction.CNullToStr(dt.Rows[0]["Number"]) + "-" + DateTime.Now.ToString() + "-" + PublicFuction.CNullToStr(dt.Rows[0]["业务板块"]) + "\",");
            sb.AppendLine("\t\t\"applyState\": 1,");
            sb.AppendLine("\t\t\"costCenterName\": \"" + PublicFuction.CNullToStr(dt.Rows[0]["送审人部门名称"]) + "\",");
            sb.AppendLine("\t\t\"costCenterNo\": \"" + PublicFuction.CNullToStr(dt.Rows[0]["送审人部门ID"]) + "\",");
            sb.AppendLine("\t\t\"costCenterType\": 1,");
            // handoverStaff and submitStaff are both filled from the drafter's columns, so the two
            // objects are identical.
            sb.AppendLine("\t\t\"handoverStaff\": {");
            sb.AppendLine("\t\t\t\"department\": \"" + PublicFuction.CNullToStr(dt.Rows[0]["送审人部门名称"]) + "\",");
            sb.AppendLine("\t\t\t\"departmentNO\": \"" + PublicFuction.CNullToStr(dt.Rows[0]["送审人部门ID"]) + "\",");
            sb.AppendLine("\t\t\t\"empID\": \"" + PublicFuction.CNullToStr(dt.Rows[0]["送审人主数据编号"]) + "\",");
            sb.AppendLine("\t\t\t\"staffName\": \"" + PublicFuction.CNullToStr(dt.Rows[0]["送审人姓名"]) + "\"");
            sb.AppendLine("\t\t},");
            sb.AppendLine("\t\t\"submitStaff\": {");
            sb.AppendLine("\t\t\t\"department\": \"" + PublicFuction.CNullToStr(dt.Rows[0]["送审人部门名称"]) + "\",");
            sb.AppendLine("\t\t\t\"departmentNO\": \"" + PublicFuction.CNullToStr(dt.Rows[0]["送审人部门ID"]) + "\",");
            sb.AppendLine("\t\t\t\"empID\": \"" + PublicFuction.CNullToStr(dt.Rows[0]["送审人主数据编号"]) + "\",");
            sb.AppendLine("\t\t\t\"staffName\": \"" + PublicFuction.CNullToStr(dt.Rows[0]["送审人姓名"]) + "\"");
            sb.AppendLine("\t\t},");
            sb.AppendLine("\t\t\"urgentType\": \"0\"");


            sb.AppendLine("\t}],");
            // requestid and version come from fields of the TravelInterface instance created
            // above.
            sb.AppendLine("\t\"requestid\": \"" + travelInterface.mRequestid + "\",");
            sb.AppendLine("\t\"version\": \"" + travelInterface.mVersion + "\"");
            sb.AppendLine("}");
            try
            {
                // The token is replaced with *** only when it is non-empty, because String.Replace
                // throws on an empty search string.
                AddLog("taskid=" + base.TaskID + ";发送审批结果报文:" + (string.IsNullOrEmpty(token) ? sb.ToString() : sb.ToString().Replace(token, "***")));
                // The URL also comes from the TravelInterface instance; the body is sent as UTF-8
                // JSON.
                var response = travelInterface.PostHttp(travelInterface.mServiceUrl, sb.ToString(), "application/json;charset=utf-8");
                AddLog("taskid=" + base.TaskID + ";发送审批结果返回信息:" + response);
                // errcode is compared as a string against "0". A null response or a missing
                // errcode causes a NullReferenceException, which the catch below turns into a
                // false result.
                var responseObj = Newtonsoft.Json.JsonConvert.DeserializeObject<ResponseData>(response);
                if (!responseObj.errcode.Equals("0"))
                {
                    isSuccess = false;
                    msg =responseObj.errmsg;
                }
            }
            catch (Exception e)
            {
                // Any exception, from the HTTP call, the logging or the parsing, is reported
                // through msg instead of being thrown.
                isSuccess = false;
                msg = e.Message;
            }
            return isSuccess;
        }
    }
    /// <summary>
    /// 响应包响应包
    /// </summary>
    public class ResponseData
    {
        /// <summary>
        /// 错误描述
        /// </summary>
        private string _errmsg;
        /// <summary>
        /// 错误描述
        /// </summary>
        public string errmsg { get { return _errmsg; } set { _errmsg = value; } }
        /// <summary>
        /// 返回否成功
        /// </summary>
        private string _successful;
        /// <summary>
        /// 返回否成功
        /// </summary>
        public string successful { get { return _successful; } set { _successful = value; } }
        /// <summary>
        /// 请求标识
        /// </summary>
        private string _requestid;
        /// <summary>
        /// 请求标识
        /// </summary>
        public string requestid { get { return _requestid; } set { _requestid = value; } }
        /// <summary>
        /// 状态
        /// </summary>
        private string _errcode;
        /// <summary>
        /// 状态
        /// </summary>
        public string errcode { get { return _errcode; } set { _errcode = value; } }
        
    }
    /// <summary>
    /// 响应包响应包
    /// </summary>
    public class Meta
    {
        /// <summary>
        /// 错误码，值为0则表示操作成功
        /// </summary>
        private int _errcode;
        /// <summary>
        /// 错误码，值为0则表示操作成功
        /// </summary>
        public int errcode { get { return _errcode; } set { _errcode = value; } }
        /// <summary>
        /// 错误描述
        /// </summary>
        private string _errmsg;
        /// <summary>
        /// 错误描述
        /// </summary>
        public string errmsg { get { return _errmsg; } set { _errmsg = value; } }
    }
}
