/*
 * Handles the workflow events for one task. Each override calls a stored procedure keyed by
 * TaskID, reads a "code|message" first cell from the result, and reports code 100 as success: an
 * empty string or true. Any other code returns the message or throws it as an NSBPMException. When
 * the UsingDBAccess app setting is "1", the task's data lives both on a main server and on a
 * partition server. The partition server's connection string is found in System_ParamValue through
 * the DBID stored on the task's header row, and most handlers then run their procedure on both
 * servers. DoCustomBusiness keeps the two in step: it bulk-copies the header and Info rows at
 * initiation, re-copies at middle steps when totals or the newest DefGuid differ, and marks
 * IsSubmitCheck 2 on both at the final step. Progress and failures are written to
 * System_OperationLog through AddLog.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
using System.Web.UI;
using System.Web.UI.WebControls;
using COSystemLib;
using COSystemLib.Base;
using COSystemLib.Ado ;
using COSystemLib.BPMWorkFlow;
using System.Xml;
using System.Web;

namespace PrideNex.Process
{
    /// <summary>
    /// Methods that return a string use "" for success and a message shown to the user for failure.
    /// Before* methods return true or throw NSBPMException to stop the pending action.
    /// </summary>
    public class ShouldChargeDelayDiscount : COSystemLib.BPMWorkFlow.CustomBPMHandler
    {

        public ShouldChargeDelayDiscount()
        {
            // The same literal begins most AddLog messages written by this class.
            processName = "违约金减免流程";
        }
        public ShouldChargeDelayDiscount(int taskid)
            : base(taskid)
        {
            processName = "违约金减免流程";
        }
        public ShouldChargeDelayDiscount(int taskid, string processName)
            : base(taskid, processName)
        {
            processName = "违约金减免流程";
        }

        /// <summary>
        /// 工作流审核拒绝后的处理
        /// </summary>
        /// <returns>空,表示成功,非空的返回值，表示失败原因，系统将显示失败原因给用户</returns>
        public override string Reject(bool fromBPM)
        {
            // Receives the procedure's result set. If its first cell has the "code|message" shape,
            // it overrides rt after the branches below.
            DataTable dt = new DataTable();
            ReturnCode rt = new ReturnCode();
            try
            {
                ParameterList paras = new ParameterList();
                paras.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                // Falls back to user id "1" when the session holds no UserID. Outside a web
                // request HttpContext.Current is null, so this line throws and the catch reports
                // code -999.
                paras.addParameter("@UserID", SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");
                string procedureName = "Wygl_ShouldChargeDelayDiscount_BPM_Reject";

                DBAccessPageUrl dbPageUrl = new DBAccessPageUrl();

                DBAccess dbAccess = null;
                // dbAccess is only looked up from the page URL when partitioned storage is
                // switched on; otherwise it stays null.
                if (System.Configuration.ConfigurationSettings.AppSettings["UsingDBAccess"] == "1")
                {
                    dbAccess = dbPageUrl.GetDBAccess();
                }
                SqlConnection conn = null;

                if (null == dbAccess)
                {
                    // Appending "" turns a missing setting into an empty string. Both an absent
                    // setting and any value other than "1" therefore mean single-server mode,
                    // where only the local procedure runs.
                    if (System.Configuration.ConfigurationSettings.AppSettings["UsingDBAccess"] + "" != "1")
                        rt = DataSource.RunProc(procedureName, paras, dt);//工作流所在服务器执行
                    else
                    {
                        string connString = string.Empty;
                        string mainServer = dbPageUrl.GetMainServer();
                        //主服务器状态更新
                        conn = GetBllServer(mainServer, out connString);
                        rt = DataSource.RunProc(procedureName, paras, dt);//工作流所在服务器执行
                        // This ReturnCode replaces the one from the local call, so the outcome
                        // depends on the partition server's run unless the result table overrides
                        // it below.
                        rt = DataSource.RunProc(conn, procedureName, paras, dt);//BLL服务器更新数据

                        string strLog = string.Format("违约金减免流程(主服务器拒绝)TaskID={0} 流程拒绝状态同步", TaskID);
                        AddLog(strLog);
                    }
                }
                else
                {
                    // Same two-server sequence as the branch above, taken when the page URL
                    // resolved a dbAccess. The partition server is still located through
                    // GetBllServer, not through dbAccess.ConnStr.
                    string connString = string.Empty;
                    string mainServer = dbPageUrl.GetMainServer();
                    //主服务器状态更新
                    conn = GetBllServer(mainServer, out connString);
                    rt = DataSource.RunProc(procedureName, paras, dt);//工作流所在服务器执行
                    rt = DataSource.RunProc(conn, procedureName, paras, dt);//BLL服务器更新数据
                    string strLog = string.Format("违约金减免流程TaskID={0} 流程拒绝状态同步", TaskID);
                    AddLog(strLog);

                }

                // Result parsing used by every handler. For a first cell "100|done", IndexOf
                // returns 3, so Code becomes 100 and Summary "done". A cell with no '|' or
                // starting with '|' leaves rt as RunProc returned it, and any text after a second
                // '|' is dropped.
                if (dt != null && dt.Rows.Count > 0)
                {
                    string procValue = dt.Rows[0][0].ToString();
                    if (procValue.IndexOf("|") > 0)
                    {
                        rt.Code = PublicFuction.CNullToInt(procValue.Split('|')[0]);
                        rt.Summary = procValue.Split('|')[1];
                    }
                }
            }
            catch (System.Exception e)
            {
                // Exceptions become code -999 with the text from GetReplacedMessage, so the host
                // receives a message instead of an exception.
                rt.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                rt.Code = -999;
            }

            // Only code 100 counts as success; every other code returns Summary to the workflow as
            // the failure reason.
            if (rt.Code == 100)
                return "";
            else
                return rt.Summary;
        }

        /// <summary>
        /// 重启流程后的处理
        /// </summary>
        /// <returns>空,表示成功,非空的返回值，表示失败原因，系统将显示失败原因给用户</returns>
        public override string RecedeRestart(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode rt = new ReturnCode();
            try
            {
                ParameterList paras = new ParameterList();
                paras.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                paras.addParameter("@UserID", SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");
                string procedureName = "Wygl_ShouldChargeDelayDiscount_BPM_RecedeRestart";
                
                DBAccessPageUrl dbPageUrl = new DBAccessPageUrl();

                DBAccess dbAccess = null;
                if (System.Configuration.ConfigurationSettings.AppSettings["UsingDBAccess"] == "1")
                {
                    dbAccess = dbPageUrl.GetDBAccess();
                }
                SqlConnection conn = null;


                // Unlike Reject, a page-URL dbAccess supplies the second target directly from its
                // decrypted ConnStr. GetBllServer is used only when partitioning is on but no
                // dbAccess was found.
                if (null != dbAccess)
                {
                    conn = new SqlConnection(PublicFuction.Decrypt(dbAccess.ConnStr)); ;
                    //主服务器状态更新
                    rt = DataSource.RunProc(procedureName, paras, dt);//工作流所在服务器执行
                    rt = DataSource.RunProc(conn, procedureName, paras, dt);//BLL服务器更新数据

                    string strLog = string.Format("违约金减免流程TaskID={0} 流程退回重填状态同步", TaskID);
                    AddLog(strLog);
                }
                else
                {

                    if (System.Configuration.ConfigurationSettings.AppSettings["UsingDBAccess"] + "" != "1")
                        rt = DataSource.RunProc(procedureName, paras, dt);//工作流所在服务器执行
                    else
                    {
                        string connStr = string.Empty;
                        string mainServer = dbPageUrl.GetMainServer();
                        //主服务器状态更新
                        conn = GetBllServer(mainServer, out connStr);
                        rt = DataSource.RunProc(procedureName, paras, dt);//工作流所在服务器执行
                        rt = DataSource.RunProc(conn, procedureName, paras, dt);//BLL服务器更新数据

                        string strLog = string.Format("违约金减免流程(主服务器退回重填)TaskID={0} 流程退回重填状态同步", TaskID);
                        AddLog(strLog);
                    }
                }
                // Parsed the same way as in Reject: a first cell starting "100|" yields the empty
                // success string.
                if (dt != null && dt.Rows.Count > 0)
                {
                    string procValue = dt.Rows[0][0].ToString();
                    if (procValue.IndexOf("|") > 0)
                    {
                        rt.Code = PublicFuction.CNullToInt(procValue.Split('|')[0]);
                        rt.Summary = procValue.Split('|')[1];
                    }
                }
            }
            catch (System.Exception e)
            {
                rt.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                rt.Code = -999;
            }
            if (rt.Code == 100)
                return "";
            else
                return rt.Summary;
        }

        /// <summary>
        /// Runs a query against whatever connection string it is given and returns the filled
        /// table. CheckDataToSubServer uses it for the main server and the partition server alike.
        /// </summary>
        private DataTable GetDataFromMain(string sql, string mainConn)
        {
            DataTable dt = new DataTable();

            SqlConnection conn = new SqlConnection(mainConn);
            DataSource.Query(conn, sql, null, dt);
            return dt;
        }

        /// <summary>
        /// Builds a name-to-same-name map of the table's columns from syscolumns, to be used as
        /// SqlBulkCopy mappings. A table that does not exist gives an empty map, because object_id
        /// yields NULL and no rows match. A failing query gives null.
        /// </summary>
        private Hashtable GetColumnName(string connStr,string tableName)
        {
            try
            {
                Hashtable ht = new Hashtable();

                DataTable dt = new DataTable();

                SqlConnection conn = new SqlConnection(connStr);
                string sql = "select name from syscolumns where id=object_id(N'" + tableName + "')";
                DataSource.Query(conn, sql, null, dt);
                if (dt != null)
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        string columnName = dt.Rows[i]["name"].ToString();
                        // The ID column is skipped in any letter case, so the bulk copy writes
                        // only the remaining columns.
                        if (!columnName.ToUpper().Equals("ID"))
                        {
                            ht.Add(columnName, columnName);
                        }
                    }
                }

                return ht;
            }
            catch (Exception)
            {
                return null;

            }
        }


        /// <summary>
        /// Inserts one row into System_OperationLog on the default data source, with the current
        /// SystemUsers.UserID, an empty IP and TypeID 0. There is no try block, so a failing insert
        /// surfaces as an exception in whichever method called it.
        /// </summary>
        private void AddLog(string msg)
        {
            string sql = @"INSERT INTO dbo.System_OperationLog( UserID ,Summary ,OperatorDate ,IP ,TypeID )
                            VALUES (@UserID,@Summary,GETDATE(),'',0)";

            ParameterList paras = new ParameterList();
            paras.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            // Summary is bound as VarChar with size 500. Callers embed TaskID, table names, masked
            // connection strings and exception text in it.
            paras.addParameter("@Summary", SqlDbType.VarChar, 500, msg);

            DataSource.Execute(sql, paras);
        }

        /// <summary>
        /// Rebuilds the connection string with any password replaced by "***" so AddLog entries can
        /// carry server details. Input the builder cannot parse returns an empty string instead of
        /// throwing.
        /// </summary>
        private static string HideSecret(string connStr)
        {
            try
            {
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connStr);
                // A string without a password comes back unchanged apart from the builder's own
                // key formatting.
                if (!string.IsNullOrEmpty(builder.Password))
                    builder.Password = "***";
                return builder.ConnectionString;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Replaces this TaskID's rows in tableName on the partition server with the main server's
        /// rows. It reads from main, then deletes and bulk-copies inside one partition-server
        /// transaction. It returns Code 100 after a commit and -100 with a message on failure. When
        /// main has no rows it only deletes and leaves Code as constructed; callers test only for
        /// -100, so they treat that case as success.
        /// </summary>
        private ReturnCode AddDataToSubServer(string tableName, string mainConn, string subConn)
        {
            ReturnCode rt = new ReturnCode();
            SqlTransaction sqlTran = null;

            SqlConnection sub_conn = new SqlConnection(subConn);
            try
            {
                //先删除分区服务器上的数据，有数据时与插入同在一个事务中，插入失败时回滚
                string sqlDelete = "DELETE FROM " + tableName + " WHERE TaskID=" + this.taskID;
                string sqlMain = "SELECT * FROM " + tableName + " WHERE TaskID = " + this.taskID;
                // All columns are read from main so the bulk copy can match them by name.
                DataTable dt = GetDataFromMain(sqlMain, mainConn);


                if (dt != null && dt.Rows.Count > 0)
                {
                    // Column names come from the partition table, so each one must also exist in
                    // the main-server rows. A column present only on the partition side makes
                    // WriteToServer throw, and the delete is rolled back with it.
                    Hashtable htColumns = GetColumnName(subConn, tableName);
                    // BeginTransaction needs an open connection, and nothing earlier in this path
                    // opens sub_conn.
                    if (sub_conn.State == ConnectionState.Closed)
                    {
                        sub_conn.Open();
                    }
                    // Disposing a transaction that was never committed rolls it back. An exception
                    // in the delete or the copy therefore undoes both.
                    using ( sqlTran = sub_conn.BeginTransaction())
                    {
                        // The delete runs inside the transaction, so the old rows reappear if the
                        // copy fails.
                        new SqlCommand(sqlDelete, sub_conn, sqlTran).ExecuteNonQuery();
                        using (SqlBulkCopy bulk = new SqlBulkCopy(sub_conn, SqlBulkCopyOptions.KeepIdentity, sqlTran))
                        {
                            // If GetColumnName returned null, no mappings are added and
                            // SqlBulkCopy falls back to matching columns by position.
                            if (htColumns != null)
                            {
                                foreach (string columnName in htColumns.Keys)
                                {
                                    if (columnName != "ID")
                                        bulk.ColumnMappings.Add(columnName, htColumns[columnName].ToString());
                                }
                            }

                            // All batches of 3000 rows run inside sqlTran, so they commit or roll
                            // back together. The timeout is 6000 seconds.
                            bulk.BatchSize = 3000;
                            bulk.BulkCopyTimeout = 6000;
                            bulk.DestinationTableName = tableName;
                            bulk.WriteToServer(dt);
                        }
                       
                        sqlTran.Commit();
                    }
                    rt.Code = 100;
                    string strLog = string.Format("违约金减免流程TaskID={0} 主服务器表{1}同步完成", taskID,tableName);
                    AddLog(strLog);
                }
                else
                {
                    // With no source rows, the partition server's rows for this TaskID are removed
                    // without a transaction, so the two servers both hold none.
                    DataSource.Execute(sub_conn, sqlDelete, null);
                    string strLog = string.Format("违约金减免流程TaskID={0} 主服务器表[{1}]无数据", taskID,tableName);
                    AddLog(strLog);
                }
            }

            catch (Exception e)
            {
                // SqlTransaction.Connection becomes null once the transaction has completed or
                // been rolled back by disposal. Rollback therefore runs only for a transaction
                // still pending.
                if (null != sqlTran && null != sqlTran.Connection)
                    sqlTran.Rollback();
                rt.Code = -100;
                rt.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                string strLog = string.Format("违约金减免流程TaskID={0} 异常[{1}]", taskID, rt.Summary);
                AddLog(strLog);

            }
            finally
            {
                // Only a connection opened in this method is closed and disposed here.
                if(null != sub_conn && sub_conn.State == ConnectionState.Open)
                {
                    sub_conn.Close();
                    sub_conn.Dispose();
                }
            }
            return rt;
        }

        /// <summary>
        /// Checks at a middle step whether the partition copy is stale. It first compares the
        /// header's three totals as text, then the DefGuid of the highest-ID Info row, and
        /// re-copies both tables only when something differs. Example: totals 500/100/400 on both
        /// servers with the same last DefGuid give Code 100 and no copy. A changed
        /// TotalModifyAmount triggers both AddDataToSubServer calls. Returns 100, or the first
        /// failing copy's -100 result.
        /// </summary>
        private ReturnCode CheckDataToSubServer(string mainConn, string subConn)
        {
            ReturnCode rt = new ReturnCode();
            try
            {
                // Both servers are queried with identical SQL. Only the connection string differs.
                string sqlMain = "SELECT TotalBeforeAmount,TotalModifyAmount,TotalAfterAmount FROM Wygl_BPM_ShouldChargeDelayDiscount WHERE TaskID = " + taskID;
                string sqlSub = "SELECT TotalBeforeAmount,TotalModifyAmount,TotalAfterAmount FROM Wygl_BPM_ShouldChargeDelayDiscount WHERE TaskID = " + taskID;
                DataTable dtMainInfo = GetDataFromMain(sqlMain, mainConn);
                DataTable dtSubInfo = GetDataFromMain(sqlSub, subConn);

                string totalBeforeMain = string.Empty;
                string totalModifyMain = string.Empty;
                string totalAfterMain = string.Empty;
                // A missing header row leaves empty strings. If both servers lack the header, the
                // totals compare equal and the DefGuid check decides.
                if (dtMainInfo != null && dtMainInfo.Rows.Count > 0)
                {
                    totalBeforeMain = PublicFuction.CNullToStr(dtMainInfo.Rows[0]["TotalBeforeAmount"]);
                    totalModifyMain = PublicFuction.CNullToStr(dtMainInfo.Rows[0]["TotalModifyAmount"]);
                    totalAfterMain = PublicFuction.CNullToStr(dtMainInfo.Rows[0]["TotalAfterAmount"]);
                }

                string totalBeforeSub = string.Empty;
                string totalModifySub = string.Empty;
                string totalAfterSub = string.Empty;
                if (dtSubInfo != null && dtSubInfo.Rows.Count > 0)
                {
                    totalBeforeSub = PublicFuction.CNullToStr(dtSubInfo.Rows[0]["TotalBeforeAmount"]);
                    totalModifySub = PublicFuction.CNullToStr(dtSubInfo.Rows[0]["TotalModifyAmount"]);
                    totalAfterSub = PublicFuction.CNullToStr(dtSubInfo.Rows[0]["TotalAfterAmount"]);
                }

                // Any mismatch in the converted text skips the DefGuid check and goes straight to
                // copying, in the else branch.
                if (totalBeforeMain.Equals(totalBeforeSub) && totalModifyMain.Equals(totalModifySub) && totalAfterMain.Equals(totalAfterSub))
                {
                    // top 1 with order by ID desc picks the Info row with the highest ID on each
                    // server.
                    sqlMain = "SELECT top 1 DefGuid FROM Wygl_BPM_ShouldChargeDelayDiscountInfo WHERE TaskID = " + taskID + " order by ID desc ";
                    sqlSub = "SELECT top 1 DefGuid FROM Wygl_BPM_ShouldChargeDelayDiscountInfo WHERE TaskID = " + taskID +" order by ID desc ";
                    DataTable dtMainDefGuid = GetDataFromMain(sqlMain, mainConn);
                    DataTable dtSubDefGuid = GetDataFromMain(sqlSub, subConn);

                    //用户表明细最后一条的DefGuid取出来比较 相同不做处理
                    string guidMain = string.Empty;
                    string guidSub = string.Empty;
                    // Empty results leave both guids empty, so two servers with no Info rows count
                    // as in sync.
                    if (dtMainDefGuid.Rows.Count > 0)
                    {
                        guidMain = PublicFuction.CNullToStr(dtMainDefGuid.Rows[0]["DefGuid"]);
                    }
                    if (dtSubDefGuid.Rows.Count > 0)
                    {
                        guidSub = PublicFuction.CNullToStr(dtSubDefGuid.Rows[0]["DefGuid"]);
                    }
                    if (guidMain != guidSub)
                    {
                        string strLog = string.Format("违约金减免流程TaskID={0} mainConn={1}", taskID, HideSecret(mainConn));
                        string strLog2 = string.Format("违约金减免流程TaskID={0} SubConn={1}", taskID, HideSecret(subConn));

                        AddLog(strLog);
                        AddLog(strLog2);

                        // Both tables are copied even when the header copy fails. A header failure
                        // is reported in preference to an Info failure.
                        ReturnCode rtMain = AddDataToSubServer("Wygl_BPM_ShouldChargeDelayDiscount", mainConn, subConn); //需要复制的表名
                        ReturnCode rtInfo = AddDataToSubServer("Wygl_BPM_ShouldChargeDelayDiscountInfo", mainConn, subConn); //需要复制的表名
                        // Code starts at 100 and is replaced only by a -100 result, so a copy that
                        // found no rows on main still counts as success.
                        rt.Code = 100;
                        if (rtMain.Code == -100)
                            rt = rtMain;
                        else if (rtInfo.Code == -100)
                            rt = rtInfo;
                    }
                    else
                    {
                        //完全一致 不做处理
                        rt.Code = 100;
                    }
                }
                else
                {
                    // The totals differ, so both tables are copied without consulting DefGuid.
                    // Connection strings are logged with passwords masked.
                    string strLog = string.Format("违约金减免流程TaskID={0} mainConn={1}", taskID, HideSecret(mainConn));
                    string strLog2 = string.Format("违约金减免流程TaskID={0} SubConn={1}", taskID, HideSecret(subConn));

                    AddLog(strLog);
                    AddLog(strLog2);
                    ReturnCode rtMain = AddDataToSubServer("Wygl_BPM_ShouldChargeDelayDiscount", mainConn, subConn); //需要复制的表名
                    ReturnCode rtInfo = AddDataToSubServer("Wygl_BPM_ShouldChargeDelayDiscountInfo", mainConn, subConn); //需要复制的表名
                    rt.Code = 100;
                    if (rtMain.Code == -100)
                        rt = rtMain;
                    else if (rtInfo.Code == -100)
                        rt = rtInfo;
                }
            }
            catch (Exception e)
            {
                // Any exception during the comparison becomes -100, which DoCustomBusiness returns
                // as the failure message.
                rt.Code = -100;
                rt.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                string strLog = string.Format("违约金减免流程TaskID={0} 异常[{1}]", this.TaskID, rt.Summary);
                AddLog(strLog);

            }
            return rt;
        }

        /// <summary>
        /// Finds the partition server for this task. The subquery reads DBID from the header row on
        /// the server given by mainConnString, and the System_ParamValue row with that ParamValueID
        /// and ParamTypeID 90100585 holds an encrypted connection string. Returns a new, unopened
        /// SqlConnection and the decrypted string through connString. When no row matches or the
        /// query throws, it returns null and an empty string.
        /// </summary>
        private SqlConnection GetBllServer(string mainConnString, out string connString)
        {
            SqlConnection conn = null;
            connString = string.Empty;

            string sql = @"select * from System_ParamValue where ParamTypeID = 90100585 and ParamValueID = (
	                            SELECT TOP 1 DBID FROM dbo.Wygl_BPM_ShouldChargeDelayDiscount WHERE TaskID = " + this.taskID + @"
                            )";
            DataTable dt = new DataTable();

            try
            {
                SqlConnection conn_main = new SqlConnection(mainConnString);
                DataSource.Query(conn_main, sql, null, dt);
                if (null != dt && dt.Rows.Count > 0)
                {
                    // Only the first matching row is used. Its ParamValue is decrypted before it
                    // becomes the connection string.
                    connString = PublicFuction.Decrypt(PublicFuction.CNullToStr(dt.Rows[0]["ParamValue"]));
                    conn = new SqlConnection(connString);
                }
            }
            catch (Exception e)
            {
                // The exception is logged with its stack trace and then swallowed; callers see
                // only a null connection.
                string strLog = string.Format("违约金减免流程TaskID={0}" + e.Message + " " + e.StackTrace, this.taskID);
                AddLog(strLog);
            }

            return conn;

        }

        /// <summary>
        /// 自定义业务方法-以记录保存到各服务器
        /// </summary>
        /// <returns>空,表示成功,非空的返回值，表示失败原因，系统将显示失败原因给用户</returns>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, System.Xml.XmlDocument doc, string isSaved)
        {
            string strLogLog = string.Format("违约金减免流程TaskID={0} DoCustomBusiness开始 StepID={1} IsFinished={2}", TaskID, StepID, IsFinished);
            AddLog(strLogLog);

            DataTable dt = new DataTable();
            ReturnCode rt = new ReturnCode();
            try
            {
                string sqlUpdate = string.Empty;
                SqlConnection conn = null;

                DBAccessPageUrl dbPageUrl = new DBAccessPageUrl();

                DBAccess dbAccess = null;
                if (System.Configuration.ConfigurationSettings.AppSettings["UsingDBAccess"] == "1")
                {
                    dbAccess = dbPageUrl.GetDBAccess();
                }

                ParameterList paras = new ParameterList();
                // Bound from the taskID field. The TaskID argument of this method appears only in
                // log text.
                paras.addParameter("@TaskID", SqlDbType.VarChar, 50, this.taskID);
                paras.addParameter("@StepID", SqlDbType.VarChar, 50, StepID);
                paras.addParameter("@IsSaved", SqlDbType.VarChar, 50, isSaved);
                paras.addParameter("@IsFinished", SqlDbType.VarChar, 50, IsFinished);
                ////增加当前登录人对应的Userid 
                paras.addParameter("@UserID", SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");
                string procedureName = "Wygl_ShouldChargeDelayDiscount_BPM_CustomBusiness";

                //非草稿保存时 重新计算数据库所在服务器
                string connString = string.Empty;
                // At a non-initiating step with no page-URL dbAccess, the partition server is
                // resolved from the DBID recorded on the header row at initiation.
                if (StepID != "" && null == dbAccess)
                {
                    if (System.Configuration.ConfigurationSettings.AppSettings["UsingDBAccess"] == "1")
                    {
                        // GetDBAccess returns an object even when no row matches, so dbAccess is
                        // non-null after this call and the next test takes the partitioned path.
                        dbAccess = GetDBAccess(dbPageUrl.GetMainServer()); //通过附属服务器获取当前消息对应的租客DB所在服务器信息
                    }
                }


                if (null != dbAccess && System.Configuration.ConfigurationSettings.AppSettings["UsingDBAccess"] == "1")
                {

                    string mainServer = dbPageUrl.GetMainServer();


                    // Initiation with a real task id connects to the server named by dbAccess,
                    // since the DBID update comes later in this branch. Task id -1, or any later
                    // step, goes through GetBllServer instead.
                    if (StepID == "" && this.taskID != -1)
                    {
                        connString = PublicFuction.Decrypt(dbAccess.ConnStr);
                        conn = new SqlConnection(connString);
                    }
                    else
                    {
                        conn = GetBllServer(mainServer, out connString);
                    }

                    //判断是否第一步发起
                    if (StepID == "" && this.taskID != -1)
                    {
                        // @DBID is added only for initiation, so the procedure receives it only in
                        // that case.
                        paras.addParameter("@DBID", SqlDbType.Int, 0, dbAccess.DBAccessID); //关联服务器ID

                        string strLog = string.Format("违约金减免流程TaskID={0} mainConn={1}", this.taskID, HideSecret(mainServer));
                        string strLog2 = string.Format("违约金减免流程TaskID={0} SubConn={1}", this.taskID, HideSecret(connString));
                        AddLog(strLog);
                        AddLog(strLog2);
                        // Header rows are copied first, then Info rows. The first -100 result
                        // returns its message at once, skipping the DBID update and the procedure.
                        rt = AddDataToSubServer("Wygl_BPM_ShouldChargeDelayDiscount", mainServer, connString); //需要复制的表名
                        if (rt.Code == -100) return rt.Summary;
                        rt = AddDataToSubServer("Wygl_BPM_ShouldChargeDelayDiscountInfo", mainServer, connString); //需要复制的表名
                        if (rt.Code == -100) return rt.Summary;

                        //主服务器
                        sqlUpdate = "UPDATE Wygl_BPM_ShouldChargeDelayDiscount SET IsSubmitCheck = 1,DBID = " + dbAccess.DBAccessID + " WHERE TaskID = " + this.taskID;

                        string strLog3 = string.Format("更新分区编号sql={0} TaskID={1}", sqlUpdate, this.taskID);
                        AddLog(strLog3);

                        DataSource.Execute(sqlUpdate, null);
                    }
                    // Middle steps: a failed sync returns before IsSubmitCheck is touched and
                    // before the procedure runs.
                    if (StepID != "" && IsFinished == "0")
                    {
                        rt = CheckDataToSubServer(mainServer, connString);
                        if (rt.Code != 100) return rt.Summary;

                        sqlUpdate = "UPDATE Wygl_BPM_ShouldChargeDelayDiscount SET IsSubmitCheck = 1 WHERE TaskID = " + this.taskID;
                        DataSource.Execute(sqlUpdate, null);
                    }
                    if (StepID != "" && IsFinished == "1") //判断是否最后一步
                    {

                        // conn is resolved again here, replacing any connection chosen above. The
                        // final status update and the procedure therefore target the server
                        // recorded by DBID.
                        conn = GetBllServer(mainServer, out connString);//主服务器需要查询

                        //流程结束状态更新
                        string strLog = string.Format("违约金减免流程TaskID={0} 流程结束", this.taskID);
                        AddLog(strLog);
                        sqlUpdate = "UPDATE Wygl_BPM_ShouldChargeDelayDiscount SET IsSubmitCheck = 2 WHERE TaskID = " + this.taskID;
                        // The same update runs on the default data source and then on the
                        // partition connection, so both copies of the header show IsSubmitCheck 2.
                        DataSource.Execute(sqlUpdate, null);
                        DataSource.Execute(conn, sqlUpdate, null);
                    }
                    // Runs on whichever conn the branches above left in place.
                    rt = DataSource.RunProc(conn, procedureName, paras, dt, 1800);
                }
                else
                {
                    // Partitioning is off, or no dbAccess could be resolved: the event is logged
                    // and the procedure runs only on the default data source.
                    string strLog = string.Format("违约金减免流程TaskID={0} dbAccess=null", this.taskID);
                    AddLog(strLog);
                    rt = DataSource.RunProc(procedureName, paras, dt);
                }

                

                if (dt != null && dt.Rows.Count > 0)
                {
                    string procValue = dt.Rows[0][0].ToString();
                    if (procValue.IndexOf("|") > 0)
                    {
                        rt.Code = PublicFuction.CNullToInt(procValue.Split('|')[0]);
                        rt.Summary = procValue.Split('|')[1];
                    }
                }
            }
            catch (System.Exception e)
            {
                // Any exception is logged with the TaskID argument and returned as the failure
                // message.
                rt.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                rt.Code = -999;
                string strLog = string.Format("违约金减免流程TaskID={0} DoCustomBusiness异常[{1}]", TaskID, rt.Summary);
                AddLog(strLog);
            }
            if (rt.Code == 100)
                return "";
            else
                return rt.Summary;
        }

        /// <summary>
        /// 批量同意前的判断操作，如果ReturnCode.Code返回<code>0</code>，批量同意将被中止
        /// </summary>
        /// <param name="isBatchApproved">是否是批量操作</param>
        /// <param name="Method">操作，即pass，refit，reject。</param>
        /// <param name="doc">提交的步骤数据</param>
        /// <returns>是否允许继续操作，如果不允许，需要返回Fasle</returns>
        /// <exception cref=“NSBPMException”>该异常将显示到界面</exception> 
        public override bool BeforeStepApproved(bool isBatchApproved, string Method, XmlDocument doc)
        {
            // isBatchApproved is not consulted; a null doc is the trigger. At the step whose name
            // matches the literal, a null doc throws NSBPMException, which the host shows to the
            // user. Every other case returns true.
            if (null == doc)
            {
                if (base.StepName == "主责部门备案归档")
                {
                    throw new NSBPMException("违约金减免流程-主责部门备案归档步骤不能使用批量同意功能！");
                }
            }
            return true;
        }

        /// <summary>
        /// 判断是否能同步审批
        /// </summary>
        /// <param name="isTaskFinish"></param>
        /// <param name="stepid"></param>
        /// <returns>空,表示成功,非空的返回值，表示失败原因，系统将显示失败原因给用户</returns>
        public override string StepBtachApproved(bool isTaskFinish, int stepid)
        {
            DataTable dtSource = new DataTable();
            ReturnCode rt = new ReturnCode();
            try
            {

                SqlConnection conn = null;
                DBAccessPageUrl dbPageUrl = new DBAccessPageUrl();
                DBAccess dbAccess = null;
                if (System.Configuration.ConfigurationSettings.AppSettings["UsingDBAccess"] == "1")
                {
                    // Whenever the setting is "1", this result is replaced below by the DBID-based
                    // lookup.
                    dbAccess = dbPageUrl.GetDBAccess();
                }

                ParameterList paras = new ParameterList();

                paras.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(base.TaskID));

                paras.addParameter("@StepID", SqlDbType.Int, 0, stepid);
                // Bound as Bit from the bool. DoCustomBusiness passes the text "0" or "1" instead.
                paras.addParameter("@IsFinished", SqlDbType.Bit, 0, isTaskFinish);
                ////增加当前登录人对应的Userid 
                paras.addParameter("@UserID", SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");
                string procedureName = "Wygl_ShouldChargeDelayDiscount_BPM_StepBtachApproved";
                //非草稿保存时 重新计算数据库所在服务器
                if (System.Configuration.ConfigurationSettings.AppSettings["UsingDBAccess"] == "1")
                {
                    // GetDBAccess never returns null, so with the setting at "1" the partitioned
                    // branch is always taken.
                    dbAccess = GetDBAccess(dbPageUrl.GetMainServer()); //通过附属服务器获取当前消息对应的租客DB所在服务器信息
                }
                if (null != dbAccess)
                {
                    //主服务器处理
                    conn = new SqlConnection(PublicFuction.Decrypt(dbAccess.ConnStr));
                    // Step 0 skips both status updates. Otherwise IsSubmitCheck becomes 1 for an
                    // unfinished task and 2 for a finished one, written only on the default data
                    // source.
                    if (stepid != 0 && !isTaskFinish)
                    {
                        string sqlUpdate = "UPDATE Wygl_BPM_ShouldChargeDelayDiscount SET IsSubmitCheck = 1 WHERE TaskID = " + base.TaskID;
                        DataSource.Execute(sqlUpdate, null);
                    }
                    if (stepid != 0 && isTaskFinish)
                    {
                        string sqlUpdate = "UPDATE Wygl_BPM_ShouldChargeDelayDiscount SET IsSubmitCheck = 2 WHERE TaskID = " + base.TaskID;
                        DataSource.Execute(sqlUpdate, null);

                    }

                    // In this branch the procedure runs only on the partition connection, not
                    // locally.
                    rt = DataSource.RunProc(conn, procedureName, paras, dtSource);
                }
                else
                {
                    rt = DataSource.RunProc(procedureName, paras, dtSource);
                }

                if (dtSource != null && dtSource.Rows.Count > 0)
                {
                    string procValue = dtSource.Rows[0][0].ToString();
                    if (procValue.IndexOf("|") > 0)
                    {
                        rt.Code = PublicFuction.CNullToInt(procValue.Split('|')[0]);
                        rt.Summary = procValue.Split('|')[1];
                    }
                }
            }
            catch (System.Exception e)
            {
                rt.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                rt.Code = -999;
            }
            if (rt.Code == 100)
                return "";
            else
                return rt.Summary;
        }

        /// <summary>
        /// 是否能删除
        /// </summary>
        /// <returns>空,表示成功,非空的返回值，表示失败原因，系统将显示失败原因给用户</returns>
        public override bool BeforeDelete(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode rt = new ReturnCode();
            try
            {
                ParameterList paras = new ParameterList();
                paras.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                paras.addParameter("@UserID", SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");
                string procedureName = "Wygl_ShouldChargeDelayDiscount_BPM_BeforeDelete";
                // The check runs only on the default data source, with no partition lookup.
                rt = DataSource.RunProc(procedureName, paras, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string procValue = dt.Rows[0][0].ToString();
                    if (procValue.IndexOf("|") > 0)
                    {
                        rt.Code = PublicFuction.CNullToInt(procValue.Split('|')[0]);
                        rt.Summary = procValue.Split('|')[1];
                    }
                }
            }
            catch (System.Exception e)
            {
                rt.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                rt.Code = -999;
            }
            // Code 100 allows the delete. Any other code throws NSBPMException carrying the
            // procedure's message, which stops the action.
            if (rt.Code == 100)
                return true;
            else
                throw new NSBPMException(rt.Summary.ToString());
        }


        /// <summary>
        /// 工作流审核重启工作流之前的处理
        /// </summary>
        /// <returns>空,表示成功,非空的返回值，表示失败原因，系统将显示失败原因给用户</returns>
        public override bool BeforeRecedeRestart(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode rt = new ReturnCode();
            try
            {
                ParameterList paras = new ParameterList();
                paras.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                paras.addParameter("@UserID", SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");
                string procedureName = "Wygl_ShouldChargeDelayDiscount_BPM_BeforeRestart";
                // Same local-only check and pass-or-throw pattern as BeforeDelete, using the
                // BeforeRestart procedure.
                rt = DataSource.RunProc(procedureName, paras, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string procValue = dt.Rows[0][0].ToString();
                    if (procValue.IndexOf("|") > 0)
                    {
                        rt.Code = PublicFuction.CNullToInt(procValue.Split('|')[0]);
                        rt.Summary = procValue.Split('|')[1];
                    }
                }
            }
            catch (System.Exception e)
            {
                rt.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                rt.Code = -999;
            }
            if (rt.Code == 100)
                return true;
            else
                throw new NSBPMException(rt.Summary.ToString());
        }

        /// <summary>
        /// 删除流程后的处理
        /// </summary>
        /// <returns>空,表示成功,非空的返回值，表示失败原因，系统将显示失败原因给用户</returns>
        public override string TaskDelete(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode rt = new ReturnCode();
            try
            {
                ParameterList paras = new ParameterList();
                paras.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                paras.addParameter("@UserID", SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");
                string procedureName = "Wygl_ShouldChargeDelayDiscount_BPM_Delete";

                DBAccessPageUrl dbPageUrl = new DBAccessPageUrl();

                DBAccess dbAccess = null;
                if (System.Configuration.ConfigurationSettings.AppSettings["UsingDBAccess"] == "1")
                {
                    dbAccess = dbPageUrl.GetDBAccess();
                }
                SqlConnection conn = null;

                // Same branching as Reject: with a dbAccess, or with partitioning on, the
                // procedure runs locally and then on the GetBllServer connection.
                if (null != dbAccess)
                {
                    string connStr = string.Empty;
                    string mainServer = dbPageUrl.GetMainServer();
                    //主服务器状态更新
                    conn = GetBllServer(mainServer, out connStr);
                    rt = DataSource.RunProc(procedureName, paras, dt);//工作流所在服务器执行
                    rt = DataSource.RunProc(conn, procedureName, paras, dt);//BLL服务器更新数据
                    string strLog = string.Format("违约金减免流程TaskID={0} 流程删除状态同步", TaskID);
                    AddLog(strLog);
                }
                else
                {
                    // A missing or non-"1" setting keeps the delete on the default data source
                    // only.
                    if (System.Configuration.ConfigurationSettings.AppSettings["UsingDBAccess"] + "" != "1")
                        rt = DataSource.RunProc(procedureName, paras, dt);//工作流所在服务器执行
                    else
                    {
                        string connStr = string.Empty;
                        string mainServer = dbPageUrl.GetMainServer();
                        //主服务器状态更新
                        conn = GetBllServer(mainServer, out connStr);
                        rt = DataSource.RunProc(procedureName, paras, dt);//工作流所在服务器执行
                        rt = DataSource.RunProc(conn, procedureName, paras, dt);//BLL服务器更新数据

                        string strLog = string.Format("违约金减免流程(主服务器流程删除)TaskID={0} 流程删除状态同步", TaskID);
                        AddLog(strLog);
                    }
                }

                if (dt != null && dt.Rows.Count > 0)
                {
                    string procValue = dt.Rows[0][0].ToString();
                    if (procValue.IndexOf("|") > 0)
                    {
                        rt.Code = PublicFuction.CNullToInt(procValue.Split('|')[0]);
                        rt.Summary = procValue.Split('|')[1];
                    }
                }
            }
            catch (System.Exception e)
            {
                rt.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                rt.Code = -999;
            }
            if (rt.Code == 100)
                return "";
            else
                return rt.Summary;
        }

        /// <summary>
        /// 工作流跳转到指定步骤后的处理
        /// </summary>
        /// <param name="fromStepIds">当前步骤</param>
        /// <param name="toStepName">跳转到的步骤名</param>
        /// <returns>空,表示成功,非空的返回值，表示失败原因，系统将显示失败原因给用户</returns>
        public override string Jump(bool fromBPM, int[] fromStepIds, string toStepName)
        {
            DataTable dt = new DataTable();
            ReturnCode rt = new ReturnCode();
            try
            {
                ParameterList paras = new ParameterList();
                paras.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                // Only the first source step id is sent. An empty fromStepIds throws
                // IndexOutOfRangeException, which the catch reports as -999.
                paras.addParameter("@StepID", SqlDbType.Int, 0, fromStepIds[0]);

                paras.addParameter("@ToStepName", SqlDbType.NVarChar, 200, toStepName);
                // Uses SystemUsers.UserID rather than the session value, so the fallback to "1"
                // does not apply here.
                paras.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
                string procedureName = "Wygl_ShouldChargeDelayDiscount_BPM_Jump";
                // Jump runs only on the default data source, with no partition-server call.
                rt = DataSource.RunProc(procedureName, paras, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string procValue = dt.Rows[0][0].ToString();
                    if (procValue.IndexOf("|") > 0)
                    {
                        rt.Code = PublicFuction.CNullToInt(procValue.Split('|')[0]);
                        rt.Summary = procValue.Split('|')[1];
                    }
                }
            }
            catch (System.Exception e)
            {
                rt.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                rt.Code = -999;
            }
            if (rt.Code == 100)
                return "";
            else
                return rt.Summary;
        }

        /// <summary>
        /// 工作流审核跳转到指定步骤之前的处理
        /// </summary>
        /// <param name="fromStepIds">当前步骤</param>
        /// <param name="toStepName">跳转到的步骤名</param>
        /// <returns>空,表示成功,非空的返回值，表示失败原因，系统将显示失败原因给用户</returns>
        public override bool BeforeJump(bool fromBPM, int[] fromStepIds, string toStepName)
        {
            DataTable dt = new DataTable();
            ReturnCode rt = new ReturnCode();
            try
            {
                ParameterList paras = new ParameterList();
                paras.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                // As in Jump, the first source step id is sent, and an empty array ends in -999
                // and a thrown NSBPMException.
                paras.addParameter("@StepID", SqlDbType.Int, 0, fromStepIds[0]);

                paras.addParameter("@ToStepName", SqlDbType.NVarChar, 200, toStepName);
                paras.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
                string procedureName = "Wygl_ShouldChargeDelayDiscount_BPM_BeforeJump";
                rt = DataSource.RunProc(procedureName, paras, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string procValue = dt.Rows[0][0].ToString();
                    if (procValue.IndexOf("|") > 0)
                    {
                        rt.Code = PublicFuction.CNullToInt(procValue.Split('|')[0]);
                        rt.Summary = procValue.Split('|')[1];
                    }
                }
            }
            catch (System.Exception e)
            {
                rt.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                rt.Code = -999;
            }
            // Code 100 lets the jump proceed; anything else throws with the procedure's message.
            if (rt.Code == 100)
                return true;
            else
                throw new NSBPMException(rt.Summary.ToString());
        }
        /// <summary>
        /// 工作流审核取回之前的处理
        /// </summary>
        /// <returns>空,表示成功,非空的返回值，表示失败原因，系统将显示失败原因给用户</returns>
        public override bool BeforeRecedeBack(int fromStepID, int[] toStepIDs)
        {
            // Always throws, so the host refuses every recall of this process before RecedeBack
            // could run.
            throw new NSBPMException("该流程不能取回，请使用调度功能！");
        }


        /// <summary>
        /// 工作流审核取消之前的处理
        /// </summary>
        /// <returns>空,表示成功,非空的返回值，表示失败原因，系统将显示失败原因给用户</returns>
        public override bool BeforeAbort(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode rt = new ReturnCode();
            try
            {
                ParameterList paras = new ParameterList();
                paras.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                paras.addParameter("@UserID", SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");
                // Reuses the BeforeDelete procedure, so cancelling is allowed under the same
                // conditions as deleting.
                string procedureName = "Wygl_ShouldChargeDelayDiscount_BPM_BeforeDelete";
                rt = DataSource.RunProc(procedureName, paras, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string procValue = dt.Rows[0][0].ToString();
                    if (procValue.IndexOf("|") > 0)
                    {
                        rt.Code = PublicFuction.CNullToInt(procValue.Split('|')[0]);
                        rt.Summary = procValue.Split('|')[1];
                    }
                }
            }
            catch (System.Exception e)
            {
                rt.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                rt.Code = -999;
            }
            if (rt.Code == 100)
                return true;
            else
                throw new NSBPMException(rt.Summary.ToString());
        }


        /// <summary>
        /// 工作流审核取消后的处理
        /// </summary>
        /// <returns>空,表示成功,非空的返回值，表示失败原因，系统将显示失败原因给用户</returns>
        public override string Abort(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode rt = new ReturnCode();
            try
            {
                ParameterList paras = new ParameterList();
                paras.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                paras.addParameter("@UserID", SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");
                // Cancelling uses the same _Delete procedure and the same two-server branching as
                // TaskDelete.
                string procedureName = "Wygl_ShouldChargeDelayDiscount_BPM_Delete";

                DBAccessPageUrl dbPageUrl = new DBAccessPageUrl();

                DBAccess dbAccess = null;
                if (System.Configuration.ConfigurationSettings.AppSettings["UsingDBAccess"] == "1")
                {
                    dbAccess = dbPageUrl.GetDBAccess();
                }
                SqlConnection conn = null;

                // With a dbAccess, the partition target comes from GetBllServer, not from
                // dbAccess.ConnStr.
                if (null != dbAccess)
                {
                    string connStr = string.Empty;
                    string mainServer = dbPageUrl.GetMainServer();
                    //主服务器状态更新
                    conn = GetBllServer(mainServer, out connStr);
                    rt = DataSource.RunProc(procedureName, paras, dt);//工作流所在服务器执行
                    rt = DataSource.RunProc(conn, procedureName, paras, dt);//BLL服务器更新数据
                    string strLog = string.Format("违约金减免流程TaskID={0} 流程删除状态同步", TaskID);
                    AddLog(strLog);
                }
                else
                {
                    if (System.Configuration.ConfigurationSettings.AppSettings["UsingDBAccess"] + "" != "1")
                        rt = DataSource.RunProc(procedureName, paras, dt);//工作流所在服务器执行
                    else
                    {
                        string connStr = string.Empty;
                        string mainServer = dbPageUrl.GetMainServer();
                        //主服务器状态更新
                        conn = GetBllServer(mainServer, out connStr);
                        rt = DataSource.RunProc(procedureName, paras, dt);//工作流所在服务器执行
                        rt = DataSource.RunProc(conn, procedureName, paras, dt);//BLL服务器更新数据

                        string strLog = string.Format("违约金减免流程(主服务器流程删除)TaskID={0} 流程删除状态同步", TaskID);
                        AddLog(strLog);
                    }
                }

                if (dt != null && dt.Rows.Count > 0)
                {
                    string procValue = dt.Rows[0][0].ToString();
                    if (procValue.IndexOf("|") > 0)
                    {
                        rt.Code = PublicFuction.CNullToInt(procValue.Split('|')[0]);
                        rt.Summary = procValue.Split('|')[1];
                    }
                }
            }
            catch (System.Exception e)
            {
                rt.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                rt.Code = -999;
            }
            if (rt.Code == 100)
                return "";
            else
                return rt.Summary;
        }

        /// <summary>
        /// 工作流审核取回后的处理,发起人取回
        /// </summary>
        /// <param name="fromBPM">如果为true，则是在工作流中处理，前台和后台数据库在同一个物理数据库里，否则不是在工作流中处理</param>
        /// <returns>空,表示成功,非空的返回值，表示失败原因，系统将显示失败原因给用户</returns>
        public override string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs)
        {
            DataTable dt = new DataTable();
            ReturnCode rt = new ReturnCode();
            try
            {
                ParameterList paras = new ParameterList();
                paras.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                // The first target step id is sent. An empty toStepIDs throws, and the catch
                // reports -999.
                paras.addParameter("@StepID", SqlDbType.Int, 0, toStepIDs[0]);
                string procedureName = "Wygl_ShouldChargeDelayDiscount_BPM_RecedeBack";
                rt = DataSource.RunProc(procedureName, paras, dt);

                DBAccessPageUrl dbPageUrl = new DBAccessPageUrl();

                DBAccess dbAccess = null;
                if (System.Configuration.ConfigurationSettings.AppSettings["UsingDBAccess"] == "1")
                {
                    dbAccess = dbPageUrl.GetDBAccess();
                }
                SqlConnection conn = null;

                if (null != dbAccess)
                {
                    // As in RecedeRestart, a page-URL dbAccess supplies the second target directly
                    // from its decrypted ConnStr.
                    conn = new SqlConnection(PublicFuction.Decrypt(dbAccess.ConnStr));
                    //主服务器状态更新
                    rt = DataSource.RunProc(procedureName, paras, dt);//工作流所在服务器执行
                    rt = DataSource.RunProc(conn, procedureName, paras, dt);//BLL服务器更新数据
                    string strLog = string.Format("违约金减免流程TaskID={0} 流程取回至发起步骤时状态同步",TaskID);
                    AddLog(strLog);
                }
                else
                {

                    if (System.Configuration.ConfigurationSettings.AppSettings["UsingDBAccess"] + "" != "1")
                        rt = DataSource.RunProc(procedureName, paras, dt);//工作流所在服务器执行
                    else
                    {
                        // With partitioning on but no dbAccess, the partition server is found
                        // through the DBID on the header row.
                        string connStr = string.Empty;
                        string mainServer = dbPageUrl.GetMainServer();
                        //主服务器状态更新
                        conn = GetBllServer(mainServer, out connStr);
                        rt = DataSource.RunProc(procedureName, paras, dt);//工作流所在服务器执行
                        rt = DataSource.RunProc(conn, procedureName, paras, dt);//BLL服务器更新数据

                        string strLog = string.Format("违约金减免流程(主服务器取回)TaskID={0} 流程取回至发起步骤时状态同步",TaskID);
                        AddLog(strLog);
                    }
                }

                // The shared "code|message" parsing decides the result, so a success string needs
                // a first cell starting with "100|".
                if (dt != null && dt.Rows.Count > 0)
                {
                    string procValue = dt.Rows[0][0].ToString();
                    if (procValue.IndexOf("|") > 0)
                    {
                        rt.Code = PublicFuction.CNullToInt(procValue.Split('|')[0]);
                        rt.Summary = procValue.Split('|')[1];
                    }
                }
            }
            catch (System.Exception e)
            {
                rt.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                rt.Code = -999;
            }
            if (rt.Code == 100)
                return "";
            else
                return rt.Summary;


        }

        /// <summary>
        ///通过附属服务器获取DBAccess信息
        /// </summary>
        /// <returns>当前记录所在服务器信息</returns>
        public DBAccess GetDBAccess(string mainConnString)
        {

            // Same lookup as GetBllServer, but it returns the raw row fields in a DBAccess: the id
            // from ParamValueID, the name from ParamValueName, and the still-encrypted ParamValue.
            // With no matching row, an empty DBAccess is returned instead of null. Query errors
            // are not caught here.
            string sql = @"select * from System_ParamValue where ParamTypeID = 90100585 and ParamValueID = (
	                            SELECT TOP 1 DBID FROM dbo.Wygl_BPM_ShouldChargeDelayDiscount WHERE TaskID = " + this.taskID + @"
                            )";
            DataTable dt = new DataTable();
            DBAccess dba = new DBAccess();

            SqlConnection conn = new SqlConnection(mainConnString);
            DataSource.Query(conn, sql, null, dt);



            if (dt.Rows.Count > 0)
            {
                // long.Parse throws when ParamValueID is empty or not numeric. Both calling
                // handlers catch that and report -999.
                dba.DBAccessID = long.Parse(dt.Rows[0]["ParamValueID"].ToString());
                dba.DBAccessName = dt.Rows[0]["ParamValueName"].ToString();
                dba.ConnStr = dt.Rows[0]["ParamValue"].ToString();
            }
            return dba;
        }

        /// <summary>
        /// 工作流审核取回后的处理,非发起人取回
        /// </summary>
        /// <param name="fromBPM">如果为true，则是在工作流中处理，前台和后台数据库在同一个物理数据库里，否则不是在工作流中处理</param>
        /// <returns>空,表示成功,非空的返回值，表示失败原因，系统将显示失败原因给用户</returns>
        public override string PickBackRestart(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode rt = new ReturnCode();
            try
            {
                ParameterList paras = new ParameterList();
                paras.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                // Reuses the RecedeBack procedure with a fixed step id of 0 instead of a target
                // step id.
                paras.addParameter("@StepID", SqlDbType.Int, 0, 0);
                string procedureName = "Wygl_ShouldChargeDelayDiscount_BPM_RecedeBack";
                rt = DataSource.RunProc(procedureName, paras, dt);

                DBAccessPageUrl dbPageUrl = new DBAccessPageUrl();

                DBAccess dbAccess = null;
                if (System.Configuration.ConfigurationSettings.AppSettings["UsingDBAccess"] == "1")
                {
                    dbAccess = dbPageUrl.GetDBAccess();
                }
                SqlConnection conn = null;

                if (null != dbAccess)
                {
                    // Same two-server handling as RecedeBack: a page-URL dbAccess gives the
                    // partition connection directly, otherwise GetBllServer is used when
                    // partitioning is on.
                    conn = new SqlConnection(PublicFuction.Decrypt(dbAccess.ConnStr)); ;
                    //主服务器状态更新
                    rt = DataSource.RunProc(procedureName, paras, dt);//工作流所在服务器执行
                    rt = DataSource.RunProc(conn, procedureName, paras, dt);//BLL服务器更新数据
                    string strLog = string.Format("违约金减免流程TaskID={0} 流程取回至发起步骤时状态同步",TaskID);
                    AddLog(strLog);
                }
                else
                {

                    if (System.Configuration.ConfigurationSettings.AppSettings["UsingDBAccess"] + "" != "1")
                        rt = DataSource.RunProc(procedureName, paras, dt);//工作流所在服务器执行
                    else
                    {
                        string connStr = string.Empty;
                        string mainServer = dbPageUrl.GetMainServer();
                        //主服务器状态更新
                        conn = GetBllServer(mainServer, out connStr);
                        rt = DataSource.RunProc(procedureName, paras, dt);//工作流所在服务器执行
                        rt = DataSource.RunProc(conn, procedureName, paras, dt);//BLL服务器更新数据

                        string strLog = string.Format("违约金减免流程(主服务器取回)TaskID={0} 流程取回至发起步骤时状态同步",TaskID);
                        AddLog(strLog);
                    }
                }

                // The result is decided by the shared parsing: a first cell starting "100|"
                // returns the empty success string, anything else returns the message.
                if (dt != null && dt.Rows.Count > 0)
                {
                    string procValue = dt.Rows[0][0].ToString();
                    if (procValue.IndexOf("|") > 0)
                    {
                        rt.Code = PublicFuction.CNullToInt(procValue.Split('|')[0]);
                        rt.Summary = procValue.Split('|')[1];
                    }
                }
            }
            catch (System.Exception e)
            {
                rt.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                rt.Code = -999;
            }
            if (rt.Code == 100)
                return "";
            else
                return rt.Summary;
        }

    }

}
