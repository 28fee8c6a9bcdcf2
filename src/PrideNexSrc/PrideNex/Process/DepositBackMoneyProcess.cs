/*
 * Connects one workflow process to the BPM engine by overriding CustomBPMHandler callbacks. Step
 * business, batch approval and rejection all call the stored procedure
 * Wygl_DepositBackMoneyProcess_BPM_CustomBusiness with different parameter sets. Each reads the
 * first cell of the result as "code|summary" and returns an empty string for code 100, or
 * otherwise the summary text. Retract and abort are refused by throwing. Task deletion cancels the
 * linked deposit record through ChargeDepositSingle. AddLog writes operation-log rows around the
 * step and batch calls, and the user id comes from the web session, defaulting to "1".
 */
using System;
using System.Collections;
using System.Data;
using System.Web;
using System.Xml;

using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;

namespace PrideNex.Process
{
    public class DepositBackMoneyProcess : CustomBPMHandler
    {
        /// <summary>
        /// Every constructor sets the same processName. The one that takes a processName argument
        /// overwrites the passed value after the base call.
        /// </summary>
        public DepositBackMoneyProcess()
        {
            this.processName = "押金退款流程";
        }
        public DepositBackMoneyProcess(int taskid)
            : base(taskid)
        {
            this.processName = "押金退款流程";
        }

        public DepositBackMoneyProcess(int taskid, string processName)
            : base(taskid, processName)
        {
            this.processName = "押金退款流程";
        }

        /// <summary>
        /// Runs unparameterised SQL against the given connection string and returns the filled
        /// table.
        /// </summary>
        private DataTable GetDataFromMain(string sql, string mainConn)
        {
            DataTable dt = new DataTable();
            System.Data.SqlClient.SqlConnection Conn = new System.Data.SqlClient.SqlConnection(mainConn);
            COSystemLib.DataSource.Query(Conn, sql, null, dt);

            return dt;
        }

        /// <summary>
        /// Returns a Hashtable whose keys and values are both the table's column names, leaving out
        /// any column named ID in any letter case. An unknown table makes object_id return NULL, so
        /// no rows come back and the table is empty. Any exception returns null rather than an
        /// empty table, so callers must check for null.
        /// </summary>
        private Hashtable GetColumnName(string connStr, string tableName)
        {
            try
            {
                Hashtable ht = new Hashtable();
                DataTable dt = new DataTable();
                System.Data.SqlClient.SqlConnection Conn = new System.Data.SqlClient.SqlConnection(connStr);
                string sql = "select name from syscolumns where id=object_id(@TableName)";
                COSystemLib.Base.ParameterList p = new COSystemLib.Base.ParameterList();
                p.addParameter("@TableName", System.Data.SqlDbType.NVarChar, 256, tableName);
                COSystemLib.DataSource.Query(Conn, sql, p, dt);

                if (dt != null)
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        string colName = dt.Rows[i]["name"].ToString();
                        if (!colName.ToUpper().Equals("ID"))
                        {
                            ht.Add(colName, colName);
                        }
                    }
                }

                return ht;

            }
            catch (Exception)
            {

                return null;
            }


        }

        /// <summary>
        /// Inserts one operation-log row with server time, an empty IP and TypeID 0. The user comes
        /// from SystemUsers.UserID, not from the session.
        /// </summary>
        private void AddLog(string msg)
        {
            string cmdText = @"INSERT INTO dbo.System_OperationLog( UserID ,Summary ,OperatorDate ,IP ,TypeID )
                            VALUES (@UserID,@Summary,GETDATE(),'',0)";
            COSystemLib.Base.ParameterList p = new COSystemLib.Base.ParameterList();
            p.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, COSystemLib.Ado.SystemUsers.UserID);
            p.addParameter("@Summary", System.Data.SqlDbType.VarChar, 500, msg);
            COSystemLib.DataSource.Execute(cmdText, p);
        }

        /// <summary>
        /// Logs the start of the call, runs the stored procedure, then converts its result into the
        /// string the workflow engine receives.
        /// </summary>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            string strLog = string.Format("押金退款流程TaskID={0} DoCustomBusiness开始 StepID={1} IsFinished={2}", TaskID, StepID, IsFinished);
            this.AddLog(strLog);
            DataTable dt = new DataTable();
            ReturnCode re = new ReturnCode();
            try
            {
                COSystemLib.Base.ParameterList p = new COSystemLib.Base.ParameterList();
                // The task parameter is taken from the handler's taskID field. The TaskID argument
                // only appears in log text.
                p.addParameter("@TaskID", SqlDbType.VarChar, 50, this.taskID);
                p.addParameter("@StepID", SqlDbType.VarChar, 50, StepID);
                p.addParameter("@IsSaved", SqlDbType.VarChar, 50, isSaved);
                p.addParameter("@IsFinished", SqlDbType.VarChar, 50, IsFinished);
                // The session user is passed as a string for a BigInt parameter. When no session
                // user exists, "1" is sent.
                p.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string sqlmethod = "Wygl_DepositBackMoneyProcess_BPM_CustomBusiness";

                strLog = string.Format("押金退款流程TaskID={0} dbAccess=null", taskID);
                this.AddLog(strLog);
                // re is replaced by the procedure's own ReturnCode. The lines below override it
                // only when the first cell holds a pipe.
                re = COSystemLib.DataSource.RunProc(sqlmethod, p, dt);

                if (dt != null && dt.Rows.Count > 0)
                {
                    string strReturn = dt.Rows[0][0].ToString();
                    // The pipe must come after at least one character, so "|text" or text without
                    // a pipe leaves re unchanged. Example: "100|ok" sets Code 100 and Summary
                    // "ok". With "-1|a|b", only "a" becomes the summary.
                    if (strReturn.IndexOf("|") > 0)
                    {
                        re.Code = COSystemLib.Base.PublicFuction.CNullToInt(strReturn.Split('|')[0]);
                        re.Summary = strReturn.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a missing HttpContext or session, becomes code -999 with
                // the replaced exception message, and is logged.
                re.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
                re.Code = -999;
                strLog = string.Format("押金退款流程TaskID={0} DoCustomBusiness异常[{1}]", TaskID, re.Summary);
                this.AddLog(strLog);
            }

            // Code 100 maps to an empty string. Every other code, including -999, returns the
            // summary.
            return re.Code == 100 ? string.Empty : re.Summary;
        }

        /// <summary>
        /// Same procedure and result handling as DoCustomBusiness. IsSaved is fixed at "0",
        /// IsFinished is derived from the flag, and the integer step id goes into a VarChar
        /// parameter.
        /// </summary>
        public override string StepBtachApproved(bool isTaskFinish, int stepid)
        {
            string strIsFinished = isTaskFinish ? "1" : "0";

            string strLog = string.Format("押金退款流程批量同意TaskID={0} DoCustomBusiness开始 StepID={1} IsFinished={2}", this.TaskID, stepid, strIsFinished);
            this.AddLog(strLog);
            DataTable dt = new DataTable();
            ReturnCode re = new ReturnCode();
            try
            {
                COSystemLib.Base.ParameterList p = new COSystemLib.Base.ParameterList();
                p.addParameter("@TaskID", SqlDbType.VarChar, 50, this.TaskID);
                p.addParameter("@StepID", SqlDbType.VarChar, 50, stepid);
                p.addParameter("@IsSaved", SqlDbType.VarChar, 50, "0");
                p.addParameter("@IsFinished", SqlDbType.VarChar, 50, strIsFinished);
                p.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                string sqlmethod = "Wygl_DepositBackMoneyProcess_BPM_CustomBusiness";

                strLog = string.Format("押金退款流程程批量同意TaskID={0} dbAccess=null", taskID);
                this.AddLog(strLog);
                re = COSystemLib.DataSource.RunProc(sqlmethod, p, dt);

                if (dt != null && dt.Rows.Count > 0)
                {
                    string strReturn = dt.Rows[0][0].ToString();
                    if (strReturn.IndexOf("|") > 0)
                    {
                        re.Code = COSystemLib.Base.PublicFuction.CNullToInt(strReturn.Split('|')[0]);
                        re.Summary = strReturn.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                re.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
                re.Code = -999;
                strLog = string.Format("押金退款流程批量同意TaskID={0} DoCustomBusiness异常[{1}]", this.TaskID, re.Summary);
                this.AddLog(strLog);
            }

            return re.Code == 100 ? string.Empty : re.Summary;
        }

        /// <summary>
        /// Sends a different parameter set: TaskID as an integer, IsReject 1, and no step, saved or
        /// finished values. Nothing is logged here.
        /// </summary>
        public override string Reject(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode re = new ReturnCode();

            try
            {
                COSystemLib.Base.ParameterList p = new COSystemLib.Base.ParameterList();
                // Convert.ToInt32 throws on a non-numeric TaskID, and the catch below turns that
                // into code -999.
                p.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                p.addParameter("@IsReject", SqlDbType.Int, 0, 1);
                p.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                string sqlmethod = "Wygl_DepositBackMoneyProcess_BPM_CustomBusiness";
                re = COSystemLib.DataSource.RunProc(sqlmethod, p, dt);

                if (dt != null && dt.Rows.Count > 0)
                {
                    string strReturn = dt.Rows[0][0].ToString();
                    if (strReturn.IndexOf("|") > 0)
                    {
                        re.Code = COSystemLib.Base.PublicFuction.CNullToInt(strReturn.Split('|')[0]);
                        re.Summary = strReturn.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                re.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
                re.Code = -999;
            }

            if (re.Code == 100)
            {
                return "";
            }
            else
            {
                return re.Summary;
            }
        }

        /// <summary>
        /// Always throws, so the workflow cannot take a step back. The bool result is never
        /// produced.
        /// </summary>
        public override bool BeforeRecedeBack(int fromStepID, int[] toStepIDs)
        {
            throw new NSBPMException("该流程不能取回，请使用调度功能！");
        }

        /// <summary>
        /// Always throws, so this process cannot be aborted through the engine.
        /// </summary>
        public override bool BeforeAbort(bool fromBPM)
        {
            throw new NSBPMException("该流程不能撤销，要作废流程请使用删除功能！");
        }

        /// <summary>
        /// Reads the DBID of this task's first Wygl_BPM_ShouldChargeDiscount row. It then loads the
        /// System_ParamValue row with that id under ParamTypeID 90100585 and copies its id, name
        /// and connection string into a DBAccess.
        /// </summary>
        public COSystemLib.Base.DBAccess GetDBAccess(string mainConnString)
        {
            string sql = @"select * from System_ParamValue where ParamTypeID = 90100585 and ParamValueID = (
	                            SELECT TOP 1 DBID FROM dbo.Wygl_BPM_ShouldChargeDiscount WHERE TaskID = " + taskID + @"
                            )";

            DataTable dt = new DataTable();
            System.Data.SqlClient.SqlConnection Conn = new System.Data.SqlClient.SqlConnection(mainConnString);
            COSystemLib.DataSource.Query(Conn, sql, null, dt);

            COSystemLib.Base.DBAccess dbAccess = new COSystemLib.Base.DBAccess();

            // With no matching row, a new DBAccess is returned with none of these fields set. A
            // non-numeric ParamValueID makes long.Parse throw, and nothing here catches it.
            if (dt.Rows.Count > 0)
            {
                dbAccess.DBAccessID = long.Parse(dt.Rows[0]["ParamValueID"].ToString());
                dbAccess.DBAccessName = dt.Rows[0]["ParamValueName"].ToString();
                dbAccess.ConnStr = dt.Rows[0]["ParamValue"].ToString();
            }
            return dbAccess;
        }

        public override string TaskDelete(bool fromBPM)
        {
            DataTable dt = new DataTable();
            // The table is looked up in the database named by BPMDBSetting.DBName, and the TaskID
            // is concatenated into the SQL.
            string sql = @"select 押金编号 from "+COSystemLib.BPMWorkFlow.BPMDBSetting.DBName+"..BPM_dd退款审批流程 where TaskID=" + TaskID + "";
            COSystemLib.DataSource.Query(sql, null, dt);
            string errMsg = string.Empty;
            // Only the first row's value is passed to Cancel, with "1" and the session user or
            // "1". No row means nothing is cancelled and an empty string is returned.
            if (dt != null && dt.Rows.Count > 0)
            {
                try
                {
                    ReturnCode rc = new WyglClass.Charge.ChargeDepositSingle().Cancel(PublicFuction.CNullToStr(dt.Rows[0][0]), "1", HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                    // A negative Cancel code or a thrown exception becomes the returned error
                    // text. Zero or positive codes return an empty string.
                    if (rc.Code < 0) errMsg = rc.Summary;
                }
                catch (Exception e)
                {
                    errMsg = e.Message;
                }
            }

            return errMsg;
        }
    }
}
