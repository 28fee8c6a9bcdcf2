/*
 * Applies the message-group status flow to BPM_集团级短信审批流程 approvals. DoCustomBusiness resolves the
 * form's DBAccessID to a decrypted connection string through GetDB, then stamps FlowTaskID with
 * status 1 when the flow starts or sets status 2 when it ends. For DBAccessID "1", the status 2
 * update goes through COSystemLib.DataSource instead. Reject reads the recorded DBAccessID from
 * the BPM database given by GetBPMConnStr and sets status 3 by FlowTaskID. In this variant,
 * GetDBAccessIDFromBPM also returns the DBAccessID it finds in Summary.
 */
using System;
using System.Data;
using System.Xml;
using COSystemLib.Base;

namespace PrideNex.Process
{
	/// <summary>
	/// 集团级短信发送
	/// </summary>
	public class MessageSendByJT:COSystemLib.BPMWorkFlow.CustomBPMHandler
	{
		COSystemLib.Log.ILogger dbLog = new COSystemLib.Log.DBLogger();
		public MessageSendByJT()
		{
			processName="";
		}

		public MessageSendByJT(Int32 taskid)
			:base(taskid)
		{
			this.processName="";
		}

		public MessageSendByJT(Int32 taskid,string processName)
			:base(taskid,processName)
		{
			// The given name goes to the base constructor, after which this.processName is set to
			// an empty string.
			this.processName="";
		}
        
		//用户自定义业务处理过程
		public override string DoCustomBusiness(string TaskID,string StepID,string Method,string IsFinished,XmlDocument doc,string isSaved)
		{
			if(TaskID!="-1")//若不是模拟流程提交
			{	                
                XmlNodeList list2 = doc.GetElementsByTagName("MessageGroupCode");                
				// Takes the first MessageGroupCode element anywhere in the document. With none,
				// list2[0] is null and InnerText throws.
				string MessageGroupCode=list2[0].InnerText;

                XmlNodeList list = doc.GetElementsByTagName("DBAccessID");
                string DBAccessID = list[0].InnerText;
                // An empty DBAccessID becomes "1" before the lookup and before the finish branch
                // compares it.
                if (string.IsNullOrEmpty(DBAccessID))
                {
                    DBAccessID = "1";
                }
                DataTable tl = GetDB(DBAccessID);
                // An ID with no System_ParamValue row leaves tl without rows, so Rows[0] throws.
                // The stored value is encrypted and must pass through Decrypt.
                string connectStr = tl.Rows[0]["ParamValue"].ToString();
                connectStr = PublicFuction.Decrypt(connectStr);

				// Only "1" means finished. Every other value, including null, runs the
				// start-of-flow update on the decrypted connection, whatever the DBAccessID.
				if(IsFinished=="1")//审批流程完成
				{
                    // ID "1" writes status 2 through the shared data source, and all other IDs
                    // write through connectStr.
                    if (DBAccessID == "1")
                    {
                        MainUpdateMessageStatus(MessageGroupCode, TaskID);
                    }
                    else
                    {
                        UpdateMessageStatus(connectStr, MessageGroupCode, TaskID);
                    }
				}
				else
				{
					//启动营销短信审批流程
                    UpdateMessageApprovalStatus(connectStr, MessageGroupCode, TaskID);
				}          
			}
			// Always returns an empty string once the updates succeed. SqlExceptions propagate to
			// the caller.
			return "";
		}

        /// <summary>
        /// Sets status 3 on the groups of this task. It reads the BPM connection from GetBPMConnStr
        /// and the DBAccessID from BPM_集团级短信审批流程 for base.TaskID, then updates through the
        /// connection GetDB gives for that ID. A missing configuration row or approval row returns
        /// an error text with no update.
        /// </summary>
        public override string Reject(bool fromBPM)
        {            
            //短信审批数据库
            DataTable t = GetBPMConnStr();
            if (t.Rows.Count == 0)
            {
                return "未找到bpm数据库连接地址";
            }
            string connectStr = t.Rows[0]["ParamValue"].ToString();
            connectStr = PublicFuction.Decrypt(connectStr);//解密
            DataTable dtSendMessage = new DataTable();
            System.Data.SqlClient.SqlConnection conn;
            using (conn = new System.Data.SqlClient.SqlConnection(connectStr))
            {
                System.Data.SqlClient.SqlDataAdapter da;
                using (da = new System.Data.SqlClient.SqlDataAdapter("SELECT DBAccessID FROM BPM_集团级短信审批流程 where TaskID=@TaskID", conn))
                {
                    // The parameter value comes from the handler's base.TaskID, and AddWithValue
                    // infers its SQL type.
                    da.SelectCommand.Parameters.AddWithValue("@TaskID", base.TaskID);
                    try
                    {
                        conn.Open();
                        da.Fill(dtSendMessage);                                                
                    }
                    catch (System.Data.SqlClient.SqlException e)
                    {
                        // On SqlException the connection is closed and the exception rethrown. The
                        // finally block and the using close it again, which has no further effect.
                        conn.Close();
                        throw e;
                    }
                    finally
                    {
                        da.Dispose();
                        conn.Close();
                    }
                }
            }

            // Without an approval row there is no DBAccessID to route the update, so the error
            // text is returned.
            if (dtSendMessage.Rows.Count == 0)
            {
                return "从bpm库中未找到数据";
            }


            // The first row's value is used as is: no "1" default and no COSystemLib.DataSource
            // branch. An empty or unmatched ID leaves tl empty, and Rows[0] throws.
            string DBAccessID = dtSendMessage.Rows[0]["DBAccessID"].ToString();
            DataTable tl = GetDB(DBAccessID);
            string connectStr2 = tl.Rows[0]["ParamValue"].ToString();
            connectStr2 = PublicFuction.Decrypt(connectStr2);
            using (conn = new System.Data.SqlClient.SqlConnection(connectStr2))
            {
                // Matches on FlowTaskID, which UpdateMessageApprovalStatus stamped at flow start,
                // so every group carrying this task moves to status 3.
                using (System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand("update CRM_MessageGroup set MessageGroupStatus=3 where FlowTaskID=@TaskID", conn))
                {
                    command.Parameters.AddWithValue("@TaskID", base.TaskID);
                    try
                    {
                        conn.Open();
                        command.ExecuteNonQuery();
                    }
                    catch (System.Data.SqlClient.SqlException e)
                    {
                        conn.Close();
                        throw e;
                    }
                    finally
                    {
                        command.Dispose();
                        conn.Close();
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Fetches the System_ParamValue row with the encrypted BPM connection string and returns
        /// the first table of the DataSet. Reject checks the row count before reading ParamValue.
        /// </summary>
        public DataTable GetBPMConnStr()
        {
            DataSet dsSendMessage = new DataSet();
            string sql = "SELECT ParamValueName,ParamValue FROM System_ParamValue WHERE ParamTypeID='100801' and ParamValueID=3";

            COSystemLib.DataSource.QueryDataSet(sql, null, dsSendMessage);
            return dsSendMessage.Tables[0];
        }
		/// <summary>
		/// 更新发送短信的流程状态
		/// </summary>
        public ReturnCode UpdateTaskID(string MessageCode, string TaskID)
        {
            // The same UPDATE as UpdateMessageApprovalStatus, sent through COSystemLib.DataSource,
            // with the ReturnCode returned to the caller.
            string sql = "UPDATE CRM_MessageGroup SET FlowTaskID=@TaskID,MessageGroupStatus=1 WHERE MessageGroupCode=@MessageCode ";
            COSystemLib.Base.ParameterList pl = new COSystemLib.Base.ParameterList();
            pl.addParameter("@TaskID", SqlDbType.VarChar, 0, TaskID);
            pl.addParameter("@MessageCode", SqlDbType.VarChar, 0, MessageCode);

            return COSystemLib.DataSource.Execute(sql, pl);
        }

        /// <summary>
        /// Start-of-flow update: stamps FlowTaskID and status 1 on the group with MessageCode.
        /// Reject later finds the group through that FlowTaskID. An unknown code updates nothing
        /// and raises no error.
        /// </summary>
        public void UpdateMessageApprovalStatus(string connectStr, string MessageCode, string TaskID)
        {            
            using (System.Data.SqlClient.SqlConnection conn = new System.Data.SqlClient.SqlConnection(connectStr))
            {
                using (System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand("UPDATE CRM_MessageGroup SET FlowTaskID=@TaskID,MessageGroupStatus=1 WHERE MessageGroupCode=@MessageCode ", conn))
                {
                    try
                    {
                        conn.Open();

                        command.CommandType = CommandType.Text;
                        // Parameters bind by name, so their order is free. Size 0 takes the length
                        // from the value.
                        command.Parameters.Add("@MessageCode", SqlDbType.VarChar, 0).Value = MessageCode;
                        command.Parameters.Add("@TaskID", SqlDbType.VarChar, 0).Value = TaskID;

                        // The timeout is in seconds, so 12000 means up to 200 minutes.
                        command.CommandTimeout = 12000;
                        command.ExecuteNonQuery();
                    }
                    catch (System.Data.SqlClient.SqlException e)
                    {
                        conn.Close();
                        throw e;
                    }
                    finally
                    {
                        command.Dispose();
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// End-of-flow update for IDs other than "1". It sets status 2 on the group with
        /// MessageCode and leaves FlowTaskID unchanged.
        /// </summary>
        public void UpdateMessageStatus(string connectStr, string MessageCode, string TaskID)
        {
            using (System.Data.SqlClient.SqlConnection conn = new System.Data.SqlClient.SqlConnection(connectStr))
            {
                using (System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand("UPDATE CRM_MessageGroup SET MessageGroupStatus=2 WHERE MessageGroupCode=@MessageCode ", conn))
                {
                    try
                    {
                        conn.Open();

                        command.CommandType = CommandType.Text;
                        command.Parameters.Add("@MessageCode", SqlDbType.VarChar, 0).Value = MessageCode;

                        command.CommandTimeout = 12000;
                        command.ExecuteNonQuery();
                    }
                    catch (System.Data.SqlClient.SqlException e)
                    {
                        conn.Close();
                        throw e;
                    }
                    finally
                    {
                        command.Dispose();
                        conn.Close();
                    }
                }
            }
        }
        /// <summary>
        /// 从bpm库中查询是否存在相同taskid的数据
        /// </summary>
        public ReturnCode GetDBAccessIDFromBPM(string connectStr, string taskID)
        {
            // Looks up the DBAccessID recorded for taskID in BPM_集团级短信审批流程. Code 1 carries the
            // value in Summary. Code 0 carries the not-found text or the exception message, with
            // errors logged to DataSyncError.txt.
            ReturnCode rc = new ReturnCode();

            System.Data.SqlClient.SqlConnection conn = null;
            System.Data.SqlClient.SqlConnection conn2 = null;

            try
            {
                // Creating the SqlConnection parses the string, so a malformed connection string
                // returns Code 0 here.
                conn = new System.Data.SqlClient.SqlConnection(connectStr);
                conn2 = new System.Data.SqlClient.SqlConnection(COSystemLib.Base.SysConfig.ConnectionString);
            }
            catch (Exception e)
            {
                DBAccessPageUrl.WriteLog("DataSyncError.txt", taskID, "连接分区数据库服务器失败！", e);
                rc.Code = 0;
                rc.Summary = e.Message;
                return rc;
            }


            System.Data.SqlClient.SqlCommand Dbcommand2 = new System.Data.SqlClient.SqlCommand("SELECT DBAccessID FROM BPM_集团级短信审批流程 where TaskID=@TaskID", conn);
           
            Dbcommand2.CommandType = CommandType.Text;
            
            Dbcommand2.Parameters.Add("@TaskID", SqlDbType.VarChar, 0).Value = taskID;

            Dbcommand2.CommandTimeout = 12000;
            try
            {
                if (conn.State == ConnectionState.Closed)
                    conn.Open();
                // ExecuteScalar returns the DBAccessID of the first matching row, or null when no
                // row matches.
                object def = Dbcommand2.ExecuteScalar();
                if (def == null)
                {
                    rc.Code = 0;
                    rc.Summary = "从bpm库中未找到数据";
                    return rc;
                }
                //成功后写入本地log日志
                DBAccessPageUrl.WriteLog("DataSyncOK.txt", taskID, "UPDATE CRM_MessageGroup SET FlowTaskID=@TaskID WHERE MessageGroupCode=@MessageCode ", null);
                rc.Code = 1;
                // Summary holds the ID as text, so a stored 2 becomes "2". A NULL column arrives
                // as DBNull.Value, which is not null, so it gives Code 1 with an empty Summary.
                rc.Summary = def.ToString();
                return rc;
            }
            catch (Exception e)
            {
                DBAccessPageUrl.WriteLog("DataSyncError.txt", taskID, "UPDATE CRM_MessageGroup SET FlowTaskID=@TaskID WHERE MessageGroupCode=@MessageCode ", e);
                rc.Code = 0;
                rc.Summary = e.Message;
                return rc;
            }
            finally
            {
                // Closes and disposes the connection only if it is open; a failed Open leaves this
                // block skipped.
                if (conn != null && conn.State == System.Data.ConnectionState.Open)//保证数据一定会被关闭掉
                {
                    conn.Close();
                    conn.Dispose();
                }
            }
        }

        /// <summary>
        /// 更新总库的短信状态
        /// </summary>
        public ReturnCode MainUpdateMessageStatus(string MessageCode, string TaskID)
        {
            // Status 2 update for DBAccessID "1", run through COSystemLib.DataSource and matched
            // only by MessageGroupCode.
            string sql = "UPDATE CRM_MessageGroup SET MessageGroupStatus=2 WHERE MessageGroupCode=@MessageCode ";
            COSystemLib.Base.ParameterList pl = new COSystemLib.Base.ParameterList();
            pl.addParameter("@MessageCode", SqlDbType.VarChar, 0, MessageCode);            

            return COSystemLib.DataSource.Execute(sql, pl);
        }

        public DataTable GetDB(string DBAccessID)
        {
            DataTable t1 = new DataTable();
            // Selects the System_ParamValue rows under a fixed ParamTypeID whose ParamValueID
            // equals DBAccessID. Callers decrypt ParamValue from the first row, and an unknown ID
            // yields an empty table.
            string sql1 = "select ParamValueID,ParamTypeID,ParamValueName,ParamValue,OrderId from System_ParamValue where ParamTypeID='90100585' and ParamValueID=@DBAccessID";
            ParameterList parmlist1 = new ParameterList();
            parmlist1.addParameter("@DBAccessID", System.Data.SqlDbType.VarChar, 0, DBAccessID);
            ReturnCode rc = COSystemLib.DataSource.Query(sql1, parmlist1, t1);

            return t1;
        }
    }
}
