/*
 * Handles a rent-stop workflow for the BPM engine, where a task's rows may need to exist on a
 * partition database as well as the main one. DoCustomBusiness is the central path. It resolves a
 * DBAccess record and picks a partition connection, either from that record or by looking up the
 * task's DBID in System_ParamValue. It copies the task's rows of BPM_上房_出租管理 and its detail table
 * to the partition with AddDataToSubServer, flags the rows, then runs
 * Wygl_RentStopProcess_BPM_CustomBusiness there. Progress and errors go to System_OperationLog
 * through AddLog, with passwords stripped from logged connection strings. Retrieval and abort are
 * refused outright, and IsInRentBPM checks whether houses appear in a task whose IsSubmitCheck is
 * not 2.
 */
using System;
using System.Data;
using System.Configuration;
using System.Web;
using System.Collections;
using COSystemLib;
using COSystemLib.Base;
using COSystemLib.Ado;
using COSystemLib.BPMWorkFlow;
using System.Data.SqlClient;
using System.Collections.Generic;

namespace PrideNex.Process
{
    /// <summary>
    /// 退租流程
    /// </summary>
    public class RentStopProcess : CustomBPMHandler
    {
        public RentStopProcess()
            : base()
        {
            processName = "退租流程";
        }

        public RentStopProcess(int taskid)
            : base(taskid)
        {
            processName = "退租流程";
        }

        public RentStopProcess(int taskid, string processName)
            : base(taskid, processName)
        {
            processName = "退租流程";
        }

        /// <summary>
        /// 从主服务器获取数据
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="mainConn"></param>
        /// <returns></returns>
        private DataTable GetDataFromMain(string sql, string mainConn)
        {
            // Runs the given SQL text with no parameters on a new connection built from mainConn
            // and returns whatever rows come back; callers put the task id straight into sql.
            DataTable mainData = new DataTable();

            SqlConnection mainSqlConn = new SqlConnection(mainConn);//主服务器
            DataSource.Query(mainSqlConn, sql, null, mainData);

            return mainData;
        }

        /// <summary>
        /// 获取表的字段名
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        private Hashtable GetColumnName(string connStr, string tableName)
        {
            try
            {
                // Lists the columns of tableName on the database behind connStr, via syscolumns
                // and object_id, as a name-to-same-name map used for SqlBulkCopy column mappings.
                // A table that does not exist gives no rows and so an empty map. Any exception
                // gives null, which AddDataToSubServer treats as "add no mappings".
                Hashtable ht = new Hashtable();
                DataTable dt = new DataTable();

                SqlConnection mainSqlConn = new SqlConnection(connStr);//主服务器
                string sql = "select name from syscolumns where id=object_id(@TableName)";
                ParameterList par = new ParameterList();
                par.addParameter("@TableName", System.Data.SqlDbType.NVarChar, 256, tableName);
                DataSource.Query(mainSqlConn, sql, par, dt);

                if (dt != null)
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        string name = dt.Rows[i]["name"].ToString();
                        //排出自增字段
                        if (!name.ToUpper().Equals("ID"))
                        {
                            ht.Add(name, name);
                        }
                        
                    }
                }

                return ht;
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        private void AddLog(string msg)
        {
            // Writes to the operation log on DataSource's default connection, credited to
            // SystemUsers.UserID with an empty IP and TypeID 0. There is no try/catch, so a
            // logging failure propagates to whoever called AddLog, including the catch blocks
            // below.
            string sql = @"INSERT INTO dbo.System_OperationLog( UserID ,Summary ,OperatorDate ,IP ,TypeID )
                            VALUES (@UserID,@Summary,GETDATE(),'',0)";
            ParameterList par = new ParameterList();
            par.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, SystemUsers.UserID);
            par.addParameter("@Summary", System.Data.SqlDbType.VarChar, 500, msg);
            DataSource.Execute(sql, par);
        }

        /// <summary>
        /// 去掉连接串中的密码，用于日志
        /// </summary>
        /// <param name="connString"></param>
        /// <returns></returns>
        private static string HidePassword(string connString)
        {
            try
            {
                // Parses the string with SqlConnectionStringBuilder and removes the Password key
                // before rebuilding it. If the string cannot be parsed, an empty string is
                // returned, so the raw text never reaches the log.
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connString);
                builder.Remove("Password");
                return builder.ConnectionString;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// 从主数库获取分区数据库连接
        /// </summary>
        /// <param name="mainConnString"></param>
        /// <returns></returns>
        private SqlConnection GetBllServer(string mainConnString, out string connString)
        {
            // Returns null and leaves connString empty when the task has no matching
            // System_ParamValue row or the lookup fails; failures are logged, not thrown.
            SqlConnection sqlConn = null;
            connString = string.Empty;
            //主服务器是否有此分区数据库的配置
            string sql = string.Concat(@"select * from System_ParamValue where ParamTypeID = 90100585 and ParamValueID = (
	                            SELECT TOP 1 DBID FROM dbo.BPM_上房_出租管理 WHERE TaskID = ", taskID,
                            @"
                            )");
            DataTable dtDBAccess = new DataTable();

            try
            {
                SqlConnection mainSqlConn = new SqlConnection(mainConnString);//主服务器
                DataSource.Query(mainSqlConn, sql, null, dtDBAccess);

                if (dtDBAccess != null && dtDBAccess.Rows.Count > 0)
                {
                    // ParamValue holds the partition connection string encrypted. It is decrypted
                    // here and also handed back through connString so the caller can log it and
                    // use it for the copy.
                    connString = PublicFuction.Decrypt(PublicFuction.CNullToStr(dtDBAccess.Rows[0]["ParamValue"]));
                    sqlConn = new SqlConnection(connString);
                }
            }
            catch (Exception ex)
            {
                string msg = string.Format("退租调整流程TaskID={0}" + ex.Message + " "+ ex.StackTrace, taskID);
                AddLog(msg);
            }

            return sqlConn;
        }
        #region IWorkFlow成员
        /// <summary>
        /// 给BPM调用的方法
        /// </summary>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, System.Xml.XmlDocument doc, string isSaved)
        {
            // The SQL statements and @TaskID below use the handler's taskID field; the TaskID
            // argument appears only in log messages.
            string msg = string.Format("退租调整流程TaskID={0} DoCustomBusiness开始 StepID={1} IsFinished={2}", TaskID, StepID, IsFinished);
            AddLog(msg);//日志

            DataTable dt = new DataTable();
            ReturnCode e3 = new ReturnCode();

            string sql2 = string.Empty;
            SqlConnection sqlConnBll = null;
            try
            {
                // DBAccessPageUrl supplies both the current partition record and the main server
                // connection string, and dbAccess is checked for null before use.
                DBAccessPageUrl xy = new DBAccessPageUrl();
                COSystemLib.Base.DBAccess dbAccess = xy.GetDBAccess();
                ParameterList sqlPars = new ParameterList();
                sqlPars.addParameter("@TaskID", System.Data.SqlDbType.VarChar, 50, taskID);
                sqlPars.addParameter("@StepID", System.Data.SqlDbType.VarChar, 50, StepID);
                sqlPars.addParameter("@IsSaved", System.Data.SqlDbType.VarChar, 50, isSaved);
                sqlPars.addParameter("@IsFinished", System.Data.SqlDbType.VarChar, 50, IsFinished);
                sqlPars.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                string sql = "Wygl_RentStopProcess_BPM_CustomBusiness";
                string bllConnStr = string.Empty;
                //当无法获得dbAccess时重写获取
                if (StepID != "" && dbAccess == null)
                {
                    // The fallback lookup runs only when StepID is set and the UsingDBAccess app
                    // setting is exactly "1". GetDBAccess always returns an object, so afterwards
                    // dbAccess is non-null even if the task has no partition row.
                    if ((System.Configuration.ConfigurationSettings.AppSettings["UsingDBAccess"]) == "1")
                    {
                        dbAccess = GetDBAccess(xy.GetMainServer());
                    }
                }

                if (dbAccess != null)
                {
                    string mainConnString = xy.GetMainServer();//从URL获取的默认主服务器整串连接

                    // An empty StepID with a taskID other than -1 takes the partition connection
                    // from the page's dbAccess record, decrypted. Every other call looks it up
                    // from the task's stored DBID through GetBllServer, which can return null.
                    if (StepID == "" && taskID != -1)
                    {
                        bllConnStr = PublicFuction.Decrypt(dbAccess.ConnStr);
                        sqlConnBll = new SqlConnection(bllConnStr);
                    }
                    else
                    {
                        sqlConnBll = GetBllServer(mainConnString, out bllConnStr);
                    }


                    
                    //同步数据
                    if (StepID == "" && taskID != -1)
                    {
                        //传分区数据库ID
                        sqlPars.addParameter("@DBID", System.Data.SqlDbType.Int, 0, dbAccess.DBAccessID);
                        msg = string.Format("退租调整流程TaskID={0} mainConn={1}", taskID, HidePassword(mainConnString));
                        string msg2 = string.Format("退租调整流程TaskID={0} SubConn={1}", taskID, HidePassword(bllConnStr));
                        AddLog(msg);
                        AddLog(msg2);
           
                        //数据交换：退租单
                        if (AddDataToSubServer("BPM_上房_出租管理", mainConnString, bllConnStr).Code == -100
                            || AddDataToSubServer("BPM_上房_出租管理子表", mainConnString, bllConnStr).Code == -100)
                        {
                            throw new Exception("数据交换失败");
                        }
                        // After both copies, the rows reached through DataSource's default
                        // connection are flagged IsSubmitCheck = 1 and stamped with the
                        // partition's DBAccessID. This is the DBID that GetBllServer and
                        // GetDBAccess later use to find the partition.
                        sql2 = "UPDATE BPM_上房_出租管理 SET IsSubmitCheck = 1,DBID = " + dbAccess.DBAccessID + " WHERE TaskID = " + taskID;
                        msg = string.Format("更新分区编号sql={0} TaskID={1}", sql2, taskID);
                        AddLog(msg);

                        DataSource.Execute(sql2, null);
                    }

                    // For a step that has not finished the task, the flag is set again without
                    // touching DBID. On the finishing call (IsFinished "1") only a log line is
                    // written before the procedure runs.
                    if (StepID != "" && IsFinished == "0")
                    {
                        sql2 = "UPDATE BPM_上房_出租管理 SET IsSubmitCheck = 1 WHERE TaskID = " + taskID;
                        DataSource.Execute(sql2, null);

                    }

                    if (StepID != "" && IsFinished == "1")
                    {
                        msg = string.Format("退租调整流程TaskID={0} 流程结束", taskID);
                        AddLog(msg);
                    }

                    // In this branch the business procedure runs on the partition connection with
                    // 1800 as the timeout argument; @DBID is present only when the copy branch
                    // above added it.
                    e3 = DataSource.RunProc(sqlConnBll, sql, sqlPars, dt, 1800);
                }
                else
                {
                    msg = string.Format("退租调整流程TaskID={0} dbAccess=null", taskID);
                    AddLog(msg);
                    // With no DBAccess at all, the procedure runs on the default connection and
                    // without @DBID.
                    e3 = DataSource.RunProc(sql, sqlPars, dt);
                }

                if (dt != null && dt.Rows.Count > 0)
                {
                    string message = dt.Rows[0][0].ToString();
                    if (message.IndexOf("|") > 0)
                    {
                        e3.Code = PublicFuction.CNullToInt(message.Split('|')[0]);
                        e3.Summary = message.Split('|')[1];

                    }
                }
            }
            catch (Exception ex)
            {
                e3.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                e3.Code = -999;
                msg = string.Format("退租流程申请TaskID={0} DoCustomBusiness异常[{1}]", TaskID, e3.Summary);
                AddLog(msg);//日志
            }
            // Unlike RentReturnDeposit's hooks, only negative codes count as errors. "0|note" and
            // "100|ok" both return an empty string, "-3|text" returns "text", and a caught
            // exception's -999 returns its message.
            return e3.Code < 0 ? e3.Summary : String.Empty;
        }

        /// <summary>
        /// 检查数据交换
        /// </summary>
        /// <param name="mainConn"></param>
        /// <param name="subConn"></param>
        /// <returns></returns>
        private ReturnCode CheckDataToSubServer(string mainConn, string subConn)
        {
            // Refreshes a task on the partition by deleting its rows from both tables there and
            // copying them again from the main server. Code 100 is set once the delete has run;
            // the ReturnCodes of the two copies are not examined, so a failed copy shows only in
            // the log.
            ReturnCode e3 = new ReturnCode();
            SqlConnection subSqlConn = new SqlConnection(subConn);//子服务器
            string sql;
            try
            {
                //清除以前的数据
                sql = " DELETE FROM BPM_上房_出租管理 WHERE TaskID=" + taskID;
                // Both DELETE statements go to the partition connection as one batch.
                sql += " DELETE FROM BPM_上房_出租管理子表 WHERE TaskID=" + taskID;
                DataSource.Execute(subSqlConn, sql, null);
                
                string msg = string.Format("退租调整流程TaskID={0} mainConn={1}", taskID, HidePassword(mainConn));
                string msg2 = string.Format("退租调整流程TaskID={0} SubConn={1}", taskID, HidePassword(subConn));
                AddLog(msg);
                AddLog(msg2);

                //数据交换：退租单
                AddDataToSubServer("BPM_上房_出租管理", mainConn, subConn);

                AddDataToSubServer("BPM_上房_出租管理子表", mainConn, subConn);

                e3.Code = 100;

            }
            catch (Exception ex)
            {
                e3.Code = -100;
                e3.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                string msg = string.Format("退租调整流程TaskID={0} 异常[{1}]", taskID, e3.Summary);
                AddLog(msg);
            }

            return e3;
        }

        /// <summary>
        /// 表数据交换
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="mainConn"></param>
        /// <param name="subConn"></param>
        /// <returns></returns>
        private ReturnCode AddDataToSubServer(string tableName, string mainConn, string subConn)
        {
            // Copies this task's rows of one table from the main server into the same-named table
            // on the partition inside a single transaction. It returns 100 after commit and -100
            // on any exception, with the summary logged. When the main server has no rows, nothing
            // is written and Code keeps ReturnCode's default.
            ReturnCode e3 = new ReturnCode();
            SqlTransaction sqlTransaction = null;
            SqlConnection subSqlConn = new SqlConnection(subConn);//子服务器

            try
            {
                //从主服务器读取数据
                
                string sql = "SELECT * FROM " + tableName + " WHERE TaskID = " + taskID;
                DataTable dt = GetDataFromMain(sql, mainConn);

                if (dt != null && dt.Rows.Count > 0)
                {
                    //获取字段
                    Hashtable ht = GetColumnName(subConn, tableName);
                 
                    if (subSqlConn.State == ConnectionState.Closed)
                    {
                        subSqlConn.Open();
                    }

                    using(sqlTransaction = subSqlConn.BeginTransaction())
                    {
                        // KeepIdentity only affects an identity column that is mapped, and ID is
                        // excluded by GetColumnName. When ht is null, no mappings are added and
                        // SqlBulkCopy matches columns by position.
                        using(SqlBulkCopy bulkCopy = new SqlBulkCopy(subSqlConn, SqlBulkCopyOptions.KeepIdentity, sqlTransaction))
                        {
                            if (ht != null)
                            {
                                foreach (string field in ht.Keys)
                                {
                                    bulkCopy.ColumnMappings.Add(field, ht[field].ToString());

                                }
                            }
                            bulkCopy.BatchSize = 3000;
                            // BulkCopyTimeout is in seconds, so 6000 allows 100 minutes; rows are
                            // sent in batches of 3000, all inside the one transaction.
                            bulkCopy.BulkCopyTimeout = 6000;
                            bulkCopy.DestinationTableName = tableName;
                            bulkCopy.WriteToServer(dt);
                        }

                        // Commit is reached only after WriteToServer has returned without
                        // throwing.
                        sqlTransaction.Commit();
                    }
                    
                    


                    e3.Code = 100;

                    string msg = string.Format("退租调整流程TaskID={0} 主服务器表{1}同步完成", taskID, tableName);
                    AddLog(msg);
                }
                else
                {
                    string msg = string.Format("退租调整流程TaskID={0} 主服务器表[{1}]无数据", taskID, tableName);
                    AddLog(msg);
                }

            }
            catch (Exception ex)
            {
                // After a commit or a completed rollback, the transaction's Connection is null, so
                // Rollback is attempted only on a transaction still open.
                if (null != sqlTransaction && null != sqlTransaction.Connection)
                {
                    sqlTransaction.Rollback();
                }
                e3.Code = -100;
                e3.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                string msg = string.Format("退租调整流程TaskID={0} 异常[{1}]", taskID, e3.Summary);
                AddLog(msg);
            }
            finally
            {
                // Closes and disposes the partition connection only if it is still open; the
                // connection GetColumnName creates is a separate object.
                if (subSqlConn != null && subSqlConn.State == ConnectionState.Open)
                {
                    subSqlConn.Close();
                    subSqlConn.Dispose();
                }
            }

            return e3;
        }
        #endregion

        public override bool BeforeRecedeBack(int fromStepID, int[] toStepIDs)
        {
            // Retrieval is refused for every task by throwing unconditionally, with a message
            // pointing users to the scheduling function instead.
            throw new NSBPMException("该流程不能取回，请使用调度功能！");
        }

        public override bool BeforeAbort(bool fromBPM)
        {
            // Abort is blocked the same way, with a message sending users to deletion to void a
            // task.
            throw new NSBPMException("该流程不能撤销，要作废流程请使用删除功能！");
        }

        /// <summary>
        /// 获取分区数据库【从SYSTEM返回的结果】
        /// </summary>
        /// <param name="mainConnString"></param>
        public DBAccess GetDBAccess(string mainConnString)
        {
            // Performs the same lookup as GetBllServer but returns a DBAccess whose fields keep
            // their defaults when no row matches. ConnStr stays encrypted; DoCustomBusiness
            // decrypts it before use. Query errors, and long.Parse failing on ParamValueID, are
            // not caught here.
            string sql = string.Concat(@"select * from System_ParamValue where ParamTypeID = 90100585 and ParamValueID = (
	                            SELECT TOP 1 DBID FROM dbo.BPM_上房_出租管理 WHERE TaskID = ", this.taskID,
                                @"
                            )");
            DataTable dtDBAccess = new DataTable();
            DBAccess dbAccess = new DBAccess();
            SqlConnection mainSqlConn = new SqlConnection(mainConnString);//主服务器
            DataSource.Query(mainSqlConn, sql, null, dtDBAccess);

            //未跨库时，无此分区数据库的配置
            if (dtDBAccess.Rows.Count > 0)
            {
                dbAccess.DBAccessID = long.Parse(dtDBAccess.Rows[0]["ParamValueID"].ToString());
                dbAccess.DBAccessName = dtDBAccess.Rows[0]["ParamValueName"].ToString();
                dbAccess.ConnStr = dtDBAccess.Rows[0]["ParamValue"].ToString();
            }
            return dbAccess;
        }


        /// <summary>
        /// 检查房源是否正在退租流程中
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        public bool IsInRentBPM(string ids)
        {
            bool r = false;
            ParameterList pars = new ParameterList();
            List<string> names = new List<string>();
            if (!string.IsNullOrEmpty(ids))
            {
                // Each comma-separated id becomes its own parameter. For "'A1', 'B2',," trimming
                // spaces and single quotes gives @HouseID0 = A1 and @HouseID1 = B2, and the empty
                // pieces are skipped.
                foreach (string id in ids.Split(','))
                {
                    string value = id.Trim().Trim('\'');
                    if (value.Length == 0)
                    {
                        continue;
                    }
                    string name = "@HouseID" + names.Count;
                    pars.addParameter(name, System.Data.SqlDbType.VarChar, 50, value);
                    names.Add(name);
                }
            }
            // A null, empty or all-blank list returns false without querying.
            if (names.Count == 0)
            {
                return r;
            }
            // Returns true if any detail row for one of the houses belongs to a header whose
            // IsSubmitCheck is not 2. A header with IsSubmitCheck NULL is not matched, because
            // NULL <> 2 is not true in SQL.
            string sql = @"SELECT 1
                            FROM BPM_上房_出租管理 a
                            inner join  BPM_上房_出租管理子表 b on a.TaskID=b.TaskID
                            where  b.HouseID IN(" + string.Join(",", names.ToArray()) + ") and a.IsSubmitCheck<>2";
            DataTable dt = new DataTable();
            DataSource.Query(sql, pars, dt);

            if (dt != null && dt.Rows.Count > 0)
            {
                r = true;
            }

            return r;
        }

    }
}
