/*
 * Runs a rental workflow whose business rows live on a main database and are copied to a
 * sub-server database chosen from a parameter table. On the first submission (empty StepID),
 * DoCustomBusiness bulk-copies the task's header and detail rows from the main server to the
 * sub-server. It then records the sub-server's id on the task row and runs the business procedure
 * on the sub-server. On later steps it finds that sub-server again through the id stored on the
 * task row. Each stage is written to the operation log with connection strings reduced to server
 * names, and step-back and abort are refused outright.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using COSystemLib.BPMWorkFlow;
using Base = COSystemLib.Base;
using Ado = COSystemLib.Ado;
using COSystemLib;
using COSystemLib.Base;
using System.Data;
using System.Xml;
using System.Data.SqlClient;

namespace PrideNex.Process
{
    /// <summary>
    /// 调整出租
    /// </summary>
    public class RentProcess: CustomBPMHandler
    {

        /// <summary>
        /// 流程名字基类
        /// </summary>
        public RentProcess()
        {
            this.processName = "出租流程";
        }
        public RentProcess(Int32 taskid)
            : base(taskid)
        {
            this.processName = "出租流程";
        }
        /// <summary>
        /// As in the other handler, the body overwrites processName, so the argument passed to the
        /// base constructor does not survive.
        /// </summary>
        public RentProcess(Int32 taskid, String processName)
            : base(taskid, processName)
        {
            this.processName = "出租流程";
        }


        /// <summary>
        /// 获取基础表数据 主服务器
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="mainConn"></param>
        /// <returns></returns>
        DataTable GetDataFromMain(string sql, string mainConn)
        {
            // DataSource.Query is given a new connection built from mainConn, so this read goes to
            // the main server rather than the default data source.
            DataTable dt = new DataTable();
            SqlConnection conn = new SqlConnection(mainConn);
            DataSource.Query(conn, sql, null, dt);

            return dt;
        }
        /// <summary>
        /// Reads the column names of tableName from syscolumns on the connection's database. It
        /// returns them as a map from each name to itself, which AddDataToSubServer uses as
        /// bulk-copy column mappings. A column named ID, in any letter case, is left out, so its
        /// value is never mapped. Any failure returns null, and the bulk copy then maps columns by
        /// position.
        /// </summary>
        Hashtable GetColumnName(string connStr, string tableName)
        {
            try
            {
                Hashtable pairs = new Hashtable();
                DataTable dt = new DataTable();
                SqlConnection conn = new SqlConnection(connStr);
                string select = "select name from syscolumns where id=object_id(N'" + tableName + "')";

                DataSource.Query(conn, select, null, dt);
                if (dt != null)
                {
                    for (Int32 i = 0; i < dt.Rows.Count; i++)
                    {
                        string name = dt.Rows[i]["name"].ToString();
                        if (!name.ToUpper().Equals("ID"))
                        {
                            pairs.Add(name, name);
                        }
                    }
                }
                return pairs;
            }
            catch(Exception)
            {
                return null;
            }
        }

        void AddLog(string msg)
        {
            // Writes one row to System_OperationLog on the default data source. The row is stamped
            // with the current SystemUsers user, the database's current time, an empty IP and type
            // 0. Every log message in this class goes through here.
            string sql = @"INSERT INTO dbo.System_OperationLog( UserID ,Summary ,OperatorDate ,IP ,TypeID )
                            VALUES (@UserID,@Summary,GETDATE(),'',0)";
            ParameterList pList = new ParameterList();
            pList.addParameter("@UserID", SqlDbType.BigInt, 0, Ado.SystemUsers.UserID);
            pList.addParameter("@Summary", SqlDbType.VarChar, 500, msg);
            DataSource.Execute(sql, pList);
        }

        /// <summary>
        /// 只取连接中的服务器名，用于日志
        /// </summary>
        /// <param name="connString"></param>
        /// <returns></returns>
        string GetServerName(string connString)
        {
            try
            {
                // Only the Data Source part of the connection string is returned for logging. Null
                // becomes an empty string and so yields an empty server name, and text the builder
                // rejects also returns empty.
                return new SqlConnectionStringBuilder(connString ?? string.Empty).DataSource;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// 用于提交分区编号，获得提交分区的连接
        /// </summary>
        /// <param name="mainConnString">主服务器连接</param>
        /// <param name="connString">提交分区的连接字符串</param>
        /// <returns></returns>
        private SqlConnection GetBllServer(string mainConnString,out string connString)
        {
            SqlConnection conn = null;
            connString = string.Empty;
            // Looks up the parameter row whose ParamValueID equals the DBID stored on this task's
            // header row, querying the main server. TOP 1 picks a single header row for the
            // TaskID.
            string sql = @"select * from System_ParamValue where ParamTypeID = 90100585 and ParamValueID = (
	                            SELECT TOP 1 DBID FROM dbo.BPM_上房_出租管理 WHERE TaskID = " + taskID + @"
                            )";
            DataTable dt = new DataTable();
            try
            {
                SqlConnection mainConn = new SqlConnection(mainConnString);
                DataSource.Query(mainConn, sql, null, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    //二级处理
                    connString = PublicFuction.Decrypt(PublicFuction.CNullToStr(dt.Rows[0]["ParamValue"]));
                    conn = new SqlConnection(connString);
                }
            }
            catch (Exception e)
            {
                // On any failure the error is logged and null is returned with connString left
                // empty.
                string msg = string.Format("出租调整流程TaskID={0}" + e.Message+" "+e.StackTrace, taskID);
                AddLog(msg);
            }
            return conn;
        }
        /// <summary>
        /// 表单自定义扩展方法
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
            // The log text uses the TaskID argument, while every SQL parameter and statement below
            // uses the inherited taskID field.
            string printStrings = string.Format("出租调整流程TaskID={0} DoCustomBusiness开始 StepID={1} IsFinished={2}", TaskID, StepID,IsFinished);
            AddLog(printStrings);

            DataTable dt = new DataTable();
            Base.ReturnCode rc = new Base.ReturnCode();
            try
            {
                string connString = string.Empty;
                SqlConnection bllConn = null;
                DBAccessPageUrl dbAccess1 = new DBAccessPageUrl();

                // The page-level helper may return no access record. The steps below either
                // rebuild one or fall back to the default data source.
                DBAccess dbAccess = dbAccess1.GetDBAccess();
                Base.ParameterList paramList = new Base.ParameterList();

                paramList.addParameter("@TaskID", SqlDbType.VarChar, 50, taskID);
                paramList.addParameter("@StepID", SqlDbType.VarChar, 50, StepID);
                paramList.addParameter("@IsSaved", SqlDbType.VarChar, 50, isSaved);
                paramList.addParameter("@IsFinished", SqlDbType.VarChar, 50, IsFinished);
                //将数据插入到业务表中，或者进行一些数据统计
                paramList.addParameter("@UserID", SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");
                string procName = "Wygl_RentProcess_BPM_CustomBusiness";

                String strUpdate = String.Empty;

                //如果第一步是是在subWeb里面的，如果subWeb是空，回到mainweb
                if (StepID != "" && dbAccess == null)
                {
                    if (System.Configuration.ConfigurationSettings.AppSettings["UsingDBAccess"] == "1")
                    {
                        dbAccess = GetDBAccess(dbAccess1.GetMainServer());
                    }
                }
                
                if (dbAccess != null)
                {
                    String mainConn = dbAccess1.GetMainServer();
                    // An empty StepID with a real task (taskID not -1) is the first submission, so
                    // the sub-server connection is decrypted from the page-level record. Any other
                    // case looks it up again from the DBID already stored on the task row.
                    if (StepID == "" && taskID != -1)
                    {
                        //获取主服务器保存的子服务器连接
                        connString = PublicFuction.Decrypt(dbAccess.ConnStr);
                        bllConn = new SqlConnection(connString);
                    }
                    else
                    {
                        //获取主服务器的子服务器连接
                        bllConn = GetBllServer(mainConn,out connString);
                    }
                    //【重要】【注释：快捷强制审批需要注释掉下面三个键，否则无法强制的完成审批】       
                    if (StepID == "" && taskID != -1)
                    {
                        paramList.addParameter("@DBID", SqlDbType.Int, 0, dbAccess.DBAccessID);
                        string msg1 = string.Format("出租调整流程TaskID={0} mainConn={1}", taskID, GetServerName(mainConn));
                        string msg2 = string.Format("出租调整流程TaskID={0} SubConn={1}", taskID, GetServerName(connString));
                        AddLog(msg1);
                        AddLog(msg2);
                        rc = AddDataToSubServer("BPM_上房_出租管理", mainConn, connString);
                        if (rc.Code == -100) throw new NSBPMException(rc.Summary);
                        rc = AddDataToSubServer("BPM_上房_出租管理子表", mainConn, connString);
                        if (rc.Code == -100) throw new NSBPMException(rc.Summary);
                        // This UPDATE runs on the default DataSource connection, not on bllConn.
                        strUpdate = "UPDATE BPM_上房_出租管理 SET IsSubmitCheck = 1,DBID = " + dbAccess.DBAccessID + " WHERE TaskID = " + taskID;
                        string msg4 = string.Format("更新分区编号sql={0} TaskID={1}", strUpdate, taskID);
                        AddLog(msg4);
                        DataSource.Execute(strUpdate, null);
                    }
                    //第二步强制批复时已经防止数据库连接超时
                    if (StepID != "" && IsFinished == "0")
                    {
                        strUpdate = "UPDATE BPM_上房_出租管理 SET IsSubmitCheck = 1 WHERE TaskID = " + taskID;
                        DataSource.Execute(strUpdate, null);
                    }
                    if (StepID != "" && IsFinished == "1")
                    {
                        string msg = string.Format("出租调整流程TaskID={0} 流程结束", taskID);
                        AddLog(msg);
                    }

                    // The procedure runs on the sub-server connection with a timeout argument of
                    // 1800, after every copy and update above has finished.
                    rc = DataSource.RunProc(bllConn, procName, paramList, dt, 1800);
                }
                else
                {
                    string msg = string.Format("出租调整流程TaskID={0} dbAccess=null", taskID);
                    AddLog(msg);
                    // Without any access record, nothing is copied and the procedure runs on the
                    // default data source.
                    rc = DataSource.RunProc(procName, paramList, dt);
                }
                // Same "code|message" parse as the other handler: "100|OK" sets code 100 and
                // message "OK", and text whose separator is missing or first keeps RunProc's code.
                if (dt != null && dt.Rows.Count > 0)
                {
                    string str = dt.Rows[0][0].ToString();
                    if (str.IndexOf("|") > 0)
                    {
                        rc.Code = Base.PublicFuction.CNullToInt(str.Split('|')[0]);
                        rc.Summary = str.Split('|')[1];
                    }
                }
            }

            catch (Exception e)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                rc.Code = -999;
                printStrings = string.Format("出租流程申请TaskID={0} DoCustomBusiness异常[{1}]", TaskID,rc.Summary);
                AddLog(printStrings);

            }
            // Success here is any code that is not negative, so 0 or a positive value other than
            // 100 also returns an empty string. A failed copy throws at the -100 check, lands in
            // the catch, and comes back as -999 with the copy's message.
            return rc.Code < 0 ? rc.Summary : string.Empty;
        }

        /// <summary>
        /// 检查子服务器表格是否已经存在数据
        /// </summary>
        /// <param name="mainConn"></param>
        /// <param name="subConn"></param>
        /// <returns></returns>
        Base.ReturnCode CheckDataToSubServer(string mainConn, string subConn)
        {
            Base.ReturnCode rc = new Base.ReturnCode();
            SqlConnection workConn = new SqlConnection(subConn);

            try
            {
                // Both DELETE statements run in one batch on the sub-server, outside the copy
                // transactions. A repeated copy therefore does not leave duplicate rows for the
                // task.
                string sql = " DELETE FROM BPM_上房_出租管理 WHERE TaskID=" + taskID;
                sql += " DELETE FROM BPM_上房_出租管理子表 WHERE TaskID=" + taskID;
                DataSource.Execute(workConn, sql, null);

                string msg = string.Format("出租调整流程TaskID={0} mainConn={1}", taskID, GetServerName(mainConn));
                string msg1 = string.Format("出租调整流程TaskID={0} SubConn={1}", taskID, GetServerName(subConn));
                AddLog(msg);
                AddLog(msg1);
                AddDataToSubServer("BPM_上房_出租管理", mainConn, subConn);
                AddDataToSubServer("BPM_上房_出租管理子表", mainConn, subConn);
                // Code 100 is set once both copies have run. Any exception from the delete or
                // logging gives -100 with the replaced message.
                rc.Code = 100;

            }
            catch (Exception e)
            {
                rc.Code = -100;
                rc.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                string msg = string.Format("出租调整流程TaskID={0} 异常[{1}]", taskID,rc.Summary);
                AddLog(msg);
            }

            return rc;
        }

        /// <summary>
        /// 复制冲主服务器拷贝数据到从服务器
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="mainConn"></param>
        /// <param name="subConn"></param>
        Base.ReturnCode AddDataToSubServer(string tableName, string mainConn, string subConn)
        {
            Base.ReturnCode rc = new Base.ReturnCode();
            SqlTransaction tran = null;
            SqlConnection destinationConnection = new SqlConnection(subConn);
            try
            {
                //更新主表，附属表
                string strSql = "SELECT * FROM " + tableName + " WHERE TaskID = " + taskID;
                DataTable sourceTable = GetDataFromMain(strSql, mainConn);
                if (sourceTable != null && sourceTable.Rows.Count>0)
                {
                    // Mappings come from the destination's columns, each paired with itself. Every
                    // destination column other than ID must therefore also exist in the
                    // main-server result for WriteToServer to succeed.
                    Hashtable pairs = GetColumnName(subConn, tableName);

                    if (destinationConnection.State == ConnectionState.Closed)
                    {
                        destinationConnection.Open();
                    }
                    // The bulk copy joins this transaction, so the table's rows reach the
                    // sub-server together at Commit or not at all.
                    using (tran = destinationConnection.BeginTransaction())
                    {
                        using (SqlBulkCopy sqlbulkcopy = new SqlBulkCopy(destinationConnection, SqlBulkCopyOptions.KeepIdentity, tran))
                        {
                            if (pairs != null)
                            {
                                foreach (string key in pairs.Keys)
                                {
                                    sqlbulkcopy.ColumnMappings.Add(key, pairs[key].ToString());
                                }
                            }

                            // Rows go in batches of 3000 with a 6000-second timeout. KeepIdentity
                            // keeps source values for any mapped identity column instead of
                            // letting the sub-server generate them.
                            sqlbulkcopy.BatchSize = 3000;
                            sqlbulkcopy.BulkCopyTimeout = 6000;
                            sqlbulkcopy.DestinationTableName = tableName;
                            sqlbulkcopy.WriteToServer(sourceTable);

                        }
                        tran.Commit();
                    }

                
                    rc.Code = 100;
                    string msg = string.Format("出租调整流程TaskID={0} 主服务器表{1}同步完成", taskID, tableName);
                    AddLog(msg);
                }
                else
                {
                    string msg = string.Format("出租调整流程TaskID={0} 主服务器表[{1}]无数据", taskID, tableName);
                    AddLog(msg);
                }
            }
            catch (Exception e)
            {
                // A transaction's Connection is null once it has been committed, rolled back or
                // disposed, so Rollback is only called on one still open.
                if (null != tran && tran.Connection != null)
                {
                    tran.Rollback();
                }
                rc.Code = -100;
                rc.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                string msg = string.Format("出租调整流程TaskID={0} 异常[{1}]", taskID,rc.Summary);
                AddLog(msg);
            }
            finally
            {
                // The destination connection was opened in this method and is closed here on every
                // path that left it open.
                if (destinationConnection != null && destinationConnection.State == ConnectionState.Open)
                {
                    destinationConnection.Close();
                    destinationConnection.Dispose();
                }
            }

            return rc;
        }

        

        /// <summary>
        /// 【退回】
        /// </summary>
        /// <returns></returns>
        public override Boolean BeforeRecedeBack(Int32 fromStepID, int[] toStepIDs)
        {
            // Throwing refuses every step-back on this process. The message tells the user to use
            // the dispatch function instead.
            throw new NSBPMException("该流程不能取回，请使用调度功能！");
        }


        /// <summary>
        /// 【撤销】
        /// </summary>
        /// <returns></returns>
        public override Boolean BeforeAbort(Boolean fromBPM)
        {
            // Abort is refused the same way. The message points the user to deletion as the way to
            // void a task.
            throw new NSBPMException("该流程不能撤销，要作废流程请使用删除功能！");
        }

        /// <summary>
        /// 获取sys中的数据库信息
        /// </summary>
        /// <returns></returns>
        public DBAccess GetDBAccess(string mainConnString)
        {
            // Same lookup as GetBllServer, run against the given main connection. When no row
            // matches, an empty DBAccess is returned rather than null. ConnStr keeps the stored
            // text as read, and a ParamValueID that is not a whole number makes Int64.Parse throw.
            string sql = @"select * from System_ParamValue where ParamTypeID = 90100585 and ParamValueID = (
	                            SELECT TOP 1 DBID FROM dbo.BPM_上房_出租管理 WHERE TaskID = " + taskID + @"
                            )";
            DataTable dt = new DataTable();
            DBAccess access = new DBAccess();
            SqlConnection mainConn = new SqlConnection(mainConnString);
            DataSource.Query(mainConn, sql, null, dt);

            if (dt.Rows.Count > 0)
            {
                access.DBAccessID = Int64.Parse(dt.Rows[0]["ParamValueID"].ToString());
                access.DBAccessName = dt.Rows[0]["ParamValueName"].ToString();
                access.ConnStr = dt.Rows[0]["ParamValue"].ToString();
            }

            return access;
        }


        /// <summary>
        /// 是否在BPM列表
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        public Boolean IsInRentBPM(string ids)
        {
            //过滤正在修改出租管理记录的情况
            Boolean isin = false;
            // Splits a comma list, drops empty entries, and strips spaces and single quotes from
            // each id. For example, "'A1', 'B2'" gives A1 and B2, which are bound as @HouseID0 and
            // @HouseID1 in the IN list rather than pasted into the SQL.
            string[] idList = (ids ?? string.Empty).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            ParameterList pList = new ParameterList();
            List<string> names = new List<string>();
            for (Int32 i = 0; i < idList.Length; i++)
            {
                string name = "@HouseID" + i;
                names.Add(name);
                pList.addParameter(name, SqlDbType.VarChar, 50, idList[i].Trim(' ', '\''));
            }
            // A match is any detail row for one of the houses whose header's IsSubmitCheck differs
            // from ApprovalStatus.Agree. The method returns true when at least one such row comes
            // back.
            string strSql = @"SELECT 1
                            FROM BPM_上房_出租管理 a
                            inner join  BPM_上房_出租管理子表 b on a.TaskID=b.TaskID
                            where  b.HouseID IN(" + string.Join(",", names) + ") and a.IsSubmitCheck<>" + (Int32)ApprovalStatus.Agree;
            DataTable dt = new DataTable();
            DataSource.Query(strSql, pList, dt);
            if (dt != null && dt.Rows.Count > 0)
            {
                isin = true;
            }
            return isin;
        }

    }

}
