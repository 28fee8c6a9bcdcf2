/*
 * Runs the custom business step of a workflow that confirms imported room charges, splitting the
 * work between a main database and a partition database. On launch (empty StepID),
 * DoCustomBusiness copies the task's header and detail rows from the main server to the partition
 * server by bulk copy. It then marks the main header row as submitted and records the partition
 * id. On later approval steps it finds the partition connection through a parameter table lookup
 * keyed by that stored id. Every path ends by running one stored procedure, and each stage writes
 * a line to System_OperationLog through AddLog.
 */
using System;

using System.Xml;
using System.Data.SqlClient;
using System.Data;
using System.Collections;

using COSystemLib;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;
using COSystemLib.Ado;


namespace PrideNex.Process
{
    /// <summary>
    /// 房间收费导入确认流程
    /// </summary>
    public class ChargeHouseProcess : CustomBPMHandler
    {
        public ChargeHouseProcess()
        {
            this.processName = "房间收费导入确认流程";
        }

        public ChargeHouseProcess(int taskid)
            : base(taskid)
        {
            this.processName = "房间收费导入确认流程";
        }

        public ChargeHouseProcess(int taskid, string processName)
            : base(taskid, processName)
        {
            // The processName argument goes to the base constructor, but this assignment then
            // replaces it, so the fixed name is what the handler keeps.
            this.processName = "房间收费导入确认流程";
        }

        /// <summary>
        /// 获取数据实例（主服务器上的操作)
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="mainConn"></param>
        /// <returns></returns>
        private DataTable GetDataFromMain(string sql, string mainConn)
        {
            // Returns an empty table rather than null when the query matches no rows.
            DataTable dt = new DataTable();
            SqlConnection conMain = new SqlConnection(mainConn);
            DataSource.Query(conMain, sql, null, dt);
            return dt;
        }

        /// <summary>
        /// 得到表中列名称列表
        /// </summary>
        /// <param name="connStr"></param>
        /// <param name="tableName"></param>
        /// <returns></returns>
        private Hashtable GetColumnName(string connStr, string tableName)
        {
            try
            {
                Hashtable t = new Hashtable();
                DataTable dt = new DataTable();
                SqlConnection con = new SqlConnection(connStr);
                // The N prefix keeps Unicode table names, such as the ones passed by
                // AddDataToSubServer, intact for object_id.
                string sql = "select name from syscolumns where id=object_id(N'" + tableName + "')";
                DataSource.Query(con, sql, null, dt);
                if (dt != null)
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        string name = dt.Rows[i]["name"].ToString();
                        // The column named ID, matched case-insensitively, is left out, so the
                        // bulk copy never sends it a value.
                        if (!name.ToUpper().Equals("ID"))
                        {
                            // Key and value are the same name, so each mapping built from this
                            // table pairs a source column with the destination column of the same
                            // name.
                            t.Add(name, name);
                        }
                    }
                }
                return t;
            }
            catch (Exception)
            {
                // On any failure the caller gets null, and AddDataToSubServer then adds no
                // explicit mappings, which leaves SqlBulkCopy matching columns by ordinal.
                return null;
            }
        }


        /// <summary>
        /// 增加系统日志
        /// </summary>
        /// <param name="msg"></param>
        private void AddLog(string msg)
        {
            // Each log row gets the database time, an empty IP and type 0.
            string sql = @"INSERT INTO dbo.System_OperationLog( UserID ,Summary ,OperatorDate ,IP ,TypeID )
                            VALUES (@UserID,@Summary,GETDATE(),'',0)";

            ParameterList list = new ParameterList();

            list.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);

            // The summary parameter is declared with size 500, so long messages such as stack
            // traces are limited to that length.
            list.addParameter("@Summary", SqlDbType.VarChar, 500, msg);

            DataSource.Execute(sql, list);
        }

        /// <summary>
        /// 获取连接字符串中的服务器名称（日志用，不记录连接字符串本身）
        /// </summary>
        /// <param name="connString"></param>
        /// <returns></returns>
        private string GetServerName(string connString)
        {
            try
            {
                // Only the Data Source part is returned, so log lines show the server name without
                // credentials.
                return new SqlConnectionStringBuilder(connString).DataSource;
            }
            catch (Exception)
            {
                // A connection string that cannot be parsed yields an empty name instead of an
                // exception.
                return string.Empty;
            }
        }

        /// <summary>
        /// Resolves the partition server from the DBID stored on the task's header row, and returns
        /// null with connString left empty when no parameter row exists or the lookup fails.
        /// </summary>
        private SqlConnection GetBllServer(string mainConnString, out string connString)
        {
            SqlConnection dbBLL = null;

            connString = string.Empty;

            string sql = @"select * from System_ParamValue with(nolock) where ParamTypeID = 90100585 and ParamValueID = (
	                            SELECT TOP 1 DBID FROM BPM_HD_房间收费确认 with(nolock) WHERE TaskID = " + taskID + @"
                            )";

            DataTable dtDbServer = new DataTable();

            try
            {
                SqlConnection dbMain = new SqlConnection(mainConnString);

                DataSource.Query(dbMain, sql, null, dtDbServer);
                //所属分区数据库服务器信息
                if (dtDbServer != null && dtDbServer.Rows.Count > 0)
                {
                    //获取子服务器连接字符串
                    connString = PublicFuction.Decrypt(PublicFuction.CNullToStr(dtDbServer.Rows[0]["ParamValue"]));
                    // The connection is only constructed here, not opened.
                    dbBLL = new SqlConnection(connString);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged rather than rethrown, so the caller sees only the null return.
                string msg = string.Format("房间收费导入确认流程TaskID={0}" + ex.Message + " " + ex.StackTrace, taskID); //写入日志
                AddLog(msg);
            }

            return dbBLL;
        }

        /// <summary>
        /// Returns an empty string on success, or the summary text when the final code is negative.
        /// </summary>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            //写入日志
            string msg = string.Format("房间收费导入确认流程TaskID={0} DoCustomBusiness开始 StepID={1} IsFinished={2}", TaskID, StepID, IsFinished);
            AddLog(msg);


            DataTable dtReturnData = new DataTable(); //DataSource.RunProc 返回结果

            ReturnCode rc = new ReturnCode();

            try
            {
                string strSql = string.Empty; //查询语句

                //主数据库服务器操作链接
                SqlConnection conMain = null;

                //子数据库服务器操作链接
                SqlConnection conSub = null;

                DBAccessPageUrl dbAccessUrl = new DBAccessPageUrl();

                DBAccess dbAccess = dbAccessUrl.GetDBAccess();

                //构建参数列表
                ParameterList ls = new ParameterList();

                // Uses the handler's own taskID field, not the TaskID string argument.
                ls.addParameter("@TaskID", SqlDbType.VarChar, 50, taskID);
                ls.addParameter("@StepID", SqlDbType.VarChar, 50, StepID);
                ls.addParameter("@IsSaved", SqlDbType.VarChar, 50, isSaved);
                ls.addParameter("@IsFinished", SqlDbType.VarChar, 50, IsFinished);
                // Falls back to user "1" when the web session has no UserID.
                ls.addParameter("@UserID", SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");

                string procName = "Wygl_ChargeHouseProcess_BPM_CustomBusiness"; //主服务器存储过程名称

                string connStr = string.Empty; //子服务器连接字符串

                //提交数据服务器
                if (StepID != "" && dbAccess == null)
                {
                    if (System.Configuration.ConfigurationSettings.AppSettings["UsingDBAccess"] == "1")
                    {
                        dbAccess = GetDBAccess(dbAccessUrl.GetMainServer());
                    }
                }

                if (dbAccess != null)
                {
                    string mainConnString = dbAccessUrl.GetMainServer();//主服务器连接字符串

                    conMain = new SqlConnection(mainConnString);

                    //发起流程时（主服务器操作)
                    if (StepID == "" && taskID != -1)
                    {
                        connStr = PublicFuction.Decrypt(dbAccess.ConnStr); //子服务器连接字符串

                        conSub = new SqlConnection(connStr); //子服务器链接
                    }
                    else //流程审批时 （子服务器操作）
                    {
                        // Approval steps ignore dbAccess.ConnStr and look up the partition again
                        // from the DBID saved at launch.
                        conSub = GetBllServer(mainConnString, out connStr);
                    }

                    if (StepID == "" && taskID != -1)
                    {
                        // @DBID is added only on launch, so the procedure receives it only then.
                        ls.addParameter("@DBID", SqlDbType.Int, 0, dbAccess.DBAccessID);

                        string log_msg3 = string.Format("房间收费导入确认流程TaskID={0} mainConn={1}", taskID, GetServerName(mainConnString));

                        string log_msg2 = string.Format("房间收费导入确认流程TaskID={0} SubConn={1}", taskID, GetServerName(connStr));

                        AddLog(log_msg3);

                        AddLog(log_msg2);

                        // The header is copied before the detail rows; a -100 from either copy is
                        // thrown and the catch below turns it into code -999.
                        rc = AddDataToSubServer("BPM_HD_房间收费确认", mainConnString, connStr); //数据同步
                        if (rc.Code == -100) throw new NSBPMException(rc.Summary);

                        rc = AddDataToSubServer("BPM_HD_房间收费确认子表", mainConnString, connStr); //数据同步
                        if (rc.Code == -100) throw new NSBPMException(rc.Summary);

                        //修改IsSubmitCheck状态值提交确认
                        strSql = @"UPDATE BPM_HD_房间收费确认 SET IsSubmitCheck = 1,DBID = " + dbAccess.DBAccessID + " WHERE TaskID = " + taskID;

                        string log_msg3_2 = string.Format("更新分区编号sql={0} TaskID={1}", strSql, taskID);

                        AddLog(log_msg3_2);

                        // This update runs on the main server only after both tables were copied
                        // to the partition.
                        DataSource.Execute(conMain, strSql, null); //更新分区编号
                    }

                    //审批中修改提交确认状态
                    if (StepID != "" && IsFinished == "0")
                    {
                        // While approval is still in progress, the flag stays at 1.
                        strSql = "UPDATE BPM_HD_房间收费确认 SET IsSubmitCheck = 1 WHERE TaskID = " + taskID;
                        DataSource.Execute(conMain, strSql, null);
                    }

                    //审批完成修改提交确认状态
                    if (StepID != "" && IsFinished == "1")
                    {
                        // The finished state is 2, so IsSubmitCheck goes 1 while submitted or in
                        // approval, then 2 once the workflow ends.
                        strSql = "UPDATE BPM_HD_房间收费确认 SET IsSubmitCheck = 2 WHERE TaskID = " + taskID;
                        DataSource.Execute(conMain, strSql, null);

                        string log_msg4 = string.Format("房间收费导入确认流程TaskID={0} 流程结束", taskID);

                        AddLog(log_msg4);
                    }



                    // The procedure runs on the partition connection for both launch and approval,
                    // after the main-server updates above, with a 1800 timeout argument.
                    rc = DataSource.RunProc(conSub, procName, ls, dtReturnData, 1800); //执行存储过程
                }
                else
                {
                    string log_msg3 = string.Format("房间收费导入确认流程TaskID={0} dbAccess=null", taskID);

                    AddLog(log_msg3);

                    // Without partition information, the procedure runs through DataSource's
                    // default connection and default timeout.
                    rc = DataSource.RunProc(procName, ls, dtReturnData);
                }
                // Only the first cell of the first returned row is read.
                if (dtReturnData != null && dtReturnData.Rows.Count > 0)
                {
                    string summaryMSG = dtReturnData.Rows[0][0].ToString();//获得返回消息的message字段
                    // A message such as "-1|bad data" gives Code -1 and Summary "bad data". Text
                    // without '|', or starting with '|' (IndexOf 0), leaves rc unchanged, and
                    // anything after a second '|' is dropped.
                    if (summaryMSG.IndexOf("|") > 0)
                    {//数据库中任何错误消息都要用|隔开
                        rc.Code = PublicFuction.CNullToInt(summaryMSG.Split('|')[0]);
                        rc.Summary = summaryMSG.Split('|')[1];//写入错信息
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception, including the thrown copy failures, ends as code -999 with the
                // replaced message.
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
                string log_msg = string.Format("房间收费导入确认流程申请TaskID={0} DoCustomBusiness异常[{1}]", TaskID, rc.Summary);
                AddLog(log_msg);
            }
            // Any code of zero or above counts as success, even if a summary is set.
            return rc.Code < 0 ? rc.Summary : string.Empty;
        }

        /// <summary>
        /// Clears both task tables on the partition for this task, then copies them again from the
        /// main server, returning 100, or -100 if an exception escapes.
        /// </summary>
        private ReturnCode CheckDataToSubServer(string mainConn, string subConn)
        {
            ReturnCode rc = new ReturnCode();
            SqlConnection con = new SqlConnection(subConn);

            try
            {
                //检查子服务器上是否存在相同的TaskID
                string sqlDltTask = " DELETE FROM BPM_HD_房间收费确认 WHERE TaskID=" + taskID;
                // Both deletes are sent together in one batch.
                sqlDltTask += " DELETE FROM BPM_HD_房间收费确认子表 WHERE TaskID=" + taskID;
                DataSource.Execute(con, sqlDltTask, null);

                string log_msg3 = string.Format("房间收费导入确认流程TaskID={0} mainConn={1}", taskID, GetServerName(mainConn));

                string log_msg2 = string.Format("房间收费导入确认流程TaskID={0} SubConn={1}", taskID, GetServerName(subConn));

                AddLog(log_msg3);

                AddLog(log_msg2);

                AddDataToSubServer("BPM_HD_房间收费确认", mainConn, subConn);

                AddDataToSubServer("BPM_HD_房间收费确认子表", mainConn, subConn);

                rc.Code = 100;
            }
            catch (Exception ex1)
            {
                rc.Code = -100;
                rc.Summary = new PublicFrame().GetReplacedMessage(ex1.Message);
                string log_msg = string.Format("房间收费导入确认流程TaskID={0} 异常[{1}]", taskID, rc.Summary);
                AddLog(log_msg);
            }

            return rc;
        }

        /// <summary>
        /// 将主服务器的数据同步到子服务器上
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="mainConn"></param>
        /// <param name="subConn"></param>
        /// <returns></returns>
        private ReturnCode AddDataToSubServer(string tableName, string mainConn, string subConn)
        {
            // Copies all rows of one table for the current task from the main server to the
            // partition inside a single transaction. It returns -100 with the message on failure,
            // and leaves rc unset when the main server has no rows.
            ReturnCode rc = new ReturnCode();
            SqlTransaction tran = null; ;  //同步事务
            //子数据库服务器操作链接
            SqlConnection conSub = new SqlConnection(subConn);

            try
            {
                //获取主服务器数据
                string sql = @"SELECT * FROM " + tableName + " WHERE TaskID = " + taskID;

                DataTable dt = GetDataFromMain(sql, mainConn);
                if (dt != null && dt.Rows.Count > 0)
                {
                    // Column names are read from the partition table, so mapped columns must exist
                    // on the main server table under the same names.
                    Hashtable t = GetColumnName(subConn, tableName);
                    if (conSub.State == ConnectionState.Closed)
                    {
                        // The connection must be open before BeginTransaction.
                        conSub.Open();
                    }
                    //开始同步

                    using (tran = conSub.BeginTransaction())
                    {
                        // KeepIdentity preserves source values for any mapped identity column, and
                        // the bulk copy joins the transaction so the whole table copy commits or
                        // rolls back together.
                        using (SqlBulkCopy bulkCopy = new SqlBulkCopy(conSub, SqlBulkCopyOptions.KeepIdentity, tran))
                        {
                            if (t != null)
                            {
                                foreach (string key in t.Keys)
                                {
                                    bulkCopy.ColumnMappings.Add(key, t[key].ToString());
                                }
                            }

                            // 3000 rows go per batch, and BulkCopyTimeout is in seconds, so the
                            // timeout is 6000 seconds.
                            bulkCopy.BatchSize = 3000;
                            bulkCopy.BulkCopyTimeout = 6000;

                            bulkCopy.DestinationTableName = tableName;

                            bulkCopy.WriteToServer(dt);
                        }

                        // Commit happens only after WriteToServer has sent every row.
                        tran.Commit();
                    }

                    rc.Code = 100;

                    string log_msg = string.Format("房间收费导入确认流程TaskID={0} 主服务器表{1}同步完成", taskID, tableName);

                    AddLog(log_msg);
                }
                else
                {
                    string log_msg = string.Format("房间收费导入确认流程TaskID={0} 主服务器表[{1}]无数据", taskID, tableName);

                    AddLog(log_msg);
                }
            }
            catch (Exception ex)
            {
                // After a commit or a dispose the transaction's Connection is null, so only a
                // transaction that is still active is rolled back.
                if (null != tran && tran.Connection != null)
                {
                    tran.Rollback();
                }
                rc.Code = -100;
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                string log_msg = string.Format("房间收费导入确认流程TaskID={0} 异常[{1}]", taskID, rc.Summary);
                AddLog(log_msg);
            }
            finally
            {
                // Closes and disposes only a connection that is open. A connection that failed to
                // open is left as it is.
                if (conSub != null && conSub.State == ConnectionState.Open)
                {
                    conSub.Close();
                    conSub.Dispose();
                }
            }
            return rc;
        }

        public override bool BeforeRecedeBack(int fromStepID, int[] toStepIDs)
        {
            // Refuses every recede attempt; the message points users to the dispatch function
            // instead.
            throw new NSBPMException("该流程不能取回，请使用调度功能！");
        }

        public override bool BeforeAbort(bool fromBPM)
        {
            // Refuses every abort; the message tells users to delete the workflow to void it.
            throw new NSBPMException("该流程不能撤销，要作废流程请使用删除功能！");
        }



        /// <summary>
        /// 根据TaskID获取主服务器上的数据库连接字符串表上的信息
        /// </summary>
        /// <param name="mainConnString">主服务器连接字符串</param>
        /// <returns>DBAccess</returns>
        public DBAccess GetDBAccess(string mainConnString)
        {
            // Same partition lookup as GetBllServer, but ParamValue is kept still encrypted, and
            // DoCustomBusiness decrypts it on launch.
            string sql = @"select * from System_ParamValue with(nolock) where ParamTypeID = 90100585 and ParamValueID = (
	                            SELECT TOP 1 DBID FROM dbo.BPM_HD_房间收费确认 with(nolock) WHERE TaskID = " + taskID + @"
                            )";

            DataTable dt = new DataTable();

            DBAccess db = new DBAccess();
            SqlConnection deCon = new SqlConnection(mainConnString);

            DataSource.Query(deCon, sql, null, dt);
            // When no row matches, an empty DBAccess is returned rather than null.
            if (dt.Rows.Count > 0)
            {
                // long.Parse throws if ParamValueID is not numeric.
                db.DBAccessID = long.Parse(dt.Rows[0]["ParamValueID"].ToString());
                db.DBAccessName = dt.Rows[0]["ParamValueName"].ToString();
                db.ConnStr = dt.Rows[0]["ParamValue"].ToString();
            }
            return db;
        }
    }
}
