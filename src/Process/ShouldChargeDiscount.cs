/*
 * Handles the workflow events of one approval process on top of CustomBPMHandler, and hands most
 * business rules to one stored procedure per event. Each procedure reports back through the first
 * cell of its result, written as code|message. When the UsingDBAccess setting is "1", work is
 * split between the default data source and a partition server. That server is found through the
 * DBID stored on the bill, and DoCustomBusiness copies bill and detail rows between the two with
 * AddDataToSubServer and CheckDataToSubServer. For company ID 266 the handler also posts pending
 * items, completed items and deletions as JSON to an external REST endpoint. Each attempt is
 * recorded through GetHandleStatus and Save, and progress goes to System_OperationLog through
 * AddLog.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using COSystemLib;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;
using COSystemLib.Service;
using System.Xml;
using System.Configuration;
using System.Web;
using Newtonsoft.Json;

namespace PrideNex.Process
{
    /// <summary>
    /// String hooks return an empty string on success and the procedure's message otherwise.
    /// Before* hooks return true or throw NSBPMException to stop the engine. Code 100 means success
    /// everywhere except DoCustomBusiness, which accepts any non-negative code. Any exception
    /// inside a hook becomes code -999, with the exception message passed through
    /// GetReplacedMessage, so callers get text rather than an exception. The task identity comes
    /// from the inherited taskID field and TaskID property.
    /// </summary>
    public class ShouldChargeDiscount : CustomBPMHandler
    {
        /// <summary>
        /// The parameterless and task-only constructors set processName to the fixed process name
        /// after the base constructor runs.
        /// </summary>
        public ShouldChargeDiscount()
        {
            this.processName = "应收数减免申请";
        }
        public ShouldChargeDiscount(int taskid)
            : base(taskid)
        {
            this.processName = "应收数减免申请";
        }
        /// <summary>
        /// The caller's processName reaches the base constructor first, but the field is then
        /// replaced with the same fixed name the other constructors use.
        /// </summary>
        public ShouldChargeDiscount(int taskid, string processName)
            : base(taskid, processName)
        {
            this.processName = "应收数减免申请";
        }
        /// <summary>
        /// 拒绝
        /// </summary>
        /// <param name="fromBPM">是否从bpm工作流系统发出</param>
        /// <returns>空字符串表示成功，其他表示错误信息</returns>
        public override string Reject(bool fromBPM)
        {
            // Rejects the task in four steps. For company ID 266 it first pushes a closing notice
            // for the pending items. It then runs the reject procedure on the default source and,
            // in partition mode, on the partition server as well. It parses the code|message row,
            // and for the same company asks the remote system to delete its to-do entry. An empty
            // string is returned only when the final code is 100.
            bool SuccessFlag;
            if (new COSystemLib.Ado.SystemCompany().CompanyID == 266)
            {
                SuccessFlag = true;
                // SendType sysReject makes SendNeedToDeal mark the pushed items with isremark 4.
                // Because StepID is empty, the step to report as done is taken from the
                // CurrentStepID of the returned rows.
                SendNeedToDeal(PublicFuction.CNullToStr(TaskID),"","sysReject","0","0", out SuccessFlag);
            }
            // The same table is given to every procedure run below, and only its first row's first
            // cell is read afterwards.
            DataTable dtParameter = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList paramList = new ParameterList();
                paramList.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                // The session user ID is sent when present, and 1 is used when the session holds
                // none. Outside a web request HttpContext.Current is null; the resulting exception
                // is caught below and returned as code -999.
                paramList.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string proName = "Wygl_ShouldChargeDiscount_BPM_Reject";
                DBAccessPageUrl da = new DBAccessPageUrl();
                DBAccess dbAccess = null;
                // Partition mode is on only when the UsingDBAccess app setting is exactly "1".
                // Otherwise dbAccess stays null and the else branch decides.
                if (ConfigurationSettings.AppSettings["UsingDBAccess"] == "1")
                    dbAccess = da.GetDBAccess();
                SqlConnection _subConn = null;
                // In partition mode the partition connection comes from GetBllServer, which
                // resolves it through the DBID stored on this task's bill, not from dbAccess
                // itself. The procedure runs with the same parameters and output table, first on
                // the default source and then on the partition connection. rc keeps the second
                // call's result.
                if (dbAccess != null)
                {

                    string newConnStr = string.Empty;
                    string mainConnString = da.GetMainServer();
                    _subConn = GetBllServer(mainConnString, out newConnStr);

                    rc = DataSource.RunProc(proName, paramList, dtParameter);

                    rc = DataSource.RunProc(_subConn, proName, paramList, dtParameter);

                    string msgStr = string.Format("应收款减免流程TaskID={0} 流程拒绝状态同步", TaskID);
                    AddLog(msgStr);
                }
                else
                {
                    // If the setting is missing or not "1", the procedure runs once on the default
                    // source. The inner else is reached only when the setting is "1" but
                    // GetDBAccess returned null. It does the same two runs as the branch above and
                    // writes a different log text.
                    if (ConfigurationSettings.AppSettings["UsingDBAccess"] == null || ConfigurationSettings.AppSettings["UsingDBAccess"] != "1")
                    {
                        rc = DataSource.RunProc(proName, paramList, dtParameter);
                    }
                    else
                    {
                        string newConnStr = string.Empty;
                        string mainConnString = da.GetMainServer();
                        _subConn = GetBllServer(mainConnString, out newConnStr);

                        rc = DataSource.RunProc(proName, paramList, dtParameter);

                        rc = DataSource.RunProc(_subConn, proName, paramList, dtParameter);

                        string msgStr = string.Format("应收款减免流程(主服务器拒绝)TaskID={0} 流程拒绝状态同步", TaskID);
                        AddLog(msgStr);
                    }
                }
                string msg = string.Empty;
                // Result parsing shared by every hook: the cell must contain a pipe after at least
                // one character. For "100|ok" the code becomes 100 and the summary "ok". For
                // "|ok", IndexOf returns 0, nothing is parsed, and rc keeps what RunProc returned.
                // Only the text between the first and second pipe becomes the summary, so "-1|a|b"
                // yields "a".
                if (dtParameter != null && dtParameter.Rows.Count > 0)
                {
                    string s = dtParameter.Rows[0][0].ToString();
                    if (s.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(s.Split('|')[0]);
                        rc.Summary = s.Split('|')[1];
                        // The remote delete runs for company ID 266 whenever a code was parsed,
                        // whatever that code is. Its outcome is only logged and never changes the
                        // value Reject returns.
                        if (new COSystemLib.Ado.SystemCompany().CompanyID == 266)
                        {
                            COSystemLib.Ado.SystemParamValue sysparam = new COSystemLib.Ado.SystemParamValue();
                            // The endpoint base address and the system code are read from the
                            // parameter table, and the delete route is appended to the base
                            // address.
                            string deleteUrl = sysparam.getParamValue("10087010", "4") + "/rest/ofs/deleteUserRequestInfoByJson";
                            string syscode = sysparam.getParamValue("10087010", "1");

                            DataTable dtBill = new DataTable();
                            // addr names the database that holds BPMInstProcSteps and is placed in
                            // the query as a cross-database prefix. Ordering by StepID descending
                            // takes the task's latest step. The delete request's userid is
                            // therefore that step's owner, and flowid is the bill Number from the
                            // joined table.
                            string addr = sysparam.getParamValue("100801", "2");
                            string strFind = string.Format(@"SELECT top 1 scd.Number,ps.OwnerAccount FROM  {0}..BPMInstProcSteps ps with(nolock) LEFT JOIN Wygl_BPM_ShouldChargeDiscount scd WITH(nolock) ON ps.TaskID= scd.TaskID  WHERE ps.TaskID = CONVERT(VARCHAR(10),{1}) order by StepID desc "
                        , addr, TaskID);
                            DataSource.Query(strFind, null, dtBill);
                            // Rows[0] is read without a row check. If the lookup returns no row,
                            // the exception reaches the outer catch and the method returns code
                            // -999, after the procedures have already run.
                            string Number = PublicFuction.CNullToStr(dtBill.Rows[0]["Number"]);
                            string OwnerAccount = PublicFuction.CNullToStr(dtBill.Rows[0]["OwnerAccount"]);
                            var jsonBody = new DelFanWeiBPMInfoModel();
                            jsonBody.syscode = syscode;
                            jsonBody.flowid = Number;
                            jsonBody.userid = OwnerAccount;
                            string jsondata = JsonConvert.SerializeObject(jsonBody);
                            msg = string.Format("应收数减免申请TaskID={0} Reject调用删除接口[{1}]", TaskID, jsondata);
                            AddLog(msg);
                            // The reply is read as JSON with operResult and message fields.
                            // operResult "0" is logged as a failure and any other value as
                            // success. Parse errors are caught here, so they never reach the outer
                            // catch or change the result.
                            string backData = DoPostHttps.DoHttpPost(jsondata, deleteUrl);
                            if (String.IsNullOrEmpty(backData))
                            {
                                msg = string.Format("应收数减免申请TaskID={0} Reject删除调用返回异常[{1}]", TaskID, "返回为空");
                                AddLog(msg);
                            }
                            else
                            {
                                try
                                {
                                    FanWeiBPMReturnModel backResult = new FanWeiBPMReturnModel();
                                    backResult = JsonConvert.DeserializeObject<FanWeiBPMReturnModel>(backData);
                                    if (backResult.operResult == "0")
                                    {
                                        msg = string.Format("应收数减免申请TaskID={0} Reject删除调用返回异常[{1}],返回json[{2}]", TaskID, PublicFuction.CNullToStr(backResult.message), backData);
                                        AddLog(msg);
                                    }
                                    else
                                    {
                                        msg = string.Format("应收数减免申请TaskID={0} Reject删除调用返回成功,返回json[{1}]", TaskID, backData);
                                        AddLog(msg);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    msg = string.Format("应收数减免申请TaskID={0} Reject删除调用异常[{1}]", TaskID, ex.ToString());
                                    AddLog(msg);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception in the body, including a database error, a missing request context
                // or the empty lookup above, becomes code -999.
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
            }
            if (rc.Code == 100)
                return "";
            return rc.Summary;
        }
        /// <summary>
        /// 退回重填
        /// </summary>
        /// <param name="fromBPM">是否从bpm工作流系统发出</param>
        /// <returns>空字符串表示成功，其他表示错误信息</returns>
        public override string RecedeRestart(bool fromBPM)
        {
            // Sends the task back for re-filling, with the same result rules as Reject but three
            // differences. No to-do push happens before the procedure. In partition mode the
            // partition connection is built straight from dbAccess.ConnStr instead of through
            // GetBllServer. The remote delete names the current session user instead of the latest
            // step owner.
            DataTable dtParameter = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList paramList = new ParameterList();
                paramList.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                paramList.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string proName = "Wygl_ShouldChargeDiscount_BPM_RecedeRestart";
                DBAccessPageUrl da = new DBAccessPageUrl();
                DBAccess dbAccess = null;

                if (ConfigurationSettings.AppSettings["UsingDBAccess"] == "1")
                    dbAccess = da.GetDBAccess();

                SqlConnection _subConn = null;
                if (dbAccess != null)
                {
                    // dbAccess.ConnStr is decrypted before use, as in every other place here that
                    // builds a connection from a DBAccess value.
                    _subConn = new SqlConnection(PublicFuction.Decrypt(dbAccess.ConnStr));

                    rc = DataSource.RunProc(proName, paramList, dtParameter);

                    rc = DataSource.RunProc(_subConn, proName, paramList, dtParameter);

                    string msgStr = string.Format("应收款减免流程TaskID={0} 流程退回重填状态同步", TaskID);
                    AddLog(msgStr);
                }
                else
                {
                    if (ConfigurationSettings.AppSettings["UsingDBAccess"] == null || ConfigurationSettings.AppSettings["UsingDBAccess"] != "1")
                    {
                        rc = DataSource.RunProc(proName, paramList, dtParameter);
                    }
                    else
                    {
                        string newConnStr = string.Empty;
                        string mainConnString = da.GetMainServer();
                        _subConn = GetBllServer(mainConnString, out newConnStr);

                        rc = DataSource.RunProc(proName, paramList, dtParameter);

                        rc = DataSource.RunProc(_subConn, proName, paramList, dtParameter);

                        string msgStr = string.Format("应收款减免流程(主服务器退回重填)TaskID={0} 流程退回重填状态同步", TaskID);
                        AddLog(msgStr);
                    }
                }
                string msg = string.Empty;
                if (dtParameter != null && dtParameter.Rows.Count > 0)
                {
                    string s = dtParameter.Rows[0][0].ToString();
                    if (s.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(s.Split('|')[0]);
                        rc.Summary = s.Split('|')[1];
                        if (new COSystemLib.Ado.SystemCompany().CompanyID == 266)
                        {
                            COSystemLib.Ado.SystemParamValue sysparam = new COSystemLib.Ado.SystemParamValue();
                            string deleteUrl = sysparam.getParamValue("10087010", "4") + "/rest/ofs/deleteUserRequestInfoByJson";
                            string syscode = sysparam.getParamValue("10087010", "1");
                            // The current user's Account from System_Users becomes the userid of
                            // the delete request. If the session user has no row, username stays
                            // empty and an empty userid is sent.
                            string username = "";
                            DataTable dt = new DataTable();
                            string strFinduser = " select * from  System_Users   with (nolock) where id=@UserID";
                            ParameterList userParams = new ParameterList();
                            // Here the user ID goes out as a varchar parameter, with the same
                            // fallback to "1" when the session holds none.
                            userParams.addParameter("@UserID", SqlDbType.VarChar, 50, (HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1"));
                            DataSource.Query(strFinduser, userParams, dt);
                            if (dt.Rows.Count > 0)
                            {
                                username = PublicFuction.CNullToStr(dt.Rows[0]["Account"]);
                            }
                            DataTable dtBill = new DataTable();
                            string addr = sysparam.getParamValue("100801", "2");
                            string strFind = string.Format(@"SELECT top 1 scd.Number,ps.OwnerAccount FROM  {0}..BPMInstProcSteps ps with(nolock) LEFT JOIN Wygl_BPM_ShouldChargeDiscount scd WITH(nolock) ON ps.TaskID= scd.TaskID  WHERE ps.TaskID = CONVERT(VARCHAR(10),{1}) order by StepID desc "
                            , addr, TaskID);
                            DataSource.Query(strFind, null, dtBill);
                            // Only Number is taken from this lookup; the owner column is not used,
                            // because the payload's userid is the username found above.
                            string Number = PublicFuction.CNullToStr(dtBill.Rows[0]["Number"]);
                            string OwnerAccount = PublicFuction.CNullToStr(username);
                            var jsonBody = new DelFanWeiBPMInfoModel();
                            jsonBody.syscode = syscode;
                            jsonBody.flowid = Number;
                            jsonBody.userid = OwnerAccount;
                            string jsondata = JsonConvert.SerializeObject(jsonBody);
                            msg = string.Format("应收数减免申请TaskID={0} RecedeRestart调用删除接口[{1}]", TaskID, jsondata);
                            AddLog(msg);
                            string backData = DoPostHttps.DoHttpPost(jsondata, deleteUrl);
                            if (String.IsNullOrEmpty(backData))
                            {
                                msg = string.Format("应收数减免申请TaskID={0} RecedeRestart删除调用返回异常[{1}]", TaskID, "返回为空");
                                AddLog(msg);
                            }
                            else
                            {
                                try
                                {
                                    FanWeiBPMReturnModel backResult = new FanWeiBPMReturnModel();
                                    backResult = JsonConvert.DeserializeObject<FanWeiBPMReturnModel>(backData);
                                    if (backResult.operResult == "0")
                                    {
                                        msg = string.Format("应收数减免申请TaskID={0} RecedeRestart删除调用返回异常[{1}],返回json[{2}]", TaskID, PublicFuction.CNullToStr(backResult.message), backData);
                                        AddLog(msg);
                                    }
                                    else
                                    {
                                        msg = string.Format("应收数减免申请TaskID={0} RecedeRestart删除调用返回成功,返回json[{1}]", TaskID, backData);
                                        AddLog(msg);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    msg = string.Format("应收数减免申请TaskID={0} RecedeRestart删除调用异常[{1}]", TaskID, ex.ToString());
                                    AddLog(msg);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
            }
            if (rc.Code == 100)
                return "";
            return rc.Summary;
        }

        /// <summary>
        /// 根据sql语句从主服务器获取数据
        /// </summary>
        /// <param name="sql">欲执行的sql语句</param>
        private DataTable GetDataFromMain(string sql, string mainConn)
        {
            // Runs sql on a new connection to whatever connection string is passed.
            // CheckDataToSubServer uses it for both servers, and AddDataToSubServer uses it for
            // the source side. The returned table is always a new instance, so the callers' null
            // checks always pass.
            DataTable dt = new DataTable();
            SqlConnection conn = new SqlConnection(mainConn);
            DataSource.Query(conn, sql, null, dt);
            return dt;
        }

        /// <summary>
        /// 获取表字段集合
        /// </summary>
        /// <param name="tableName">表名称</param>
        private Hashtable GetColumnName(string connStr, string tableName)
        {
            // Lists the columns of tableName from syscolumns on the given server, with each name
            // used as both key and value. Any column named ID, in any letter case, is skipped. An
            // unknown table yields an empty table, because object_id returns NULL and no row
            // matches. A query failure yields null, which AddDataToSubServer treats as no
            // mappings.
            try
            {
                Hashtable colHt = new Hashtable();
                DataTable dt = new DataTable();
                SqlConnection conn = new SqlConnection(connStr);
                string sql = "select name from syscolumns where id=object_id(N'" + tableName + "')";
                DataSource.Query(conn, sql, null, dt);
                if (dt != null)
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        string resultStr = dt.Rows[i]["name"].ToString();
                        if (!resultStr.ToUpper().Equals("ID"))
                        {
                            colHt.Add(resultStr, resultStr);
                        }
                    }
                }

                return colHt;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 日志记录
        /// </summary>
        /// <param name="msg">日志信息</param>
        private void AddLog(string msg)
        {
            // Inserts one row into System_OperationLog on the default source, with the database
            // time, the current SystemUsers.UserID, an empty IP and type 0. The summary is
            // declared as varchar of length 500. There is no try/catch here, so a failed insert
            // raises to the caller, even when AddLog is called from inside a catch block.
            string strSql = @"INSERT INTO dbo.System_OperationLog( UserID ,Summary ,OperatorDate ,IP ,TypeID )
                            VALUES (@UserID,@Summary,GETDATE(),'',0)";
            ParameterList paramList = new ParameterList();
            paramList.addParameter("@UserID", SqlDbType.BigInt, 0, COSystemLib.Ado.SystemUsers.UserID);
            paramList.addParameter("@Summary", SqlDbType.VarChar, 500, msg);
            DataSource.Execute(strSql, paramList);
        }

        /// <summary>
        /// 拉取指定数据到分区
        /// </summary>
        /// <param name="tableName">表名称</param>
        /// <param name="mainConn">主服务器上的连接字符串</param>
        /// <param name="subConn">子服务器上的连接字符串</param>
        private ReturnCode AddDataToSubServer(string tableName, string mainConn, string subConn)
        {
            // Replaces this task's rows of tableName on the destination (subConn) with the rows
            // read from the source (mainConn). The delete and the bulk insert share one
            // transaction, so a failed insert rolls the delete back. Code is 100 after a commit
            // and -100 on any exception. When the source has no rows, Code keeps ReturnCode's
            // default. Callers test only for -100, so that case counts as done.
            ReturnCode rc = new ReturnCode();
            SqlTransaction tran = null;
            SqlConnection conn = new SqlConnection(subConn);
            try
            {
                //先删除目标服务器上的数据，有数据时与插入同在一个事务中，插入失败时回滚
                string sqlDelete = "DELETE FROM " + tableName + " WHERE TaskID=" + taskID;
                string sql = "SELECT * FROM " + tableName + " WHERE TaskID = " + taskID;
                // Source rows are read before the destination connection is opened, so the branch
                // below can choose between a transactional replace and a plain delete.
                DataTable dt = GetDataFromMain(sql, mainConn);
                if (dt != null && dt.Rows.Count > 0)
                {
                    //获取表字段集合
                    Hashtable colHt = GetColumnName(subConn, tableName);

                    // conn was just created and is closed here; the copy branch is the only place
                    // it is opened.
                    if (conn.State == ConnectionState.Closed)
                    {
                        conn.Open();
                    }
                    // The transaction starts only here. If reading, listing columns or opening
                    // fails earlier, tran is still null and the catch attempts no rollback.
                    tran = conn.BeginTransaction();
                    new SqlCommand(sqlDelete, conn, tran).ExecuteNonQuery();
                    // With KeepIdentity, SqlBulkCopy writes the source's values into mapped
                    // identity columns instead of letting the destination generate them.
                    using (SqlBulkCopy sbc = new SqlBulkCopy(conn, SqlBulkCopyOptions.KeepIdentity, tran))
                    {
                        // Column names come from the destination table, so a destination column
                        // missing from the source DataTable makes WriteToServer throw and the
                        // transaction roll back. Once explicit mappings exist, only the listed
                        // columns are copied and ID is left out. If GetColumnName returned null,
                        // no mappings are added and SqlBulkCopy matches columns by position.
                        if (colHt != null)
                        {
                            foreach (string colKey in colHt.Keys)
                            {
                                if (colKey != "ID")
                                {
                                    sbc.ColumnMappings.Add(colKey, colHt[colKey].ToString());
                                }
                            }
                        }
                        // Rows are sent in batches of 3000, and the copy may run up to 6000
                        // seconds before timing out.
                        sbc.BatchSize = 3000;
                        sbc.BulkCopyTimeout = 6000;
                        sbc.DestinationTableName = tableName;
                        sbc.WriteToServer(dt);
                    }
                    tran.Commit();

                    rc.Code = 100;
                    string msgStr = string.Format("应收数减免申请TaskID={0} 主服务器表{1}同步完成", taskID, tableName);
                    AddLog(msgStr);
                }
                else
                {
                    // With no source rows, the destination's rows for this task are deleted so
                    // neither side holds any. The delete goes through DataSource.Execute with the
                    // unopened conn object, outside any transaction.
                    DataSource.Execute(conn, sqlDelete, null);
                    string msgStr = string.Format("应收数减免申请TaskID={0} 主服务器表[{1}]无数据", taskID, tableName);
                    AddLog(msgStr);
                }
            }
            catch (Exception ex)
            {
                // tran is non-null only once BeginTransaction succeeded, so the rollback here
                // undoes the delete when the bulk copy or the commit fails.
                if (null != tran)
                {
                    tran.Rollback();
                }
                rc.Code = -100;
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                string msgStr = string.Format("应收数减免申请TaskID={0} 异常[{1}]", taskID, rc.Summary);
                AddLog(msgStr);
            }
            finally
            {
                // The connection is closed and disposed only if it was opened, which happens only
                // in the copy branch.
                if (conn != null && conn.State == ConnectionState.Open)
                {
                    conn.Close();
                    conn.Dispose();
                }
            }

            return rc;
        }
        /// <summary>
        /// 同步数据前的数据检查
        /// </summary>
        /// <param name="mainConn">主服务器上的连接字符串</param>
        /// <param name="subConn">子服务器上的连接字符串</param>
        private ReturnCode CheckDataToSubServer(string mainConn, string subConn)
        {
            // Decides whether the bill and its detail rows must be copied from the first
            // connection to the second, and does the copy. The header totals are compared first;
            // if they match, the latest detail DefGuid and IsPay decide. Code is 100 when nothing
            // differs or both copies succeed; otherwise it is the first failing copy's result.
            // DoCustomBusiness passes the partition string first and the main server second, so
            // there data flows from the partition to the main server.
            ReturnCode rc = new ReturnCode();
            try
            {
                //主服务器
                string mainSql = @"SELECT TotalBeforeAmount,TotalModifyAmount,TotalAfterAmount,IsPay FROM Wygl_BPM_ShouldChargeDiscount WHERE TaskID = " + taskID;
                //分服务器
                string subSql = @"SELECT TotalBeforeAmount,TotalModifyAmount,TotalAfterAmount,IsPay FROM Wygl_BPM_ShouldChargeDiscount WHERE TaskID = " + taskID;

                DataTable dtMain = GetDataFromMain(mainSql, mainConn);
                DataTable dtConn = GetDataFromMain(subSql, subConn);

                // Missing rows leave these defaults. A bill that is absent on one side therefore
                // compares as empty strings and IsPay 0 against the other side's values.
                string mainBeforeAmount = string.Empty;//主服务器
                string mainModifyAmount = string.Empty;//主服务器
                string mainAfterAmount = string.Empty;//主服务器
                int mainIsPay = 0;//主服务器

                if (dtMain != null && dtMain.Rows.Count > 0)
                {
                    mainBeforeAmount = PublicFuction.CNullToStr(dtMain.Rows[0]["TotalBeforeAmount"]);//主服务器
                    mainModifyAmount = PublicFuction.CNullToStr(dtMain.Rows[0]["TotalModifyAmount"]);//主服务器
                    mainAfterAmount = PublicFuction.CNullToStr(dtMain.Rows[0]["TotalAfterAmount"]);//主服务器
                    mainIsPay = PublicFuction.CNullToInt(dtMain.Rows[0]["IsPay"]);//主服务器
                }

                string subBeforeAmount = string.Empty;//分服务
                string subModifyAmount = string.Empty;//分服务
                string subAfterAmount = string.Empty;//分服务
                int subIsPay = 0;//分服务

                if (dtConn != null && dtConn.Rows.Count > 0)
                {  //分服务器数据
                    subBeforeAmount = PublicFuction.CNullToStr(dtConn.Rows[0]["TotalBeforeAmount"]);
                    subModifyAmount = PublicFuction.CNullToStr(dtConn.Rows[0]["TotalModifyAmount"]);
                    subAfterAmount = PublicFuction.CNullToStr(dtConn.Rows[0]["TotalAfterAmount"]);
                    subIsPay = PublicFuction.CNullToInt(dtConn.Rows[0]["IsPay"]);

                }
                // Amounts are compared as text, so any difference in how the values render counts
                // as a mismatch. Example: both sides give 1000.00, 200.00 and 800.00, so the
                // DefGuid and IsPay check runs next. If one side gave 900.00 as the before-amount,
                // both tables would be copied at once.
                if (mainBeforeAmount.Equals(subBeforeAmount) && mainModifyAmount.Equals(subModifyAmount)
                  && mainAfterAmount.Equals(subAfterAmount))
                {
                    //主服务器中执行重填会自动删除明细ID 来实现更新 主服务器和分服务区流程GUID不一样原流程重测时删除分步骤全新生成

                    mainSql = @"SELECT top 1 DefGuid FROM Wygl_BPM_ShouldChargeDiscountInfo WHERE TaskID = " + taskID + @" order by ID desc ";
                    subSql = @"SELECT top 1 DefGuid FROM Wygl_BPM_ShouldChargeDiscountInfo WHERE TaskID = " + taskID + @" order by ID desc ";
                    // Ordering by ID descending picks the most recently written detail row on each
                    // server. A different DefGuid there, or a different IsPay, triggers the copy.
                    // When neither side has detail rows, both DefGuids are empty and only IsPay
                    // decides.
                    DataTable dtMainInfo = GetDataFromMain(mainSql, mainConn);
                    DataTable dtConnInfo = GetDataFromMain(subSql, subConn);
                    string mainDefGuid = string.Empty;
                    string subDefGuid = string.Empty;
                    if (dtMainInfo.Rows.Count > 0)
                    {
                        mainDefGuid = PublicFuction.CNullToStr(dtMainInfo.Rows[0]["DefGuid"]);
                    }
                    if (dtConnInfo.Rows.Count > 0)
                    {
                        subDefGuid = PublicFuction.CNullToStr(dtConnInfo.Rows[0]["DefGuid"]);
                    }
                    if (mainDefGuid != subDefGuid || mainIsPay != subIsPay)
                    {
                        string msgStrM = string.Format("应收数减免申请TaskID={0} 主服务器同步开始", taskID);
                        string msgStr = string.Format("应收数减免申请TaskID={0} 分服务器同步开始", taskID);
                        AddLog(msgStrM);
                        AddLog(msgStr);
                        //将数据拉取到分服务器
                        ReturnCode rcMain = AddDataToSubServer("Wygl_BPM_ShouldChargeDiscount", mainConn, subConn);
                        ReturnCode rcInfo = AddDataToSubServer("Wygl_BPM_ShouldChargeDiscountInfo", mainConn, subConn);
                        // The header table is copied before the detail table, and both copies run
                        // even if the first one fails. The result starts at 100 and is replaced
                        // only by a copy that reported -100, with the header's failure taking
                        // precedence. A copy that found no source rows is not treated as a
                        // failure.
                        rc.Code = 100;
                        if (rcMain.Code == -100)
                            rc = rcMain;
                        else if (rcInfo.Code == -100)
                            rc = rcInfo;
                    }
                    else
                    {
                        rc.Code = 100;
                    }
                }
                else
                {
                    string msgStrM = string.Format("应收数减免申请TaskID={0} 主服务器同步开始", taskID);
                    string msgStr = string.Format("应收数减免申请TaskID={0} 分服务器同步开始", taskID);
                    AddLog(msgStrM);
                    AddLog(msgStr);
                    ReturnCode rcMain = AddDataToSubServer("Wygl_BPM_ShouldChargeDiscount", mainConn, subConn);
                    ReturnCode rcInfo = AddDataToSubServer("Wygl_BPM_ShouldChargeDiscountInfo", mainConn, subConn);
                    // Same two copies and result rule as above, taken directly because the totals
                    // already differ.
                    rc.Code = 100;
                    if (rcMain.Code == -100)
                        rc = rcMain;
                    else if (rcInfo.Code == -100)
                        rc = rcInfo;
                }
            }
            catch (Exception ex)
            {
                // A query failure becomes -100, and DoCustomBusiness, which requires 100, then
                // stops the step with this message.
                rc.Code = -100;
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                string msgStr = string.Format("应收数减免申请TaskID={0} 异常[{1}]", TaskID, rc.Summary);
                AddLog(msgStr);
            }

            return rc;
        }

        /// <summary>
        /// 从[DBAccess]数据表中获取当前流程所属的BLL服务器
        /// </summary>
        /// <param name="mainConnString">主服务器连接字符串</param>
        /// <param name="connString">当前流程所属服务器的连接字符串</param>
        /// <returns>如果分区匹配正确并且分区服务器连接成功则返回分区服务器连接,否则返回null,分区服务器连接是通过共享服务器连接操作的</returns>
        private SqlConnection GetBllServer(string mainConnString, out string connString)
        {
            // Resolves the partition server for this task. On the main connection it reads the
            // bill's DBID, finds the System_ParamValue row with that ID under the fixed parameter
            // type, decrypts its ParamValue into connString and wraps it in an unopened
            // SqlConnection. With no bill, no matching row or any exception, the result is null.
            SqlConnection subConn = null;

            connString = string.Empty;

            // If the bill has no row, the subquery yields NULL, the outer query matches nothing,
            // and the method returns null with connString empty.
            string sql = @"select * from System_ParamValue where ParamTypeID = 90100585 and ParamValueID = (
	                            SELECT TOP 1 DBID FROM dbo.Wygl_BPM_ShouldChargeDiscount WHERE TaskID = " + taskID + @"
                            )";
            DataTable dtTemp = new DataTable();

            try
            {
                SqlConnection mainConn = new SqlConnection(mainConnString);
                DataSource.Query(mainConn, sql, null, dtTemp);
                if (dtTemp != null && dtTemp.Rows.Count > 0)
                {
                    connString = PublicFuction.Decrypt(PublicFuction.CNullToStr(dtTemp.Rows[0]["ParamValue"]));
                    subConn = new SqlConnection(connString);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged with message and stack trace instead of being raised, so
                // callers only see the null connection.
                string msgStr = string.Format("应收款减免流程TaskID={0}" + ex.Message + " " + ex.StackTrace, taskID);
                AddLog(msgStr);
            }

            return subConn;
        }
        /// <summary>
        /// 处理自定义的业务逻辑
        /// </summary>
        /// <param name="TaskID">当前的TaskID</param>
        /// <param name="StepID">当前的StepID</param>
        /// <param name="Method">当前保存文档或是继续操作,save或submit</param>
        /// <param name="IsFinished">当前工作流是否完成</param>
        /// <param name="doc">如果是Approved的调用有这个参数，包含了最新表单的XML数据</param>
        /// <returns>返回空字符串</returns>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            // Runs on save and submit at each step, plus the remote to-do push for company ID 266.
            // In partition mode it moves bill data according to the step. On draft submission
            // (empty StepID) it copies the bill from the main server to the dbAccess database and
            // records the partition ID. On later unfinished steps it reconciles the partition back
            // to the main server. On the final step it marks the bill finished on both servers,
            // then runs the custom-business procedure on the partition connection.
            string msg = string.Format("应收数减免申请TaskID={0} DoCustomBusiness开始 StepID={1} IsFinished={2}", TaskID, StepID, IsFinished);
            AddLog(msg);
            bool SuccessFlag;
            if (new COSystemLib.Ado.SystemCompany().CompanyID == 266)
            {
                SuccessFlag = true;
                // Saving a task that does not exist yet (TaskID -1, Method Save, not finished,
                // isSaved 1) pushes nothing. Every other call pushes the pending items with
                // IsRepair 0. If StepID is non-empty, that step is also reported as done.
                if (TaskID == "-1" && Method == "Save" && IsFinished == "0" && isSaved == "1")
                {

                }
                else
                {
                    SendNeedToDeal(TaskID, StepID, "", IsFinished, "0", out SuccessFlag);
                }
            }
            DataTable dtReturnValue = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                string sql = string.Empty;
                SqlConnection _subConn = null;
                DBAccessPageUrl da = new DBAccessPageUrl();
                DBAccess dbAccess = null;
                if (ConfigurationSettings.AppSettings["UsingDBAccess"] == "1")
                    dbAccess = da.GetDBAccess();

                ParameterList paramList = new ParameterList();
                // @TaskID comes from the inherited taskID field, not from the TaskID argument,
                // which is used only in the logs and the to-do push.
                paramList.addParameter("@TaskID", SqlDbType.VarChar, 50, taskID);
                paramList.addParameter("@StepID", SqlDbType.VarChar, 50, StepID);
                paramList.addParameter("@IsSaved", SqlDbType.VarChar, 50, isSaved);
                paramList.addParameter("@IsFinished", SqlDbType.VarChar, 50, IsFinished);
                paramList.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string proName = "Wygl_ShouldChargeDiscount_BPM_CustomBusiness";
                string mainConn = string.Empty;
                // For steps after the draft, the partition is looked up from the bill's DBID when
                // the first lookup gave nothing. GetDBAccess(string) always returns an object, so
                // with the setting on, such calls always take the partition branch below, even
                // when no partition row exists.
                if (StepID != "" && dbAccess == null)
                {
                    if (ConfigurationSettings.AppSettings["UsingDBAccess"] == "1")
                        dbAccess = GetDBAccess(da.GetMainServer());
                }
                if (dbAccess != null)
                {
                    //保存分服务器的数据到主服务器 保存
                    string mainServer = da.GetMainServer();//主服务器连接字符串
                    if (StepID == "" && taskID != -1)
                    {
                        //如果是拟稿环节就 保存分服务器数据到主服务器。TaskID=-1  是在心流中保存引起的问题。
                        mainConn = PublicFuction.Decrypt(dbAccess.ConnStr);
                        _subConn = new SqlConnection(mainConn);
                    }
                    else
                    {
                        // For later steps, and for TaskID -1 saves, the connection and its string
                        // come from GetBllServer. If the bill has no DBID, they stay null and
                        // empty.
                        _subConn = GetBllServer(mainServer, out mainConn);
                    }
                    if (StepID == "" && taskID != -1)
                    {
                        // @DBID is added only on draft submission, so the procedure receives it
                        // only then.
                        paramList.addParameter("@DBID", SqlDbType.Int, 0, dbAccess.DBAccessID);
                        string msgStrM = string.Format("应收数减免申请TaskID={0} 主服务器同步开始", taskID);
                        string msgStr = string.Format("应收数减免申请TaskID={0} SubDBID={1}", taskID, dbAccess.DBAccessID);
                        AddLog(msgStrM);
                        AddLog(msgStr);
                        //将数据拉取到分服务器
                        rc = AddDataToSubServer("Wygl_BPM_ShouldChargeDiscount", mainServer, mainConn);
                        // A -100 from either copy returns its message at once, which skips the
                        // DBID update and the procedure.
                        if (rc.Code == -100) return rc.Summary;
                        rc = AddDataToSubServer("Wygl_BPM_ShouldChargeDiscountInfo", mainServer, mainConn);
                        if (rc.Code == -100) return rc.Summary;

                        //在主服务器中更新分区编号
                        sql = @"UPDATE Wygl_BPM_ShouldChargeDiscount SET IsSubmitCheck = 1,DBID = " + dbAccess.DBAccessID + @" WHERE TaskID = " + taskID + @"";

                        msg = string.Format("更新分区编号sql={0} TaskID={1}", sql, taskID);
                        AddLog(msg);

                        // The update runs on the default source and stores IsSubmitCheck 1
                        // together with the partition ID. Later steps resolve the partition from
                        // that DBID through GetBllServer.
                        DataSource.Execute(sql, null);
                    }
                    // For an unfinished step, bill data is checked before the flag is set. The
                    // partition string goes first and the main server second, so differing data is
                    // copied from the partition to the main server. A result other than 100 stops
                    // the step with that message.
                    if (StepID != "" && IsFinished == "0")
                    {
                        //在此校验主服务器与分服务器上的流程实例是否一致     存在不一致的问题主服务器流程实例为空  
                        rc = CheckDataToSubServer(mainConn, mainServer);
                        if (rc.Code != 100) return rc.Summary;

                        //对应在主服务器上的代办流程中需要显示 流程需要在分区上操作
                        //此处用IsSubmitCheck 标志以区分是否提交 不能使用DBID区分，DBID在起草里面用来与分服务器的数据源的连接  
                        sql = @"UPDATE Wygl_BPM_ShouldChargeDiscount SET IsSubmitCheck = 1 WHERE TaskID = " + taskID + @"";
                        DataSource.Execute(sql, null);
                    }
                    // On the finishing step the partition is resolved again. IsSubmitCheck 2 is
                    // then written to the default source first and to the partition second.
                    if (StepID != "" && IsFinished == "1")
                    {
                        _subConn = GetBllServer(mainServer, out mainConn);
                        msg = string.Format("应收数减免申请TaskID={0} 流程结束", taskID);
                        AddLog(msg);
                        sql = @"UPDATE Wygl_BPM_ShouldChargeDiscount SET IsSubmitCheck = 2 WHERE TaskID = " + taskID + @"";
                        DataSource.Execute(sql, null);
                        DataSource.Execute(_subConn, sql, null);
                    }
                    // In partition mode the procedure runs only on the partition connection, with
                    // 1800 passed as the extra argument; the default source does not run it here.
                    rc = DataSource.RunProc(_subConn, proName, paramList, dtReturnValue, 1800);
                }
                else
                {
                    // Without partition access, the procedure runs once on the default source, and
                    // the log records that dbAccess was null.
                    msg = string.Format("应收数减免申请TaskID={0} dbAccess=null", taskID);
                    AddLog(msg);
                    rc = DataSource.RunProc(proName, paramList, dtReturnValue);
                }
                if (dtReturnValue != null && dtReturnValue.Rows.Count > 0)
                {
                    string s = dtReturnValue.Rows[0][0].ToString();
                    if (s.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(s.Split('|')[0]);
                        rc.Summary = s.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
                msg = string.Format("应收数减免申请TaskID={0} DoCustomBusiness异常[{1}]", TaskID, rc.Summary);
                AddLog(msg);
            }
            // Success here is any non-negative code. A procedure answering "0|..." therefore
            // returns an empty string. Only negative codes, including -999, return the summary.
            return rc.Code < 0 ? rc.Summary : string.Empty;
        }
        /// <summary>
        /// 在步骤批复之前完成一些自定义业务处理
        /// </summary>
        /// <param name="isBatchApproved">是否批量批复</param>
        /// <param name="Method">调用此方法的动作名称</param>
        /// <param name="doc">当前表单的最新数据</param>
        /// <returns>如果返回false则停止批复，如果抛出异常则停止批复，如果返回true则继续批复</returns>
        public override bool BeforeStepApproved(bool isBatchApproved, string Method, XmlDocument doc)
        {
            // When no form document is supplied and the current step has the name checked below,
            // the approval is stopped by throwing; the message forbids batch approval at that
            // step. Every other call returns true. isBatchApproved and Method are not read.
            if (doc == null)
            {
                if (this.StepName == "主责部门备案归档")
                {
                    throw new NSBPMException("应收数减免申请-主责部门备案归档步骤不能使用批量同意功能！");
                }
            }
            return true;
        }
        /// <summary>
        /// 步骤批量同意后再执行
        /// </summary>
        /// <param name="isTaskFinish">流程是否完成</param>
        /// <param name="stepid">批量同意的步骤ID</param>
        /// <returns>空字符串表示成功，其他表示错误信息</returns>
        public override string StepBtachApproved(bool isTaskFinish, int stepid)
        {
            // Runs after a batch approval, with the same result rule of code 100 as the other
            // string hooks.
            DataTable dtReturnValue = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                string sql = string.Empty;
                SqlConnection _subConn = null;
                DBAccessPageUrl da = new DBAccessPageUrl();
                DBAccess dbAccess = null;
                if (ConfigurationSettings.AppSettings["UsingDBAccess"] == "1")
                    dbAccess = da.GetDBAccess();

                ParameterList paramList = new ParameterList();
                paramList.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                paramList.addParameter("@StepID", SqlDbType.Int, 0, stepid);
                // @IsFinished is sent as a bit built from the boolean, while DoCustomBusiness
                // sends the raw string.
                paramList.addParameter("@IsFinished", SqlDbType.Bit, 0, isTaskFinish);
                paramList.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string proName = "Wygl_ShouldChargeDiscount_BPM_StepBtachApproved";
                // With the setting on, the value from da.GetDBAccess is replaced by the one
                // resolved from the bill's DBID. That value is never null, so the partition branch
                // is taken whenever UsingDBAccess is "1".
                if (ConfigurationSettings.AppSettings["UsingDBAccess"] == "1")
                    dbAccess = GetDBAccess(da.GetMainServer());
                if (dbAccess != null)
                {
                    _subConn = new SqlConnection(PublicFuction.Decrypt(dbAccess.ConnStr));
                    // Only for a non-zero stepid: IsSubmitCheck becomes 1 while the task continues
                    // and 2 once it finishes. Each value is written to the default source and then
                    // to the partition, and the procedure then runs on the partition only.
                    if (stepid != 0 && !isTaskFinish)
                    {
                        //对应在主服务器上的代办流程中需要显示 流程需要在分区上操作
                        //此处用IsSubmitCheck 标志以区分是否提交 不能使用DBID区分，DBID在起草里面用来与分服务器的数据源的连接  
                        sql = @"UPDATE Wygl_BPM_ShouldChargeDiscount SET IsSubmitCheck = 1 WHERE TaskID = " + TaskID + @"";
                        DataSource.Execute(sql, null);
                        DataSource.Execute(_subConn, sql, null);
                    }

                    if (stepid != 0 && isTaskFinish)
                    {
                        sql = @"UPDATE Wygl_BPM_ShouldChargeDiscount SET IsSubmitCheck = 2 WHERE TaskID = " + TaskID + @"";
                        DataSource.Execute(sql, null);
                        DataSource.Execute(_subConn, sql, null);
                    }
                    rc = DataSource.RunProc(_subConn, proName, paramList, dtReturnValue);
                }
                else
                {
                    rc = DataSource.RunProc(proName, paramList, dtReturnValue);
                }
                if (dtReturnValue != null && dtReturnValue.Rows.Count > 0)
                {
                    string s = dtReturnValue.Rows[0][0].ToString();
                    if (s.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(s.Split('|')[0]);
                        rc.Summary = s.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
            }
            if (rc.Code == 100)
                return "";
            return rc.Summary;
        }
        /// <summary>
        /// 删除工作流之前,完成一些自定义的业务处理
        /// </summary>
        /// <param name="fromBPM">是否从bpm工作流系统发出</param>
        /// <returns>成功返回true，否则抛出异常阻止删除</returns>
        public override bool BeforeDelete(bool fromBPM)
        {
            // Runs the before-delete check once on the default source, with no partition handling.
            // Code 100 allows the delete. Any other code, including -999 from an exception, is
            // thrown as NSBPMException, so false is never returned.
            DataTable dtReturnValue = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList paramList = new ParameterList();
                paramList.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                paramList.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string proName = "Wygl_ShouldChargeDiscount_BPM_BeforeDelete";
                rc = DataSource.RunProc(proName, paramList, dtReturnValue);
                if (dtReturnValue != null && dtReturnValue.Rows.Count > 0)
                {
                    string s = dtReturnValue.Rows[0][0].ToString();
                    if (s.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(s.Split('|')[0]);
                        rc.Summary = s.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
            }
            if (rc.Code == 100)
                return true;
            throw new NSBPMException(rc.Summary.ToString());
        }
        /// <summary>
        /// 在工作流退回重填之前,完成一些自定义的业务处理
        /// </summary>
        /// <param name="fromBPM">是否从bpm工作流系统发出</param>
        /// <returns>如果返回false或是抛出异常则会停止工作流</returns>
        public override bool BeforeRecedeRestart(bool fromBPM)
        {
            // Same pattern as BeforeDelete, using the before-restart procedure: true for code 100,
            // otherwise an NSBPMException that carries the summary.
            DataTable dtReturnValue = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList paramList = new ParameterList();
                paramList.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                paramList.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string proName = "Wygl_ShouldChargeDiscount_BPM_BeforeRestart";
                rc = DataSource.RunProc(proName, paramList, dtReturnValue);
                if (dtReturnValue != null && dtReturnValue.Rows.Count > 0)
                {
                    string s = dtReturnValue.Rows[0][0].ToString();
                    if (s.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(s.Split('|')[0]);
                        rc.Summary = s.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
            }
            if (rc.Code == 100)
                return true;
            throw new NSBPMException(rc.Summary.ToString());
        }
        /// <summary>
        /// 删除在办工作流
        /// </summary>
        /// <param name="fromBPM">是否从bpm工作流系统发出</param>
        /// <returns>空字符串表示成功，其他表示错误信息</returns>
        public override string TaskDelete(bool fromBPM)
        {
            // Deletes the running task. The delete procedure runs on the default source and, in
            // partition mode, on the partition resolved by GetBllServer as well; rc keeps the last
            // run's result. For company ID 266 the remote to-do entry of the latest step owner is
            // then deleted, and the outcome is only logged.
            DataTable dtReturnValue = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList paramList = new ParameterList();
                paramList.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                paramList.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string proName = "Wygl_ShouldChargeDiscount_BPM_Delete";
                DBAccessPageUrl da = new DBAccessPageUrl();
                DBAccess dbAccess = null;

                if (ConfigurationSettings.AppSettings["UsingDBAccess"] == "1")
                    dbAccess = da.GetDBAccess();
                SqlConnection _subConn = null;
                if (dbAccess != null)
                {

                    string newConnStr = string.Empty;
                    string mainConnString = da.GetMainServer();
                    _subConn = GetBllServer(mainConnString, out newConnStr);

                    rc = DataSource.RunProc(proName, paramList, dtReturnValue);

                    rc = DataSource.RunProc(_subConn, proName, paramList, dtReturnValue);

                    string msgStr = string.Format("应收款减免流程TaskID={0} 流程删除状态同步", TaskID);
                    AddLog(msgStr);
                }
                else
                {
                    if (ConfigurationSettings.AppSettings["UsingDBAccess"] == null || ConfigurationSettings.AppSettings["UsingDBAccess"] != "1")
                    {
                        rc = DataSource.RunProc(proName, paramList, dtReturnValue);
                    }
                    else
                    {
                        string newConnStr = string.Empty;
                        string mainConnString = da.GetMainServer();
                        _subConn = GetBllServer(mainConnString, out newConnStr);

                        rc = DataSource.RunProc(proName, paramList, dtReturnValue);

                        rc = DataSource.RunProc(_subConn, proName, paramList, dtReturnValue);

                        string msgStr = string.Format("应收款减免流程(主服务器流程删除)TaskID={0} 流程删除状态同步", TaskID);
                        AddLog(msgStr);
                    }
                }
                string msg = string.Empty;
                if (dtReturnValue != null && dtReturnValue.Rows.Count > 0)
                {
                    string s = dtReturnValue.Rows[0][0].ToString();
                    if (s.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(s.Split('|')[0]);
                        rc.Summary = s.Split('|')[1];
                        // Same remote delete as in Reject: the bill Number and the owner of the
                        // task's latest step are posted, and the reply never affects the returned
                        // value.
                        if (new COSystemLib.Ado.SystemCompany().CompanyID == 266)
                        {
                            COSystemLib.Ado.SystemParamValue sysparam = new COSystemLib.Ado.SystemParamValue();
                            string deleteUrl = sysparam.getParamValue("10087010", "4") + "/rest/ofs/deleteUserRequestInfoByJson";
                            string syscode = sysparam.getParamValue("10087010", "1");

                            DataTable dtBill = new DataTable();
                            string addr = sysparam.getParamValue("100801", "2");
                            string strFind = string.Format(@"SELECT top 1 scd.Number,ps.OwnerAccount FROM  {0}..BPMInstProcSteps ps with(nolock) LEFT JOIN Wygl_BPM_ShouldChargeDiscount scd WITH(nolock) ON ps.TaskID= scd.TaskID  WHERE ps.TaskID = CONVERT(VARCHAR(10),{1}) order by StepID desc "
                        , addr, TaskID);
                            DataSource.Query(strFind, null, dtBill);
                            string Number = PublicFuction.CNullToStr(dtBill.Rows[0]["Number"]);
                            string OwnerAccount = PublicFuction.CNullToStr(dtBill.Rows[0]["OwnerAccount"]);
                            var jsonBody = new DelFanWeiBPMInfoModel();
                            jsonBody.syscode = syscode;
                            jsonBody.flowid = Number;
                            jsonBody.userid = OwnerAccount;
                            string jsondata = JsonConvert.SerializeObject(jsonBody);
                            msg = string.Format("应收数减免申请TaskID={0} 调用删除接口[{1}]", TaskID, jsondata);
                            AddLog(msg);
                            string backData = DoPostHttps.DoHttpPost(jsondata, deleteUrl);
                            if (String.IsNullOrEmpty(backData))
                            {
                                msg = string.Format("应收数减免申请TaskID={0} 删除调用返回异常[{1}]", TaskID, "返回为空");
                                AddLog(msg);
                            }
                            else
                            {
                                try
                                {
                                    FanWeiBPMReturnModel backResult = new FanWeiBPMReturnModel();
                                    backResult = JsonConvert.DeserializeObject<FanWeiBPMReturnModel>(backData);
                                    if (backResult.operResult == "0")
                                    {
                                        msg = string.Format("应收数减免申请TaskID={0} 删除调用返回异常[{1}],返回json[{2}]", TaskID, PublicFuction.CNullToStr(backResult.message), backData);
                                        AddLog(msg);
                                    }
                                    else
                                    {
                                        msg = string.Format("应收数减免申请TaskID={0} 删除调用返回成功,返回json[{1}]", TaskID, backData);
                                        AddLog(msg);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    msg = string.Format("应收数减免申请TaskID={0} 删除调用异常[{1}]", TaskID, ex.ToString());
                                    AddLog(msg);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
            }
            if (rc.Code == 100)
                return "";
            return rc.Summary;
        }
        /// <summary>
        /// 流程跳转
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <param name="fromStepIds"></param>
        /// <param name="toStepName"></param>
        /// <returns></returns>
        public override string Jump(bool fromBPM, int[] fromStepIds, string toStepName)
        {
            // Passes a jump to the procedure using only the first source step. An empty
            // fromStepIds throws inside the try and comes back as code -999. The user is
            // SystemUsers.UserID rather than the session value most hooks use, and only the
            // default source is touched.
            DataTable dtReturnValue = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList paramList = new ParameterList();
                paramList.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                paramList.addParameter("@StepID", SqlDbType.Int, 0, fromStepIds[0]);
                paramList.addParameter("@ToStepName", SqlDbType.NVarChar, 200, toStepName);
                paramList.addParameter("@UserID", SqlDbType.BigInt, 0, COSystemLib.Ado.SystemUsers.UserID);
                string proName = "Wygl_ShouldChargeDiscount_BPM_Jump";
                rc = DataSource.RunProc(proName, paramList, dtReturnValue);
                if (dtReturnValue != null && dtReturnValue.Rows.Count > 0)
                {
                    string s = dtReturnValue.Rows[0][0].ToString();
                    if (s.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(s.Split('|')[0]);
                        rc.Summary = s.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
            }
            if (rc.Code == 100)
                return "";
            return rc.Summary;
        }
        /// <summary>
        /// 在工作流跳转之前,完成一些自定义的业务处理
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <param name="fromStepIds"></param>
        /// <param name="toStepName"></param>
        /// <returns>如果返回false或是抛出异常则会停止工作流</returns>
        public override bool BeforeJump(bool fromBPM, int[] fromStepIds, string toStepName)
        {
            // Sends the same inputs as Jump to the before-jump procedure. Code 100 lets the jump
            // go ahead; anything else is thrown as NSBPMException.
            DataTable dtReturnValue = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList paramList = new ParameterList();
                paramList.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                paramList.addParameter("@StepID", SqlDbType.Int, 0, fromStepIds[0]);
                paramList.addParameter("@ToStepName", SqlDbType.NVarChar, 200, toStepName);
                paramList.addParameter("@UserID", SqlDbType.BigInt, 0, COSystemLib.Ado.SystemUsers.UserID);
                string proName = "Wygl_ShouldChargeDiscount_BPM_BeforeJump";
                rc = DataSource.RunProc(proName, paramList, dtReturnValue);
                if (dtReturnValue != null && dtReturnValue.Rows.Count > 0)
                {
                    string s = dtReturnValue.Rows[0][0].ToString();
                    if (s.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(s.Split('|')[0]);
                        rc.Summary = s.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
            }
            if (rc.Code == 100)
                return true;
            throw new NSBPMException(rc.Summary.ToString());
        }
        /// <summary>
        /// 操作工作流取回之前先执行一次
        /// </summary>
        /// <param name="fromStepID">从指定的步骤取回</param>
        /// <param name="toStepIDs">要取回的目标步骤ID集合</param>
        /// <returns>返回false或抛出异常都会阻止取回操作</returns>
        public override bool BeforeRecedeBack(int fromStepID, int[] toStepIDs)
        {
            // Take-back is refused in every case: this hook always throws, and its message points
            // users to the dispatch function.
            throw new NSBPMException("该流程不能取回，请使用调度功能！");
        }
        /// <summary>
        /// 是否撤销之前先执行一次
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns>返回false或抛出异常都会阻止撤销操作</returns>
        public override bool BeforeAbort(bool fromBPM)
        {
            // Abort is never blocked by this hook.
            return true;
        }
        /// <summary>
        /// 工作流撤销
        /// </summary>
        /// <param name="fromBPM">是否从bpm工作流系统发出</param>
        /// <returns>空字符串表示成功，其他表示错误信息</returns>
        public override string Abort(bool fromBPM)
        {
            // Aborting runs the same procedure name as Reject and does the same two runs in
            // partition mode. It omits the to-do push and the remote delete that Reject performs
            // for company ID 266.
            DataTable dtReturnValue = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList paramList = new ParameterList();
                paramList.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                paramList.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string proName = "Wygl_ShouldChargeDiscount_BPM_Reject";
                DBAccessPageUrl da = new DBAccessPageUrl();
                DBAccess dbAccess = null;
                if (ConfigurationSettings.AppSettings["UsingDBAccess"] == "1")
                    dbAccess = da.GetDBAccess();
                SqlConnection _subConn = null;
                if (dbAccess != null)
                {
                    string newConnStr = string.Empty;
                    string mainConnString = da.GetMainServer();
                    _subConn = GetBllServer(mainConnString, out newConnStr);
                    rc = DataSource.RunProc(proName, paramList, dtReturnValue);
                    rc = DataSource.RunProc(_subConn, proName, paramList, dtReturnValue);
                    string msgStr = string.Format("应收款减免流程TaskID={0} 流程撤销状态同步", TaskID);
                    AddLog(msgStr);
                }
                else
                {
                    if (ConfigurationSettings.AppSettings["UsingDBAccess"] == null || ConfigurationSettings.AppSettings["UsingDBAccess"] != "1")
                    {
                        rc = DataSource.RunProc(proName, paramList, dtReturnValue);
                    }
                    else
                    {
                        string newConnStr = string.Empty;
                        string mainConnString = da.GetMainServer();
                        _subConn = GetBllServer(mainConnString, out newConnStr);

                        rc = DataSource.RunProc(proName, paramList, dtReturnValue);

                        rc = DataSource.RunProc(_subConn, proName, paramList, dtReturnValue);

                        string msgStr = string.Format("应收款减免流程(主服务器撤销)TaskID={0} 流程撤销状态同步", TaskID);
                        AddLog(msgStr);
                    }
                }
                if (dtReturnValue != null && dtReturnValue.Rows.Count > 0)
                {
                    string s = dtReturnValue.Rows[0][0].ToString();
                    if (s.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(s.Split('|')[0]);
                        rc.Summary = s.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
            }
            if (rc.Code == 100)
                return "";
            return rc.Summary;
        }
        /// <summary>
        /// 工作流取回操作
        /// </summary>
        /// <param name="fromBPM">是否从bpm工作流系统发出</param>
        /// <param name="fromStepID">正在执行的开始步骤ID</param>
        /// <param name="toStepIDs">所有标记为取回的步骤ID列表</param>
        /// <returns>空字符串表示成功，其他表示错误信息</returns>
        public override string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs)
        {
            // Sends the first target step as @StepID and no user parameter.
            DataTable dtReturnValue = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList paramList = new ParameterList();
                paramList.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                // An empty toStepIDs throws here and is returned as code -999.
                paramList.addParameter("@StepID", SqlDbType.Int, 0, toStepIDs[0]);
                string proName = "Wygl_ShouldChargeDiscount_BPM_RecedeBack";
                // This first run happens before the configuration is read, and each branch below
                // runs the procedure on the default source again. The default source therefore
                // always runs it twice, and in partition mode the partition runs it once more.
                rc = DataSource.RunProc(proName, paramList, dtReturnValue);
                DBAccessPageUrl da = new DBAccessPageUrl();
                DBAccess dbAccess = null;
                if (ConfigurationSettings.AppSettings["UsingDBAccess"] == "1")
                    dbAccess = da.GetDBAccess();
                SqlConnection _subConn = null;
                if (dbAccess != null)
                {
                    string newConnStr = string.Empty;
                    string mainConnString = da.GetMainServer();
                    _subConn = GetBllServer(mainConnString, out newConnStr);

                    rc = DataSource.RunProc(proName, paramList, dtReturnValue);

                    rc = DataSource.RunProc(_subConn, proName, paramList, dtReturnValue);

                    string msgStr = string.Format("应收款减免流程TaskID={0} 流程取回至发起步骤时状态同步", TaskID);
                    AddLog(msgStr);
                }
                else
                {
                    if (ConfigurationSettings.AppSettings["UsingDBAccess"] == null || ConfigurationSettings.AppSettings["UsingDBAccess"] != "1")
                    {
                        rc = DataSource.RunProc(proName, paramList, dtReturnValue);
                    }
                    else
                    {
                        string newConnStr = string.Empty;
                        string mainConnString = da.GetMainServer();
                        _subConn = GetBllServer(mainConnString, out newConnStr);
                        rc = DataSource.RunProc(proName, paramList, dtReturnValue);

                        rc = DataSource.RunProc(_subConn, proName, paramList, dtReturnValue);

                        string msgStr = string.Format("应收款减免流程(主服务器流程取回)TaskID={0} 流程取回至发起步骤时状态同步", TaskID);

                        AddLog(msgStr);
                    }
                }
                if (dtReturnValue != null && dtReturnValue.Rows.Count > 0)
                {
                    string s = dtReturnValue.Rows[0][0].ToString();
                    if (s.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(s.Split('|')[0]);
                        rc.Summary = s.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
            }
            if (rc.Code == 100)
                return "";
            return rc.Summary;
        }
        /// <summary>
        /// 给当前工作流发送的任务被退回之后执行
        /// </summary>
        /// <param name="fromBPM">是否从bpm工作流系统发出</param>
        /// <returns>空字符串表示成功，其他表示错误信息</returns>
        public override string PickBackRestart(bool fromBPM)
        {
            // Uses the take-back procedure with StepID fixed at 0, in the same order as
            // RecedeBack. It runs once on the default source first, then again according to the
            // configuration.
            DataTable dtReturnValue = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList paramList = new ParameterList();
                paramList.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                paramList.addParameter("@StepID", SqlDbType.Int, 0, 0);
                string proName = "Wygl_ShouldChargeDiscount_BPM_RecedeBack";
                rc = DataSource.RunProc(proName, paramList, dtReturnValue);
                DBAccessPageUrl da = new DBAccessPageUrl();
                DBAccess dbAccess = null;
                if (ConfigurationSettings.AppSettings["UsingDBAccess"] == "1")
                    dbAccess = da.GetDBAccess();
                SqlConnection _subConn = null;
                if (dbAccess != null)
                {
                    string newConnStr = string.Empty;
                    string mainConnString = da.GetMainServer();
                    _subConn = GetBllServer(mainConnString, out newConnStr);

                    rc = DataSource.RunProc(proName, paramList, dtReturnValue);

                    rc = DataSource.RunProc(_subConn, proName, paramList, dtReturnValue);
                    string msgStr = string.Format("应收款减免流程TaskID={0} 流程取回至发起步骤时状态同步", TaskID);
                    AddLog(msgStr);
                }
                else
                {
                    if (ConfigurationSettings.AppSettings["UsingDBAccess"] == null || ConfigurationSettings.AppSettings["UsingDBAccess"] != "1")
                    {
                        rc = DataSource.RunProc(proName, paramList, dtReturnValue);
                    }
                    else
                    {
                        string newConnStr = string.Empty;
                        string mainConnString = da.GetMainServer();
                        _subConn = GetBllServer(mainConnString, out newConnStr);

                        rc = DataSource.RunProc(proName, paramList, dtReturnValue);

                        rc = DataSource.RunProc(_subConn, proName, paramList, dtReturnValue);

                        string msgStr = string.Format("应收款减免流程(主服务器流程取回)TaskID={0} 流程取回至发起步骤时状态同步", TaskID);

                        AddLog(msgStr);
                    }
                }
                if (dtReturnValue != null && dtReturnValue.Rows.Count > 0)
                {
                    string s = dtReturnValue.Rows[0][0].ToString();
                    if (s.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(s.Split('|')[0]);
                        rc.Summary = s.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
            }
            if (rc.Code == 100)
                return "";
            return rc.Summary;
        }

        /// <summary>
        /// 获取BLL服务器连接信息
        /// </summary>
        /// <returns></returns>
        public COSystemLib.Base.DBAccess GetDBAccess(string mainConnString)
        {
            // Builds a DBAccess for this task's partition from the main server. The bill's DBID
            // selects a System_ParamValue row under the fixed parameter type. The returned
            // instance is always new and never null; without a match its fields keep their
            // defaults. Query errors are not caught here.
            string sql = @"select * from System_ParamValue with(nolock) where ParamTypeID = 90100585 and ParamValueID = (
	                            SELECT TOP 1 DBID FROM dbo.Wygl_BPM_ShouldChargeDiscount with(nolock)  WHERE TaskID = " + taskID + @"
                            )";

            DataTable da = new DataTable();

            DBAccess dbCess = new DBAccess();
            SqlConnection mainConn = new SqlConnection(mainConnString);
            DataSource.Query(mainConn, sql, null, da);

            // long.Parse throws if ParamValueID is not numeric. ConnStr keeps the stored value
            // unchanged, so callers decrypt it before building a connection.
            if (da.Rows.Count > 0)
            {
                dbCess.DBAccessID = long.Parse(da.Rows[0]["ParamValueID"].ToString());
                dbCess.DBAccessName = da.Rows[0]["ParamValueName"].ToString();
                dbCess.ConnStr = da.Rows[0]["ParamValue"].ToString();
            }
            return dbCess;

        }

        /// <summary>
        /// 强制结束
        /// </summary>
        /// <returns>空字符串表示成功，其他表示错误信息</returns>
        public override string Approved()
        {
            // A forced finish needs no extra work for this process and always reports success.
            return "";
        }
        /// <summary>
        /// 步骤强制结束
        /// </summary>
        /// <param name="stepid">被强制结束的步骤ID</param>
        /// <returns>空字符串表示成功，其他表示错误信息</returns>
        public override string StepApproved(int stepid)
        {
            // A forced step finish likewise reports success without any database work.
            return "";
        }
        #region EHr流程待办事项

        /// <summary>
        /// Pushes a task's pending items to the remote to-do endpoint, one POST per row from
        /// Wygl_Charge_BPM_GetNeedToDeal. Each attempt is recorded in BPM_EventBusinessOpLog.
        /// Afterwards, unless repairing, the step in CurrentStepID is reported as done through
        /// SendAlreadyDeal. SuccessFlag reflects the last row's send, or SendAlreadyDeal's result
        /// when that runs. With no rows and no step to complete, it is false.
        /// </summary>
        public void SendNeedToDeal(string TaskID, string StepID, string SendType, string IsFinished, string IsRepair, out bool SuccessFlag)
        {
            string msg = string.Empty;
            bool IsSend = false;
            string CurrentStepID = StepID;
            FanWeiBPMInfoModel jsonBody = new FanWeiBPMInfoModel();
            COSystemLib.Ado.SystemParamValue sysparam = new COSystemLib.Ado.SystemParamValue();
            string NWServer = sysparam.getParamValue("100801", "2");
            DataTable dtStep = new DataTable();

           System.Collections.Hashtable hashStepEvent = new System.Collections.Hashtable();

            // In repair mode the existing log row for this task and step is looked up, so Save
            // updates it instead of inserting. Without a match, a new row is inserted.
            if (IsRepair == "1")
            {
                dtStep = Query(" AND A.TaskID =" + TaskID + "  AND A.StepID =" + StepID + " ", NWServer);
                if (dtStep.Rows.Count > 0)
                {
                    hashStepEvent.Add("ID", PublicFuction.CNullToStr(dtStep.Rows[0]["ID"]));
                }
            }
            // These keys stay for every row. The per-row keys added in the loop are removed after
            // each Save so that Hashtable.Add does not throw on the next row.
            hashStepEvent.Add("TaskID", TaskID);
            hashStepEvent.Add("ServiceName", "ShouldChargeDiscount/SendNeedToDeal");
            hashStepEvent.Add("NWCode", "ShouldChargeDiscount");
            hashStepEvent.Add("TypeID", "2");
            try
            {
                dtStep = new DataTable();
                string isremark = "0";
                // isremark is 0 for a normal pending item and 4 when the push comes from Reject
                // (sysReject) or when the task is finished.
                if (SendType == "sysReject") { isremark = "4"; }
                if (IsFinished == "1") { isremark = "4"; }
                string ProcessName = string.Empty;
                string NodeName = string.Empty;
                string OwnerAccount = string.Empty;
                string Viewdate = string.Empty;
                string Title = string.Empty;
                string Username = string.Empty;
                string RequestId = string.Empty;
                string senddate = string.Empty;
                string mSessionKey = string.Empty;
                string syscode = sysparam.getParamValue("10087010", "1");
                // Pending and completed items go to the same receive route. SendAlreadyDeal
                // differs by sending isremark 2 and viewtype 1.
                string addr = sysparam.getParamValue("10087010", "4") + "/rest/ofs/ReceiveRequestInfoByJson";
                ParameterList paramList = new ParameterList();
                paramList.addParameter("@TaskID", System.Data.SqlDbType.BigInt, 8, COSystemLib.Base.PublicFuction.CNullToInt64(TaskID));
                paramList.addParameter("@StepID", System.Data.SqlDbType.BigInt, 8, COSystemLib.Base.PublicFuction.CNullToInt64(StepID));
                paramList.addParameter("@SendType", System.Data.SqlDbType.VarChar, 40, SendType);
                paramList.addParameter("@IsFinished", System.Data.SqlDbType.Int, 10, COSystemLib.Base.PublicFuction.CNullToInt(IsFinished));
                paramList.addParameter("@IsRepair", System.Data.SqlDbType.Int, 10, COSystemLib.Base.PublicFuction.CNullToInt(IsRepair));
                paramList.addParameter("@BPMName", System.Data.SqlDbType.VarChar, 200, NWServer);
                paramList.addParameter("@UserID", System.Data.SqlDbType.BigInt, 8, COSystemLib.Ado.SystemUsers.UserID);
                DataSource.RunProc("Wygl_Charge_BPM_GetNeedToDeal", paramList, dtStep);
                foreach (DataRow rw in dtStep.Rows)
                {
                    ProcessName = COSystemLib.Base.PublicFuction.CNullToStr(rw["ProcessName"]);
                    NodeName = PublicFuction.CNullToStr(rw["NodeName"]);
                    OwnerAccount = COSystemLib.Base.PublicFuction.CNullToStr(rw["OwnerAccount"]);
                    Viewdate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    Title = PublicFuction.CNullToStr(rw["Title"]);
                    Username = COSystemLib.Base.PublicFuction.CNullToStr(rw["DraftPerson"]);
                    RequestId = COSystemLib.Base.PublicFuction.CNullToStr(rw["Number"]);
                    senddate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    hashStepEvent.Add("StepID", PublicFuction.CNullToStr(rw["StepID"]));
                    hashStepEvent.Add("RequestData", PublicFuction.CNullToStr(rw["StepID"]));
                    // StepID follows the rows. An empty StepID takes the first row's value, and
                    // any row with a non-empty StepID replaces it. Each URL therefore carries that
                    // row's step, or the last step seen when the row has none.
                    if (string.IsNullOrEmpty(StepID))
                    {
                        StepID = PublicFuction.CNullToStr(rw["StepID"]);
                    }
                    if (!string.IsNullOrEmpty(COSystemLib.Base.PublicFuction.CNullToStr(rw["StepID"])))
                    {
                        StepID = COSystemLib.Base.PublicFuction.CNullToStr(rw["StepID"]);
                    }
                    // For a reject without a given step, the step to report as done comes from the
                    // first row with a non-empty CurrentStepID. Later rows do not replace it.
                    if (string.IsNullOrEmpty(CurrentStepID) && SendType == "sysReject")
                    {
                        CurrentStepID = PublicFuction.CNullToStr(rw["CurrentStepID"]);
                    }
                    hashStepEvent["EventName"] = ProcessName + "--" + NodeName + "--" + RequestId + "-->>发送待办信息";
                    // The session value is the recipient account encrypted with OADes. The token
                    // is generated from TaskID and escaped. pcurl and appurl carry the same tid,
                    // pid, token and session query string.
                    mSessionKey = new COSystemLib.Base.OADes().EncryStrHex(OwnerAccount);
                    jsonBody.syscode = syscode;
                    jsonBody.flowid = RequestId;
                    jsonBody.requestname = Title;
                    jsonBody.workflowname = ProcessName;
                    jsonBody.nodename = NodeName;
                    jsonBody.pcurl = "tid=" + TaskID + "&pid=" + StepID + "&token=" + COSystemLib.Base.PublicFunction.escape(XFormDesigner.Framework.SecurityHelper.GenToken(TaskID.ToString())) + "&session=" + mSessionKey;
                    jsonBody.appurl = "tid=" + TaskID + "&pid=" + StepID + "&token=" + COSystemLib.Base.PublicFunction.escape(XFormDesigner.Framework.SecurityHelper.GenToken(TaskID.ToString())) + "&session=" + mSessionKey;
                    jsonBody.creator = Username;
                    jsonBody.isremark = isremark;
                    // Pending items are sent with viewtype 0, and the current time is used for
                    // both the create and receive timestamps.
                    jsonBody.viewtype = "0";
                    jsonBody.createdatetime = senddate;
                    jsonBody.receiver = OwnerAccount;
                    jsonBody.receivedatetime = Viewdate;
                    string jsondata = JsonConvert.SerializeObject(jsonBody);
                    msg = string.Format("应收数减免申请TaskID={0} 调用接口[{1}]", TaskID, jsondata);
                    AddLog(msg);
                    string backData = DoPostHttps.DoHttpPost(jsondata, addr);
                    // An empty reply counts as failure without being read. A reply with operResult
                    // "0", or one that fails to parse, also fails. Each failure records status 1
                    // and its reason through GetHandleStatus, and only a reply that parses and is
                    // not "0" sets IsSend true.
                    if (String.IsNullOrEmpty(backData))
                    {
                        msg = string.Format("应收数减免申请TaskID={0} 调用返回异常[{1}]", TaskID, "返回为空");
                        GetHandleStatus(1, IsRepair, "调用返回异常,返回为空", hashStepEvent);
                        IsSend = false;
                    }
                    else
                    {
                        FanWeiBPMReturnModel backResult = new FanWeiBPMReturnModel();
                        try
                        {
                            backResult = JsonConvert.DeserializeObject<FanWeiBPMReturnModel>(backData);
                            if (backResult.operResult == "0")
                            {
                                msg = string.Format("应收数减免申请TaskID={0} 调用返回异常[{1}],返回json[{2}]", TaskID, PublicFuction.CNullToStr(backResult.message), backData);
                                AddLog(msg);
                                GetHandleStatus(1, IsRepair, PublicFuction.CNullToStr(backResult.message), hashStepEvent);
                                IsSend = false;
                            }
                            else
                            {
                                msg = string.Format("应收数减免申请TaskID={0} 调用返回成功,返回json[{1}]", TaskID, backData);
                                AddLog(msg);
                                GetHandleStatus(0, IsRepair, "", hashStepEvent);
                                IsSend = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            msg = string.Format("应收数减免申请TaskID={0} 调用接口异常[{1}]", TaskID, ex.ToString());
                            AddLog(msg);
                            GetHandleStatus(1, IsRepair, ex.ToString(), hashStepEvent);
                            IsSend = false;
                        }
                    }
                    // Each row's attempt is saved before the per-row keys are removed. If a repair
                    // ID was present, the first Save removes it from the table, so later rows
                    // insert new log rows.
                    Save(hashStepEvent, NWServer);
                    hashStepEvent.Remove("StepID");
                    hashStepEvent.Remove("RequestData");
                    hashStepEvent.Remove("EventName");
                }
            }
            catch (Exception ex)
            {
                // An error outside the per-row reply handling, such as a failed procedure or a
                // duplicate key, is logged and saved once with failure status.
                msg = string.Format("应收数减免申请TaskID={0} 调用接口异常[{1}]", TaskID, ex.ToString());
                AddLog(msg);
                GetHandleStatus(1, IsRepair, ex.ToString(), hashStepEvent);
                IsSend = false;
                Save(hashStepEvent, NWServer);
            }
            SuccessFlag = IsSend;
            // Unless repairing, a non-empty CurrentStepID is reported as done. Its result
            // overwrites SuccessFlag, so callers see the completion's outcome rather than the
            // push's.
            if (CurrentStepID != "" && IsRepair != "1")
            {
                SendAlreadyDeal(TaskID, CurrentStepID, "0", out SuccessFlag);
            }
        }
        /// <summary>
        /// Reports one step of a task as done to the remote endpoint. It uses the step's owner,
        /// node and process name from BPMInstProcSteps in the NWServer database, and the bill's
        /// Title, DraftPerson and Number. The attempt is then saved with TypeID 3. SuccessFlag is
        /// true only when a reply arrives whose operResult is not "0".
        /// </summary>
        public void SendAlreadyDeal(string TaskID, string StepID, string IsRepair, out bool SuccessFlag)
        {
            string msg = string.Empty;
            COSystemLib.Ado.SystemParamValue sysparam = new COSystemLib.Ado.SystemParamValue();
            string ERPServer = sysparam.getParamValue("10087010", "4");
            string NWServer = sysparam.getParamValue("100801", "2");
            string syscode = sysparam.getParamValue("10087010", "1");
            DataTable dtStep = new DataTable();
            System.Collections.Hashtable hashStepEvent = new System.Collections.Hashtable();
            // Same repair lookup as in SendNeedToDeal: a matching log row's ID makes Save update
            // that row.
            if (IsRepair == "1")
            {
                dtStep = Query(" AND A.TaskID =" + TaskID + "  AND A.StepID =" + StepID + " ", NWServer);
                if (dtStep.Rows.Count > 0)
                {
                    hashStepEvent.Add("ID", PublicFuction.CNullToStr(dtStep.Rows[0]["ID"]));
                }
            }
            hashStepEvent.Add("TaskID", TaskID);
            hashStepEvent.Add("ServiceName", "ShouldChargeDiscount/SendAlreadyDeal");
            hashStepEvent.Add("NWCode", "ShouldChargeDiscount");
            hashStepEvent.Add("TypeID", "3");
            //待办
            FanWeiBPMInfoModel jsonBody = new FanWeiBPMInfoModel();
            try
            {
                // The step and bill lookups read Rows[0] directly. A missing step or bill throws,
                // and the catch below records that as a failed attempt with SuccessFlag false.
                string sql = string.Format(@"SELECT  StepID,ProcessName,NodeName,OwnerAccount FROM  {0}..BPMInstProcSteps with(nolock) where TaskID = @TaskID AND StepID = @StepID   order by StepID "
                    , NWServer);
                ParameterList stepParams = new ParameterList();
                stepParams.addParameter("@TaskID", SqlDbType.VarChar, 50, TaskID);
                stepParams.addParameter("@StepID", SqlDbType.VarChar, 50, StepID);
                dtStep = new DataTable();
                DataSource.Query(sql, stepParams, dtStep);
                string ProcessName = PublicFuction.CNullToStr(dtStep.Rows[0]["ProcessName"]);
                string NodeName = PublicFuction.CNullToStr(dtStep.Rows[0]["NodeName"]);
                string OwnerAccount = PublicFuction.CNullToStr(dtStep.Rows[0]["OwnerAccount"]);
                hashStepEvent.Add("StepID", PublicFuction.CNullToStr(dtStep.Rows[0]["StepID"]));
                hashStepEvent.Add("RequestData", PublicFuction.CNullToStr(dtStep.Rows[0]["StepID"]));
                dtStep = new DataTable();
                sql = "select Title,DraftPerson,Number from Wygl_BPM_ShouldChargeDiscount with(nolock) WHERE TaskID = @TaskID";
                ParameterList billParams = new ParameterList();
                billParams.addParameter("@TaskID", SqlDbType.VarChar, 50, TaskID);
                DataSource.Query(sql, billParams, dtStep);
                string Title = PublicFuction.CNullToStr(dtStep.Rows[0]["Title"]);
                string Username = COSystemLib.Base.PublicFuction.CNullToStr(dtStep.Rows[0]["DraftPerson"]);
                string RequestId = PublicFuction.CNullToStr(dtStep.Rows[0]["Number"]);
                hashStepEvent["EventName"] = ProcessName + "--" + NodeName + "--" + RequestId + "-->>发送已办信息";
                string mSessionKey = new COSystemLib.Base.OADes().EncryStrHex(OwnerAccount);
                jsonBody.syscode = syscode;
                jsonBody.flowid = RequestId;
                jsonBody.requestname = Title;
                jsonBody.nodename = NodeName;
                jsonBody.workflowname = ProcessName;
                jsonBody.pcurl = "tid=" + TaskID + "&pid=" + StepID + "&token=" + COSystemLib.Base.PublicFunction.escape(XFormDesigner.Framework.SecurityHelper.GenToken(TaskID.ToString())) + "&session=" + mSessionKey;
                jsonBody.appurl = "tid=" + TaskID + "&pid=" + StepID + "&token=" + COSystemLib.Base.PublicFunction.escape(XFormDesigner.Framework.SecurityHelper.GenToken(TaskID.ToString())) + "&session=" + mSessionKey;
                jsonBody.isremark = "2";
                jsonBody.viewtype = "1";
                jsonBody.creator = Username;
                jsonBody.createdatetime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                jsonBody.receiver = OwnerAccount;
                jsonBody.receivedatetime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                string jsondata = JsonConvert.SerializeObject(jsonBody);
                msg = string.Format("应收数减免申请TaskID={0} 调用接口[{1}]", TaskID, jsondata);
                AddLog(msg);
                string backData = DoPostHttps.DoHttpPost(jsondata, ERPServer + "/rest/ofs/ReceiveRequestInfoByJson");
                if (String.IsNullOrEmpty(backData))
                {
                    msg = string.Format("应收数减免申请TaskID={0} 调用返回异常[{1}]", TaskID, "返回为空");
                    GetHandleStatus(1, IsRepair, "调用返回异常,返回为空", hashStepEvent);
                    SuccessFlag = false;
                }
                else
                {
                    FanWeiBPMReturnModel backResult = new FanWeiBPMReturnModel();
                    // Unlike in SendNeedToDeal, a reply that fails to parse is handled by the
                    // outer catch, with the same failure status.
                    backResult = JsonConvert.DeserializeObject<FanWeiBPMReturnModel>(backData);
                    if (backResult.operResult == "0")
                    {
                        msg = string.Format("应收数减免申请TaskID={0} 调用返回异常[{1}],返回json[{2}]", TaskID, PublicFuction.CNullToStr(backResult.message), backData);
                        AddLog(msg);
                        GetHandleStatus(1, IsRepair, PublicFuction.CNullToStr(backResult.message), hashStepEvent);
                        SuccessFlag = false;
                    }
                    else
                    {
                        msg = string.Format("应收数减免申请TaskID={0} 调用返回成功,返回json[{1}]", TaskID, backData);
                        AddLog(msg);
                        GetHandleStatus(0, IsRepair, "", hashStepEvent);
                        SuccessFlag = true;
                    }
                }
            }
            catch (Exception ex)
            {
                msg = string.Format("应收数减免申请TaskID={0} 调用接口异常[{1}]", TaskID, ex.ToString());
                AddLog(msg);
                GetHandleStatus(1, IsRepair, ex.ToString(), hashStepEvent);
                SuccessFlag = false;
            }
            // The attempt is saved whether or not the send succeeded.
            Save(hashStepEvent, NWServer);
        }
        /// <summary>
        /// Rewrites the status keys of a log entry in place, where IsSuccess 0 means success.
        /// Normal sends record HandleStatus 0 on success and 1 on failure, with CreateDate and
        /// CreateUserID. Repairs record 2 and 3, with RepairDate and RepairUserID. FailReason is
        /// always written and is empty on success.
        /// </summary>
        public void GetHandleStatus(int IsSuccess, string IsRepair, string FailReason, System.Collections.Hashtable ht)
        {
            // Old keys are removed first because the same table is reused across rows and
            // Hashtable.Add throws on an existing key. Clearing both date and user pairs also
            // keeps a repair entry from carrying creation fields.
            if (ht.Contains("HandleStatus")) { ht.Remove("HandleStatus"); }
            if (ht.Contains("RepairDate")) { ht.Remove("RepairDate"); }
            if (ht.Contains("RepairUserID")) { ht.Remove("RepairUserID"); }
            if (ht.Contains("CreateDate")) { ht.Remove("CreateDate"); }
            if (ht.Contains("CreateUserID")) { ht.Remove("CreateUserID"); }
            if (ht.Contains("FailReason")) { ht.Remove("FailReason"); }
            if (IsRepair == "1")
            {
                if (IsSuccess == 0)
                {
                    ht.Add("HandleStatus", "2");
                }
                else
                {
                    ht.Add("HandleStatus", "3");
                }
                ht.Add("RepairDate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                ht.Add("RepairUserID", COSystemLib.Ado.SystemUsers.UserID);
            }
            else
            {
                if (IsSuccess == 0)
                {
                    ht.Add("HandleStatus", "0");
                }
                else
                {
                    ht.Add("HandleStatus", "1");
                }
                ht.Add("CreateDate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                ht.Add("CreateUserID", COSystemLib.Ado.SystemUsers.UserID);
            }
            ht.Add("FailReason", FailReason);
        }
        /// <summary>
        /// Writes the hashtable as one row of BPM_EventBusinessOpLog in the database named by
        /// DBStr. The statement is built by GetInsertSql or GetUpdateSql from the key-value pairs.
        /// Errors are logged through AddLog and not raised, so a failed log write does not stop the
        /// workflow hook.
        /// </summary>
        public void Save(System.Collections.Hashtable ht, string DBStr)
        {
            System.Text.StringBuilder strSql = new StringBuilder();
            try
            {
                // A present ID means update. It is removed from the table so it is not written as
                // a column, declared as @ID ahead of the generated statement, and passed as the
                // key. Removing it changes the caller's table, so later saves of the same table
                // insert.
                if (ht["ID"] != null)
                {
                    long ID = COSystemLib.Base.PublicFuction.CNullToInt64(ht["ID"]);
                    ht.Remove("ID");
                    strSql.Append(@"Declare @ID bigint " + "\n"
                    + @"Select @ID=" + ID + " " + "\n");
                    strSql.Append(COSystemLib.Base.PublicFunction.GetUpdateSql(ht, DBStr + "..BPM_EventBusinessOpLog", ID));
                }
                else
                {
                    strSql.Append(COSystemLib.Base.PublicFunction.GetInsertSql(ht, DBStr + "..BPM_EventBusinessOpLog"));
                }
                // Nothing is executed if neither generator produced text.
                if (strSql.Length > 0) { DataSource.Execute(strSql.ToString(), null); }
            }
            catch (Exception ex)
            {
                AddLog(string.Format("应收数减免申请TaskID={0} 调用接口异常[{1}]", COSystemLib.Base.PublicFuction.CNullToStr(ht["TaskID"]), ex.ToString()));
            }
        }
        public DataTable Query(string Condition, string DBStr)
        {
            // Condition is appended as raw SQL after WHERE 1=1, so it must begin with AND and use
            // the alias A, as the callers' task and step filters do. An empty Condition returns
            // every row.
            string strSql = @" SELECT * FROM " + DBStr + @"..BPM_EventBusinessOpLog A WITH(NOLOCK) WHERE 1=1 " + "\n";
            if (Condition != "") { strSql += Condition; }
            DataTable dt = new DataTable();
            DataSource.Query(strSql, null, dt);
            return dt;
        }
        #endregion
    }
}
