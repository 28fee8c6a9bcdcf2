/*
 * Runs the custom business steps for a fitment (renovation) application approval workflow on top
 * of CustomBPMHandler, with overrides for reject, approve, delete and the per-step business hook.
 * When the UsingDBAccess setting is "1", DoCustomBusiness finds a secondary database for the task
 * and copies the task's Wygl_Tenement_FitmentMaster rows into it with AddDataToSubServer, and it
 * runs the TaskID and check-state updates against both databases. Otherwise it updates only
 * through the default data source and applies company-specific extras. Each public override
 * returns an empty string on success and a message on failure, and progress and errors are written
 * to System_OperationLog through AddLog.
 */
using COSystemLib;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;
using System;
using System.Data;
using System.Xml;
using WyglClass.Tenement;
using System.Configuration;
using System.Web;
using COSystemLib.Ado;
using System.Data.SqlClient;
using System.Collections;

namespace PrideNex.Process
{
    /// <summary>
    ///装修申请审批流程
    /// </summary>
    public class FitmentApply : CustomBPMHandler
    {
        public FitmentApply()
            : base()
        {
            this.processName = "装修申请审批流程";
        }

        // 【重载构造函数】构造函数 参数1：nTaskID
        public FitmentApply(int taskid)
            : base(taskid)
        {
            this.processName = "装修申请审批流程";
        }

        // 【重载构造函数】构造函数 参数1：nTaskID 参数2：流程名称
        public FitmentApply(int taskid, string processName)
            : base(taskid, processName)
        {
            // The processName argument goes to the base constructor, but this line then replaces
            // the field with the same fixed name the other constructors use.
            this.processName = "装修申请审批流程";
        }


        /// <summary>
        /// 自定义驳回业务处理业务
        /// </summary>
        /// <returns></returns>
        public override string Reject(bool fromBPM)
        {
            FitmentInfo TaskOBJ = new FitmentInfo();
            // Sets the fitment record for this task to state 4. A ReturnCode of 100 is treated as
            // success, which the caller sees as an empty string.
            ReturnCode rcode = TaskOBJ.Update(Convert.ToInt32(TaskID), 4);
            if (rcode.Code == 100)
            {
                return "";
            }
            else
            {
                return rcode.Summary;
            }
        }

        /// <summary>
        /// 自定义批准业务处理业务
        /// </summary>
        /// <returns></returns>
        public override string Approved()
        {
            // Approval needs no extra work here, so it always reports success.
            return "";
        }

        /// <summary>
        /// 自定义删除业务处理业务
        /// </summary>
        /// <returns></returns>
        public override string TaskDelete(bool fromBPM)
        {
            FitmentInfo TaskOBJ = new FitmentInfo();
            // Removes the fitment data linked to this task. Like Reject, it maps code 100 to ""
            // and any other code to its Summary.
            ReturnCode rcode = TaskOBJ.FlowDelete(Convert.ToInt32(TaskID), 0);
            if (rcode.Code == 100)
            {
                return "";
            }
            else
            {
                return rcode.Summary;
            }
        }

        /// <summary>
        /// Despite its name, this runs the query against whichever connection string it is given.
        /// AddDataToSubServer also uses it to read back from the secondary server.
        /// </summary>
        private DataTable GetDataFromMain(string sql, string mainConn)
        {
            DataTable dt = new DataTable();
            SqlConnection tConn = new SqlConnection(mainConn);
            COSystemLib.DataSource.Query(tConn, sql, null, dt);
            return dt;
        }

        /// <summary>
        /// 获取列名（ID自增长无需添加），没有返回NULL
        /// </summary>
        /// <param name="connStr"></param>
        /// <param name="tableName"></param>
        /// <returns></returns>
        private Hashtable GetColumnName(string connStr, string tableName)
        {
            try
            {
                //获取当前表的列信息sql语句

                Hashtable tHashtable = new Hashtable();
                DataTable dt = new DataTable();
                System.Data.SqlClient.SqlConnection tConn = new System.Data.SqlClient.SqlConnection(connStr);
                // If the table name does not resolve, object_id yields NULL and the query returns
                // no rows. The result is then an empty table rather than null.
                string sql = @"select name from syscolumns where id=object_id(N'" + tableName + "')";
                COSystemLib.DataSource.Query(tConn, sql, null, dt);
                if (dt != null)
                {
                    for (int j = 0; j < dt.Rows.Count; j++)
                    {
                        string strName = dt.Rows[j]["name"].ToString();
                        // Skips the identity column case-insensitively. For columns ID, TaskID and
                        // HouseID the table becomes {TaskID→TaskID, HouseID→HouseID}.
                        if (!strName.ToUpper().Equals("ID"))
                        {
                            tHashtable.Add(strName, strName);
                        }
                    }
                }
                return tHashtable;
            }
            catch (Exception)
            {
                // On any exception the caller gets null. AddDataToSubServer then adds no explicit
                // mappings, so SqlBulkCopy falls back to mapping columns by ordinal.
                return null;
            }            
        }

        /// <summary>
        /// 增加日志
        /// </summary>
        /// <param name="msg"></param>
        private void AddLog(string msg)
        {
            // Writes one log row for the current SystemUsers.UserID, with a server timestamp, an
            // empty IP and type 0. The summary parameter is declared as VarChar(500).
            string strInfo = @"INSERT INTO dbo.System_OperationLog( UserID ,Summary ,OperatorDate ,IP ,TypeID )
                            VALUES (@UserID,@Summary,GETDATE(),'',0)";
            ParameterList aParamList = new ParameterList();
            aParamList.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            aParamList.addParameter("@Summary", SqlDbType.VarChar, 500, msg);
            COSystemLib.DataSource.Execute(strInfo, aParamList);
        }

        /// <summary>
        /// 添加同步信息
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="mainConn"></param>
        /// <param name="subConn"></param>
        /// <returns></returns>
        private ReturnCode AddDataToSubServer(string tableName, string mainConn, string subConn)
        {
            // Copies every row of tableName for this taskID from the main database into the
            // secondary one. It replaces any rows that were copied earlier, so repeated calls
            // don't duplicate data. Code 100 means the copy committed, and -100 means an exception
            // with the message in Summary.
            ReturnCode rcode = new ReturnCode();
            SqlTransaction tran = null;
            SqlConnection sConn = new SqlConnection(subConn);
            try
            {
                //添加前先删除此TaskID同步过去的数据
                string sql = @"SELECT * FROM " + tableName
                                       + " WHERE TaskID = " + taskID;
                DataTable dtMain = GetDataFromMain(sql, mainConn);
                // When the main server has no rows for the task, nothing on the secondary server
                // is touched. Only a log entry is written, and rcode is returned without its Code
                // being set.
                if (dtMain != null && dtMain.Rows.Count > 0)
                {
                    sql = @"Delete From " + tableName
                                           + " WHERE TaskID = '" + taskID + "'";
                    // Column names come from the destination (secondary) table, so only columns
                    // that exist there, apart from ID, are mapped by name.
                    Hashtable subColumns = GetColumnName(subConn, tableName);

                    if (sConn.State == ConnectionState.Closed)
                    {
                        sConn.Open();
                    }
                    // The delete and the bulk insert share this transaction, so a failed insert
                    // rolls back the delete and leaves the earlier copy in place.
                    tran = sConn.BeginTransaction();
                    new SqlCommand(sql, sConn, tran).ExecuteNonQuery();//删除与插入同在一个事务中，插入失败时回滚
                    // KeepIdentity keeps source identity values for mapped identity columns. ID is
                    // left out of the mappings, so the destination assigns its own ID values.
                    using (SqlBulkCopy sbcopy = new SqlBulkCopy(sConn, SqlBulkCopyOptions.KeepIdentity, tran))
                    {
                        //添加字段映射
                        if (subColumns != null)
                        {
                            foreach (string colMain in subColumns.Keys)
                            {
                                // Each key maps to the identical name, so source and destination
                                // columns are paired by name.
                                sbcopy.ColumnMappings.Add(colMain, subColumns[colMain].ToString());
                            }

                        }
                        //批量的大小，即一次性从内存中写入多少条数据到服务器  
                        sbcopy.BatchSize = 3000;
                        //设置超时时间  
                        sbcopy.BulkCopyTimeout = 6000;
                        // The destination table has the same name as the source table.
                        sbcopy.DestinationTableName = tableName;
                        sbcopy.WriteToServer(dtMain);
                    }
                    tran.Commit();

                    // Success is recorded right after the commit, before the read-back check
                    // below.
                    rcode.Code = 100;

                    sql = @"SELECT * FROM " + tableName
                                       + " WHERE TaskID = " + taskID;
                    // Reads the rows back from the secondary server to confirm the copy landed. A
                    // log entry is written only when at least one row is found.
                    DataTable dtSub = GetDataFromMain(sql, subConn);
                    if (dtSub.Rows.Count > 0)
                    {
                        string strSub = string.Format("装修申请审批流程TaskID={0} 主服务器表{1}同步完成", taskID, tableName);
                        AddLog(strSub);
                    }
                    else
                    {
                        //自动重试
                        rcode = AddDataToSubServer("Wygl_Tenement_FitmentMaster", mainConn, subConn);
                    }
                }
                else
                {
                    string strMain = string.Format("装修申请审批流程TaskID={0} 主服务器表[{1}]无数据", taskID, tableName);
                    AddLog(strMain);
                }
            }
            catch (Exception ex)
            {
                if (null != tran)
                {
                    // A rollback happens only if the transaction had been started. Failures before
                    // BeginTransaction, such as opening the connection, have nothing to undo.
                    tran.Rollback();
                }
                rcode.Code = -100;
                // The exception text passes through PublicFrame.GetReplacedMessage before it is
                // returned and logged.
                rcode.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                string strInfo = string.Format("装修申请审批流程TaskID={0} 异常[{1}]", taskID, rcode.Summary);
                AddLog(strInfo);
            }
            finally
            {
                // The connection is closed and disposed only if it is still open at this point.
                if (sConn != null && sConn.State == ConnectionState.Open)
                {
                    sConn.Close();
                    sConn.Dispose();
                }
            }
            return rcode;
        }

        #region 服务器数据同步

        /// <summary>
        /// 获取从服务器连接串
        /// </summary>
        /// <param name="mainConnString"></param>
        /// <returns></returns>
        public DBAccess GetDBAccess(string mainConnString)
        {
            // Finds the System_ParamValue row whose ParamValueID equals the DBID of one fitment
            // master row for this task, searching only parameters of type 90100585.
            string sqlStr = @"select * from System_ParamValue where ParamTypeID = 90100585 and ParamValueID = (
	                            SELECT TOP 1 DBID FROM dbo.Wygl_Tenement_FitmentMaster WHERE TaskID = " + taskID + @"
                            )";
            System.Data.DataTable dt = new System.Data.DataTable();
            DBAccess dbaccess = new DBAccess();
            SqlConnection con = new SqlConnection(mainConnString);
            DataSource.Query(con, sqlStr, null, dt);
            // With no matching row, the returned DBAccess keeps its default field values. ConnStr
            // is stored as read, and DoCustomBusiness decrypts it before use.
            if (dt.Rows.Count > 0)
            {
                dbaccess.DBAccessID = long.Parse(dt.Rows[0]["ParamValueID"].ToString());
                dbaccess.DBAccessName = dt.Rows[0]["ParamValueName"].ToString();
                dbaccess.ConnStr = dt.Rows[0]["ParamValue"].ToString();
            }
            return dbaccess;
        }

        /// <summary>
        /// 获取与主流程对应的从服务器
        /// </summary>
        /// <param name="mainConnString"></param>
        /// <param name="connString"></param>
        /// <returns></returns>
        private SqlConnection GetBllServer(string mainConnString, out string connString)
        {
            // Uses the same lookup as GetDBAccess but returns a ready SqlConnection and the
            // decrypted connection string. The connection and connString stay null and empty when
            // no row matches or the query throws.
            SqlConnection myConnection = null;
            connString = string.Empty;
            //1. 从配置表获取连接和查询参数
            string strSql = @"select * from System_ParamValue where ParamTypeID = 90100585 and ParamValueID = (
	                            SELECT TOP 1 DBID FROM dbo.Wygl_Tenement_FitmentMaster WHERE TaskID = " + taskID + @"
                            )";
            DataTable dt = new DataTable();
            try
            {
                SqlConnection conAccess2007 = new SqlConnection(mainConnString);
                DataSource.Query(conAccess2007, strSql, null, dt);
                if (null != dt && dt.Rows.Count > 0)
                {
                    // ParamValue holds an encrypted connection string. CNullToStr turns a null
                    // value into a string before decryption.
                    connString = PublicFuction.Decrypt(PublicFuction.CNullToStr(dt.Rows[0]["ParamValue"]));
                    myConnection = new SqlConnection(connString);
                }
            }
            catch (Exception ex)
            {
                // The exception message and stack trace are joined into the format string itself,
                // so only the {0} placeholder is filled with taskID.
                string strMsg = string.Format("装修申请审批流程TaskID={0}" + ex.Message + " " + ex.StackTrace, taskID);
                AddLog(strMsg);
            }
            return myConnection;
        }

        /// <summary>
        /// 再次尝试添加数据
        /// </summary>
        /// <returns></returns>
        private ReturnCode CheckDataToSubServer(string mainConn, string subConn)
        {
            // Deletes this task's fitment master rows on the secondary server and then runs the
            // full copy. Code 100 here shows only that nothing threw at this level, because
            // AddDataToSubServer handles its own exceptions and returns its result separately.
            ReturnCode rcode = new ReturnCode();
            SqlConnection sConn = new SqlConnection(subConn);
            try
            {
                //添加前先删除此TaskID同步过去的数据
                string sql = " DELETE FROM Wygl_Tenement_FitmentMaster WHERE TaskID=" + taskID;
                DataSource.Execute(sConn, sql, null);
                AddDataToSubServer("Wygl_Tenement_FitmentMaster", mainConn, subConn);
                rcode.Code = 100;
            }
            catch (Exception ex)
            {
                rcode.Code = -100;
                rcode.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                string strInfo = string.Format("装修申请审批流程TaskID={0} 异常[{1}]", taskID, rcode.Summary);
                AddLog(strInfo);
            }
            return rcode;
        }
        #endregion

        /// <summary>
        /// 自定义业务处理业务
        /// </summary>
        /// <returns></returns>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            // Logs the call with its step and finish flag before any work is done, so every
            // invocation leaves a trace even if it later fails.
            string strMsg = string.Format("装修申请审批流程TaskID={0} DoCustomBusiness开始 StepID={1} IsFinished={2}", TaskID, StepID, IsFinished);
            AddLog(strMsg);
            DataTable dt = new DataTable();
            ReturnCode rcode = new ReturnCode();
            try
            {
                string logInfo = string.Empty;
                SqlConnection sConn = null;
                DBAccessPageUrl tmpURL = new DBAccessPageUrl();
                // When the page gives no DBAccess during a step (StepID not empty), it is looked
                // up from the main server through the task's DBID, but only while UsingDBAccess is
                // "1".
                DBAccess tmpDBaccess = tmpURL.GetDBAccess();
                string strConn = string.Empty;
                if (StepID != "" && null == tmpDBaccess)
                {
                    if (ConfigurationSettings.AppSettings["UsingDBAccess"] == "1")
                    {
                        tmpDBaccess = GetDBAccess(tmpURL.GetMainServer());
                    }
                }
                if (ConfigurationSettings.AppSettings["UsingDBAccess"] == "1")
                {
                    if (null != tmpDBaccess)
                    {
                        string strMain = tmpURL.GetMainServer(); //主服务器，消息发送人配置数据是存储在主服务器.

                        // An empty StepID with a valid taskID is the case where the process is
                        // opened or saved. The connection string then comes from the page's
                        // DBAccess. In every other case it is resolved from the task's stored DBID
                        // through GetBllServer.
                        if (StepID == "" && taskID != -1)
                        {
                            //打开流程，获取对应的Sql数据字符串连接信息
                            //绑定数据中最新DBAccess
                            strConn = PublicFuction.Decrypt(tmpDBaccess.ConnStr);
                            sConn = new SqlConnection(strConn);
                        }
                        else
                        {
                            sConn = GetBllServer(strMain, out strConn);
                        }
                        if (StepID == "" && taskID != -1)
                        {
                            // On open or save the task's fitment master rows are copied to the
                            // secondary server, and a copy failure (-100) stops processing with
                            // its message.
                            rcode = AddDataToSubServer("Wygl_Tenement_FitmentMaster", strMain, strConn);
                            if (rcode.Code == -100) return rcode.Summary;
                        }
                        //同步到从服务器
                        if (StepID != "" && IsFinished == "0")
                        {
                            //自定义方法业务
                            rcode = AddDataToSubServer("Wygl_Tenement_FitmentMaster", strMain, strConn);
                            if (rcode.Code == -100 && null != sConn) return rcode.Summary;
                        }
                        else if (StepID != "" && IsFinished == "1")
                        {
                            //自定义方法业务
                            rcode = AddDataToSubServer("Wygl_Tenement_FitmentMaster", strMain, strConn);
                            if (rcode.Code == -100 && null != sConn) return rcode.Summary;
                        }

                        //更新子服务器台账表的TaskID
                        XmlNode xnID = doc.SelectSingleNode("XForm/FormData/Wygl_Tenement_FitmentMaster/ID");
                        // Requires a non-empty ID in the form data and a TaskID that is neither
                        // empty nor "-1". This guard stops Convert.ToInt32 from running on empty
                        // text.
                        if (null != xnID && !xnID.InnerText.Equals("") && !TaskID.Equals("") && !TaskID.Equals("-1"))
                        {
                            int nID = Convert.ToInt32(xnID.InnerText);
                            FitmentInfo TaskInfo = new FitmentInfo();
                            // Links the record to the task twice, first with an empty connection
                            // argument and then with the secondary connection string. Only the
                            // second result is checked.
                            rcode = TaskInfo.UpdateTaskID(nID, Convert.ToInt32(TaskID), "");
                            rcode = TaskInfo.UpdateTaskID(nID, Convert.ToInt32(TaskID), strConn);
                            if (rcode.Code != 100)
                            {
                                return rcode.Message;
                            }
                        }

                        XmlNode xnHouseID = doc.SelectSingleNode("XForm/FormData/Wygl_Tenement_FitmentMaster/HouseID");
                        XmlNode xnID2 = doc.SelectSingleNode("XForm/FormData/Wygl_Tenement_FitmentMaster/ProcessState");
                        // This runs only when the form's ProcessState is exactly "1" and a HouseID
                        // is present. The check-state update is again applied twice, and only the
                        // second result is checked.
                        if (null != xnID2 && xnID2.InnerText.Equals("1") && null != xnHouseID && !xnHouseID.InnerText.Equals(""))
                        {
                            int nHouseID = Convert.ToInt32(xnHouseID.InnerText);
                            string strValue = xnID2.InnerText.ToString();
                            FitmentInfo fitmentInfo = new FitmentInfo();
                            rcode = fitmentInfo.UpdateCheckedByFlow(strValue, nHouseID, 1, "");
                            rcode = fitmentInfo.UpdateCheckedByFlow(strValue, nHouseID, 1, strConn);
                            if (rcode.Code != 100)
                            {
                                return rcode.Message;
                            }
                        }
                    }
                    else
                    {
                        // When no DBAccess can be found, the condition is logged and no
                        // synchronisation or updates are attempted. The method still returns
                        // success.
                        string strDBAcsess = string.Format("装修申请审批流程TaskID={0} dbAccess=null", taskID);
                        AddLog(strDBAcsess);
                    }
                }
                else
                {
                    //更新子服务器台账表的TaskID
                    XmlNode xnID = doc.SelectSingleNode("XForm/FormData/Wygl_Tenement_FitmentMaster/ID");
                    if (null != xnID && !xnID.InnerText.Equals("") && !TaskID.Equals("") && !TaskID.Equals("-1"))
                    {
                        int nID = Convert.ToInt32(xnID.InnerText);
                        FitmentInfo TaskInfo = new FitmentInfo();
                        rcode = TaskInfo.UpdateTaskID(nID, Convert.ToInt32(TaskID), "");
                        if (rcode.Code != 100)
                        {
                            return rcode.Message;
                        }
                        if (StepID == "" && taskID != -1)
                        {
                            // On open or save the task's fitment state is set to 6 before any
                            // company-specific fields are written.
                            rcode = TaskInfo.Update(Convert.ToInt32(TaskID), 6);
                            if (SystemCompany.Company.CompanyID == 187)//保存流程时更新扩展字段
                            {
                                // Every node read below except FileID must exist. A missing node
                                // makes its InnerText access throw, and the outer catch returns
                                // that as the message. FileID falls back to "0".
                                XmlNode BuildingName = doc.SelectSingleNode("XForm/FormData/Wygl_Tenement_FitmentMaster/BPMHouseName");
                                XmlNode area = doc.SelectSingleNode("XForm/FormData/Wygl_Tenement_FitmentMaster/area");
                                XmlNode format = doc.SelectSingleNode("XForm/FormData/Wygl_Tenement_FitmentMaster/format");
                                XmlNode builder_account = doc.SelectSingleNode("XForm/FormData/Wygl_Tenement_FitmentMaster/builder_account");
                                XmlNode phonenum1 = doc.SelectSingleNode("XForm/FormData/Wygl_Tenement_FitmentMaster/phonenum1");
                                XmlNode builder_person = doc.SelectSingleNode("XForm/FormData/Wygl_Tenement_FitmentMaster/builder_person");
                                XmlNode phonenum = doc.SelectSingleNode("XForm/FormData/Wygl_Tenement_FitmentMaster/phonenum");
                                XmlNode explain1 = doc.SelectSingleNode("XForm/FormData/Wygl_Tenement_FitmentMaster/explain1");
                                XmlNode explain2 = doc.SelectSingleNode("XForm/FormData/Wygl_Tenement_FitmentMaster/explain2");
                                XmlNode explain3 = doc.SelectSingleNode("XForm/FormData/Wygl_Tenement_FitmentMaster/explain3");
                                XmlNode explain4 = doc.SelectSingleNode("XForm/FormData/Wygl_Tenement_FitmentMaster/explain4");
                                XmlNode explain5 = doc.SelectSingleNode("XForm/FormData/Wygl_Tenement_FitmentMaster/explain5");
                                XmlNode material1 = doc.SelectSingleNode("XForm/FormData/Wygl_Tenement_FitmentMaster/material1");
                                XmlNode material2 = doc.SelectSingleNode("XForm/FormData/Wygl_Tenement_FitmentMaster/material2");
                                XmlNode material3 = doc.SelectSingleNode("XForm/FormData/Wygl_Tenement_FitmentMaster/material3");
                                XmlNode material4 = doc.SelectSingleNode("XForm/FormData/Wygl_Tenement_FitmentMaster/material4");
                                XmlNode material5 = doc.SelectSingleNode("XForm/FormData/Wygl_Tenement_FitmentMaster/material5");
                                XmlNode BeginDate = doc.SelectSingleNode("XForm/FormData/Wygl_Tenement_FitmentMaster/BeginDate");
                                XmlNode EndDate = doc.SelectSingleNode("XForm/FormData/Wygl_Tenement_FitmentMaster/EndDate");
                                XmlNode step1_account = doc.SelectSingleNode("XForm/FormData/Wygl_Tenement_FitmentMaster/step1_account");
                                XmlNode step2_account = doc.SelectSingleNode("XForm/FormData/Wygl_Tenement_FitmentMaster/step2_account");
                                XmlNode step3_account = doc.SelectSingleNode("XForm/FormData/Wygl_Tenement_FitmentMaster/step3_account");
                                XmlNode step4_account = doc.SelectSingleNode("XForm/FormData/Wygl_Tenement_FitmentMaster/step4_account");
                                XmlNode FileID = doc.SelectSingleNode("XForm/FormData/Wygl_Tenement_FitmentMaster/FileID");

                                rcode = TaskInfo.UpdateTable(Convert.ToInt32(TaskID), BuildingName.InnerText, area.InnerText, format.InnerText, builder_account.InnerText, phonenum1.InnerText, builder_person.InnerText, phonenum.InnerText, explain1.InnerText, explain2.InnerText, explain3.InnerText, explain4.InnerText, explain5.InnerText, material1.InnerText, material2.InnerText, material3.InnerText, material4.InnerText, material5.InnerText, BeginDate.InnerText, EndDate.InnerText, step1_account.InnerText, step2_account.InnerText, step3_account.InnerText, step4_account.InnerText, FileID == null ? "0" : FileID.InnerText);
                            }
                            // This checks whichever call ran last: UpdateTable for company 187,
                            // otherwise Update.
                            if (rcode.Code != 100)
                            {
                                return rcode.Message;
                            }
                        }
                    }
                    XmlNode xnHouseID = doc.SelectSingleNode("XForm/FormData/Wygl_Tenement_FitmentMaster/HouseID");
                    XmlNode xnID2 = doc.SelectSingleNode("XForm/FormData/Wygl_Tenement_FitmentMaster/ProcessState");
                    if (null != xnID2 && xnID2.InnerText.Equals("1") && null != xnHouseID && !xnHouseID.InnerText.Equals(""))
                    {
                        int nHouseID = Convert.ToInt32(xnHouseID.InnerText);
                        string strValue = xnID2.InnerText.ToString();
                        FitmentInfo fitmentInfo = new FitmentInfo();
                        // When ProcessState is "1", the task's state is set to 5 and the house
                        // check flag is updated. Only the UpdateCheckedByFlow result is checked
                        // further down.
                        rcode = fitmentInfo.Update(Convert.ToInt32(TaskID), 5);
                        rcode = fitmentInfo.UpdateCheckedByFlow(strValue, nHouseID, 1, "");
                        //装修结束到客户预约带看
                        if (SystemCompany.Company.CompanyID == 240)
                        {
                            // Sets the third character of the room's status string to '1' and
                            // keeps characters 1–2 and the seven characters from position 4. For
                            // example, "ABCDEFGHIJKL" becomes "AB1DEFGHIJ". The house is taken
                            // from the fitment master row for this TaskID.
                            string strsql = @" UPDATE CRM_RoomInfo SET RoomStatus = SUBSTRING(RoomStatus,1,2)+'1'+substring(RoomStatus,4,7) WHERE HouseID = (SELECT HouseID FROM  Wygl_Tenement_FitmentMaster WHERE TaskID=@TaskID )";
                            ParameterList roomParams = new ParameterList();
                            roomParams.addParameter("@TaskID", SqlDbType.VarChar, 50, TaskID);
                            DataSource.Execute(strsql, roomParams);
                            // For company 240 the task's state is then changed to 3 after the room
                            // update. The result of this call is not kept in rcode.
                            fitmentInfo.Update(Convert.ToInt32(TaskID), 3);
                        }
                        if (rcode.Code != 100)
                        {
                            return rcode.Message;
                        }
                    }
                }
                if (null != dt && dt.Rows.Count > 0)
                {
                    string info = dt.Rows[0][0].ToString();
                    // A row value such as "200|text" is split into a numeric code and a summary.
                    // The separator must come after at least one character, because IndexOf has to
                    // be greater than 0.
                    if (info.IndexOf("|") > 0)
                    {
                        rcode.Code = PublicFuction.CNullToInt(info.Split('|')[0]);
                        rcode.Summary = info.Split('|')[1];
                    }
                }
            }
            catch (Exception Error)
            {
                rcode.Summary = new PublicFrame().GetReplacedMessage(Error.Message);
                // Any exception in the business steps is logged with code -999, and its cleaned
                // message is returned as the failure text.
                rcode.Code = -999;
                string strInfo = string.Format("装修申请审批流程TaskID={0} DoCustomBusiness异常[{1}]", TaskID, rcode.Summary);
                AddLog(strInfo);
                return rcode.Summary;
            }
            // Returning an empty string marks the step as successful to the workflow caller.
            return string.Empty;
        }
    }
}
