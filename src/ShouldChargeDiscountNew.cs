/*
 * Workflow callbacks for the Wygl_BPM_ShouldChargeDiscount header table and its
 * Wygl_BPM_ShouldChargeDiscountInfo detail table, both keyed by TaskID. Each public handler logs
 * its call, reads taskid from the JSON payload and locates the task's sub-server with
 * GetBllServer, which goes through the header's DBID. HumanStepEnded copies the header, limited to
 * a fixed column list, and then the detail rows to the sub-server through AddDataToSubServer,
 * stopping at the first failure, and then runs a stored procedure there. The other handlers update
 * IsSubmitCheck or IsCanceled on both databases, and outcomes return through RCode and RMsg with
 * "0000" meaning success.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections;
using System.Web;

using Newtonsoft.Json.Linq;

using COSystemLib;
using COSystemLib.Base;


namespace PrideNex.Process
{
    /// <summary>
    /// 说明：应收款减免流程，各环节回写审批状态，并将数据同步到小区服务器
    /// </summary>
    public class ShouldChargeDiscountNew
    {
        /// <summary>
        /// Fills a new DataTable from sql run on the main database and returns it.
        /// </summary>
        private static DataTable GetDataFromMain(string sql, string mainConn)
        {
            DataTable OrderSet = new DataTable();
            SqlConnection scon = new SqlConnection(mainConn);
            DataSource.Query(scon, sql, null, OrderSet);
            return OrderSet;
        }

        /// <summary>
        /// Returns the destination table's column names except ID in any letter case, each mapped
        /// to itself for SqlBulkCopy. The result is empty when the table is unknown and null on any
        /// exception.
        /// </summary>
        private static Hashtable GetColumnName(string connStr, string tableName)
        {
            try
            {
                Hashtable htb = new Hashtable();
                DataTable dt = new DataTable();
                SqlConnection scon = new SqlConnection(connStr);
                string sqlCmd = "select name from syscolumns where id=object_id(N'" + tableName + "')";
                // For the header only the listed columns are mapped, and only those of them that
                // exist on the sub-server. This list must match the SELECT list in
                // AddDataToSubServer: a name here but not in the SELECT makes WriteToServer fail
                // for a missing source column, while a name in the SELECT but not here is not
                // copied.
                if (tableName == "Wygl_BPM_ShouldChargeDiscount")
                {
                    sqlCmd = "select name from syscolumns where id=object_id(N'" + tableName + "') and name in ('TaskID','Number','Title','Department','DepartmentFullName','DraftPerson','DraftUserID','CreateDate', 'FileID','PrecinctID','PrecinctName','IsCanceled','IsSubmitCheck','OpDate','OpUserId','ModifyReason','TotalBeforeAmount','TotalModifyAmount','TotalAfterAmount','DBID')";
                }
                DataSource.Query(scon, sqlCmd, null, dt);

                if (dt != null)
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        string key = dt.Rows[i]["name"].ToString();
                        if (!key.ToUpper().Equals("ID"))
                        {
                            htb.Add(key, key);
                        }
                    }
                }

                return htb;
            }
            catch (Exception)
            {
                return null;
            }

        }

        /// <summary>
        /// Replaces the sub-server's rows for taskID in tableName with the main database's rows.
        /// Delete and bulk insert share one transaction, so a failure keeps the old rows. Returns
        /// 100 after a commit and -100 with a cleaned message on error; the no-data path only
        /// deletes and leaves Code as constructed.
        /// </summary>
        private static ReturnCode AddDataToSubServer(string tableName, string mainConn,
            string subConn, long taskID)
        {
            ReturnCode rtnCode = new ReturnCode();
            SqlTransaction objTransaction = null;
            SqlConnection scon = new SqlConnection(subConn);

            try
            {
                //先删除小区服务器上的数据，有数据时与插入同在一个事务中，插入失败时回滚
                string sqlDelete = "DELETE FROM " + tableName + " WHERE TaskID=" + taskID;
                string sqlCmd = "SELECT * FROM " + tableName + " WHERE TaskID = " + taskID;
                // Only the header is read with a fixed column list and nolock; the detail table
                // uses SELECT *, so every sub-server detail column except ID must exist on main.
                if (tableName == "Wygl_BPM_ShouldChargeDiscount")
                {
                    sqlCmd = "SELECT TaskID,Number,Title,Department,DepartmentFullName,DraftPerson,DraftUserID,CreateDate,FileID,PrecinctID,PrecinctName,IsCanceled,IsSubmitCheck,OpDate,OpUserId,ModifyReason,TotalBeforeAmount,TotalModifyAmount,TotalAfterAmount,DBID FROM " + tableName + " with(nolock) WHERE TaskID = " + taskID;
                }
                DataTable dt = GetDataFromMain(sqlCmd, mainConn);

                if (dt != null && dt.Rows.Count > 0)
                {
                    // Mappings are built by name from the sub-server's columns; a null result adds
                    // none, and SqlBulkCopy then matches columns by position.
                    Hashtable htb = GetColumnName(subConn, tableName);
                    if (scon.State == ConnectionState.Closed) { scon.Open(); }
                    using (objTransaction = scon.BeginTransaction())
                    {
                        // The delete must be enlisted in objTransaction because the connection now
                        // has a pending transaction, and this makes it roll back together with a
                        // failed bulk insert.
                        new SqlCommand(sqlDelete, scon, objTransaction).ExecuteNonQuery();
                        using (SqlBulkCopy sbc = new SqlBulkCopy(scon, SqlBulkCopyOptions.KeepIdentity, objTransaction))
                        {
                            if (htb != null)
                            {
                                foreach (string key in htb.Keys)
                                {
                                    if (key != "ID")
                                    {
                                        sbc.ColumnMappings.Add(key, htb[key].ToString());
                                    }
                                }
                            }

                            // 3000 rows per batch and a 6000-second limit; every batch is in the
                            // same transaction, so a late failure undoes all of them.
                            sbc.BatchSize = 3000;
                            sbc.BulkCopyTimeout = 6000;
                            sbc.DestinationTableName = tableName;
                            sbc.WriteToServer(dt);
                        }
                        objTransaction.Commit();
                        rtnCode.Code = 100;
                        string msg = string.Format("应收数减免申请TaskID={0} 主服务器表{1}同步完成", taskID, tableName);
                        AddLog(msg);
                    }
                }
                else
                {
                    // With nothing on main, the sub-server rows for the task are removed without a
                    // transaction so both sides agree.
                    COSystemLib.DataSource.Execute(scon, sqlDelete, null);
                    string msg = string.Format("应收数减免申请TaskID={0} 主服务器表[{1}]无数据", taskID, tableName);
                    AddLog(msg);
                }
            }
            catch (Exception exc)
            {
                // Rollback is called only while the transaction is pending. Connection turns null
                // after Commit, or after the rollback performed when the using block disposes an
                // uncommitted transaction.
                if (null != objTransaction && objTransaction.Connection != null)
                {
                    objTransaction.Rollback();
                }
                rtnCode.Code = -100;
                rtnCode.Summary = new PublicFrame().GetReplacedMessage(exc.Message);
                string msg = string.Format("应收数减免申请TaskID={0} 异常[{1}]", taskID, rtnCode.Summary);
                AddLog(msg);
            }
            finally
            {
                // Closes and disposes the connection only when it was left open.
                if (scon != null && scon.State == ConnectionState.Open)
                {
                    scon.Close();
                    scon.Dispose();
                }
            }

            return rtnCode;
        }

        /// <summary>
        /// Writes msg to System_OperationLog with SystemUsers.UserID, GETDATE(), an empty IP and
        /// TypeID 0, through DataSource's default connection.
        /// </summary>
        private static void AddLog(string msg)
        {
            string sql = @"INSERT INTO dbo.System_OperationLog( UserID ,Summary ,OperatorDate ,IP ,TypeID )
                            VALUES (@UserID,@Summary,GETDATE(),'',0)";
            ParameterList para = new ParameterList();
            para.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, COSystemLib.Ado.SystemUsers.UserID);
            para.addParameter("@Summary", System.Data.SqlDbType.VarChar, 0, msg);
            COSystemLib.DataSource.Execute(sql, para);
        }
        //获取对应小区服务器
        private static SqlConnection GetBllServer(string mainConnString, out string connString, long taskIDs)
        {
            // Resolves the sub-server from the header's DBID via the System_ParamValue row of type
            // 90100585, decrypting its ParamValue into connString. Returns an unopened connection,
            // or null with connString empty when nothing matches or the lookup throws. Exceptions
            // are logged and not rethrown.
            SqlConnection scon = null;
            connString = string.Empty;
            string sql = @"select * from System_ParamValue with(nolock) where ParamTypeID = 90100585 and ParamValueID = (
	                            SELECT TOP 1 DBID FROM dbo.Wygl_BPM_ShouldChargeDiscount with(nolock) WHERE TaskID = " + taskIDs + @"
                            )";
            DataTable serverDt = new DataTable();
            try
            {
                SqlConnection cn = new SqlConnection(mainConnString);
                COSystemLib.DataSource.Query(cn, sql, null, serverDt);
                if (serverDt != null && serverDt.Rows.Count > 0)
                {
                    connString = PublicFuction.Decrypt(PublicFuction.CNullToStr(serverDt.Rows[0]["ParamValue"]));
                    scon = new SqlConnection(connString);
                }
            }
            catch (Exception ex)
            {
                string msg = string.Format("应收款减免流程TaskID={0}" + ex.Message + " " + ex.StackTrace, taskIDs);
                AddLog(msg);
            }

            return scon;
        }

        #region 工作流执行
        /// <summary>
        /// 下一步环节被完成时触发该事件，注意：流程最后一个人类环节被完成时也会触发该事件。
        /// </summary>
        public static void HumanStepEnded(string DataJson, ref string RCode, ref string RMsg)
        {
            // The payload is logged before parsing, so even one that JObject.Parse rejects is
            // recorded.
            string sourceData = @"调用方法：{0},请求参数{1}";
            sourceData = string.Format(sourceData, "HumanStepEnded", DataJson);
            AddLog(sourceData);
            JObject json = JObject.Parse(DataJson);
            long taskID = PublicFuction.CNullToInt64(PublicFuction.CNullToStr(json["taskid"]));
            DBAccessPageUrl dburl = new DBAccessPageUrl();
            string connString = string.Empty;
            string mainConnString = dburl.GetMainServer();            
            // If target is null, connString is empty and every failure check below is skipped,
            // because each one requires target != null.
            SqlConnection target = GetBllServer(mainConnString, out connString, taskID);

            //插入数据到小区服务器
            ReturnCode rtnMain = AddDataToSubServer("Wygl_BPM_ShouldChargeDiscount", mainConnString, connString, taskID);
            // When a sub-server was found, a header failure returns before the detail table is
            // touched. RMsg then carries the raw summary without the handler-name prefix used on
            // success.
            if (target != null && rtnMain.Code == -100)
            {
                RCode = rtnMain.Code.ToString();
                RMsg = rtnMain.Summary;
                return;
            }
            // Detail rows are replaced only after the header copy committed or found nothing to
            // copy.
            ReturnCode rtnInfo = AddDataToSubServer("Wygl_BPM_ShouldChargeDiscountInfo", mainConnString, connString, taskID);
            if (target != null && rtnInfo.Code == -100)
            {
                RCode = rtnInfo.Code.ToString();
                RMsg = rtnInfo.Summary;
                return;
            }


            //在小区服务器上执行自定义业务存储过程
            DataTable tmpDatatable = new DataTable();
            // TaskID travels in a VarChar(50) parameter, StepID is empty, and IsSaved and
            // IsFinished are both "0". UserID comes from the session, or "1" when the session has
            // no UserID, so this needs HttpContext.Current and its Session to exist.
            ParameterList parameterList = new ParameterList();
            parameterList.addParameter("@TaskID", SqlDbType.VarChar, 50, taskID);
            parameterList.addParameter("@StepID", SqlDbType.VarChar, 50, "");
            parameterList.addParameter("@IsSaved", SqlDbType.VarChar, 50, "0");
            parameterList.addParameter("@IsFinished", SqlDbType.VarChar, 50, "0");
            //归档当前用户UserId
            parameterList.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
            string proceName = "Wygl_ShouldChargeDiscount_BPM_CustomBusiness";
            // Runs on target, the sub-server, after both copies; a negative code is reported as
            // failure, again only when target is not null.
            ReturnCode rtn1 = DataSource.RunProc(target, proceName, parameterList, tmpDatatable);
            if (target != null && rtn1.Code < 0)
            {
                RCode = rtn1.Code.ToString();
                RMsg = rtn1.Summary;
                return;
            }

            RCode = "0000";
            RMsg = "调用HumanStepEnded处理成功！";
        }

        /// <summary>
        /// 当用户流程同一活动完成之后，触发强制人类活动环节被创建时触发该事件
        /// </summary>
        public static void HumanStepCreated(string DataJson, ref string RCode, ref string RMsg)
        {
            // Sets IsSubmitCheck = 3 through the default connection, then the same statement on
            // the sub-server. No rows are copied, so on the sub-server it changes only a header
            // that an earlier HumanStepEnded copied.
            string sourceData = @"调用方法：{0},请求参数{1}";
            sourceData = string.Format(sourceData, "HumanStepCreated", DataJson);
            AddLog(sourceData);
            JObject json = JObject.Parse(DataJson);
            long taskID = PublicFuction.CNullToInt64(PublicFuction.CNullToStr(json["taskid"]));
            DBAccessPageUrl dburl = new DBAccessPageUrl();
            string connString = string.Empty;
            string mainConnString = dburl.GetMainServer();
            SqlConnection target = GetBllServer(mainConnString, out connString, taskID);

            string sql = string.Empty;
            sql = @"UPDATE Wygl_BPM_ShouldChargeDiscount SET IsSubmitCheck = 3 WHERE TaskID = " + taskID;
            COSystemLib.DataSource.Execute(sql, null);
            COSystemLib.DataSource.Execute(target, sql, null);

            RCode = "0000";
            RMsg = "调用HumanStepCreated处理成功！";
        }

        /// <summary>
        /// 当某用户流程所有环节人员审批同意通过后，触发此事件。
        /// </summary>
        public static void TaskApproved(string DataJson, ref string RCode, ref string RMsg)
        {
            // IsSubmitCheck = 2 on both databases. The Execute results are not checked, so RCode
            // is "0000" whenever no exception escapes.
            string sourceData = @"调用方法：{0},请求参数{1}";
            sourceData = string.Format(sourceData, "TaskApproved", DataJson);
            AddLog(sourceData);
            JObject json = JObject.Parse(DataJson);
            long taskID = PublicFuction.CNullToInt64(PublicFuction.CNullToStr(json["taskid"]));
            DBAccessPageUrl dburl = new DBAccessPageUrl();
            string connString = string.Empty;
            string mainConnString = dburl.GetMainServer();
            SqlConnection target = GetBllServer(mainConnString, out connString, taskID);
            string sql = string.Empty;
            sql = @"UPDATE Wygl_BPM_ShouldChargeDiscount SET IsSubmitCheck = 2 WHERE TaskID = " + taskID;
            COSystemLib.DataSource.Execute(sql, null);
            COSystemLib.DataSource.Execute(target, sql, null);

            RCode = "0000";
            RMsg = "调用TaskApproved处理成功！";
        }

        /// <summary>
        /// 当某用户流程被退回之后
        /// </summary>
        public static void TaskRejected(string DataJson, ref string RCode, ref string RMsg)
        {
            // IsSubmitCheck = 4, the same value TaskAborted writes.
            string sourceData = @"调用方法：{0},请求参数{1}";
            sourceData = string.Format(sourceData, "TaskRejected", DataJson);
            AddLog(sourceData);
            JObject json = JObject.Parse(DataJson);
            long taskID = PublicFuction.CNullToInt64(PublicFuction.CNullToStr(json["taskid"]));
            DBAccessPageUrl dburl = new DBAccessPageUrl();
            string connString = string.Empty;
            string mainConnString = dburl.GetMainServer();
            SqlConnection target = GetBllServer(mainConnString, out connString, taskID);

            string sql = string.Empty;
            sql = @"UPDATE Wygl_BPM_ShouldChargeDiscount SET IsSubmitCheck = 4 WHERE TaskID = " + taskID;
            COSystemLib.DataSource.Execute(sql, null);
            COSystemLib.DataSource.Execute(target, sql, null);

            RCode = "0000";
            RMsg = "调用TaskRejected处理成功！";
        }

        /// <summary>
        /// 当某用户流程被中止(终止)之后触发该事件
        /// </summary>
        public static void TaskAborted(string DataJson, ref string RCode, ref string RMsg)
        {
            // Writes IsSubmitCheck = 4 on both databases, exactly as TaskRejected does.
            string sourceData = @"调用方法：{0},请求参数{1}";
            sourceData = string.Format(sourceData, "TaskAborted", DataJson);
            AddLog(sourceData);
            JObject json = JObject.Parse(DataJson);
            long taskID = PublicFuction.CNullToInt64(PublicFuction.CNullToStr(json["taskid"]));
            DBAccessPageUrl dburl = new DBAccessPageUrl();
            string connString = string.Empty;
            string mainConnString = dburl.GetMainServer();            
            SqlConnection target = GetBllServer(mainConnString, out connString, taskID);

            //update4 Wygl_BPM_ShouldChargeDiscount
            string sql = string.Empty;
            sql = @"UPDATE Wygl_BPM_ShouldChargeDiscount SET IsSubmitCheck = 4 WHERE TaskID = " + taskID;
            COSystemLib.DataSource.Execute(sql, null);
            COSystemLib.DataSource.Execute(target, sql, null);

            RCode = "0000";
            RMsg = "调用TaskAborted处理成功！";
        }

        /// <summary>
        /// 当某用户流程被删除之后触发该事件，标记单据作废
        /// </summary>
        public static void TaskDeleted(string DataJson, ref string RCode, ref string RMsg)
        {
            // Unlike the other handlers, this sets IsCanceled = 1 and leaves IsSubmitCheck as it
            // was, on both databases; the rows stay in place.
            string sourceData = @"调用方法：{0},请求参数{1}";
            sourceData = string.Format(sourceData, "TaskDeleted", DataJson);
            AddLog(sourceData);
            JObject json = JObject.Parse(DataJson);
            long taskID = PublicFuction.CNullToInt64(PublicFuction.CNullToStr(json["taskid"]));
            DBAccessPageUrl dburl = new DBAccessPageUrl();
            string connString = string.Empty;
            string mainConnString = dburl.GetMainServer();
            SqlConnection target = GetBllServer(mainConnString, out connString, taskID);

            //update Wygl_BPM_ShouldChargeDiscount
            string sql = string.Empty;
            sql = @"UPDATE Wygl_BPM_ShouldChargeDiscount SET IsCanceled = 1 WHERE TaskID = " + taskID;
            COSystemLib.DataSource.Execute(sql, null);
            COSystemLib.DataSource.Execute(target, sql, null);


            RCode = "0000";
            RMsg = "调用TaskDeleted处理成功！";
        }
        #endregion
    }
}
