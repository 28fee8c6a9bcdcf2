/*
 * Keeps the refund approval workflow and the business database in step. When a task starts, its
 * detail rows are read from the approval database, and the matching remittance detail rows in the
 * business database are stamped with the task ID. When the task is rejected or deleted, the same
 * rows are set back to TaskID 0. Each handler logs its start and any failure to
 * System_OperationLog. It finds the business database through GetDBAccess, using the DBID of the
 * first detail row. It returns an empty string on success or the logged error text on failure.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Web.Services;
using Newtonsoft.Json;
using COSystemLib;
using COSystemLib.Ado;
using COSystemLib.BPMWorkFlow;
using COSystemLib.Base;

namespace PrideNex.Process
{
    /// <summary>
    /// 通联退款审批流程
    /// </summary>
    public class RemittingBankRefund : CustomBPMHandler
    {
        /// <summary>
        /// Both connection strings are read from app settings once, when the type is first used,
        /// and passed through PublicFuction.Decrypt. A missing key makes the type fail to
        /// initialise.
        /// </summary>
        private static String ConnectionString = PublicFuction.Decrypt(ConfigurationSettings.AppSettings["ConnectionString"].ToString());
        private static String bpmConnectionString = PublicFuction.Decrypt(ConfigurationSettings.AppSettings["ConnectionString_BPM"].ToString());
        //业务库连接
        private SqlConnection conn = new SqlConnection(ConnectionString);
        //审批库连接
        private SqlConnection bconn = new SqlConnection(bpmConnectionString);
        
        /// <summary>
        /// Sets the inherited processName to the fixed name of this approval process.
        /// </summary>
        public RemittingBankRefund()
        {
            processName = "通联退款审批流程";
        }

        /// <summary>
        /// Passes the task ID on to the base constructor and sets the same fixed process name.
        /// </summary>
        public RemittingBankRefund(int taskid) : base(taskid)
        {
            processName = "通联退款审批流程";
        }

        public RemittingBankRefund(int taskid, String processName) : base(taskid, processName)
        {
            processName = "通联退款审批流程";
        }

        /// <summary>
        /// 拒绝
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override String Reject(Boolean fromBPM)
        {
            // Undoes the link made by DoCustomBusiness: every detail row of this task gets TaskID
            // 0 again in the business database. fromBPM is not read, and IsFinished is always
            // logged as 1.
            String msg = String.Format("通联退款审批流程TaskID={0} 拒绝 StepID={1} IsFinished={2}", TaskID, StepID, 1);
            AddLog(msg);

            DataTable dt = new DataTable();
            ReturnCode returnCode = new ReturnCode();

            try
            {
                String sql = "select  a.DBID,a.BatNo,b.Sn from BPM_银行托收退款审批流程 a with(nolock) inner join  BPM_银行托收退款审批流程明细  b with(nolock) on a.TaskID=b.TaskID  where a.TaskID="+ taskID;
                msg = String.Format("通联退款审批流程拒绝业务处理sql={0} TaskID={1}", sql, taskID);
                AddLog(msg);
                // Reads the task's header joined to its details from the approval database, one
                // result row per detail. With no rows, nothing is updated and success is returned.
                DataSource.Query(bconn, sql, null, dt);
                if (dt.Rows.Count > 0)
                {
                    // Only the first row's DBID chooses the business database, so every detail row
                    // is updated in that one database.
                    Int64 dbID = PublicFuction.CNullToInt64(dt.Rows[0]["DBID"]);
                    String DBAccessStr = GetDBAccess(dbID);
                    SqlConnection cn = new SqlConnection(PublicFuction.Decrypt(DBAccessStr));
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        String batNo = PublicFuction.CNullToStr(dt.Rows[i]["BatNo"]);
                        int sn = PublicFuction.CNullToInt(dt.Rows[i]["Sn"]);
                        // Matches a remittance detail by its batch number, through the parent
                        // KftRemittingBank row, and by Lstno equal to the approval detail's Sn.
                        // For example, BatNo B1 with Sn 3 clears the detail with Lstno 3 in batch
                        // B1.
                        sql = @" update a set a.TaskID=0 from  Wygl_Charge_KftRemittingBankDetail a with(nolock)   inner join Wygl_Charge_KftRemittingBank b  with(nolock) on a.KftID=b.ID  where b.BatNo=@BatNo and a.Lstno=" + sn + "";
                        ParameterList pList = new ParameterList();
                        pList.addParameter("@BatNo", SqlDbType.VarChar, 100, batNo);
                        returnCode = DataSource.Execute(cn, sql, pList);
                        // Code 100 counts as success. Any other code jumps to the catch below, and
                        // the updates already run for earlier rows are not undone here.
                        if (returnCode.Code != 100) throw new Exception(returnCode.Summary);
                    }
                }
            }
            catch (Exception e)
            {
                // The message is passed through GetReplacedMessage, logged and returned. The
                // exception is not rethrown, so a non-empty return is the caller's only sign of
                // failure.
                returnCode.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                returnCode.Code = -999;
                msg = String.Format("通联退款审批流程TaskID={0} 拒绝异常[{1}]", TaskID, returnCode.Summary);
                AddLog(msg);
                return msg;
            }

            // An empty string means success, including when the task has no detail rows.
            return String.Empty;
        }

        /// <summary>
        /// 自定义业务处理
        /// </summary>
        /// <returns></returns>
        public override String DoCustomBusiness(String TaskID, String StepID, String Method, String IsFinished, System.Xml.XmlDocument doc, String isSaved)
        {
            // Links the task's remittance details to the task. The log line uses the TaskID and
            // StepID parameters, which hide the inherited members, while the SQL below uses the
            // taskID field.
            String msg = String.Format("通联退款审批流程TaskID={0} DoCustomBusiness开始 StepID={1} IsFinished={2}", TaskID, StepID, IsFinished);
            AddLog(msg);

            DataTable dt = new DataTable();
            ReturnCode returnCode = new ReturnCode();

            try
            {
                // Acts only when StepID is empty and taskID is not -1; in every other case the
                // method returns success without touching data. For example, taskID 42 with an
                // empty StepID writes TaskID 42 on each matched detail row.
                if (StepID == "" && taskID != -1)
                {
                    String sql = "select  a.DBID,a.BatNo,b.Sn from BPM_银行托收退款审批流程 a with(nolock) inner join  BPM_银行托收退款审批流程明细  b with(nolock) on a.TaskID=b.TaskID  where a.TaskID="+ taskID;
                    msg = String.Format("通联退款审批流程业务处理sql={0} TaskID={1}", sql, taskID);
                    AddLog(msg);
                    DataSource.Query(bconn, sql, null, dt);
                    if (dt.Rows.Count > 0)
                    {
                        Int64 dbID = PublicFuction.CNullToInt64(dt.Rows[0]["DBID"]);
                        String DBAccessStr = GetDBAccess(dbID);
                        SqlConnection cn = new SqlConnection(PublicFuction.Decrypt(DBAccessStr));
                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            String batNo = PublicFuction.CNullToStr(dt.Rows[i]["BatNo"]);
                            int sn = PublicFuction.CNullToInt(dt.Rows[i]["Sn"]);
                            // Same match as in Reject, but this writes the task ID instead of 0.
                            sql = @" update a set a.TaskID="+ taskID + " from  Wygl_Charge_KftRemittingBankDetail a with(nolock)   inner join Wygl_Charge_KftRemittingBank b  with(nolock) on a.KftID=b.ID  where b.BatNo=@BatNo and a.Lstno=" + sn + "";
                            ParameterList pList = new ParameterList();
                            pList.addParameter("@BatNo", SqlDbType.VarChar, 100, batNo);
                            returnCode = DataSource.Execute(cn, sql, pList);
                            if (returnCode.Code != 100) throw new Exception(returnCode.Summary);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                returnCode.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                returnCode.Code = -999;
                msg = String.Format("通联退款审批流程TaskID={0} DoCustomBusiness异常[{1}]", TaskID, returnCode.Summary);
                AddLog(msg);
                return msg;
            }

            return String.Empty;
        }

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override String TaskDelete(Boolean fromBPM)
        {
            // Runs the same clean-up as Reject when the task is deleted, so each matched detail
            // row gets TaskID 0. fromBPM is not read.
            String msg = String.Format("通联退款审批流程TaskID={0} 删除 StepID={1} IsFinished={2}", TaskID, StepID, 1);
            AddLog(msg);

            DataTable dt = new DataTable();
            ReturnCode returnCode = new ReturnCode();

            try
            {
                String sql = "select  a.DBID,a.BatNo,b.Sn from BPM_银行托收退款审批流程 a with(nolock) inner join  BPM_银行托收退款审批流程明细  b with(nolock) on a.TaskID=b.TaskID  where a.TaskID=" + taskID;
                msg = String.Format("通联退款审批流程删除业务处理sql={0} TaskID={1}", sql, taskID);
                AddLog(msg);
                DataSource.Query(bconn, sql, null, dt);
                if (dt.Rows.Count > 0)
                {
                    Int64 dbID = PublicFuction.CNullToInt64(dt.Rows[0]["DBID"]);
                    String DBAccessStr = GetDBAccess(dbID);
                    SqlConnection cn = new SqlConnection(PublicFuction.Decrypt(DBAccessStr));
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        String batNo = PublicFuction.CNullToStr(dt.Rows[i]["BatNo"]);
                        int sn = PublicFuction.CNullToInt(dt.Rows[i]["Sn"]);
                        sql = @" update a set a.TaskID=0 from  Wygl_Charge_KftRemittingBankDetail a with(nolock)   inner join Wygl_Charge_KftRemittingBank b  with(nolock) on a.KftID=b.ID  where b.BatNo=@BatNo and a.Lstno=" + sn + "";
                        ParameterList pList = new ParameterList();
                        pList.addParameter("@BatNo", SqlDbType.VarChar, 100, batNo);
                        returnCode = DataSource.Execute(cn, sql, pList);
                        if (returnCode.Code != 100) throw new Exception(returnCode.Summary);
                    }
                }
            }
            catch (Exception e)
            {
                returnCode.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                returnCode.Code = -999;
                msg = String.Format("通联退款审批流程TaskID={0} 删除异常[{1}]", TaskID, returnCode.Summary);
                AddLog(msg);
                return msg;
            }

            return String.Empty;
        }

        /// <summary>
        /// 添加日志
        /// </summary>
        /// <param name="msg"></param>
        private void AddLog(string msg)
        {
            // Inserts one row per call with the current user, the server's time, an empty IP and
            // TypeID 0. The summary parameter is sized to 500 characters.
            String sql = @"INSERT INTO dbo.System_OperationLog( UserID ,Summary ,OperatorDate ,IP ,TypeID )
                            VALUES (@UserID,@Summary,GETDATE(),'',0)";

            ParameterList pList = new ParameterList();
            pList.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            pList.addParameter("@Summary", SqlDbType.VarChar, 500, msg);

            // Uses the Execute overload without a connection argument, and its return code is not
            // checked.
            DataSource.Execute(sql, pList);
        }


        /// <summary>
        /// 根据数据库ID取得数据库连接
        /// </summary>
        /// <param name="DBID"></param>
        /// <returns></returns>
        public String GetDBAccess(Int64 DBID)
        {
            // Looks up a business sub-database's connection string by DBID through conn and
            // returns it as stored, since callers decrypt it. Returns an empty string when no row
            // matches; if several rows match, only the first is used.
            String ret = "";
            String sql = "SELECT ConnString FROM Wygl_System_SubConnConfig with(nolock) WHERE DBID=" + DBID;
            DataTable dt = new DataTable();
            DBAccess dbAccess = new DBAccess();
            DataSource.Query(conn, sql, null, dt);
            if (dt.Rows.Count > 0)
            {
                ret = PublicFuction.CNullToStr(dt.Rows[0][0]);
            }
            return ret;
        }
    }
}
