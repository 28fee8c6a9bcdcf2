/*
 * Handles a property-transfer workflow whose custom business step runs the stored procedure
 * Wygl_TranstrateProcess_BPM_CustomBusiness, either on a per-task partition database or on the
 * default connection. On the submit call (empty StepID, taskID not -1), DoCustomBusiness
 * bulk-copies the task's rows of BPM_上房_出租管理 and its child table from the main server to the
 * partition that the page selected. It then saves that partition's ID as DBID on the default
 * connection and runs the procedure there. Later steps find the partition again from the saved
 * DBID through GetBllServer or GetDBAccess. Progress and errors go to System_OperationLog, with
 * passwords cleared from logged connection strings. Recede and abort are always refused, and
 * IsInRentBPM reports whether the given houses already belong to a rental task.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using COSystemLib;
using Ado = COSystemLib.Ado;
using System.Data;
using System.Data.SqlClient;
using COSystemLib.Base;
using System.Xml;
using COSystemLib.BPMWorkFlow;

namespace PrideNex.Process
{
    public class TranstrateProcess: CustomBPMHandler
    {
     
        public TranstrateProcess()
        {
            // Each constructor assigns the same process name after the base constructor has run.
            this.processName = "房产转让流程";
        }

        public TranstrateProcess(int taskid):base(taskid)
        {
            this.processName = "房产转让流程";
        }


        public TranstrateProcess(int taskid, string processName)
            : base(taskid, processName)
        {
            this.processName = "房产转让流程";
        }

        /// <summary>
        /// 通过sql从主服务器获取表数据
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="mainConn">主服务器连接串</param>
        /// <returns></returns>
        private DataTable GetDataFromMain(string sql, string mainConn)
        {
            // Runs the query over a new connection built from the given string and returns
            // whatever rows DataSource.Query fills, which may be none.
            DataTable tmpDt = new DataTable();
            SqlConnection conn = new SqlConnection(mainConn);
            DataSource.Query(conn, sql, null, tmpDt);
            return tmpDt;
        }

        /// <summary>
        /// 获取指定表的列名
        /// </summary>
        /// <param name="connStr"></param>
        /// <param name="tableName"></param>
        /// <returns></returns>
        private Hashtable GetColumnName(string connStr, string tableName)
        {
            // Any failure, such as a bad connection string, returns null instead of throwing;
            // AddDataToSubServer then adds no column mappings.
            try
            {
                Hashtable hashs = new Hashtable();
                DataTable tmpDt = new DataTable();
                SqlConnection conn = new SqlConnection(connStr);
                // Lists the column names of the named table in the destination database through
                // syscolumns and object_id.
                string sql = "select name from syscolumns where id=object_id(@TableName)";
                ParameterList pl = new ParameterList();
                pl.addParameter("@TableName", System.Data.SqlDbType.NVarChar, 256, tableName);
                COSystemLib.DataSource.Query(conn, sql, pl, tmpDt);
                if (tmpDt != null)
                {
                    for (int i = 0; i < tmpDt.Rows.Count; i++)
                    {
                        string name = tmpDt.Rows[i]["name"].ToString();
                        // Any column named ID, in any letter case, is left out, so the bulk copy
                        // never maps it; every other column maps to a column of the same name.
                        if (!name.ToUpper().Equals("ID"))
                        {
                            hashs.Add(name, name);
                        }
                    }
                }
                return hashs;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 保存信息到数据库
        /// </summary>
        /// <param name="msg"></param>
        private void AddLog(string msg)
        {
            // Same log insert as in the travel handler: current user, server time, empty IP and
            // TypeID 0.
            string sql = @"INSERT INTO dbo.System_OperationLog( UserID ,Summary ,OperatorDate ,IP ,TypeID )
                            VALUES (@UserID,@Summary,GETDATE(),'',0)";
            ParameterList pl = new ParameterList();
            pl.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, Ado.SystemUsers.UserID);
            pl.addParameter("@Summary", System.Data.SqlDbType.VarChar, 500, msg);
            DataSource.Execute(sql, pl);
        }

        /// <summary>
        /// 去掉连接串中的密码，用于写日志
        /// </summary>
        /// <param name="connStr"></param>
        /// <returns></returns>
        private static string HideConnPassword(string connStr)
        {
            // Clears the Password value so the connection string can be logged. Any string the
            // builder cannot parse gives an empty string, so logging never fails here.
            try
            {
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connStr);
                builder.Password = string.Empty;
                return builder.ConnectionString;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Finds the partition that was saved for this task and returns an open-able connection to
        /// it. If no row is found or an error occurs, it returns null with connString left empty,
        /// and the error is logged.
        /// </summary>
        private SqlConnection GetBllServer(string mainConnString,out string connString)
        {
            SqlConnection conn = null;
            connString = string.Empty;
            // Picks the parameter row whose ParamValueID equals the DBID saved on the task's main
            // row; taskID is concatenated into the SQL as a number.
            string sql = @"select * from System_ParamValue where ParamTypeID = 90100585 and ParamValueID = (
	                            SELECT TOP 1 DBID FROM dbo.BPM_上房_出租管理 WHERE TaskID = " + taskID + @"
                            )";
            DataTable tmpDt = new DataTable();
            try
            {
                SqlConnection conn1 = new SqlConnection(mainConnString);
                DataSource.Query(conn1, sql, null, tmpDt);
                if(tmpDt != null && tmpDt.Rows.Count > 0)
                {
                    // The stored ParamValue is encrypted, so it is decrypted before it is used as
                    // a connection string.
                    connString = PublicFuction.Decrypt(PublicFuction.CNullToStr(tmpDt.Rows[0]["ParamValue"]));
                    conn = new SqlConnection(connString);
                }
            }
            catch(Exception ex)
            {
                string msg = string.Format("房产转让调整流程TaskID={0}" + ex.Message + " " + ex.StackTrace, taskID);
                AddLog(msg);
            }
            return conn;
        }
   
        /// <summary>
        /// 自定义业务处理(正常业务的一些特殊业务处理) BPM 审批反馈状态
        /// </summary>
        /// <param name="TaskID">实例ID</param> 
        /// <param name="StepID">步骤ID</param>
        /// <param name="Method">过程表单method</param>
        /// <param name="IsFinished">是否已经完成1</param>
        /// <param name="doc">过程表单记录XML文档</param>
        /// <param name="isSaved">是否保存</param>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, System.Xml.XmlDocument doc, string isSaved)
        {
            // Logs entry with the raw TaskID, StepID and IsFinished arguments so each call can be
            // traced.
            string msg = string.Format("房产转让调整流程TaskID={0} DoCustomBusiness开始 StepID={1} IsFinished={2}", TaskID, StepID, IsFinished);
            AddLog(msg);
            DataTable oDataTable = new DataTable();
            ReturnCode pReturnCode = new ReturnCode();
            try
            {
                // 执行存储过程
                string updateSql = string.Empty;
                SqlConnection subConn = null;
                DBAccessPageUrl pageUrl = new DBAccessPageUrl();
                DBAccess dbAccess = pageUrl.GetDBAccess();
                ParameterList pParameterList = new ParameterList();
                pParameterList.addParameter("@TaskID", System.Data.SqlDbType.VarChar, 50, taskID);
                pParameterList.addParameter("@StepID", System.Data.SqlDbType.VarChar, 50, StepID);
                pParameterList.addParameter("@IsSaved", System.Data.SqlDbType.VarChar, 50, isSaved);
                pParameterList.addParameter("@IsFinished", System.Data.SqlDbType.VarChar, 50, IsFinished);
                // The user ID comes from the session, with 1 used when the session has no UserID
                // entry.
                pParameterList.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");
                string ProcName = "Wygl_TranstrateProcess_BPM_CustomBusiness";                
                string subConnStr = string.Empty;
                // For later steps with no page-selected partition, and only when the UsingDBAccess
                // app setting is "1", the partition is looked up from the saved DBID. GetDBAccess
                // always returns an object, so dbAccess is then non-null even if no row matched.
                if (StepID != "" && dbAccess == null)
                {
                    if (System.Configuration.ConfigurationSettings.AppSettings["UsingDBAccess"] == "1")
                    {
                        dbAccess = GetDBAccess(pageUrl.GetMainServer());
                    }
                }
                if (dbAccess != null)
                {
                    string mainConnString = pageUrl.GetMainServer();                    
                    // An empty StepID with a real task marks the submit call. Its target is the
                    // page-selected partition, whose ConnStr is decrypted here; later steps use
                    // GetBllServer, which can return null.
                    if (StepID == "" && taskID != -1)
                    {
                        subConnStr = PublicFuction.Decrypt(dbAccess.ConnStr);
                        subConn = new SqlConnection(subConnStr);
                    }
                    else
                    {
                        subConn = GetBllServer(mainConnString,out subConnStr);
                    }
                    if (StepID == "" && taskID != -1)
                    {
                        // @DBID is passed to the procedure only on the submit call.
                        pParameterList.addParameter("@DBID", System.Data.SqlDbType.Int, 0, dbAccess.DBAccessID);
                        //同步数据
                        msg = string.Format("房产转让调整流程TaskID={0} mainConn={1}", taskID, HideConnPassword(mainConnString));
                        string msg2 = string.Format("房产转让调整流程TaskID={0} SubConn={1}", taskID, HideConnPassword(subConnStr));
                        AddLog(msg);
                        AddLog(msg2);
                        // The parent table is copied before the child table. A negative code from
                        // either copy is thrown and then reported through the catch as code -999.
                        ReturnCode syncCode = AddDataToSubServer("BPM_上房_出租管理", mainConnString, subConnStr);
                        if (syncCode.Code < 0) throw new Exception(syncCode.Summary);
                        syncCode = AddDataToSubServer("BPM_上房_出租管理子表", mainConnString, subConnStr);
                        if (syncCode.Code < 0) throw new Exception(syncCode.Summary);

                        //保存分区ID
                        updateSql = "UPDATE BPM_上房_出租管理 SET IsSubmitCheck = 1,DBID = " + dbAccess.DBAccessID + " WHERE TaskID = " + taskID;
                        string msg1 = string.Format("更新分区编号sql={0} TaskID={1}", updateSql, taskID);
                        AddLog(msg1);
                        DataSource.Execute(updateSql, null);
                    }
                    // For an intermediate step (IsFinished "0"), IsSubmitCheck is set to 1 again;
                    // the finishing call only logs.
                    if(StepID != "" && IsFinished == "0")
                    {
                        updateSql = "UPDATE BPM_上房_出租管理 SET IsSubmitCheck = 1 WHERE TaskID = "+ taskID;
                        DataSource.Execute(updateSql, null);
                    }
                    if (StepID != "" && IsFinished == "1")
                    {
                        msg = string.Format("房产转让调整流程TaskID={0} 流程结束", taskID);
                        AddLog(msg);
                    }
                    // The procedure runs on the partition connection with a timeout of 1800.
                    pReturnCode = DataSource.RunProc(subConn, ProcName, pParameterList, oDataTable, 1800);
                }
                else
                {
                    msg = string.Format("房产转让调整流程TaskID={0} dbAccess=null", taskID);
                    AddLog(msg);
                    // Without a partition, the same procedure runs on the default connection.
                    pReturnCode = DataSource.RunProc(ProcName, pParameterList, oDataTable);
                }
                // If the first cell of the first row has the form "code|summary", it overrides
                // RunProc's result; "-1|message" gives Code -1 and Summary "message". A cell with
                // no pipe, or with the pipe at position 0, leaves the RunProc result unchanged.
                if (oDataTable != null && oDataTable.Rows.Count > 0)
                {
                    string retStr = oDataTable.Rows[0][0].ToString();
                    if (retStr.IndexOf("|") > 0)
                    {
                        pReturnCode.Code = PublicFuction.CNullToInt(retStr.Split('|')[0]);
                        pReturnCode.Summary = retStr.Split('|')[1];
                    }

                }
            }
            catch (Exception ex)
            {

                // Any exception sets Code to -999 so that the return below reports the message.
                pReturnCode.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
                pReturnCode.Code = -999;
                msg = string.Format("房产转让流程申请TaskID={0} DoCustomBusiness异常[{1}]", TaskID, pReturnCode.Summary);
                AddLog(msg);
            }
            // The workflow gets the summary text only for a negative code; an empty string means
            // success.
            return pReturnCode.Code < 0 ? pReturnCode.Summary : string.Empty;
        }

        private ReturnCode CheckDataToSubServer(string mainConn,string subConn)
        {
            // Deletes the task's rows from both partition tables, then copies them again from the
            // main server, and returns code 100 on success or -100 with the message on failure.
            ReturnCode retCode = new ReturnCode();
            SqlConnection subSqlConn = new SqlConnection(subConn);
            try
            {
                string sql = " DELETE FROM BPM_上房_出租管理 WHERE TaskID=" + taskID;
                sql += " DELETE FROM BPM_上房_出租管理子表 WHERE TaskID=" + taskID;
                DataSource.Execute(subSqlConn,sql, null);

                string msg = string.Format("房产转让调整流程TaskID={0} mainConn={1}", taskID, HideConnPassword(mainConn));
                string msg2 = string.Format("房产转让调整流程TaskID={0} SubConn={1}", taskID, HideConnPassword(subConn));
                AddLog(msg);
                AddLog(msg2);
                ReturnCode syncCode = AddDataToSubServer("BPM_上房_出租管理", mainConn, subConn);
                if (syncCode.Code < 0) throw new Exception(syncCode.Summary);
                syncCode = AddDataToSubServer("BPM_上房_出租管理子表", mainConn, subConn);
                if (syncCode.Code < 0) throw new Exception(syncCode.Summary);
                retCode.Code = 100;
            }
            catch (Exception ex)
            {
                retCode.Code = -100;
                retCode.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);

                string msg = string.Format("房产转让调整流程TaskID={0} 异常[{1}]", taskID, retCode.Summary);
                AddLog(msg);
            }
            return retCode;
        }

        /// <summary>
        /// 添加数据到分区服务器
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="subConn"></param>
        private ReturnCode AddDataToSubServer(string tableName, string mainConn, string subConn)
        {
            // Copies all of the task's rows of one table from the main server into the same table
            // on the partition, inside a single transaction. If the main server has no rows, only
            // a log entry is written and Code keeps its initial value; callers treat only negative
            // codes as failure.
            ReturnCode retCode = new ReturnCode();
            SqlTransaction trans = null;
            SqlConnection sqlConn = new SqlConnection(subConn);
            try
            {
                // tableName is concatenated into the SQL and used as the bulk copy destination, so
                // it must be one of the table names this class passes in.
                string sql = "SELECT * FROM " + tableName + " WHERE TaskID = " + taskID;
                DataTable dt = GetDataFromMain(sql, mainConn);
                if (dt != null && dt.Rows.Count > 0)
                {
                    Hashtable hashs = GetColumnName(subConn, tableName);
                    // The connection was just created, so it is normally closed and is opened here
                    // before the transaction starts.
                    if (sqlConn.State == ConnectionState.Closed)
                    {
                        sqlConn.Open();
                    }
                    using (trans = sqlConn.BeginTransaction())
                    {
                        // KeepIdentity writes the source identity values instead of letting the
                        // partition generate new ones.
                        using (SqlBulkCopy bulkCopy = new SqlBulkCopy(sqlConn, SqlBulkCopyOptions.KeepIdentity, trans))
                        {
                            if (hashs != null)
                            {
                                foreach (string s in hashs.Keys)
                                {
                                    // Columns are mapped by name with identical source and
                                    // destination names; when hashs is null, no mappings are added
                                    // and SqlBulkCopy falls back to its default column-order
                                    // mapping.
                                    bulkCopy.ColumnMappings.Add(s, hashs[s].ToString());
                                }
                            }
                            // Rows are sent in batches of 3000, with a bulk copy timeout of 6000
                            // seconds.
                            bulkCopy.BatchSize = 3000;
                            bulkCopy.BulkCopyTimeout = 6000;
                            bulkCopy.DestinationTableName = tableName;
                            bulkCopy.WriteToServer(dt);
                        }
                        trans.Commit();
                    }
                    retCode.Code = 100;
                    string msg = string.Format("房产转让调整流程TaskID={0} 主服务器表{1}同步完成",  taskID, tableName);
                    AddLog(msg);
                }
                else
                {
                    string msg = string.Format("房产转让调整流程TaskID={0} 主服务器表[{1}]无数据", taskID, tableName);
                    AddLog(msg);
                }
            }
            catch (Exception ex)
            {
                // SqlTransaction.Connection is null once the transaction has committed or rolled
                // back, so this check avoids rolling back a completed transaction.
                if (null != trans && trans.Connection != null)
                {
                    trans.Rollback();
                }
                retCode.Code = -100;
                retCode.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
                string msg = string.Format("房产转让调整流程TaskID={0} 异常[{1}]",  taskID, retCode.Summary);
                AddLog(msg);
            }
            finally
            {
                //close sql and store 
                if (sqlConn != null && sqlConn.State == ConnectionState.Open)
                {
                    // The connection is closed and disposed only when it is still open; the
                    // finally block runs on both success and failure.
                    sqlConn.Close();
                    sqlConn.Dispose();
                }
            }
            return retCode;
        }      

        /// <summary>
        /// 取回前的校验：该流程不允许取回
        /// </summary>
        /// <param name="fromStepID"></param>
        /// <param name="toStepIDs"></param>
        /// <returns></returns>
        public override bool BeforeRecedeBack(int fromStepID, int[] toStepIDs)
        {
            // Always throws, so this process can never be receded; the message directs users to
            // the dispatch function.
            throw new NSBPMException("该流程不能取回，请使用调度功能！");
        }

        //BPM撤销前的校验：该流程不允许撤销
        public override bool BeforeAbort(bool fromBPM)
        {
             // Always throws, so this process cannot be aborted; the message directs users to
             // delete the process instead.
             throw new NSBPMException("该流程不能撤销，要作废流程请使用删除功能！");
        }

        /// <summary>
        /// 获取所属分区连接
        /// </summary>
        /// <param name="mainConnString">主服务器连接字符串</param>
        /// <returns></returns>
        public DBAccess GetDBAccess(string mainConnString)
        {
            // Uses the same lookup as GetBllServer but returns the raw parameter row, with ConnStr
            // still encrypted. When no row matches, an empty DBAccess is returned instead of null.
            string sql = @"select * from System_ParamValue where ParamTypeID = 90100585 and ParamValueID = (
	                            SELECT TOP 1 DBID FROM dbo.BPM_上房_出租管理 WHERE TaskID = " + taskID + @"
                            )";
            DataTable tmpDt = new DataTable();
            DBAccess dbAccess = new DBAccess();
            SqlConnection conn1 = new SqlConnection(mainConnString);
            DataSource.Query(conn1, sql, null, tmpDt);
            if (tmpDt.Rows.Count > 0)
            {
                // Int64.Parse throws if ParamValueID is not numeric; this method does not catch
                // that.
                dbAccess.DBAccessID = Int64.Parse(tmpDt.Rows[0]["ParamValueID"].ToString());
                dbAccess.DBAccessName = tmpDt.Rows[0]["ParamValueName"].ToString();
                dbAccess.ConnStr = tmpDt.Rows[0]["ParamValue"].ToString();
            }

            return dbAccess;
        }

        /// <summary>
        /// 判断用户房屋是否已经发起出租流程
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        public bool IsInRentBPM(string ids)
        {
            // Splits ids on commas and trims spaces and single quotes from each one, skipping
            // empty entries, and binds each remaining value as its own parameter. For example,
            // "'A1', B2,," gives @HouseID0 = A1 and @HouseID1 = B2.
            bool isExist = false;
            ParameterList pl = new ParameterList();
            List<string> paramNames = new List<string>();
            foreach (string id in (ids ?? string.Empty).Split(','))
            {
                string value = id.Trim().Trim('\'');
                if (value.Length == 0) continue;
                string paramName = "@HouseID" + paramNames.Count;
                pl.addParameter(paramName, System.Data.SqlDbType.VarChar, 50, value);
                paramNames.Add(paramName);
            }
            // Any child row for one of the houses whose parent task has IsSubmitCheck other than 2
            // counts as existing.
            string sql = @"SELECT 1
                            FROM BPM_上房_出租管理 a
                            inner join  BPM_上房_出租管理子表 b on a.TaskID=b.TaskID
                            where  b.HouseID IN(" + string.Join(",", paramNames.ToArray()) + ") and a.IsSubmitCheck<>2";
            DataTable tmpDt = new DataTable();
            DataSource.Query(sql, pl, tmpDt);

            // A single matching row is enough for the method to return true.
            if (tmpDt != null && tmpDt.Rows.Count > 0)
            {
                isExist = true;
            }
            return isExist;
        }
    }
}
