/*
 * Runs the custom hooks of the fitment-end workflow. DoCustomBusiness passes the task, step, save
 * flag, finish flag and session user to the stored procedure
 * Wygl_FitmentEndProcess_BPM_CustomBusiness. It reads the first cell of the result as
 * "code|summary" and returns the summary only for a negative code. Take-back and abort are refused
 * by throwing NSBPMException.
 */
using System;
using System.Collections;
using COSystemLib;
using COSystemLib.BPMWorkFlow;
using System.Xml;
using COSystemLib.Base;
using System.Data;

namespace PrideNex.Process
{
    /// <summary>
    ///房屋装修结束，推进客户带看等环节
    /// </summary>
    public class FitmentEndProcess : CustomBPMHandler
    {
        /// <summary>
        /// Each constructor sets processName to the same fixed name after the base constructor
        /// runs, so a processName passed in is replaced.
        /// </summary>
        public FitmentEndProcess()
            : base()
        {
            this.processName = "装修结束流程";
        }

        // 【重载构造函数】构造函数 参数1：nTaskID
        public FitmentEndProcess(int taskid)
            : base(taskid)
        {
            this.processName = "装修结束流程";
        }

        // 【重载构造函数】构造函数 参数1：nTaskID 参数2：流程名称
        public FitmentEndProcess(int taskid, string processName)
            : base(taskid, processName)
        {
            this.processName = "装修结束流程";
        }

        private DataTable GetDataFromMain(string sql, string mainConn)
        {
            DataTable dt = new DataTable();
            System.Data.SqlClient.SqlConnection tConn = new System.Data.SqlClient.SqlConnection(mainConn);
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
                string sql = @"select name from syscolumns where id=object_id(N'" + tableName + "')";
                COSystemLib.DataSource.Query(tConn, sql, null, dt);
                if (dt != null)
                {
                    for (int j = 0; j < dt.Rows.Count; j++)
                    {
                        string strName = dt.Rows[j]["name"].ToString();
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
                return null;
            }
        }

        /// <summary>
        /// 增加日志
        /// </summary>
        /// <param name="msg"></param>
        private void AddLog(string msg)
        {
            // Logs under SystemUsers.UserID, while the stored procedure receives the session
            // UserID, so the two can name different users.
            string strInfo = @"INSERT INTO dbo.System_OperationLog( UserID ,Summary ,OperatorDate ,IP ,TypeID )
                            VALUES (@UserID,@Summary,GETDATE(),'',0)";
            ParameterList aParamList = new ParameterList();
            aParamList.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, COSystemLib.Ado.SystemUsers.UserID);
            aParamList.addParameter("@Summary", System.Data.SqlDbType.VarChar, 500, msg);
            COSystemLib.DataSource.Execute(strInfo, aParamList);
        }

        /// <summary>
        /// 自定义业务处理业务
        /// </summary>
        /// <returns></returns>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            string strMsg = string.Format("装修结束流程TaskID={0} DoCustomBusiness开始 StepID={1} IsFinished={2}", TaskID, StepID, IsFinished);
            AddLog(strMsg);
            DataTable dt = new DataTable();
            ReturnCode rcode = new ReturnCode();
            try
            {
                string logInfo = string.Empty;
                System.Data.SqlClient.SqlConnection sConn = null;
                DBAccessPageUrl tmpURL = new DBAccessPageUrl();
                DBAccess tmpDBaccess = tmpURL.GetDBAccess();
                ParameterList parameters = new ParameterList();
                // The inherited taskID field is passed here, not the TaskID string parameter,
                // although the log lines use the parameter.
                parameters.addParameter("@TaskID", System.Data.SqlDbType.VarChar, 50, taskID);
                parameters.addParameter("@StepID", System.Data.SqlDbType.VarChar, 50, StepID);
                parameters.addParameter("@IsSaved", System.Data.SqlDbType.VarChar, 50, isSaved);
                parameters.addParameter("@IsFinished", System.Data.SqlDbType.VarChar, 50, IsFinished);
                // Falls back to "1" when the session has no UserID; HttpContext.Current must
                // exist, or the resulting exception ends in the -999 catch.
                parameters.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");
                string procName = "Wygl_FitmentEndProcess_BPM_CustomBusiness";
                string strConn = string.Empty;

                string tmpMsg = string.Format("装修结束流程TaskID={0} dbAccess=null", taskID);
                AddLog(tmpMsg);
                // RunProc fills dt and sets rcode; the first result cell, when present, can
                // override that code.
                rcode = COSystemLib.DataSource.RunProc(procName, parameters, dt);
                if (null != dt && dt.Rows.Count > 0)
                {
                    // A '|' found after position 0 splits the cell: "-1|Not allowed" gives Code -1
                    // and Summary "Not allowed". For "-1|a|b" the Summary is "a". When the cell
                    // has no '|' or starts with one, the code from RunProc stays.
                    string info = dt.Rows[0][0].ToString();
                    if (info.IndexOf("|") > 0)
                    {
                        rcode.Code = PublicFuction.CNullToInt(info.Split('|')[0]);
                        rcode.Summary = info.Split('|')[1];
                    }
                }
            }
            catch (Exception Error)
            {
                // Setting -999 makes the final return pass this message on.
                rcode.Summary = new PublicFrame().GetReplacedMessage(Error.Message);
                rcode.Code = -999;
       
                string strInfo = string.Format("装修结束流程申请TaskID={0} DoCustomBusiness异常[{1}]", TaskID, rcode.Summary);
                AddLog(strInfo);
            }
            // Only negative codes return their Summary, so codes 0 or 100 both return an empty
            // string.
            return rcode.Code < 0 ? rcode.Summary : string.Empty;
        }

        /// <summary>
        /// 修改前置处理
        /// </summary>
        /// <param name="fromStepID">返回当前环节id</param>
        /// <param name="toStepIDs">退回目标 环节id</param>
        /// <returns></returns>
        public override bool BeforeRecedeBack(int fromStepID, int[] toStepIDs)
        {
            // Throws instead of returning false, so every take-back is refused with this message,
            // whatever the step IDs.
            throw new NSBPMException("该流程不能取回，请使用调度功能！");
        }

        public override bool BeforeAbort(bool fromBPM)
        {
            // Every abort is refused the same way.
            throw new NSBPMException("该流程不能撤销，要作废流程请使用删除功能！");
        }
        #region 服务器数据同步

        /// <summary>
        /// 获取从服务器连接串
        /// </summary>
        /// <param name="mainConnString"></param>
        /// <returns></returns>
        public DBAccess GetDBAccess(string mainConnString)
        {
            // Returns a DBAccess filled from the System_ParamValue row of type 90100585 whose
            // ParamValueID equals the DBID of the task's row in the subquery table. With no match
            // it is left unfilled, and long.Parse throws if ParamValueID is not numeric.
            string sqlStr = @"select * from System_ParamValue where ParamTypeID = 90100585 and ParamValueID = (
	                            SELECT TOP 1 DBID FROM dbo.Wygl_BPM_ShouldChargeDiscount WHERE TaskID = " + taskID + @"
                            )";
            System.Data.DataTable dt = new System.Data.DataTable();
            DBAccess dbaccess = new DBAccess();
            System.Data.SqlClient.SqlConnection con = new System.Data.SqlClient.SqlConnection(mainConnString);
            COSystemLib.DataSource.Query(con, sqlStr, null, dt);
            if (dt.Rows.Count > 0)
            {
                dbaccess.DBAccessID = long.Parse(dt.Rows[0]["ParamValueID"].ToString());
                dbaccess.DBAccessName = dt.Rows[0]["ParamValueName"].ToString();
                dbaccess.ConnStr = dt.Rows[0]["ParamValue"].ToString();
            }
            return dbaccess;
        }

        #endregion


    }
}
