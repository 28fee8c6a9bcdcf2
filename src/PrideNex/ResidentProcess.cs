/*
 * Handles workflow callbacks for the process named "入住流程", whose data sits in BPM_上房_出租管理 and
 * BPM_上房_出租管理子表, keyed by TaskID. A DoCustomBusiness call with an empty step ID copies the task's
 * rows from the main database into a sub-database chosen through DBAccess. It then stamps
 * IsSubmitCheck and DBID on the task row and runs Wygl_ResidentProcess_BPM_CustomBusiness on that
 * sub-database. Calls with a step ID find the sub-database again through the stored DBID and
 * System_ParamValue. Stages and failures go to System_OperationLog through AddLog; recede-back and
 * abort always throw, and IsInRentBPM checks whether houses already sit in a task.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Xml;
using System.Data.SqlClient;
using COSystemLib;
using COSystemLib.BPMWorkFlow;
using COSystemLib.Base;

namespace PrideNex.Process
{
    /// <summary>
    /// 入住流程
    /// </summary>
    public class ResidentProcess : CustomBPMHandler
    {
        public ResidentProcess()
        {
            this.processName = "入住流程";
        }

        public ResidentProcess(int taskid) : base(taskid)
        {
            this.processName = "入住流程";
        }

        public ResidentProcess(int taskid, string processName) : base(taskid, processName)
        {
            // The processName passed here reaches the base constructor, but it is then overwritten
            // with the same fixed name the other constructors set.
            this.processName = "入住流程";
        }

        /// <summary>
        /// Runs the given query text against the main connection string with no parameters and
        /// returns the filled table.
        /// </summary>
        private DataTable GetDataFromMain(string sql, string mainConn)
        {
            DataTable dt = new DataTable();
            SqlConnection conn = new SqlConnection(mainConn);
            DataSource.Query(conn, sql, null, dt);
            return dt;
        }

        /// <summary>
        /// Returns the column names of tableName in the database behind connStr. Each name is
        /// stored as both key and value, so AddDataToSubServer can map source and destination
        /// columns by identical names.
        /// </summary>
        private Hashtable GetColumnName(string connStr, string tableName)
        {
            try
            {
                Hashtable ht = new Hashtable();
                DataTable dt = new DataTable();
                SqlConnection conn = new SqlConnection(connStr);
                // syscolumns filtered through object_id lists every column of the named table; an
                // unknown table yields no rows and so an empty Hashtable.
                string Sql = "select name from syscolumns where id=object_id(N'" + tableName + "')";
                DataSource.Query(conn, Sql, null, dt);
                if (dt != null)
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        string fieldName = dt.Rows[i]["name"].ToString();
                        // A column called ID, in any letter case, is left out, so it is never
                        // given a bulk-copy mapping.
                        if (!fieldName.ToUpper().Equals("ID"))
                        {
                            ht.Add(fieldName, fieldName);
                        }
                    }
                }
                return ht;
            }
            catch (Exception)
            {
                // Any failure yields null instead of a partial set. AddDataToSubServer then adds
                // no mappings, and SqlBulkCopy matches columns by position.
                return null;
            }
        }

        /// <summary>
        /// Writes one row to System_OperationLog through the default DataSource, with the time from
        /// GETDATE(), an empty IP and TypeID 0.
        /// </summary>
        private void AddLog(string msg)
        {
            //写工作日志
            string sql = @"INSERT INTO dbo.System_OperationLog( UserID ,Summary ,OperatorDate ,IP ,TypeID )
                            VALUES (@UserID,@Summary,GETDATE(),'',0)";
            ParameterList parms = new ParameterList();
            // The user comes from SystemUsers.UserID, not from the web session that
            // DoCustomBusiness reads.
            parms.addParameter("@UserID", (SqlDbType)System.Data.SqlDbType.BigInt, 0, COSystemLib.Ado.SystemUsers.UserID);
            parms.addParameter("@Summary", (SqlDbType)System.Data.SqlDbType.VarChar, 500, msg);
            DataSource.Execute(sql, parms);
        }

        /// <summary>
        /// 连接串的服务器和数据库名，用于日志
        /// </summary>
        private string GetConnectionInfo(string connStr)
        {
            try
            {
                // For "Data Source=srv;Initial Catalog=db" this gives "srv/db", so log lines show
                // the target without the other connection-string parts.
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connStr);
                return builder.DataSource + "/" + builder.InitialCatalog;
            }
            catch (Exception)
            {
                // A string the builder cannot parse throws; that exception is turned into an empty
                // result, so building a log line cannot fail here.
                return string.Empty;
            }
        }

        /// <summary>
        /// Finds the sub-database for the current task. The DBID saved on the task's first
        /// BPM_上房_出租管理 row selects a System_ParamValue row of ParamTypeID 90100585, and that row's
        /// ParamValue holds the encrypted connection string.
        /// </summary>
        private SqlConnection GetBllServer(string mainConnString, out string connString)
        {
            SqlConnection conn = null;
            connString = string.Empty;
            string sql = @"select * from System_ParamValue where ParamTypeID = 90100585 and ParamValueID = (
	                            SELECT TOP 1 DBID FROM dbo.BPM_上房_出租管理 WHERE TaskID = " + taskID + @"
                            )";
            DataTable dt = new DataTable();
            try
            {
                SqlConnection conn1 = new SqlConnection(mainConnString);
                DataSource.Query(conn1, sql, null, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    // The stored value is decrypted before use. The plain string is also handed
                    // back through connString, so the caller can pass it to GetConnectionInfo and
                    // to AddDataToSubServer.
                    connString = PublicFuction.Decrypt(PublicFuction.CNullToStr(dt.Rows[0]["ParamValue"]));
                    conn = new SqlConnection(connString);
                }
            }
            catch (Exception ex)
            {
                // On an exception, the error and stack trace are logged and null is returned with
                // connString left empty. When no row matches, the result is the same but nothing
                // is logged.
                string msg = string.Format("入住调整流程TaskID={0}" + ex.Message + " " + ex.StackTrace, taskID);
                this.AddLog(msg);
            }
            return conn;
        }

        /// <summary>
        /// Called by the workflow for a task step. An empty StepID with taskID not -1 is the start
        /// call, which syncs data to the sub-database. A non-empty StepID is a later step, split by
        /// IsFinished "0" or "1". The method returns an error text only for a negative code and
        /// otherwise returns an empty string.
        /// </summary>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            string smg = string.Format("入住调整流程TaskID={0} DoCustomBusiness开始 StepID={1} IsFinished={2}", TaskID, StepID, IsFinished);
            this.AddLog(smg);
            DataTable dt = new DataTable();
            ReturnCode ret = new ReturnCode();
            //处理结果
            ParameterList parms;
            DBAccessPageUrl dbUrl;
            DBAccess dbAccess;
            string sql = string.Empty;
            SqlConnection bllConnection = null;
            string bllConnectionString = string.Empty;
            try
            {
                dbUrl = new DBAccessPageUrl();
                dbAccess = dbUrl.GetDBAccess();
                //调存储过程
                parms = new ParameterList();
                // @TaskID takes the handler's taskID field; the TaskID argument is used only in
                // log text.
                parms.addParameter("@TaskID", (SqlDbType)System.Data.SqlDbType.VarChar, 50, taskID);
                parms.addParameter("@StepID", (SqlDbType)System.Data.SqlDbType.VarChar, 50, StepID);
                parms.addParameter("@IsSaved", (SqlDbType)System.Data.SqlDbType.VarChar, 50, isSaved);
                parms.addParameter("@IsFinished", (SqlDbType)System.Data.SqlDbType.VarChar, 50, IsFinished);
                // When the web session has no UserID, user 1 is passed to the procedure.
                parms.addParameter("@UserID", (SqlDbType)System.Data.SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");
                //主服务器上跑存储过程
                string spName = "Wygl_ResidentProcess_BPM_CustomBusiness";
                // With a step ID but no DBAccess from the page, and UsingDBAccess set to "1" in
                // app settings, the target is looked up from the task's stored DBID instead.
                if (StepID != "" && dbAccess == null)//为进度查看页面忽略
                {
                    if (System.Configuration.ConfigurationSettings.AppSettings["UsingDBAccess"] == "1")
                    {
                        dbAccess = this.GetDBAccess(dbUrl.GetMainServer());
                    }
                }
                // GetDBAccess returns an empty object rather than null when nothing matches, so
                // after that lookup this branch is taken even for a task with no stored DBID.
                if (dbAccess != null)
                {
                    string mainConn = dbUrl.GetMainServer();
                    //startup 和 archive相同要考虑根据收费年月更新去分库
                    if (StepID == "" && taskID != -1)
                    {
                        // On the start call, the sub-database comes from the DBAccess that the
                        // page supplied; its ConnStr is stored encrypted.
                        bllConnectionString = PublicFuction.Decrypt(dbAccess.ConnStr);
                        bllConnection = new SqlConnection(bllConnectionString);
                    }
                    else
                    {
                        // Later calls read back the DBID written at the start call. GetBllServer
                        // returns a null connection when no row matches.
                        bllConnection = this.GetBllServer(mainConn, out bllConnectionString);
                    }
                    if (StepID == "" && taskID != -1)
                    {
                        // @DBID is passed to the procedure only on the start call.
                        parms.addParameter("@DBID", (SqlDbType)System.Data.SqlDbType.Int, 0, dbAccess.DBAccessID);
                        string smsg = string.Format("入住调整流程TaskID={0} mainConn={1}", taskID, this.GetConnectionInfo(mainConn));
                        string strmsg = string.Format("入住调整流程TaskID={0} SubConn={1}", taskID, this.GetConnectionInfo(bllConnectionString));
                        this.AddLog(smsg);
                        this.AddLog(strmsg);
                        //将数据向分服务器同步
                        ret = this.AddDataToSubServer("BPM_上房_出租管理", mainConn, bllConnectionString);
                        // A failed copy returns -100. Throwing here turns it into the -999 result
                        // from the catch below, so neither the IsSubmitCheck update nor the
                        // procedure runs. A main table with no rows is not treated as a failure.
                        if (ret.Code == -100) throw new NSBPMException(ret.Summary);
                        // The child table is copied in its own transaction after the main table.
                        // If this copy fails, the main table's rows already committed on the
                        // sub-database stay there.
                        ret = this.AddDataToSubServer("BPM_上房_出租管理子表", mainConn, bllConnectionString);
                        if (ret.Code == -100) throw new NSBPMException(ret.Summary);
                        //告诉分库我已经提交审核了，你们可以删除表内容了 dbid请不要依赖taskid获取，因为不是一人办理，而是由多人连续办理
                        sql = "UPDATE BPM_上房_出租管理 SET IsSubmitCheck = 1,DBID = " + dbAccess.DBAccessID + " WHERE TaskID = " + taskID;
                        //更新分库编号
                        string msg = string.Format("更新分区编号sql={0} TaskID={1}", sql, taskID);
                        this.AddLog(msg);
                        // Runs on the default DataSource and records which sub-database got the
                        // data; GetBllServer and GetDBAccess read it back on later calls.
                        DataSource.Execute(sql, (ParameterList)null);
                    }
                    //此处适合网页上的进度跟踪补漏，只管主库的流程进度，绝对不影响到BPM
                    if (StepID != "" && IsFinished == "0")
                    {
                        // For a later step that is not yet finished, IsSubmitCheck is set to 1
                        // again on the default DataSource, and no data is copied.
                        sql = "UPDATE BPM_上房_出租管理 SET IsSubmitCheck = 1 WHERE TaskID = " + taskID;
                        DataSource.Execute(sql, (ParameterList)null);

                    }
                    if (StepID != "" && IsFinished == "1")
                    {
                        // A finished step is only logged before the procedure runs.
                        string smsg = string.Format("入住调整流程TaskID={0} 流程结束", taskID);
                        this.AddLog(smsg);
                    }
                    // The procedure runs on the sub-database connection with 1800 passed as the
                    // timeout; its ReturnCode replaces any code left from the copies.
                    ret = DataSource.RunProc(bllConnection, spName, parms, dt, 1800);
                }
                else
                {
                    string smsg = string.Format("入住调整流程TaskID={0} dbAccess=null", taskID);
                    this.AddLog(smsg);
                    // Without a DBAccess, the procedure runs on the default DataSource with no
                    // @DBID and no data copy.
                    ret = COSystemLib.DataSource.RunProc(spName, parms, dt);
                }
                if (dt != null && dt.Rows.Count > 0)
                {
                    var msg = dt.Rows[0][0].ToString();
                    // A first cell such as "-2|text" sets Code -2 and Summary "text", and "a|b|c"
                    // yields Summary "b". A cell without a pipe, or one starting with a pipe,
                    // leaves the procedure's ReturnCode as it was.
                    if (msg.IndexOf("|") > 0)
                    {
                        ret.Code = PublicFuction.CNullToInt(msg.Split('|')[0]);
                        ret.Summary = msg.Split('|')[1];
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception, including the NSBPMException from a failed copy, becomes Code
                // -999 with its message passed through GetReplacedMessage, and is logged.
                ret.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                ret.Code = -999;
                string msg = string.Format("入住流程申请TaskID={0} DoCustomBusiness异常[{1}]", TaskID, ret.Summary);
                this.AddLog(msg);
            }
            // Only a negative code reports its Summary; zero or any positive code returns an empty
            // string.
            return ret.Code < 0 ? ret.Summary : string.Empty;
        }

        private ReturnCode CheckDataToSubServer(string mainConn, string subConn)
        {
            ReturnCode ret = new ReturnCode();
            SqlConnection SubConnection = new SqlConnection(subConn);
            string Sql;
            string smg;
            try
            {
                //主表
                Sql = @" DELETE FROM BPM_上房_出租管理 WHERE TaskID=" + taskID;//主要由分库更新的时候更新
                Sql += " DELETE FROM BPM_上房_出租管理字表 WHERE TaskID=" + taskID;//主要由分库更新的时候更新
                DataSource.Execute(SubConnection, Sql, null);
                smg = string.Format("退租调整流程TaskID={0} mainConn={1}", taskID, this.GetConnectionInfo(mainConn));
                string strmsg = string.Format("退租调整流程TaskID={0} SubConn={1}", taskID, this.GetConnectionInfo(subConn));
                this.AddLog(smg);
                this.AddLog(strmsg);
                //将数据向分服务器同步
                this.AddDataToSubServer("BPM_上房_出租管理", mainConn, subConn);
                this.AddDataToSubServer("BPM_上房_出租管理", mainConn, subConn);
                ret.Code = 100;
            }
            catch (Exception e)
            {
                ret.Code = -100;
                ret.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                smg = string.Format("入住调整流程TaskID={0} 异常[{1}]", taskID, ret.Summary);
                this.AddLog(smg);
            }
            return ret;
        }

        /// <summary>
        /// 将数据向bllConnection同步
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="mainConn"></param>
        /// <param name="subConn"></param>
        /// <returns></returns>
        private ReturnCode AddDataToSubServer(string tableName, string mainConn, string subConn)
        {
            // Copies every row of tableName for the current taskID from the main database into the
            // same table on the sub-database, in one transaction. Columns are mapped by name from
            // the destination's column list, minus ID. A destination column missing from the
            // source table makes WriteToServer throw, which rolls back and returns -100. An empty
            // source only logs and leaves Code as ReturnCode's constructor set it.
            ReturnCode ret = new ReturnCode();
            SqlTransaction tran = null;
            SqlConnection conn = new SqlConnection(subConn);
            string smg;
            try
            {
                //主表
                string Sql = @"SELECT * FROM " + tableName + " WHERE TaskID = " + taskID;
                DataTable dt = this.GetDataFromMain(Sql, mainConn);
                if (dt != null && dt.Rows.Count > 0)
                {
                    Hashtable ht = GetColumnName(subConn, tableName);
                    {
                        if (conn.State == ConnectionState.Closed)
                            conn.Open();
                        // The bulk copy is enlisted in this transaction, so a failure part-way
                        // leaves no rows from this call on the sub-database.
                        tran = conn.BeginTransaction();
                        // KeepIdentity makes the destination keep source identity values for any
                        // mapped identity column instead of generating new ones.
                        using (SqlBulkCopy bulkCopy = new SqlBulkCopy(conn, SqlBulkCopyOptions.KeepIdentity, tran))
                        {
                            if (ht != null)
                            {
                                foreach (string columnName in ht.Keys)
                                {
                                    bulkCopy.ColumnMappings.Add(columnName, ht[columnName].ToString());
                                }
                            }
                            // Rows are sent in batches of 3000, and the whole copy may take up to
                            // 6000 seconds.
                            bulkCopy.BatchSize = 3000;
                            bulkCopy.BulkCopyTimeout = 6000;
                            bulkCopy.DestinationTableName = tableName;
                            bulkCopy.WriteToServer(dt);
                        }
                        // Code becomes 100 only after the commit succeeds.
                        tran.Commit();
                        ret.Code = 100;
                        smg = string.Format("入住调整流程TaskID={0} 主服务器表{1}同步完成", taskID, tableName);
                        this.AddLog(smg);
                    }
                }
                else
                {
                    smg = string.Format("入住调整流程TaskID={0} 主服务器表[{1}]无数据", taskID, tableName);
                    this.AddLog(smg);
                }
            }
            catch (Exception ex)
            {
                if (null != tran)
                {
                    // Rollback only happens once BeginTransaction has run; earlier failures, such
                    // as the main-server query, skip it.
                    tran.Rollback();
                }
                ret.Code = -100;
                ret.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                smg = string.Format("入住调整流程TaskID={0} 异常[{1}]", taskID, ret.Summary);
                this.AddLog(smg);
            }
            finally
            {
                // Once the sub-database connection has been opened, it is closed and disposed
                // whether the copy succeeded or failed.
                if (null != conn && conn.State == ConnectionState.Open)
                {
                    conn.Close();
                    conn.Dispose();
                }
            }
            return ret;
        }

        public override bool BeforeRecedeBack(int fromStepID, int[] toStepIDs)
        {
            // Recede-back is always refused by throwing, and the message points the user to
            // another function.
            throw new NSBPMException("该流程不能取回，请使用调度功能！");
        }

        public override bool BeforeAbort(bool fromBPM)
        {
            // Abort is likewise always refused by throwing rather than by returning false.
            throw new NSBPMException("该流程不能撤销，要作废流程请使用删除功能！");
        }
        /// <summary>
        /// 得到指定的服务器对象
        /// taskif=-1 的值没有
        /// </summary>
        /// <param name="mainConnString"></param>
        /// <returns></returns>
        public DBAccess GetDBAccess(string mainConnString)
        {
            // Uses the same lookup as GetBllServer, but fills a DBAccess with the ID, name and
            // still-encrypted connection string. Exceptions from the query are not caught here.
            string sql = @"select * from System_ParamValue where ParamTypeID = 90100585 and ParamValueID = (
	                            SELECT TOP 1 DBID FROM dbo.BPM_上房_出租管理 WHERE TaskID = " + taskID + @"
                            )";
            DataTable dt = new DataTable();
            // An empty DBAccess is returned when no row matches, never null.
            DBAccess dbAccess = new DBAccess();
            SqlConnection conn = new SqlConnection(mainConnString);
            DataSource.Query(conn, sql, null, dt);
            if (dt.Rows.Count > 0)
            {
                // Int64.Parse throws if ParamValueID is not numeric.
                dbAccess.DBAccessID = Int64.Parse(dt.Rows[0]["ParamValueID"].ToString());
                dbAccess.DBAccessName = dt.Rows[0]["ParamValueName"].ToString();
                dbAccess.ConnStr = dt.Rows[0]["ParamValue"].ToString();
            }
            return dbAccess;

        }
        /// <summary>
        /// 检查是否已经在入住流程累了
        /// true:是 false:不是
        /// </summary>
        /// <param name="ids">房源编号串</param>
        public bool IsInRentBPM(string ids)
        {
            bool result = false;
            List<string> houseIDs = new List<string>();
            // Ids may be comma-separated, padded and quoted. Each piece is trimmed of spaces and
            // single quotes and kept only if it parses as a long, so "'12', 34,abc" becomes 12 and
            // 34.
            foreach (string id in (ids ?? string.Empty).Split(','))
            {
                long houseID;
                if (long.TryParse(id.Trim().Trim('\''), out houseID))
                {
                    houseIDs.Add(houseID.ToString());
                }
            }
            // A null, empty or fully invalid string returns false without querying.
            if (houseIDs.Count == 0)
            {
                return result;
            }
            // A house counts when any child row names it and its task's IsSubmitCheck is not 2. A
            // NULL IsSubmitCheck fails the <> test and is not counted.
            string sql = @"SELECT 1
                            FROM BPM_上房_出租管理 a
                            inner join  BPM_上房_出租管理子表 b on a.TaskID=b.TaskID
                            where  b.HouseID IN(" + string.Join(",", houseIDs.ToArray()) + @") and a.IsSubmitCheck<>2";
            DataTable dt = new DataTable();
            DataSource.Query(sql, null, dt);
            if (dt != null && dt.Rows.Count > 0)
            {
                result = true;
            }
            return result;
        }
    }
}
