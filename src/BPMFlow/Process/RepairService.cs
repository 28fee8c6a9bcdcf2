/*
 * Tracks the workflow state of service tickets for the report approval process in SR_Services_bpm,
 * and on rejection closes the ticket and raises a replacement complaint ticket. DoCustomBusiness
 * and Reject decrypt a connection string that GetDB reads from System_ParamValue. Submit inserts
 * state 2, finish sets state 1, and reject sets state 0. The ticket ID returned by the reject
 * update drives UpgradeServiceByTs, which closes the old ticket through a procedure and then calls
 * InsetUpgradeService to create and renumber the replacement. GetBPMSerialNum reads the task's
 * serial number from the database that GetBPMConnStr locates.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Xml;
using System.Collections;
using COSystemLib;
using COSystemLib.Base;
using COSystemLib.Ado;
using COSystemLib.BPMWorkFlow;
using COSystemLib.Log;
using ServiceLib;
using ServiceLib.Mobile;


namespace PrideNex.Process
{
    /// <summary> 
    /// 报事流程
    /// </summary>

    public class RepairService : CustomBPMHandler
    {
        private ILogger dbLog = new DBLogger();
        public RepairService()
        {
            processName = "报事审批单";
        }

        public RepairService(int taskid)
            : base(taskid)
        {
            processName = "报事审批单";
        }

        public RepairService(int taskid, string processName)
            : base(taskid, processName)
        {
            processName = "报事审批单";
        }

        #region 获取业务方法
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            string returnMessage = "";
            // BusinessID must be present. If the document has none, the [0] lookup yields null,
            // reading InnerText throws, and nothing in this method catches it.
            XmlNodeList xnlBusinessID = doc.GetElementsByTagName("BusinessID");

            string businessID = xnlBusinessID[0].InnerText;

            string DBAccessID = string.Empty;
            XmlNodeList xnlDBAccessID;
            // DBAccessID is optional. When it is missing or empty it becomes "1", the same value
            // Reject always uses.
            if (doc.GetElementsByTagName("DBAccessID").Count > 0)
            {
                xnlDBAccessID = doc.GetElementsByTagName("DBAccessID");
                DBAccessID = xnlDBAccessID[0].InnerText;
            }
            if (string.IsNullOrEmpty(DBAccessID))
                DBAccessID = "1";
            DataTable dt = GetDB(DBAccessID);
            string connStr = string.Empty;
            // A matching config row must exist, or Rows[0] throws. Its ParamValue is decrypted
            // into the connection string for the ticket tracking table.
            connStr = dt.Rows[0]["ParamValue"].ToString();
            connStr = PublicFuction.Decrypt(connStr);

            // A task ID of "-1" skips all tracking.
            if (TaskID != "-1")
            {
                // The serial number is fetched for every task other than "-1", but only the submit
                // branch stores it.
                string SerialNum = GetBPMSerialNum(TaskID);
                // A submit is recognised by IsFinished "0", isSaved "0" and an empty StepID. A
                // save (isSaved "1") or a later step that carries a StepID inserts nothing.
                if (IsFinished == "0" && isSaved == "0" && StepID == "") //提交
                {
                    InsertServiceStatus(connStr, businessID, TaskID, SerialNum);
                }
                // This test does not depend on the submit test, so IsFinished "1" sets state 1
                // whatever StepID and isSaved hold.
                if (IsFinished == "1")
                {
                    UpdateServiceStatus(connStr, TaskID, 1);
                }
            }
            // Always returns an empty string. Any failure above surfaces as an exception instead.
            return returnMessage;
        }
        #endregion


        #region 任务驳回
        public override string Reject(bool fromBPM)
        {
            // Reject always reads config row "1" and does not consult the task document.
            string DBAccessID = "1";
            DataTable dt = GetDB(DBAccessID);
            string connStr = string.Empty;
            connStr = dt.Rows[0]["ParamValue"].ToString();
            connStr = PublicFuction.Decrypt(connStr);
            // Setting state 0 also returns the ticket ID linked to this task. When no tracking row
            // exists it returns "", and no upgrade is attempted.
            string d = UpdateServiceStatus(connStr, this.TaskID.ToString(), 0);
            if (!string.IsNullOrEmpty(d))
                UpgradeServiceByTs(connStr, d, this.TaskID.ToString());
            // Returns an empty string whatever message the upgrade produced.
            return "";
        }
        #endregion

        public void InsertServiceStatus(string connStr, string BusinessID, string TaskID, string SerialNum)
        {
            // Each submit adds a row with TaskType 0 and TaskState 2, linking the business ID to
            // the task. UpdateServiceStatus later finds this row by TaskID.
            string cmdText = @"insert into SR_Services_bpm(ServicesID,TaskType,TaskID,TaskState,SerialNum,CreateUserID) values(@ServicesID,@TaskType,@TaskID,@TaskState,@SerialNum,@CreateUserID)";
            ParameterList paralist = new ParameterList();
            paralist.addParameter("@ServicesID", SqlDbType.VarChar, 0, BusinessID);
            paralist.addParameter("@TaskType", SqlDbType.Int, 0, 0);
            paralist.addParameter("@TaskID", SqlDbType.VarChar, 0, TaskID);
            paralist.addParameter("@TaskState", SqlDbType.Int, 0, 2);
            paralist.addParameter("@SerialNum", SqlDbType.NVarChar, 0, SerialNum);
            paralist.addParameter("@CreateUserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            SqlConnection conn = new SqlConnection(connStr);
            DataSource.Execute(conn, cmdText, paralist);
        }

        public string UpdateServiceStatus(string connStr, string TaskID, int TaskState)
        {
            string cmdText = string.Empty;
            string ServicesID = "";
            // Updates every row carrying this TaskID, so repeated submits for one task all change
            // state together.
            cmdText = @"update SR_Services_bpm set TaskState=@TaskState where TaskID=@TaskID";
            ParameterList paralist = new ParameterList();
            paralist.addParameter("@TaskState", SqlDbType.Int, 0, TaskState);
            paralist.addParameter("@TaskID", SqlDbType.VarChar, 0, TaskID);
            SqlConnection conn = new SqlConnection(connStr);
            DataSource.Execute(conn, cmdText, paralist);

            // Only state 0 looks up the ticket ID. For any other state the method returns "".
            if (TaskState == 0)
            {
                // The read uses NOLOCK and takes the ServicesID of the first row when several rows
                // share the task.
                cmdText = "select ServicesID from  SR_Services_bpm with(nolock) where TaskID=@TaskID";
                ParameterList queryParalist = new ParameterList();
                queryParalist.addParameter("@TaskID", SqlDbType.VarChar, 0, TaskID);
                DataTable t = new DataTable();
                DataSource.Query(conn, cmdText, queryParalist, t);
                if (t != null && t.Rows.Count > 0)
                    ServicesID = PublicFuction.CNullToStr(t.Rows[0]["ServicesID"]);
            }
            return ServicesID;
        }

        public string UpgradeServiceByTs(string connStr, string BusinessID, string TaskID)
        {
            string ruturn = string.Empty;
            DataTable dt = new DataTable();

            // This query and the close procedure run on the default DataSource connection, not on
            // connStr.
            string cmdText = @"select  FlowID,ServiceTypeID from sr_services with(nolock) where id=@ID";
            ParameterList queryParalist = new ParameterList();
            queryParalist.addParameter("@ID", SqlDbType.VarChar, 0, BusinessID);
            DataSource.Query(cmdText, queryParalist, dt);
            ParameterList paralist = new ParameterList();
            paralist.addParameter("@UserID", SqlDbType.BigInt, 8, SystemUsers.UserID);
            paralist.addParameter("@ServicesID", SqlDbType.BigInt, 8, PublicFuction.CNullToInt64(BusinessID));
            // The business ID is sent as a BigInt. A negative code stops here with a message
            // containing that code; zero or a positive code goes on to create the replacement
            // ticket.
            ReturnCode c = DataSource.RunProc("Services_UpgradeClose", paralist, dt);
            if (c.Code < 0)
            {
                ruturn = "原始工单未能正常关闭,错误代码:" + c.Code;
                return ruturn;
            }
            else
            {
                ruturn = InsetUpgradeService(BusinessID);
                return ruturn;
            }
        }

        public string GetBPMSerialNum(string TaskID)
        {
            string ret = string.Empty;
            // The workflow database's connection string is another encrypted config row. Without
            // that row, the method returns an explanatory message in place of a serial number.
            DataTable t = GetBPMConnStr();
            if (t.Rows.Count == 0) return "未找到bpm数据库连接地址";
            string connStr = t.Rows[0]["ParamValue"].ToString();
            connStr = PublicFuction.Decrypt(connStr);
            DataTable dt = new DataTable();
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                using (SqlDataAdapter adapter = new SqlDataAdapter(
                    "SELECT SerialNum FROM BPMInstTasks where TaskID=@TaskID", conn))
                {
                    // The task ID is bound as a parameter. If no row matches, dt stays empty and
                    // the method returns "".
                    adapter.SelectCommand.Parameters.AddWithValue("@TaskID", TaskID);
                    try
                    {
                        conn.Open();
                        adapter.Fill(dt);
                    }
                    catch (SqlException ex)
                    {
                        conn.Close();
                        throw ex;
                    }
                    finally
                    {
                        adapter.Dispose();
                        conn.Close();
                    }
                }
            }
            if (dt != null && dt.Rows.Count > 0)
                ret = dt.Rows[0]["SerialNum"].ToString();
            return ret;
        }

        public DataTable GetDB(string DBAccessID)
        {
            DataTable dt = new DataTable();
            // Reads the config row for one database access ID under a fixed parameter type.
            // Callers take ParamValue from the first row and decrypt it.
            string cmdText = "select ParamValueID,ParamTypeID,ParamValueName,ParamValue,OrderId from System_ParamValue where ParamTypeID='90100585' and ParamValueID=@DBAccessID";
            ParameterList paralist = new ParameterList();
            paralist.addParameter("@DBAccessID", SqlDbType.VarChar, 0, DBAccessID);
            ReturnCode c = DataSource.Query(cmdText, paralist, dt);
            return dt;
        }

        public DataTable GetBPMConnStr()
        {
            DataSet ds = new DataSet();
            // Returns the first table of the result. GetBPMSerialNum treats an empty table as no
            // workflow connection configured.
            string cmdText = "SELECT ParamValueName,ParamValue FROM System_ParamValue WHERE ParamTypeID='100801' and ParamValueID=3";
            DataSource.QueryDataSet(cmdText, null, ds);
            return ds.Tables[0];
        }
        public string InsetUpgradeService(string BusinessID)
        {
            // Starts as the success text and is replaced by whichever early-exit or failure text
            // applies. On a complete run it ends as the Summary of the progress insert.
            string ret = "已重新生成投诉单";
            ServiceLib.Service service = new ServiceLib.Service();
            // The ticket is found by its numeric ID, converted with CNullToInt64 before being
            // formatted into the filter.
            DataTable dtService = service.findService(string.Format(" And A.ID={0}", PublicFuction.CNullToInt64(BusinessID)));
            if(dtService.Rows.Count>0)
            {
                // IsToUpgrade equal to 1 stops a second upgrade of the same ticket.
                if (PublicFuction.CNullToInt(dtService.Rows[0]["IsToUpgrade"]) == 1)
                {
                    //如果已经升级，直接返回
                    ret = "该报事已经升级，无需重复升级，请确认后闭单！";
                    return ret;
                }

                //重新获取流程ID
                DataTable dtFlow = new ServiceLib.Mobile.Service().GetNextProcessUser("8", PublicFuction.CNullToStr(dtService.Rows[0]["PrecinctID"]), "1", "1", "0", "0");
                if (dtFlow.Rows.Count <= 0)
                {
                    ret = "未找到相关投诉流程";
                    return ret;
                }
                int _Processid = PublicFuction.CNullToInt(dtFlow.Rows[0]["FlowId"]);

                //从服务项目配置表里找到对应的报事分类（投诉类）
                string ServiceTypeID = string.Empty;
                string ServiceLevelID = string.Empty;
                DataTable dtServiceType = new DataTable();
                ParameterList paralist = new ParameterList();
                paralist.addParameter("@style", SqlDbType.NVarChar,20,"8");
                paralist.addParameter("@ParamValueID", SqlDbType.NVarChar, 20,"2"); 
                // The first row of this procedure supplies the service type and level of the new
                // ticket. They replace the original ticket's type, while the other arguments below
                // are copied from the old ticket.
                DataSource.RunProc("Sr_GetServiceTypeByStyle",paralist, dtServiceType);
                if (dtServiceType == null || dtServiceType.Rows.Count <= 0)
                {
                    ret = "未设置相关投诉分类";
                    return ret;
                }
                ServiceTypeID = PublicFuction.CNullToStr(dtServiceType.Rows[0]["ServiceTypeID"]);
                ServiceLevelID = PublicFuction.CNullToStr(dtServiceType.Rows[0]["ServiceLevelID"]);



                long lNewServiceID = 0;
                // The new ticket copies the old ticket's customer, contact, content, attachment
                // and cost fields. It stamps the current time for two of the date arguments and
                // the current user as creator, and passes the flow ID found above.
                try
                {
                    //创建工单
                    lNewServiceID = service.add
                                    (PublicFuction.CNullToInt64(dtService.Rows[0]["PrecinctID"]),
                                    PublicFuction.CNullToStr(dtService.Rows[0]["CustomerID"]),
                                    PublicFuction.CNullToStr(dtService.Rows[0]["CustomerTypeID"]),
                                    PublicFuction.CNullToStr(dtService.Rows[0]["CustomerName"]),
                                    PublicFuction.CNullToStr(dtService.Rows[0]["CustomerRoomID"]),
                                    PublicFuction.CNullToStr(dtService.Rows[0]["CustomerRoomName"]),
                                    PublicFuction.CNullToStr(dtService.Rows[0]["ContactName"]),
                                    PublicFuction.CNullToStr(dtService.Rows[0]["ContactPhone"]),
                                    PublicFuction.CNullToStr(dtService.Rows[0]["ContactAddress"]),
                                    PublicFuction.CNullToStr(dtService.Rows[0]["AgentName"]),
                                    PublicFuction.CNullToStr(dtService.Rows[0]["AgentPhoto"]),
                                    PublicFuction.CNullToInt(ServiceTypeID),
                                    PublicFuction.CNullToStr(ServiceLevelID),
                                    PublicFuction.CNullToStr(dtService.Rows[0]["Sources"]),
                                    PublicFuction.CNullToStr(dtService.Rows[0]["Title"]),
                                    PublicFuction.CNullToStr(dtService.Rows[0]["Content"]),
                                    PublicFuction.CNullToDate(dtService.Rows[0]["AppointDate"]),
                                    PublicFuction.CNullToDate(dtService.Rows[0]["ExpectedDate"]),
                                    DateTime.Now,
                                    PublicFuction.CNullToInt(dtService.Rows[0]["ReceptionUserID"]),
                                    PublicFuction.CNullToInt(dtService.Rows[0]["CustomerManager"]),
                                    PublicFuction.CNullToStr(dtService.Rows[0]["Annex"]),
                                    PublicFuction.CNullToStr(dtService.Rows[0]["RecordingAnnex"]),
                                    PublicFuction.CNullToDec(dtService.Rows[0]["Costs"]),
                                    PublicFuction.CNullToStr(dtService.Rows[0]["IsRepeat"]),
                                    PublicFuction.CNullToStr(dtService.Rows[0]["RelatedServicesID"]),
                                    DateTime.Now,
                                    PublicFuction.CNullToInt(SystemUsers.UserID),
                                    PublicFuction.CNullToStr(dtService.Rows[0]["Remark"]),
                                    PublicFuction.CNullToStr(dtService.Rows[0]["HouseType"]),
                                    PublicFuction.CNullToStr(dtService.Rows[0]["ItemTypeID"]),
                                    PublicFuction.CNullToStr(_Processid),
                                    PublicFuction.CNullToStr(dtService.Rows[0]["LeaderRemark"]),
                                    "");

                }
                catch (Exception ex)
                {
                    // After an exception lNewServiceID stays 0, so this failure text is returned
                    // and renumbering is skipped.
                    ret = "创建工单失败," + ex.Message;
                }
                if (lNewServiceID > 0)
                {

                    Hashtable ht = new Hashtable();
                    string oldServicesID = PublicFuction.CNullToStr(dtService.Rows[0]["ServicesID"]);
                    string newServicesID = PublicFuction.CNullToStr(dtService.Rows[0]["ServicesID"]);
                    // The new number is derived from the old one and UpgradeTimes. "A-1" with
                    // UpgradeTimes 1 keeps the part before the last dash and becomes "A-2". "A"
                    // with UpgradeTimes 0 becomes "A-1". "A-1" with UpgradeTimes 0 takes the
                    // append branch and becomes "A-1-1".
                    if (oldServicesID.IndexOf("-") > 0 && PublicFuction.CNullToInt(dtService.Rows[0]["UpgradeTimes"]) > 0)
                        newServicesID = oldServicesID.Substring(0, oldServicesID.LastIndexOf("-")) + "-" + (PublicFuction.CNullToInt(dtService.Rows[0]["UpgradeTimes"]) + 1);
                    else
                        newServicesID = oldServicesID + "-" + (PublicFuction.CNullToInt(dtService.Rows[0]["UpgradeTimes"]) + 1);

                    // The new ticket records its predecessor's ID and number, repair type 1, and
                    // the incremented upgrade count.
                    ht.Add("ServicesID", newServicesID);
                    ht.Add("LastID", PublicFuction.CNullToInt64(BusinessID));
                    ht.Add("LastServicesID", PublicFuction.CNullToStr(oldServicesID));
                    ht.Add("RepairType", 1);
                    ht.Add("UpgradeTimes", PublicFuction.CNullToInt(dtService.Rows[0]["UpgradeTimes"]) + 1);
                    service.UpdateService(lNewServiceID, ht);

                    //插入工单流程进度，方便在工单界面查看处理进度情况、投诉统计

                    ReturnCode rc = new ServiceLib.Mobile.Service().InsertSrWfSuprogres(_Processid.ToString(),  lNewServiceID, PublicFuction.CNullToStr(dtService.Rows[0]["Title"]),  1);
                    ret = rc.Summary;

                }

            }
            else
            {
                // Returned when the business ID matches no ticket.
                ret = "未找到相关工单";
            }
            return ret;
        }

    }
}
