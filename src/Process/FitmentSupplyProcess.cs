/*
 * Runs the custom-business step of a workflow process and turns the stored procedure's reply into
 * a message for the workflow. DoCustomBusiness writes a log row, sends the task, step, saved flag,
 * finished flag and user to Wygl_FitmentSupplyProcess_BPM_CustomBusiness, and reads a
 * "code|summary" pair from the first result cell. Recall and abort are refused by throwing
 * NSBPMException. Helper methods can run a query on a given connection string, list a table's
 * columns from syscolumns, append operation-log rows, and build a DBAccess from a parameter row
 * found through the task's DBID.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Xml;
using COSystemLib;
using Ado = COSystemLib.Ado;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;

namespace PrideNex.Process
{
    public class FitmentSupplyProcess : CustomBPMHandler
    {
        #region 构造函数和方法

        public FitmentSupplyProcess()
        {
            this.processName = "装修补充流程";
        }
        public FitmentSupplyProcess(int taskid)
            : base(taskid)
        {
            this.processName = "装修补充流程";
        }

        public FitmentSupplyProcess(int taskid, string processName)
            : base(taskid, processName)
        {
            // The processName argument goes to the base constructor, but this line then overwrites
            // it with the same fixed name the other constructors use.
            this.processName = "装修补充流程";
        }

        #endregion
  
        #region 工具方法


        /// <summary>
        /// 从指定数据源中下载数据
        /// </summary>
        /// <param name="sql">需执行的select语句</param>
        /// <param name="mainConn">数据源连接</param>
        /// <returns></returns>
        private DataTable GetDataFromMain(string sql, string mainConn)
        {
            // A new SqlConnection is built from mainConn on every call. The sql text goes to
            // DataSource.Query with a null parameter list, so any values must already be written
            // into the string.
            DataTable dt = new DataTable();

            SqlConnection conn = new SqlConnection(mainConn);
            DataSource.Query(conn, sql, null, dt);

            return dt;
        }

        /// <summary>
        /// 获取指定表的表头
        /// </summary>
        /// <param name="connStr"></param>
        /// <param name="tableName"></param>
        /// <returns>表头集合,没有返回null</returns>
        private Hashtable GetColumnName(string connStr, string tableName)
        {
            try
            {
                Hashtable listColumnName = new Hashtable();

                DataTable dt = new DataTable();
                SqlConnection conn = new SqlConnection(connStr);

                // syscolumns holds one row per column of the object. object_id returns NULL for an
                // unknown name, so a missing table gives no rows and an empty Hashtable, not null.
                string sql = "select name from syscolumns where id=object_id(@TableName)";
                ParameterList list = new ParameterList();
                list.addParameter("@TableName", SqlDbType.NVarChar, 256, tableName);
                DataSource.Query(conn, sql, list, dt);

                if (dt != null)
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        string strColumnName = dt.Rows[i]["name"].ToString();
                        // The check is case-insensitive, so columns named "ID", "Id" or "id" are
                        // all left out. Each remaining name is both the key and the value.
                        if (!strColumnName.ToUpper().Equals("ID"))
                        {
                            listColumnName.Add(strColumnName, strColumnName);
                        }
                    }
                }

                return listColumnName;
            }
            catch (Exception)
            {
                // Any exception, including one from the query or from Hashtable.Add, makes the
                // method return null instead of a partly filled set.
                return null;
            }
        }

        #endregion

        #region 日志        

        /// <summary>
        /// 写日志
        /// </summary>
        /// <param name="msg"></param>
        private void AddLog(string msg)
        {
            // Each call inserts one row with the current Ado.SystemUsers user, the server time
            // from GETDATE(), an empty IP and type 0.
            string sql = @"INSERT INTO dbo.System_OperationLog( UserID ,Summary ,OperatorDate ,IP ,TypeID )
                            VALUES (@UserID,@Summary,GETDATE(),'',0)";

            ParameterList list = new ParameterList();
            list.addParameter("@UserID", SqlDbType.BigInt, 0, Ado.SystemUsers.UserID);
            list.addParameter("@Summary", SqlDbType.VarChar, 500, msg);
            DataSource.Execute(sql, list);
        }

        #endregion


        #region 过程方法

        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            string msg = string.Format("装修补充流程TaskID={0} DoCustomBusiness开始 StepID={1} IsFinished={2}", TaskID, StepID, IsFinished);
            // The start entry is written before the try block, so a logging failure here reaches
            // the caller without passing through the -999 handling below.
            AddLog(msg);

            DataTable dt = new DataTable();
            ReturnCode retCode = new ReturnCode();
            try
            {
                string errMsg = string.Empty;//错误提示
                SqlConnection mainConn = null;

                DBAccessPageUrl dbUtil = new DBAccessPageUrl();
                DBAccess dbAccess = dbUtil.GetDBAccess();        //从session中取得dbAccess

                ParameterList list = new ParameterList();
                // @TaskID takes the handler's own taskID member, not the TaskID argument. The
                // remaining parameters come from the arguments.
                list.addParameter("@TaskID", SqlDbType.VarChar, 50, taskID);   //多个流程共用参数
                list.addParameter("@StepID", SqlDbType.VarChar, 50, StepID);
                list.addParameter("@IsSaved", SqlDbType.VarChar, 50, isSaved);
                list.addParameter("@IsFinished", SqlDbType.VarChar, 50, IsFinished);
                // When the session has no UserID, the user is sent as "1".
                list.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");


                string procName = "Wygl_FitmentSupplyProcess_BPM_CustomBusiness";
                string connStr = string.Empty;

                msg = string.Format("装修补充流程TaskID={0} dbAccess=null", taskID);
                AddLog(msg);

                // RunProc sets the initial code. A first result cell shaped like "code|summary"
                // then replaces it. For example, "-1|Not allowed" gives Code -1 and Summary "Not
                // allowed".
                retCode = DataSource.RunProc(procName, list, dt);

                if (dt != null && dt.Rows.Count > 0)  //处理错误信息
                {

                    string rtn = dt.Rows[0][0].ToString();
                    // IndexOf must be above 0, so a cell that begins with "|" is ignored. Split
                    // keeps only the text up to the next pipe, so "-2|a|b" gives the summary "a".
                    if (rtn.IndexOf("|") > 0)
                    {
                        retCode.Code = PublicFuction.CNullToInt(rtn.Split('|')[0]);
                        retCode.Summary = rtn.Split('|')[1];
                    }
                }
            }
            catch (Exception exp)
            {
                // Any failure becomes code -999 with the message passed through
                // GetReplacedMessage, and an exception log row is written.
                retCode.Summary = new PublicFrame().GetReplacedMessage(exp.Message);
                retCode.Code = -999;
                msg = string.Format("装修补充流程申请TaskID={0} DoCustomBusiness异常[{1}]", TaskID, retCode.Summary);
                AddLog(msg);
            }

            // Only a negative code sends a message back. Zero or a positive code such as 100
            // returns an empty string, so the step goes on, while -999 returns the exception text.
            return retCode.Code < 0 ? retCode.Summary : string.Empty;
        }
        #endregion

        #region 《过程处理》方法的处理

        /// <summary>
        /// 020301：取回取号前业务处理
        /// </summary>
        /// <param name="fromStepID">当前步骤ID</param>
        /// <param name="toStepIDs">要取回的去向步骤ID</param>
        /// <returns></returns>
        public override bool BeforeRecedeBack(int fromStepID, int[] toStepIDs)
        {
            // Throwing rather than returning false stops the recall and shows a message that
            // points the user to the dispatch function.
            throw new NSBPMException("该流程不能取回，请使用调度功能！");
        }

        //撤销前的判断
        public override bool BeforeAbort(bool fromBPM)
        {
            // Abort is always refused with a message. The message directs users to delete the flow
            // to void it.
            throw new NSBPMException("该流程不能撤销，要作废流程请使用删除功能！");
        }



        /// <summary>
        /// 获取dbAccess
        /// </summary>
        /// <param name="mainConnString"></param>
        /// <returns></returns>
        public DBAccess GetDBAccess(string mainConnString)
        {
            // Selects the System_ParamValue row of type 90100585 whose ParamValueID equals the
            // DBID on the first Wygl_BPM_ShouldChargeDiscount row of this task. The taskID member
            // is concatenated into the text.
            string sql = @"select * from System_ParamValue where ParamTypeID = 90100585 and ParamValueID = (
	                            SELECT TOP 1 DBID FROM dbo.Wygl_BPM_ShouldChargeDiscount WHERE TaskID = " + taskID + @"
                            )";

            DataTable dtConfig = new DataTable();
            DBAccess dbAccess = new DBAccess();

            SqlConnection conn = new SqlConnection(mainConnString);
            DataSource.Query(conn, sql, null, dtConfig);

            // If no row matches, a DBAccess with default field values is returned rather than
            // null.
            if (dtConfig.Rows.Count > 0)
            {
                // long.Parse throws if ParamValueID is not numeric text.
                dbAccess.DBAccessID = long.Parse(dtConfig.Rows[0]["ParamValueID"].ToString());
                dbAccess.DBAccessName = dtConfig.Rows[0]["ParamValueName"].ToString();
                dbAccess.ConnStr = dtConfig.Rows[0]["ParamValue"].ToString();
            }

            return dbAccess;
        }

        #endregion
    }
}
