/*
 * Drives the receivable-adjustment workflow by overriding BPM event hooks. Each hook builds a
 * parameter list with the task ID and usually a user ID, runs a stored procedure named after the
 * event, and reads the first cell of the result as "code|message". When the UsingDBAccess app
 * setting is "1" and a partition database is resolved, several hooks also run their procedure on
 * that partition connection. DoCustomBusiness additionally copies the task's header and detail
 * rows from the main server to the partition with SqlBulkCopy, re-checks the totals on later steps
 * and moves the IsSubmitCheck status from 1 to 2. String hooks return an empty string on code 100
 * and the message otherwise; bool hooks return true on 100 or throw NSBPMException, and AddLog
 * writes progress lines to System_OperationLog.
 */
using System;
using System.Collections;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System.Xml;

namespace PrideNex.Process
{
    /// <summary>
    /// 应收调整流程类
    /// </summary>
    public class ShouldChargeModify : COSystemLib.BPMWorkFlow.CustomBPMHandler
    {
        /// <summary>
        /// Sets the process name shown for this handler to the fixed adjustment-process title.
        /// </summary>
        public ShouldChargeModify()
        {
            processName = "应收款调整流程";
        }

        /// <summary>
        /// Binds the handler to an existing workflow task through the base constructor and sets the
        /// same fixed process name.
        /// </summary>
        public ShouldChargeModify(int taskid)
            : base(taskid)
        {
            processName = "应收款调整流程";
        }

        /// <summary>
        /// Passes both the task ID and the caller's process name on to the base constructor.
        /// </summary>
        public ShouldChargeModify(int taskid, string processName)
            : base(taskid, processName)
        {
            processName = "应收款调整流程";
        }

        /// <summary>
        /// 拒绝
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string Reject(bool fromBPM)
        {
            // Runs Wygl_ShouldChargeModify_BPM_Reject for this task. In partition mode it runs on
            // both the default and the partition connection. A "code|message" first cell in the
            // result replaces the code returned by RunProc, and 100 becomes an empty return value.
            DataTable dt = new DataTable();
            COSystemLib.Base.ReturnCode rct = new COSystemLib.Base.ReturnCode();
            try
            {
                COSystemLib.Base.ParameterList pl = new COSystemLib.Base.ParameterList();
                // Convert.ToInt32 throws on a non-numeric TaskID; the catch below turns that into
                // code -999 with the exception text.
                pl.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                // Falls back to user "1" when the session has no UserID. If there is no current
                // HttpContext, the resulting NullReferenceException is caught as -999.
                pl.addParameter("@UserID", SqlDbType.BigInt, 0, (System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1"));
                string sqlstr = "Wygl_ShouldChargeModify_BPM_Reject";

                COSystemLib.Base.DBAccessPageUrl pageUrl = new COSystemLib.Base.DBAccessPageUrl();
                COSystemLib.Base.DBAccess dbAccess = null;
                // Partition mode is on only when the setting is exactly the string "1"; any other
                // value, or a missing key, keeps all calls on the default connection.
                if (System.Configuration.ConfigurationSettings.AppSettings["UsingDBAccess"] == "1")
                {
                    dbAccess = pageUrl.GetDBAccess();
                }
                SqlConnection sqlConn = null;
                if (dbAccess != null)
                {
                    // The partition's connection string is stored encrypted in DBAccess and must
                    // be decrypted before use.
                    sqlConn = new SqlConnection(COSystemLib.Base.PublicFuction.Decrypt(dbAccess.ConnStr));
                    rct = COSystemLib.DataSource.RunProc(sqlstr, pl, dt);
                    // The same dt is handed to both calls, and rct keeps only the result of this
                    // partition call; the default-connection result is overwritten.
                    rct = COSystemLib.DataSource.RunProc(sqlConn, sqlstr, pl, dt);


                    // Written only in partition mode, as a trace that the reject status was pushed
                    // to both databases.
                    string message = string.Format("应收款调整流程TaskID={0} " + "流程拒绝状态同步", TaskID);
                    //日志
                    AddLog(message);

                }
                else
                {
                    rct = COSystemLib.DataSource.RunProc(sqlstr, pl, dt);
                }
                // Reads the procedure's own verdict. "100|OK" gives Code 100 and Summary "OK".
                // "0|a|b" gives Code 0 and Summary "a", because only the first two pieces are
                // used. A value such as "|x", or one with no pipe, is ignored, because IndexOf
                // must be greater than 0.
                if (dt != null && dt.Rows.Count > 0)
                {
                    string msg = dt.Rows[0][0].ToString();
                    if (msg.IndexOf("|") > 0)
                    {
                        rct.Code = COSystemLib.Base.PublicFuction.CNullToInt(msg.Split('|')[0]);
                        rct.Summary = msg.Split('|')[1];
                    }


                }
            }
            catch (Exception ex)
            {
                // Any failure in building parameters, resolving the partition or running the
                // procedure becomes code -999 with the message passed through GetReplacedMessage.
                rct.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
                rct.Code = -999;
            }

            // Code 100 is the only success value. Every other code, including an untouched default
            // from RunProc, returns Summary for the workflow engine to show.
            if (rct.Code == 100)
            {
                return "";
            }
            return rct.Summary;

        }

        /// <summary>
        ///  重定义退回重填方法
        /// </summary>
        public override string RecedeRestart(bool fromBPM)
        {
            // Same flow as Reject but with the RecedeRestart procedure: it runs on the default
            // connection, then also on the partition in partition mode, with a log entry after the
            // partition call.
            DataTable dt = new DataTable();
            COSystemLib.Base.ReturnCode rct = new COSystemLib.Base.ReturnCode();
            try
            {

                COSystemLib.Base.ParameterList pl = new COSystemLib.Base.ParameterList();
                // A TaskID that does not convert to int fails here and surfaces as -999.
                pl.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                pl.addParameter("@UserID", SqlDbType.BigInt, 0, (System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1"));
                string sqlstr = "Wygl_ShouldChargeModify_BPM_RecedeRestart";
                COSystemLib.Base.DBAccessPageUrl pageUrl = new COSystemLib.Base.DBAccessPageUrl();
                COSystemLib.Base.DBAccess dbAccess = null;
                if (System.Configuration.ConfigurationSettings.AppSettings["UsingDBAccess"] == "1")
                {
                    dbAccess = pageUrl.GetDBAccess();
                }
                SqlConnection sqlConn = null;
                if (dbAccess != null)
                {
                    sqlConn = new SqlConnection(COSystemLib.Base.PublicFuction.Decrypt(dbAccess.ConnStr));
                    rct = COSystemLib.DataSource.RunProc(sqlstr, pl, dt);
                    // Only this partition call's ReturnCode is kept in rct; the earlier
                    // default-connection result is replaced.
                    rct = COSystemLib.DataSource.RunProc(sqlConn, sqlstr, pl, dt);
                    string message = string.Format("应收款调整流程TaskID={0} " + "流程退回重填状态同步", TaskID);
                    //日志
                    AddLog(message);
                }
                else
                {
                    rct = COSystemLib.DataSource.RunProc(sqlstr, pl, dt);
                }
                // Same "code|message" parsing as Reject: the text before the first pipe is the
                // code, and the piece after it is the message.
                if (dt != null && dt.Rows.Count > 0)
                {
                    string msg = dt.Rows[0][0].ToString();
                    if (msg.IndexOf("|") > 0)
                    {
                        rct.Code = COSystemLib.Base.PublicFuction.CNullToInt(msg.Split('|')[0]);
                        rct.Summary = msg.Split('|')[1];
                    }
                }

            }
            catch (Exception ex)
            {

                // Exceptions are reported as -999 so the caller receives a non-empty message
                // instead of an exception.
                rct.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
                rct.Code = -999;
            }

            if (rct.Code == 100)
            {
                return "";
            }
            return rct.Summary;
        }

        /// <summary>
        /// Runs an ad-hoc query on a new connection built from the given string and returns the
        /// filled table. It serves both main-server reads and, from CheckDataToSubServer, partition
        /// reads.
        /// </summary>
        private DataTable GetDataFromMain(string sql, string mainConn)
        {
            DataTable dt = new DataTable();
            SqlConnection conn = new SqlConnection(mainConn);
            COSystemLib.DataSource.Query(conn, sql, null, dt);
            return dt;
        }

        /// <summary>
        /// 获取列名和数据类型
        /// </summary>
        /// <param name="connStr"></param>
        /// <param name="tableName"></param>
        /// <returns></returns>
        private Hashtable GetColumnName(string connStr, string tableName)
        {
            // Collects the column names of tableName on the given server into a Hashtable that
            // maps each name to itself, so bulk copy can map columns by name. Any exception yields
            // null, and AddDataToSubServer then adds no mappings, which makes SqlBulkCopy fall
            // back to ordinal column mapping.
            try
            {
                Hashtable ht = new Hashtable();
                DataTable dt = new DataTable();
                SqlConnection conn = new SqlConnection(connStr);
                // object_id returns NULL for an unknown table, so the query finds no rows and an
                // empty table comes back. An empty table also leads to no mappings at all.
                string sql = "select name from syscolumns where id=object_id(@TableName)";
                COSystemLib.Base.ParameterList pl = new COSystemLib.Base.ParameterList();
                pl.addParameter("@TableName", SqlDbType.NVarChar, 256, tableName);
                COSystemLib.DataSource.Query(conn, sql, pl, dt);
                if (dt != null)
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        string columnName = dt.Rows[i]["name"].ToString();
                        // A column named ID in any letter case is left unmapped, so the copy never
                        // writes a value into it.
                        if (!columnName.ToUpper().Equals("ID"))
                        {
                            // Hashtable.Add throws on a duplicate key. syscolumns gives one row
                            // per column name of a table, so each name arrives once.
                            ht.Add(columnName, columnName);
                        }
                    }
                }
                return ht;
            }
            catch (Exception)
            { 
            }
            return null;
        }

        /// <summary>
        /// Inserts one audit row with the current system user, the message, the server time, an
        /// empty IP and TypeID 0. It goes through DataSource.Execute without an explicit
        /// connection, so it uses whatever default connection that library uses.
        /// </summary>
        private void AddLog(string msg)
        {
            // GETDATE() stamps the row with the database server's clock, not the web server's.
            string sql = @"INSERT INTO dbo.System_OperationLog( UserID ,Summary ,OperatorDate ,IP ,TypeID )
                            VALUES (@UserID,@Summary,GETDATE(),'',0)";
            COSystemLib.Base.ParameterList pl = new COSystemLib.Base.ParameterList();
            pl.addParameter("@UserID", SqlDbType.BigInt, 0, COSystemLib.Ado.SystemUsers.UserID);
            // The summary is typed as VarChar with size 500; messages carrying stack traces or
            // connection strings can be longer than that.
            pl.addParameter("@Summary", SqlDbType.VarChar, 500, msg);
            COSystemLib.DataSource.Execute(sql, pl);
        }

        /// <summary>
        /// 隐藏连接串中的密码
        /// </summary>
        /// <param name="connStr"></param>
        /// <returns></returns>
        private static string HidePassword(string connStr)
        {
            // Parses the string with SqlConnectionStringBuilder and replaces a non-empty password
            // with asterisks. "Data Source=s;Password=p" becomes "Data Source=s;Password=******".
            // A string the builder cannot parse returns an empty string, so the raw text is not
            // logged.
            try
            {
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connStr);
                if (!string.IsNullOrEmpty(builder.Password))
                {
                    builder.Password = "******";
                }
                // The builder re-emits the string in its own normalized key format, so the output
                // can differ in spelling and order from the input.
                return builder.ConnectionString;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Replaces this task's rows of tableName on the partition server with the rows currently
        /// on the main server. Code is 100 after a committed copy and -100 with a message on
        /// failure. When main has no rows, the partition rows are still deleted and Code is left
        /// unset; callers test only for -100.
        /// </summary>
        private COSystemLib.Base.ReturnCode AddDataToSubServer(string tableName, string mainConn, string subConn)
        {
            COSystemLib.Base.ReturnCode rct = new COSystemLib.Base.ReturnCode();
            SqlTransaction trans = null;
            SqlConnection sqlConn = new SqlConnection(subConn);
            try
            {
                //先删除分区服务器上的数据，有数据时与插入同在一个事务中，插入失败时回滚
                string sqlDelete = "DELETE FROM " + tableName + " WHERE TaskID=" + this.taskID;
                string sql = "SELECT * FROM " + tableName + " WHERE TaskID = " + this.taskID;
                // Reads the source rows first, so the partition is not touched when the
                // main-server read throws.
                DataTable dtMain = GetDataFromMain(sql, mainConn);
                if (dtMain != null && dtMain.Rows.Count > 0)
                {
                    // Column names come from the destination (partition) schema, so a column that
                    // exists only on main has no mapping.
                    Hashtable columnHt = GetColumnName(subConn, tableName);
                    if (sqlConn.State == ConnectionState.Closed)
                    {
                        sqlConn.Open();
                    }
                    // trans and transaction refer to the same object. trans is declared outside
                    // the try so the catch block can roll it back.
                    using (SqlTransaction transaction = trans = sqlConn.BeginTransaction())
                    {
                        // The delete and the bulk insert share one transaction, so a failed insert
                        // also undoes the delete.
                        new SqlCommand(sqlDelete, sqlConn, trans).ExecuteNonQuery();
                        // KeepIdentity writes the source identity values instead of letting the
                        // partition generate new ones, so copied rows keep main-server identity
                        // values.
                        using (SqlBulkCopy sbc = new SqlBulkCopy(sqlConn, SqlBulkCopyOptions.KeepIdentity, trans))
                        {
                            if (columnHt != null)
                            {
                                foreach (string key in columnHt.Keys)
                                {
                                    sbc.ColumnMappings.Add(key, columnHt[key].ToString());
                                }
                            }
                            // Sends rows in batches of 3000, with a timeout of 6000 seconds for
                            // the whole bulk operation.
                            sbc.BatchSize = 3000;
                            sbc.BulkCopyTimeout = 6000;
                            sbc.DestinationTableName = tableName;
                            sbc.WriteToServer(dtMain);
                        }
                        // The transaction commits only after WriteToServer has sent every row;
                        // leaving the using block without a commit disposes the transaction and
                        // rolls it back.
                        transaction.Commit();
                    }
                    // Success is reported only on the branch where rows were actually copied.
                    rct.Code = 100;

                    string message = string.Format("应收款调整流程TaskID={0} " + "主服务器表{1}同步完成", taskID, tableName);
                    //日志
                    AddLog(message);
                }
                else
                {
                    // With no source rows, the partition copy is still cleared, outside any
                    // transaction, so it does not keep rows for this task that no longer exist on
                    // main.
                    COSystemLib.DataSource.Execute(sqlConn, sqlDelete, null);
                    string message = string.Format("应收款调整流程TaskID={0} " + "主服务器表[{1}]无数据", taskID, tableName);
                    //日志
                    AddLog(message);
                }
            }
            catch (System.Exception ex)
            {
                // After a commit or rollback SqlTransaction.Connection returns null, so a failure
                // after the commit (for example while logging) skips the rollback and leaves the
                // copied data in place.
                if (null != trans && null != trans.Connection)
                {
                    trans.Rollback();
                }
                rct.Code = -100;
                rct.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
                string message = string.Format("应收款调整流程TaskID={0} " + "异常[{1}]", taskID, rct.Summary);
                //日志
                AddLog(message);
            }
            finally
            {
                // Closes and disposes only an open connection. In the no-rows branch, the
                // connection handed to DataSource.Execute is closed here only if that call left it
                // open.
                if (sqlConn != null && sqlConn.State == ConnectionState.Open)
                {
                    sqlConn.Close();
                    sqlConn.Dispose();
                }
            }
            return rct;
        }


        /// <summary>
        /// Compares the header totals of this task on main and partition and re-copies both tables
        /// when they differ. Equal totals, or no row on either side (all empty strings), give 100.
        /// After a re-copy, a -100 from the header copy wins over one from the detail copy;
        /// otherwise the result is 100.
        /// </summary>
        private COSystemLib.Base.ReturnCode CheckDataToSubServer(string mainConn, string subConn)
        {
            COSystemLib.Base.ReturnCode rct = new COSystemLib.Base.ReturnCode();
            try
            {
                // Main and partition are read with identical SQL, so any difference in the three
                // totals is a difference in data, not in the query.
                string sql = "SELECT TotalBeforeAmount,TotalModifyAmount,TotalAfterAmount FROM Wygl_BPM_ShouldChargeModify WHERE TaskID = " + this.taskID;
                string subSql = "SELECT TotalBeforeAmount,TotalModifyAmount,TotalAfterAmount FROM Wygl_BPM_ShouldChargeModify WHERE TaskID = " + this.taskID;
                DataTable dtMain = GetDataFromMain(sql, mainConn);
                DataTable dtSub = GetDataFromMain(subSql, subConn);


                string totalBeforeAmount = string.Empty;
                string totalModifyAmount = string.Empty;
                string totalAfterAmount = string.Empty;

                if (dtMain != null && dtMain.Rows.Count > 0)
                {
                    totalBeforeAmount = COSystemLib.Base.PublicFuction.CNullToStr(dtMain.Rows[0]["TotalBeforeAmount"]);
                    totalModifyAmount = COSystemLib.Base.PublicFuction.CNullToStr(dtMain.Rows[0]["TotalModifyAmount"]);
                    totalAfterAmount = COSystemLib.Base.PublicFuction.CNullToStr(dtMain.Rows[0]["TotalAfterAmount"]);
                }

                string subTotalBeforeAmount = string.Empty;
                string subTotalModifyAmount = string.Empty;
                string subTotalAfterAmount = string.Empty;

                if (dtSub != null && dtSub.Rows.Count > 0)
                {
                    subTotalBeforeAmount = COSystemLib.Base.PublicFuction.CNullToStr(dtSub.Rows[0]["TotalBeforeAmount"]);
                    subTotalModifyAmount = COSystemLib.Base.PublicFuction.CNullToStr(dtSub.Rows[0]["TotalModifyAmount"]);
                    subTotalAfterAmount = COSystemLib.Base.PublicFuction.CNullToStr(dtSub.Rows[0]["TotalAfterAmount"]);
                }

                // The comparison is on the strings from CNullToStr, not on numbers. Main "100.00"
                // against an empty partition value (no row) is a mismatch and triggers a re-copy.
                if (totalBeforeAmount.Equals(subTotalBeforeAmount) && totalModifyAmount.Equals(subTotalModifyAmount)
                    && totalAfterAmount.Equals(subTotalAfterAmount))
                {
                    rct.Code = 100;
                }
                else
                {
                    // Both connection strings are logged with passwords masked by HidePassword
                    // before the re-copy starts.
                    string message = string.Format("应收款调整流程TaskID={0} mainConn={1}", this.taskID, HidePassword(mainConn));
                    string message2 = string.Format("应收款调整流程TaskID={0} SubConn={1}", this.taskID, HidePassword(subConn));
                    //日志
                    AddLog(message);
                    AddLog(message2);

                    // The header table is copied before the detail table; both copies run even if
                    // the first one fails.
                    COSystemLib.Base.ReturnCode rctMain = AddDataToSubServer("Wygl_BPM_ShouldChargeModify", mainConn, subConn);
                    COSystemLib.Base.ReturnCode rctInfo = AddDataToSubServer("Wygl_BPM_ShouldChargeModifyInfo", mainConn, subConn);
                    // Starts from 100 so a copy that left Code unset (no rows on main) still
                    // counts as success; only -100 is treated as failure.
                    rct.Code = 100;
                    if (rctMain.Code == -100)
                        rct = rctMain;
                    else if (rctInfo.Code == -100)
                        rct = rctInfo;

                }

            }
            catch (System.Exception ex)
            {
                // A failure in either query or in the comparison reports -100, the same code
                // AddDataToSubServer uses, so DoCustomBusiness stops on it.
                rct.Code = -100;
                rct.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
                string message = string.Format("应收款调整流程TaskID={0} " + "异常[{1}]", taskID, rct.Summary);
                //日志
                AddLog(message);
            }
            return rct;
        }

        /// <summary>
        /// Finds the partition connection for this task. It reads the DBID stored on the task's
        /// header row on the main server, selects the System_ParamValue row with that ParamValueID
        /// and the fixed ParamTypeID, decrypts its ParamValue, and returns a new, unopened
        /// SqlConnection with the plain string in connString. With no match or an error, it returns
        /// null and an empty connString.
        /// </summary>
        private SqlConnection GetBllServer(string mainConnString, out string connString)
        {
            SqlConnection server = null;
            connString = string.Empty;

            // taskID is concatenated into the SQL. TOP 1 picks one header row if several share the
            // TaskID.
            string sql = @"select * from System_ParamValue where ParamTypeID = 90100585 and ParamValueID = (
	                            SELECT TOP 1 DBID FROM dbo.Wygl_BPM_ShouldChargeModify WHERE TaskID = " + this.taskID + @"
                            )";
            DataTable dt = new DataTable();
            try
            {
                SqlConnection conn = new SqlConnection(mainConnString);
                COSystemLib.DataSource.Query(conn, sql, null, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    connString = COSystemLib.Base.PublicFuction.Decrypt(COSystemLib.Base.PublicFuction.CNullToStr(dt.Rows[0]["ParamValue"]));
                    server = new SqlConnection(connString);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged with the stack trace and swallowed, so callers must handle a
                // null connection.
                string message = string.Format("应收款调整流程TaskID={0}" + ex.Message + " " + ex.StackTrace, this.taskID);
                //日志
                AddLog(message);
            }
            return server;
        }

        /// <summary>
        /// 应收款调整流程自定义处理
        /// </summary>
        /// <param name="TaskID"></param>
        /// <param name="StepID"></param>
        /// <param name="Method"></param>
        /// <param name="IsFinished"></param>
        /// <param name="doc"></param>
        /// <param name="isSaved"></param>
        /// <returns></returns>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            // Runs on each submit or approval. When StepID is empty and the task ID is set, it
            // seeds the partition from main and records the DBID. On a non-final step it verifies
            // the totals and sets IsSubmitCheck 1. On the final step it sets IsSubmitCheck 2 and
            // FinishAt on both sides. Then the custom-business procedure runs on the partition, or
            // on the default connection when no partition is resolved.
            string message = string.Format("应收数调整流程TaskID={0} DoCustomBusiness开始 StepID={1} IsFinished={2}", TaskID, StepID, IsFinished);

            AddLog(message);
            DataTable dt = new DataTable();
            COSystemLib.Base.ReturnCode rct = new COSystemLib.Base.ReturnCode();
            try
            {
                string sql = string.Empty;
                SqlConnection server = null;

                COSystemLib.Base.DBAccessPageUrl pageUrl = new COSystemLib.Base.DBAccessPageUrl();
                COSystemLib.Base.DBAccess dbAccess = null;

                // First choice of partition is the one attached to the current page context.
                if (System.Configuration.ConfigurationSettings.AppSettings["UsingDBAccess"] == "1")
                {
                    dbAccess = pageUrl.GetDBAccess();
                }

                COSystemLib.Base.ParameterList pl = new COSystemLib.Base.ParameterList();
                // Unlike the other hooks, TaskID, StepID and the flags are passed as VarChar(50)
                // strings here.
                pl.addParameter("@TaskID", SqlDbType.VarChar, 50, this.taskID);
                pl.addParameter("@StepID", SqlDbType.VarChar, 50, StepID);
                pl.addParameter("@IsSaved", SqlDbType.VarChar, 50, isSaved);
                pl.addParameter("@IsFinished", SqlDbType.VarChar, 50, IsFinished);
                pl.addParameter("@UserID", SqlDbType.BigInt, 0, (System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1"));

                string sqlstr = "Wygl_ShouldChargeModify_BPM_CustomBusiness";
                string mainConn = string.Empty;
                // On a later step with no page partition, the task's stored DBID selects the
                // partition. GetDBAccess always returns an object, never null, so this branch
                // always leaves dbAccess set when the setting is "1".
                if (StepID != "" && dbAccess==null)
                {
                    if (System.Configuration.ConfigurationSettings.AppSettings["UsingDBAccess"] == "1")
                    {
                        dbAccess = GetDBAccess(pageUrl.GetMainServer());
                    }
                }
                if (dbAccess != null)
                {
                    // mainServer is the main-server connection string; in the branches below,
                    // mainConn ends up holding the partition's connection string.
                    string mainServer = pageUrl.GetMainServer();

                    // An empty StepID with a real task ID uses the page's partition as the target,
                    // because the task has no stored DBID for GetBllServer to use yet.
                    if (StepID == "" && this.taskID != -1)
                    {
                        mainConn = COSystemLib.Base.PublicFuction.Decrypt(dbAccess.ConnStr);
                        server = new SqlConnection(mainConn);
                    }
                    else
                    {
                        // In every other case, the partition is looked up from the DBID already
                        // saved on the task's header row.
                        server = GetBllServer(mainServer, out mainConn);
                    }
                    
                    if (StepID == "" && this.taskID != -1)
                    {

                        // @DBID is added only on this first-submission path, so the procedure
                        // receives it only then.
                        pl.addParameter("@DBID", SqlDbType.Int, 0, dbAccess.DBAccessID);
                        string message2 = string.Format("应收款调整流程TaskID={0} mainConn={1}", this.taskID, HidePassword(mainServer));
                        string message3 = string.Format("应收款调整流程TaskID={0} SubConn={1}", this.taskID, HidePassword(mainConn));
                        //日志
                        AddLog(message2);
                        AddLog(message3);

                        // Seeds the partition with the header table and then the detail table.
                        // Either one returning -100 ends the method with its message before any
                        // status is changed.
                        rct = AddDataToSubServer("Wygl_BPM_ShouldChargeModify", mainServer, mainConn);
                        if (rct.Code == -100) return rct.Summary;
                        rct = AddDataToSubServer("Wygl_BPM_ShouldChargeModifyInfo", mainServer, mainConn);
                        if (rct.Code == -100) return rct.Summary;
                        // IsSubmitCheck=1 and the partition's ID are saved on the default
                        // connection; this DBID is what GetBllServer and GetDBAccess later read.
                        sql = "UPDATE Wygl_BPM_ShouldChargeModify SET IsSubmitCheck = 1,DBID = " + dbAccess.DBAccessID + @" WHERE TaskID = " + this.taskID;
                        string message4 = string.Format("更新分区编号sql={0} TaskID={1}", sql, this.taskID);
                        AddLog(message4);
                        COSystemLib.DataSource.Execute(sql, null);

                    }

                    // On an intermediate approval, the partition is re-checked and re-copied if
                    // needed; any code other than 100 aborts with the message before the status
                    // update.
                    if (StepID != "" && IsFinished == "0")
                    {
                        rct = CheckDataToSubServer(mainServer, mainConn);
                        if (rct.Code != 100) return rct.Summary;
                        sql = @"UPDATE Wygl_BPM_ShouldChargeModify SET IsSubmitCheck = 1 WHERE TaskID = " + this.taskID;
                        COSystemLib.DataSource.Execute(sql, null);
                    }

                    if (StepID != "" && IsFinished == "1")
                    {
                        // The partition is resolved again from the stored DBID, so the
                        // end-of-process update goes to the task's recorded partition.
                        server = GetBllServer(mainServer, out mainConn);
                        string message2 = string.Format("应收款调整流程TaskID={0} 流程结束", this.taskID);
                        //日志
                        AddLog(message2);
                        sql = @"UPDATE Wygl_BPM_ShouldChargeModify SET IsSubmitCheck = 2,FinishAt = GETDATE() WHERE TaskID = " + this.taskID;
                        // The same finish update is applied first on the default connection and
                        // then on the partition connection.
                        COSystemLib.DataSource.Execute(sql, null);
                        COSystemLib.DataSource.Execute(server, sql, null);
                    }

                    // The custom procedure always runs on the partition connection chosen above,
                    // with 1800 as an extra argument.
                    rct = COSystemLib.DataSource.RunProc(server, sqlstr, pl, dt, 1800);
                }
                else
                {
                    string message2 = string.Format("应收款调整流程TaskID={0} dbAccess=null", this.taskID);
                    AddLog(message2);
                    // Without a partition, the procedure runs on the default connection and none
                    // of the copy or status steps happen.
                    rct = COSystemLib.DataSource.RunProc(sqlstr, pl, dt);
                }

                // The procedure's "code|message" first cell overrides rct, including any code left
                // by the copy steps.
                if (dt != null && dt.Rows.Count > 0)
                {
                    string msg = dt.Rows[0][0].ToString();
                    if (msg.IndexOf("|") > 0)
                    {
                        rct.Code = COSystemLib.Base.PublicFuction.CNullToInt(msg.Split('|')[0]);
                        rct.Summary = msg.Split('|')[1];
                    }
                }

            }
            catch (Exception ex)
            {
                // Exceptions become -999 and are logged with the task ID.
                rct.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
                rct.Code = -999;
                string message2 = string.Format("应收数减免申请TaskID={0} DoCustomBusiness异常[{1}]", TaskID, rct.Summary);
                AddLog(message2);
            }
            // 100 means the step may proceed and returns an empty string; any other code returns
            // its message.
            if (rct.Code == 100)
            {
                return string.Empty;
            }
            return rct.Summary;
        }

        /// <summary>
        /// 当前步骤审核前处理程序
        /// </summary>
        /// <param name="isBatchApproved"></param>
        /// <param name="Method"></param>
        /// <param name="doc"></param>
        /// <returns></returns>
        public override bool BeforeStepApproved(bool isBatchApproved, string Method, XmlDocument doc)
        {
            // A null doc is treated here as a batch approval. For the step whose name matches the
            // fixed archive-step title this throws, so that step cannot be batch-approved; all
            // other steps return true.
            if (doc == null)
            {
                if (this.StepName == "主责部门备案归档")
                {
                    throw new COSystemLib.BPMWorkFlow.NSBPMException("应收款调整流程-主责部门备案归档步骤不能使用批量同意功能！");
                }
            }

            return true;
        }

        /// <summary>
        /// 批量同意功能重定义（isTaskFinish为任务是否结束，stepid为步骤ID）
        /// </summary>
        /// <param name="isTaskFinish"></param>
        /// <param name="stepid"></param>
        /// <returns></returns>
        public override string StepBtachApproved(bool isTaskFinish, int stepid)
        {
            // Batch-approval hook. In partition mode it sets IsSubmitCheck on the default
            // connection according to stepid and isTaskFinish, then runs the batch procedure on
            // the partition. Otherwise it runs the procedure on the default connection. It returns
            // an empty string on code 100 and the message otherwise.
            DataTable dt = new DataTable();
            COSystemLib.Base.ReturnCode rct = new COSystemLib.Base.ReturnCode();
            try
            {
                string sql = string.Empty;


                SqlConnection server = null;

                COSystemLib.Base.DBAccessPageUrl pageUrl = new COSystemLib.Base.DBAccessPageUrl();
                COSystemLib.Base.DBAccess dbAccess = null;

                if (System.Configuration.ConfigurationSettings.AppSettings["UsingDBAccess"] == "1")
                {
                    dbAccess = pageUrl.GetDBAccess();
                }


                COSystemLib.Base.ParameterList pl = new COSystemLib.Base.ParameterList();
                pl.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                pl.addParameter("@StepID", SqlDbType.Int, 0, stepid);
                // The finish flag is sent as a Bit, and stepid as an int.
                pl.addParameter("@IsFinished", SqlDbType.Bit, 0, isTaskFinish);
                pl.addParameter("@UserID", SqlDbType.BigInt, 0, (System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1"));
                string sqlstr = "Wygl_ShouldChargeModify_BPM_StepBtachApproved";

                // This overwrites the page partition found above whenever the setting is "1".
                // GetDBAccess never returns null, so that case always enters the partition branch,
                // using the task's stored DBID.
                if (System.Configuration.ConfigurationSettings.AppSettings["UsingDBAccess"] == "1")
                {
                    dbAccess = GetDBAccess(pageUrl.GetMainServer());
                }
                if (dbAccess != null)
                {
                    server = new SqlConnection(COSystemLib.Base.PublicFuction.Decrypt(dbAccess.ConnStr));

                    //步骤审核前的操作
                    if (stepid != 0 && isTaskFinish == false)
                    {
                        sql = @"UPDATE Wygl_BPM_ShouldChargeModify SET IsSubmitCheck = 1 WHERE TaskID = " + this.TaskID;
                        COSystemLib.DataSource.Execute(sql, null);
                    }
                    //流程结束时的操作
                    if (stepid != 0 && isTaskFinish==true)
                    {
                        sql = @"UPDATE Wygl_BPM_ShouldChargeModify SET IsSubmitCheck = 2 WHERE TaskID = " + this.TaskID;
                        COSystemLib.DataSource.Execute(sql, null);
                    }

                    // Unlike DoCustomBusiness, this RunProc call passes no extra 1800 argument.
                    rct = COSystemLib.DataSource.RunProc(server, sqlstr, pl, dt);
                }
                else
                {
                    rct = COSystemLib.DataSource.RunProc(sqlstr, pl, dt);
                }

                // Same "code|message" override as the other hooks.
                if (dt != null && dt.Rows.Count > 0)
                {
                    string msg = dt.Rows[0][0].ToString();
                    if (msg.IndexOf("|") > 0)
                    {
                        rct.Code = COSystemLib.Base.PublicFuction.CNullToInt(msg.Split('|')[0]);
                        rct.Summary = msg.Split('|')[1];
                    }
                }

            }
            catch (Exception ex)
            {

                rct.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
                rct.Code = -999;
            }

            if (rct.Code == 100)
            {
                return "";
            }
            return rct.Summary;
        }

        /// <summary>
        /// 删除任务前的处理重定义
        /// </summary>
        /// <param name="fromBPM">删除任务的引用页面是否是BPM</param>
        /// <returns></returns>
        public override bool BeforeDelete(bool fromBPM)
        {
            // Runs the before-delete procedure on the default connection only. Code 100 returns
            // true; any other code, including the -999 from a caught exception, is thrown as
            // NSBPMException carrying the message.
            DataTable dt = new DataTable();
            COSystemLib.Base.ReturnCode rct = new COSystemLib.Base.ReturnCode();
            try
            {

                COSystemLib.Base.ParameterList pl = new COSystemLib.Base.ParameterList();
                pl.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                pl.addParameter("@UserID", SqlDbType.BigInt, 0, (System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1"));
                string sqlstr = "Wygl_ShouldChargeModify_BPM_BeforeDelete";
                // The procedure's first-cell verdict decides whether deletion goes ahead.
                rct = COSystemLib.DataSource.RunProc(sqlstr, pl, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string msg = dt.Rows[0][0].ToString();
                    if (msg.IndexOf("|") > 0)
                    {
                        rct.Code = COSystemLib.Base.PublicFuction.CNullToInt(msg.Split('|')[0]);
                        rct.Summary = msg.Split('|')[1];
                    }
                }

            }
            catch (Exception ex)
            {
                rct.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
                rct.Code = -999;
            }

            if (rct.Code == 100)
            {
                return true;
            }
            // Throwing, rather than returning false, is how this hook reports a refusal to its
            // caller.
            throw new COSystemLib.BPMWorkFlow.NSBPMException(rct.Summary.ToString());

        }

        /// <summary>
        /// 重新启动该任务，之前的处理重定义
        /// </summary>
        /// <param name="fromBPM">操作的引用页面是否是BPM</param>
        /// <returns></returns>
        public override bool BeforeRecedeRestart(bool fromBPM)
        {
            // Before-restart check: runs Wygl_ShouldChargeModify_BPM_BeforeRestart on the default
            // connection and throws NSBPMException with the message unless the code is 100.
            DataTable dt = new DataTable();
            COSystemLib.Base.ReturnCode rct = new COSystemLib.Base.ReturnCode();
            try
            {

                COSystemLib.Base.ParameterList pl = new COSystemLib.Base.ParameterList();
                pl.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                pl.addParameter("@UserID", SqlDbType.BigInt, 0, (System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1"));
                string sqlstr = "Wygl_ShouldChargeModify_BPM_BeforeRestart";
                // Only this one call is made; no partition connection is involved in this check.
                rct = COSystemLib.DataSource.RunProc(sqlstr, pl, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string msg = dt.Rows[0][0].ToString();
                    if (msg.IndexOf("|") > 0)
                    {
                        rct.Code = COSystemLib.Base.PublicFuction.CNullToInt(msg.Split('|')[0]);
                        rct.Summary = msg.Split('|')[1];
                    }
                }

            }
            catch (Exception ex)
            {
                rct.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
                rct.Code = -999;
            }

            if (rct.Code == 100)
            {
                return true;
            }
            throw new COSystemLib.BPMWorkFlow.NSBPMException(rct.Summary.ToString());
        }

        /// <summary>
        /// 删除任务的处理重定义
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string TaskDelete(bool fromBPM)
        {
            // Delete hook: runs the delete procedure on the default connection, and in partition
            // mode also on the partition, keeping the partition result. Only failures are logged,
            // with the full stack trace.
            DataTable dt = new DataTable();
            COSystemLib.Base.ReturnCode rct = new COSystemLib.Base.ReturnCode();
            try
            {

                COSystemLib.Base.ParameterList pl = new COSystemLib.Base.ParameterList();
                pl.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                pl.addParameter("@UserID", SqlDbType.BigInt, 0, (System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1"));
                string sqlstr = "Wygl_ShouldChargeModify_BPM_Delete";

                COSystemLib.Base.DBAccessPageUrl pageUrl = new COSystemLib.Base.DBAccessPageUrl();

                COSystemLib.Base.DBAccess dbAccess = null;
                if (System.Configuration.ConfigurationSettings.AppSettings["UsingDBAccess"] == "1")
                {
                    dbAccess = pageUrl.GetDBAccess();
                }

                SqlConnection sqlConn = null;
                if (dbAccess != null)
                {
                    sqlConn = new SqlConnection(COSystemLib.Base.PublicFuction.Decrypt(dbAccess.ConnStr));
                    rct = COSystemLib.DataSource.RunProc(sqlstr, pl, dt);
                    // The partition's result replaces the default one, so a partition failure is
                    // reported even if the default call succeeded.
                    rct = COSystemLib.DataSource.RunProc(sqlConn, sqlstr, pl, dt);
                }
                else
                {
                    rct = COSystemLib.DataSource.RunProc(sqlstr, pl, dt);
                }
                if (dt != null && dt.Rows.Count > 0)
                {
                    string msg = dt.Rows[0][0].ToString();
                    if (msg.IndexOf("|") > 0)
                    {
                        rct.Code = COSystemLib.Base.PublicFuction.CNullToInt(msg.Split('|')[0]);
                        rct.Summary = msg.Split('|')[1];
                    }
                }

            }
            catch (Exception ex)
            {
                rct.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
                rct.Code = -999;
                // The exception message and stack trace are joined with "|" in this log text only;
                // the returned Summary is just the replaced message.
                string message = string.Format("应收款调整流程TaskID={0} " + "流程删除异常：{1}", this.TaskID, ex.Message + "|" + ex.StackTrace);
                //日志
                AddLog(message);
            }

            if (rct.Code == 100)
            {
                return "";
            }
            return rct.Summary;

        }


        /// <summary>
        /// 跳转之后的处理
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <param name="fromStepIds"></param>
        /// <param name="toStepName"></param>
        /// <returns></returns>
        public override string Jump(bool fromBPM, int[] fromStepIds, string toStepName)
        {
            // After-jump hook. It sends the first source step, the target step name and the system
            // user to the jump procedure on the default connection.
            DataTable dt = new DataTable();
            COSystemLib.Base.ReturnCode rct = new COSystemLib.Base.ReturnCode();
            try
            {

                COSystemLib.Base.ParameterList pl = new COSystemLib.Base.ParameterList();
                pl.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                // An empty fromStepIds array throws IndexOutOfRangeException here, which comes
                // back as -999.
                pl.addParameter("@StepID", SqlDbType.Int, 0, fromStepIds[0]);
                pl.addParameter("@ToStepName", SqlDbType.NVarChar, 200, toStepName);
                // The user comes from SystemUsers.UserID, not from the session as in most other
                // hooks.
                pl.addParameter("@UserID", SqlDbType.BigInt, 0, COSystemLib.Ado.SystemUsers.UserID);
                string sqlstr = "Wygl_ShouldChargeModify_BPM_Jump";
                rct = COSystemLib.DataSource.RunProc(sqlstr, pl, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string msg = dt.Rows[0][0].ToString();
                    if (msg.IndexOf("|") > 0)
                    {
                        rct.Code = COSystemLib.Base.PublicFuction.CNullToInt(msg.Split('|')[0]);
                        rct.Summary = msg.Split('|')[1];
                    }
                }

            }
            catch (Exception ex)
            {
                rct.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
                rct.Code = -999;
            }

            if (rct.Code == 100)
            {
                return "";
            }
            return rct.Summary;
        }


        /// <summary>
        /// 跳转之前的处理
        /// </summary>
        /// <returns></returns>
        public override bool BeforeJump(bool fromBPM, int[] fromStepIds, string toStepName)
        {
            // Before-jump check with the same parameters as Jump. Code 100 allows the jump; any
            // other result is thrown as NSBPMException.
            DataTable dt = new DataTable();
            COSystemLib.Base.ReturnCode rct = new COSystemLib.Base.ReturnCode();
            try
            {

                COSystemLib.Base.ParameterList pl = new COSystemLib.Base.ParameterList();
                pl.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                pl.addParameter("@StepID", SqlDbType.Int, 0, fromStepIds[0]);
                pl.addParameter("@ToStepName", SqlDbType.NVarChar, 200, toStepName);
                pl.addParameter("@UserID", SqlDbType.BigInt, 0, COSystemLib.Ado.SystemUsers.UserID);
                string sqlstr = "Wygl_ShouldChargeModify_BPM_BeforeJump";
                // Default connection only; the partition is not consulted before a jump.
                rct = COSystemLib.DataSource.RunProc(sqlstr, pl, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string msg = dt.Rows[0][0].ToString();
                    if (msg.IndexOf("|") > 0)
                    {
                        rct.Code = COSystemLib.Base.PublicFuction.CNullToInt(msg.Split('|')[0]);
                        rct.Summary = msg.Split('|')[1];
                    }
                }

            }
            catch (Exception ex)
            {
                rct.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
                rct.Code = -999;
            }

            if (rct.Code == 100)
            {
                return true;
            }
            throw new COSystemLib.BPMWorkFlow.NSBPMException(rct.Summary.ToString());
        }

        /// <summary>
        /// 取回至指定步骤之前的处理
        /// </summary>
        /// <param name="fromStepID"></param>
        /// <param name="toStepIDs"></param>
        /// <returns></returns>
        public override bool BeforeRecedeBack(int fromStepID, int[] toStepIDs)
        {
            // Always throws, so retrieving the task back to a chosen step is refused for this
            // process; the message directs the user to the dispatch function instead.
            throw new COSystemLib.BPMWorkFlow.NSBPMException("该流程不能取回，请使用调度功能！");
        }

        /// <summary>
        /// 撤销到申请人之前的处理
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override bool BeforeAbort(bool fromBPM)
        {
            // Abort needs no pre-check, so this always allows it.
            return true;
        }

        /// <summary>
        /// 撤销到申请人之后的处理
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string Abort(bool fromBPM)
        {
            // Abort hook. It calls the same Reject procedure with the same parameters as Reject,
            // on the same default and partition connections, and logs the partition call under an
            // abort message.
            DataTable dt = new DataTable();
            COSystemLib.Base.ReturnCode rct = new COSystemLib.Base.ReturnCode();
            try
            {

                COSystemLib.Base.ParameterList pl = new COSystemLib.Base.ParameterList();
                pl.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                pl.addParameter("@UserID", SqlDbType.BigInt, 0, (System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1"));
                string sqlstr = "Wygl_ShouldChargeModify_BPM_Reject";

                COSystemLib.Base.DBAccessPageUrl pageUrl = new COSystemLib.Base.DBAccessPageUrl();
                COSystemLib.Base.DBAccess dbAccess = null;
                if (System.Configuration.ConfigurationSettings.AppSettings["UsingDBAccess"] == "1")
                {
                    dbAccess = pageUrl.GetDBAccess();
                }
                SqlConnection sqlConn = null;
                if (dbAccess != null)
                {
                    sqlConn = new SqlConnection(COSystemLib.Base.PublicFuction.Decrypt(dbAccess.ConnStr));
                    rct = COSystemLib.DataSource.RunProc(sqlstr, pl, dt);
                    // As in Reject, the partition call's ReturnCode is the one kept.
                    rct = COSystemLib.DataSource.RunProc(sqlConn, sqlstr, pl, dt);

                    string message = string.Format("应收款调整流程TaskID={0} " + "流程撤销状态同步", this.TaskID);
                    //日志
                    AddLog(message);
                }
                else
                {
                    rct = COSystemLib.DataSource.RunProc(sqlstr, pl, dt);
                }
                if (dt != null && dt.Rows.Count > 0)
                {
                    string msg = dt.Rows[0][0].ToString();
                    if (msg.IndexOf("|") > 0)
                    {
                        rct.Code = COSystemLib.Base.PublicFuction.CNullToInt(msg.Split('|')[0]);
                        rct.Summary = msg.Split('|')[1];
                    }
                }

            }
            catch (Exception ex)
            {
                rct.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
                rct.Code = -999;
            }

            if (rct.Code == 100)
            {
                return "";
            }
            return rct.Summary;
        }

        /// <summary>
        /// 取回至指定步骤之后的处理
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <param name="fromStepID"></param>
        /// <param name="toStepIDs"></param>
        /// <returns></returns>
        public override string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs)
        {
            // Retrieve-back hook. It passes the first target step ID and no user ID to the
            // RecedeBack procedure, and runs it on the partition as well in partition mode.
            DataTable dt = new DataTable();
            COSystemLib.Base.ReturnCode rct = new COSystemLib.Base.ReturnCode();
            try
            {

                COSystemLib.Base.ParameterList pl = new COSystemLib.Base.ParameterList();
                pl.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                // An empty toStepIDs array throws here and is reported as -999.
                pl.addParameter("@StepID", SqlDbType.Int, 0, toStepIDs[0]);
                string sqlstr = "Wygl_ShouldChargeModify_BPM_RecedeBack";
                // This first call runs in every mode; the branch below adds more calls depending
                // on the partition setting.
                rct = COSystemLib.DataSource.RunProc(sqlstr, pl, dt);

                COSystemLib.Base.DBAccessPageUrl pageUrl = new COSystemLib.Base.DBAccessPageUrl();
                COSystemLib.Base.DBAccess dbAccess = null;
                if (System.Configuration.ConfigurationSettings.AppSettings["UsingDBAccess"] == "1")
                {
                    dbAccess = pageUrl.GetDBAccess();
                }
                SqlConnection sqlConn = null;
                if (dbAccess != null)
                {
                    sqlConn = new SqlConnection(COSystemLib.Base.PublicFuction.Decrypt(dbAccess.ConnStr));
                    rct = COSystemLib.DataSource.RunProc(sqlstr, pl, dt);
                    // The partition result is kept in rct, overwriting both default-connection
                    // results.
                    rct = COSystemLib.DataSource.RunProc(sqlConn, sqlstr, pl, dt);

                    string message = string.Format("应收款调整流程TaskID={0} " + "流程取回至发起步骤时状态同步", this.TaskID);
                    //日志
                    AddLog(message);
                }
                else
                {
                    rct = COSystemLib.DataSource.RunProc(sqlstr, pl, dt);
                }
                if (dt != null && dt.Rows.Count > 0)
                {
                    string msg = dt.Rows[0][0].ToString();
                    if (msg.IndexOf("|") > 0)
                    {
                        rct.Code = COSystemLib.Base.PublicFuction.CNullToInt(msg.Split('|')[0]);
                        rct.Summary = msg.Split('|')[1];
                    }
                }

            }
            catch (Exception ex)
            {
                rct.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
                rct.Code = -999;
            }

            if (rct.Code == 100)
            {
                return "";
            }
            return rct.Summary;
        }

        /// <summary>
        /// 取回至发起步骤的处理
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string PickBackRestart(bool fromBPM)
        {
            // Retrieve-to-start hook. It reuses the RecedeBack procedure with StepID 0 and follows
            // the same connection sequence as RecedeBack.
            DataTable dt = new DataTable();
            COSystemLib.Base.ReturnCode rct = new COSystemLib.Base.ReturnCode();
            try
            {

                COSystemLib.Base.ParameterList pl = new COSystemLib.Base.ParameterList();
                pl.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                // The constant 0 is sent as @StepID instead of a real target step ID.
                pl.addParameter("@StepID", SqlDbType.Int, 0, 0);
                string sqlstr = "Wygl_ShouldChargeModify_BPM_RecedeBack";
                rct = COSystemLib.DataSource.RunProc(sqlstr, pl, dt);

                COSystemLib.Base.DBAccessPageUrl pageUrl = new COSystemLib.Base.DBAccessPageUrl();
                COSystemLib.Base.DBAccess dbAccess = null;
                if (System.Configuration.ConfigurationSettings.AppSettings["UsingDBAccess"] == "1")
                {
                    dbAccess = pageUrl.GetDBAccess();
                }
                SqlConnection sqlConn = null;
                if (dbAccess != null)
                {
                    sqlConn = new SqlConnection(COSystemLib.Base.PublicFuction.Decrypt(dbAccess.ConnStr));
                    rct = COSystemLib.DataSource.RunProc(sqlstr, pl, dt);
                    // In partition mode the final rct comes from the partition call.
                    rct = COSystemLib.DataSource.RunProc(sqlConn, sqlstr, pl, dt);

                    string message = string.Format("应收款调整流程TaskID={0} " + "流程取回至发起步骤时状态同步", this.TaskID);
                    //日志
                    AddLog(message);
                }
                else
                {
                    rct = COSystemLib.DataSource.RunProc(sqlstr, pl, dt);
                }
                if (dt != null && dt.Rows.Count > 0)
                {
                    string msg = dt.Rows[0][0].ToString();
                    if (msg.IndexOf("|") > 0)
                    {
                        rct.Code = COSystemLib.Base.PublicFuction.CNullToInt(msg.Split('|')[0]);
                        rct.Summary = msg.Split('|')[1];
                    }
                }

            }
            catch (Exception ex)
            {
                rct.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
                rct.Code = -999;
            }

            if (rct.Code == 100)
            {
                return "";
            }
            return rct.Summary;
        }

        /// <summary>
        /// 获取数据库连接
        /// </summary>
        /// <param name="mainConnString"></param>
        /// <returns></returns>
        public COSystemLib.Base.DBAccess GetDBAccess(string mainConnString)
        {
            // Same lookup as GetBllServer. The row is found by the fixed ParamTypeID and by the
            // DBID saved on the task's header row on the server given by mainConnString.
            string sql = "select * from System_ParamValue where ParamTypeID = 90100585 and ParamValueID = (\r\n\t                            SELECT TOP 1 DBID FROM dbo.Wygl_BPM_ShouldChargeModify WHERE TaskID = " + this.taskID + @"
                            )";
            DataTable dt = new DataTable();
            // A new DBAccess is returned even when no row matches, so callers never see null and
            // only an empty object signals no match.
            COSystemLib.Base.DBAccess dBAccess = new COSystemLib.Base.DBAccess();
            SqlConnection sqlConn = new SqlConnection(mainConnString);
            COSystemLib.DataSource.Query(sqlConn, sql, null, dt);
            if (dt.Rows.Count > 0)
            {
                // long.Parse throws on a non-numeric ParamValueID. This method has no try block,
                // so the exception reaches the calling hook's catch.
                dBAccess.DBAccessID = long.Parse(dt.Rows[0]["ParamValueID"].ToString());
                dBAccess.DBAccessName = dt.Rows[0]["ParamValueName"].ToString();
                // ConnStr keeps the encrypted value; callers decrypt it themselves before opening
                // a connection.
                dBAccess.ConnStr = dt.Rows[0]["ParamValue"].ToString();
            }
            return dBAccess;
        }
    }
}
