/*
 * Runs the vacant-room discount workflow against two databases: a main server that holds the
 * workflow form tables, and a business server chosen for each task. At the start step the business
 * server comes from the current DBAccess. The task's header and detail rows are bulk-copied from
 * main to that server, and the header is marked IsSubmitCheck = 1 with its DBID. Later steps find
 * the business server again through System_ParamValue, keyed by the header's DBID. Each call then
 * runs the stored procedure Wygl_RoomDiscountProcess_BPM_CustomBusiness and turns its
 * "code|message" result into the text returned to the workflow, where empty means go on. Progress
 * and errors go to System_OperationLog through AddLog, and retrieving or aborting the workflow is
 * refused.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using System.Xml;

using COSystemLib;
using COSystemLib.Base;
using COSystemLib.Ado;
using COSystemLib.BPMWorkFlow;
using WyglClass.StoreHouse;

namespace PrideNex.Process
{
    /// <summary>
    /// 空置房减免流程处理方法
    /// </summary>
    public class RoomDiscountProcess : CustomBPMHandler
    {
        public RoomDiscountProcess()
            : base()
        {
            base.processName = "空置房减免流程";
        }

        public RoomDiscountProcess(int taskid)
            : base(taskid)
        {
            base.processName = "空置房减免流程";
        }

        /// <summary>
        /// The processName argument is overwritten with the fixed name after the base call.
        /// </summary>
        public RoomDiscountProcess(int taskid, string processName)
            : base(taskid, processName)
        {
            base.processName = "空置房减免流程";
        }

        #region 数据对接处理
        /// <summary>
        /// 获取网站的主服务器数据
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        private DataTable GetDataFromMain(string sql, string mainConn) {
            DataTable dt = new DataTable();
            SqlConnection conn = new SqlConnection(mainConn);
            DataSource.Query(conn, sql, null, dt);
            return dt;
        }

        /// <summary>
        /// 获取表字段名
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        private Hashtable GetColumnName(string connStr,string tableName)
        {
            try
            {
                Hashtable hash = new Hashtable();
                DataTable dt = new DataTable();
                SqlConnection conn = new SqlConnection(connStr);
                // The name goes into a quoted literal for object_id. An unknown name gives no rows
                // and an empty map, so the copy adds zero mappings, just as with null.
                string sql = "select name from syscolumns where id=object_id(N'" + tableName + "')";
                DataSource.Query(conn, sql, null, dt);

                if (dt != null)
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        string colName = dt.Rows[i]["name"].ToString();
                        if (!colName.ToUpper().Equals("ID"))
                        {
                            hash.Add(colName, colName);
                        }
                    }
                }
                return hash;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 添加日志
        /// </summary>
        /// <param name="msg"></param>
        private void AddLog(string msg)
        {
            string sql = @"INSERT INTO dbo.System_OperationLog( UserID ,Summary ,OperatorDate ,IP ,TypeID )
                            VALUES (@UserID,@Summary,GETDATE(),'',0)";
            ParameterList parms = new ParameterList();
            parms.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, COSystemLib.Ado.SystemUsers.UserID);
            parms.addParameter("@Summary", System.Data.SqlDbType.VarChar, 500, msg);
            DataSource.Execute(sql, parms);
        }

        /// <summary>
        /// 获取业务服务器连接串
        /// </summary>
        /// <param name="mainConnString"></param>
        /// <param name="connString"></param>
        /// <returns></returns>
        private SqlConnection GetBllServer(string mainConnString, out string connString)
        {
            SqlConnection conn = null;
            connString = string.Empty;
            string commandText = @"select * from System_ParamValue where ParamTypeID = 90100585 and ParamValueID = (
	                            SELECT TOP 1 DBID FROM BPM_NORVIVIA_空置房减免 WHERE TaskID = " + taskID + @"
                            )";
            DataTable dt = new DataTable();
            try
            {
                SqlConnection mainConn = new SqlConnection(mainConnString);
                DataSource.Query(mainConn,commandText,null, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    connString = PublicFuction.Decrypt(PublicFuction.CNullToStr(dt.Rows[0]["ParamValue"]));
                    conn = new SqlConnection(connString);
                }
            }
            catch (Exception ex)
            {
                string log = string.Format("空置房调整流程TaskID={0}" + ex.Message + " " + ex.StackTrace, taskID);
                AddLog(log);
            }
            return conn;
        }
        #endregion

        /// <summary>
        /// 到达节点执行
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
            // Each call is logged on entry with its step and finished flag, before any database
            // work that could fail.
            string log = string.Format("空置房调整流程TaskID={0} DoCustomBusiness开始 StepID={1} IsFinished={2}",TaskID,StepID,IsFinished);
            AddLog(log);
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            
            try
            {
                string sql = string.Empty;
                //获取数据服务器
                SqlConnection conn = null;
                // GetDBAccess on DBAccessPageUrl may return null. The parameters below are built
                // before the branch, so the business-server path and the default-connection path
                // pass the same values.
                DBAccessPageUrl dbAccessUrl = new DBAccessPageUrl();
                DBAccess dbAccess = dbAccessUrl.GetDBAccess(); 
                ParameterList param = new ParameterList();
                param.addParameter("@TaskID", System.Data.SqlDbType.VarChar, 50, taskID);
                param.addParameter("@StepID", System.Data.SqlDbType.VarChar, 50, StepID);
                param.addParameter("@IsSaved", System.Data.SqlDbType.VarChar, 50, isSaved);
                param.addParameter("@IsFinished", System.Data.SqlDbType.VarChar, 50, IsFinished);
                // The user id comes from the web session, or 1 when the session holds none.
                // HttpContext.Current must exist; otherwise the resulting exception ends in the
                // -999 branch below.
                param.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");
                string procName = "Wygl_RoomDiscountProcess_BPM_CustomBusiness";
                string subConn = string.Empty;

                // For non-start steps without a DBAccess, the record is rebuilt from
                // System_ParamValue only when the UsingDBAccess app setting is "1". GetDBAccess
                // always returns an object, so from then on dbAccess is not null even when no row
                // matched.
                if (StepID != ""  && dbAccess == null)
                {
                    if (System.Configuration.ConfigurationSettings.AppSettings["UsingDBAccess"] == "1")
                    {
                        dbAccess = this.GetDBAccess(dbAccessUrl.GetMainServer());
                    }
                }

                if (dbAccess != null)
                {
                    string mainConn = dbAccessUrl.GetMainServer();

                    //开始节点处理
                    if (StepID == "" && taskID != -1)
                    {
                        subConn = PublicFuction.Decrypt(dbAccess.ConnStr);
                        conn = new SqlConnection(subConn);
                    }
                    else
                    {
                        conn = GetBllServer(mainConn,out subConn);
                    }
                    
                    if (StepID == "" && taskID != -1)
                    {
                        // @DBID is added only at start, so only that call passes it to the
                        // procedure.
                        param.addParameter("@DBID", SqlDbType.Int, 0, dbAccess.DBAccessID);

                        //在尚未分区情况下，流程启动传入对应的数据服务器连接串
                        //同步数据到相应的服务器，对方把同步数据当做启动数据
                        //添加流程实例未提交区分服务器数据
                        string log1 = string.Format("空置房调整流程TaskID={0} mainConn={1}", taskID, string.IsNullOrEmpty(mainConn) ? "" : "******");
                        string log2 = string.Format("空置房调整流程TaskID={0} SubConn={1}", taskID, string.IsNullOrEmpty(subConn) ? "" : "******");
                        AddLog(log1);
                        AddLog(log2);

                        // The header is copied before the detail rows. A -100 from either copy
                        // throws, and the outer catch turns that into code -999 with the copy's
                        // message. A table with no rows for this task is only logged, and the
                        // start goes on.
                        rc = AddDataToSubServer("BPM_NORVIVIA_空置房减免", mainConn, subConn);
                        if (rc.Code == -100) throw new NSBPMException(rc.Summary);
                        rc = AddDataToSubServer("BPM_NORVIVIA_空置房减免子表", mainConn, subConn);
                        if (rc.Code == -100) throw new NSBPMException(rc.Summary);

                        // Marks the header as submitted for checking and records which business
                        // server holds its data; GetBllServer and GetDBAccess later read this
                        // DBID. The values are concatenated into the SQL.
                        sql = "UPDATE BPM_NORVIVIA_空置房减免 SET IsSubmitCheck = 1,DBID = " + dbAccess.DBAccessID + " WHERE TaskID = " + taskID;
                        string log3 = string.Format("更新分区编号sql={0} TaskID={1}", sql, taskID);
                        AddLog(log3);
                        DataSource.Execute(sql, null);
                    }
                    // Intermediate steps set IsSubmitCheck back to 1, and IsInRentBPM treats any
                    // value other than 2 as a pending request. The last step only writes a log
                    // entry.
                    if (StepID != "" && IsFinished == "0")
                    {
                        sql = "UPDATE BPM_NORVIVIA_空置房减免 SET IsSubmitCheck = 1 WHERE TaskID = " + taskID;
                        DataSource.Execute(sql, null);
                    }
                    if (StepID != "" && IsFinished == "1")
                    {
                        string log3 = string.Format("空置房调整流程TaskID={0} 流程结束", taskID);
                        AddLog(log3);
                    }

                    // The procedure runs on the business connection with an 1800 argument that the
                    // default-connection call does not pass. conn is null when GetBllServer found
                    // no server.
                    rc = DataSource.RunProc(conn, procName, param, dt,1800);
                }
                else
                {
                    // Without any DBAccess, no data is copied and the procedure runs on the
                    // default DataSource connection.
                    string log1 = string.Format("空置房调整流程TaskID={0} dbAccess=null", taskID);
                    AddLog(log1);
                    //试用情况下判断语句与正式启动情况判断语句分开执行
                    rc = DataSource.RunProc(procName, param, dt);
                }

                if (dt != null && dt.Rows.Count > 0)
                {
                    // The procedure's first cell may hold "code|message", so "-1|text" gives Code
                    // -1 and Summary "text". A cell with no pipe, or with a pipe as its first
                    // character, leaves rc as RunProc returned it, and pieces after the second are
                    // ignored.
                    string rcDt = dt.Rows[0][0].ToString();
                    if (rcDt.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(rcDt.Split('|')[0]);
                        rc.Summary = rcDt.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in the steps above becomes code -999, so the workflow gets the
                // message through the return value instead of an exception.
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
                string log1 = string.Format("空置房流程申请TaskID={0} DoCustomBusiness异常[{1}]", TaskID, rc.Summary);
                AddLog(log1);
            }
            
            // A negative code returns its summary as the workflow's error text; zero or a positive
            // code returns empty, which lets the step proceed.
            return rc.Code < 0 ? rc.Summary : string.Empty;
        }

        /// <summary>
        /// 添加表中数据到从服务器
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="mainConn"></param>
        /// <param name="subConn"></param>
        /// <returns></returns>
        private ReturnCode AddDataToSubServer(string tableName, string mainConn, string subConn)
        {
            ReturnCode rc = new ReturnCode();
            SqlTransaction trans=null;
            SqlConnection conn = new SqlConnection(subConn);
            try
            {
                string sql = "SELECT * FROM "+tableName+" WHERE TaskID = "+taskID;
                DataTable dt = GetDataFromMain(sql, mainConn);
                if (dt != null && dt.Rows.Count > 0)
                {
                    Hashtable hash = GetColumnName(subConn,tableName);
                    
                    if(conn.State==System.Data.ConnectionState.Closed)
                    {
                        conn.Open();
                    }

                    using (trans = conn.BeginTransaction())
                    {
                        using (SqlBulkCopy sqlBC = new SqlBulkCopy(conn, SqlBulkCopyOptions.KeepIdentity, trans))
                        {
                            // When the map is null or empty, no mappings are added and SqlBulkCopy
                            // matches columns by ordinal position.
                            if (hash != null)
                            {
                                foreach (string hashkey in hash.Keys)
                                {
                                    sqlBC.ColumnMappings.Add(hashkey, hash[hashkey].ToString());
                                }
                            }

                            sqlBC.BatchSize = 3000;
                            // BulkCopyTimeout is measured in seconds.
                            sqlBC.BulkCopyTimeout = 6000;
                            sqlBC.DestinationTableName = tableName;
                            sqlBC.WriteToServer(dt);
                        }

                        // The commit runs only after WriteToServer returns; an exception before it
                        // leads to the rollback below.
                        trans.Commit();
                    }

                    rc.Code = 100;
                    string msg = string.Format("空置房调整流程TaskID={0} 主服务器表{1}同步完成", taskID, tableName);
                    AddLog(msg);
                }
                else {
                    string msg = string.Format("空置房调整流程TaskID={0} 主服务器表[{1}]无数据", taskID, tableName);
                    AddLog(msg);
                }
            }
            catch(Exception ex)
            {
                // trans is still null when the failure happened before BeginTransaction, for
                // example while reading from the main server, so there is nothing to roll back.
                if(trans!=null && trans.Connection!=null)
                {
                    trans.Rollback();
                }

                rc.Code = -100;
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                string msg = string.Format("空置房调整流程TaskID={0} 异常[{1}]", taskID, rc.Summary);
                AddLog(msg);
            }
            finally
            {
                if (conn != null && conn.State == ConnectionState.Open)
                {
                    conn.Close();
                    conn.Dispose();
                }
            }

            return rc;
        }



        /// <summary>
        /// 节点回退时执行
        /// </summary>
        /// <param name="fromStepID"></param>
        /// <param name="toStepIDs"></param>
        /// <returns></returns>
        public override bool BeforeRecedeBack(int fromStepID, int[] toStepIDs)
        {
            // Always throws, so retrieving this workflow is refused; the message points the user
            // to the dispatch function.
            throw new NSBPMException("该流程不能取回，请使用调度功能！");
        }

        /// <summary>
        /// 流程撤销之前执行
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override bool BeforeAbort(bool fromBPM)
        {
            // Always throws, so the workflow cannot be aborted; the message tells the user to
            // delete it instead.
            throw new NSBPMException("该流程不能撤销，要作废流程请使用删除功能！");
        }

        /// <summary>
        /// Rebuilds a DBAccess from the System_ParamValue row that matches the header's DBID on the
        /// main server. ConnStr stays encrypted, and callers decrypt it. With no row the returned
        /// object has default fields but is never null; a non-numeric ParamValueID makes long.Parse
        /// throw.
        /// </summary>
        public DBAccess GetDBAccess(string mainConnString)
        {
            string commandText = @"select * from System_ParamValue where ParamTypeID = 90100585 and ParamValueID = (
	                            SELECT TOP 1 DBID FROM dbo.BPM_NORVIVIA_空置房减免 WHERE TaskID = " + taskID + @"
                            )";

            DataTable dt = new DataTable();
            DBAccess dbAccess = new DBAccess();
            SqlConnection mainConn = new SqlConnection(mainConnString);
            DataSource.Query(mainConn,commandText,null, dt);
            if (dt.Rows.Count > 0)
            {
                dbAccess.DBAccessID = long.Parse(dt.Rows[0]["ParamValueID"].ToString());
                dbAccess.DBAccessName = dt.Rows[0]["ParamValueName"].ToString();
                dbAccess.ConnStr = dt.Rows[0]["ParamValue"].ToString();
            }
            return dbAccess;
        }

        /// <summary>
        /// 判斷房間是否在租賃中不允許減免
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        public bool IsInRentBPM(string ids)
        {
            bool res = false;
            string sql = @"SELECT 1
                            FROM BPM_NORVIVIA_空置房减免 a
                            inner join  BPM_NORVIVIA_空置房减免子表 b on a.TaskID=b.TaskID
                            where  b.HouseID IN(SELECT F1 FROM f_splitstr(@IDs,',')) and a.IsSubmitCheck<>2";
            ParameterList param = new ParameterList();
            param.addParameter("@IDs", System.Data.SqlDbType.VarChar, 0, PublicFuction.CNullToStr(ids));
            DataTable dt = new DataTable();
            DataSource.Query(sql,param, dt);
            if (dt != null && dt.Rows.Count > 0)
            {
                res = true;
            }
            return res;
        }
    }
}
