/*
 * Handles workflow callbacks for an approval form that changes project data. When the last step
 * finishes, or the form is approved, doBPM does the work. It reads the form's begin date, end date
 * and drafting account from a table in a workflow database, whose name comes from
 * System_ParamValue. It writes the dates back. If the begin date is today or earlier, it also sets
 * IsRun and calls CRM_HouseRight_Audit on the main database and, when enabled, on every other
 * configured database. TaskDelete calls the same procedure with @IsDel set to 1.
 */
using System;

using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;
using System.Data;
using COSystemLib;
using System.Data.SqlClient;
using System.Web.Configuration;

namespace PrideNex.Process
{
    public class HouseRightAudit : CustomBPMHandler
    {
        #region 构造函数
        /// <summary>
        /// 构造函数
        /// processName:表单名称
        /// 数据库表名为processName
        /// </summary>
        public HouseRightAudit()
            : base()
        {
            // The parameterless constructor sets a different process name from the constructors
            // that take a task id.
            processName = "项目信息数据修改申批流程";
        }

        public HouseRightAudit(int taskid)
            : base(taskid)
        {
            processName = "项目信息数据修改申批表";
        }

        public HouseRightAudit(int taskid, string processName)
            : base(taskid, processName)
        {
            processName = "项目信息数据修改申批表";
        }
        #endregion

        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, System.Xml.XmlDocument doc, string isSaved)
        {
            ReturnCode rt = new ReturnCode();
            try
            {
                // Only a finished final step with a non-empty StepID triggers the update; any
                // other step returns an empty string and changes nothing.
                if (StepID != "" && IsFinished == "1")//最后一步流程
                {
                    //更新项目权维护审批日期
                    doBPM(TaskID, StepID);
                }
            }
            catch (Exception EX)
            {
                // Any exception, including a negative code from the audit procedure, becomes a
                // non-empty returned message. The caller treats that as a failure instead of
                // moving the workflow on.
                rt.Summary = new PublicFrame().GetReplacedMessage(EX.Message);
                rt.Code = -999;
                return rt.Summary;
            }
            return "";//返回空代表顺利转入下一步流程
        }

        /// <summary>
        /// 审批单据
        /// </summary>
        /// <returns></returns>
        public override string Approved()
        {
            // The StepID comes from the first row of the task's workflow info; with no rows,
            // Approved does nothing and still returns empty.
            DataTable dtBPM = new BPMUtility().GetBPMInfo(TaskID);
            if (dtBPM.Rows.Count > 0)
            {
                doBPM(TaskID.ToString(), dtBPM.Rows[0]["StepID"].ToString());
            }
            return string.Empty;
        }

        /// <summary>
        /// 更新单据到systemDB
        /// </summary>
        /// <param name="TaskID"></param>
        /// <param name="StepID"></param>
        public void doBPM(string TaskID, string StepID)
        {
            string BeginDate = "";
            string EndDate = "";
            string AccountID = "";

            string sqlStr = "";
            sqlStr += " DECLARE @BPMDB VARCHAR(20)   \n";
            sqlStr += " DECLARE @SQL  NVARCHAR(4000)  \n";
            // The workflow database name is a stored parameter (type 100801, value 2). It is
            // joined into dynamic SQL, while TaskID is passed to sp_executesql as a real
            // parameter.
            sqlStr += " SELECT @BPMDB = ParamValue FROM System_ParamValue WHERE ParamTypeID = 100801 AND ParamValueID = 2  \n";
            sqlStr += " SELECT @SQL=N' SELECT a.* FROM '+@BPMDB+N'..BPM_项目信息修改审批表  a where a.TaskID = @TaskID '";
            sqlStr += " exec sp_executesql @SQL, N'@TaskID VARCHAR(20)', @TaskID ";

            ParameterList pmQuery = new ParameterList();
            pmQuery.addParameter("@TaskID", SqlDbType.VarChar, 20, TaskID);

            DataTable dt = new DataTable();
            DataSource.Query(sqlStr, pmQuery, dt);
            // With no matching form row, all three values stay empty and the default dates below
            // apply.
            if (dt.Rows.Count > 0)
            {
                BeginDate = dt.Rows[0]["BeginDate"].ToString();
                EndDate = dt.Rows[0]["EndDate"].ToString();
                AccountID = dt.Rows[0]["DraftAccount"].ToString();
            }

            // Only BeginDate is checked. If it is empty, BeginDate becomes today and EndDate today
            // plus ten days. If BeginDate is present, EndDate is kept as read, even when empty.
            if (string.IsNullOrEmpty(BeginDate))
            {
                BeginDate = DateTime.Now.ToString("yyyy-MM-dd");
                EndDate = DateTime.Now.AddDays(10).ToString("yyyy-MM-dd");
            }

            ParameterList pmUpdate = new ParameterList();
            pmUpdate.addParameter("@BeginDate", SqlDbType.VarChar, 50, BeginDate);
            pmUpdate.addParameter("@EndDate", SqlDbType.VarChar, 50, EndDate);
            pmUpdate.addParameter("@TaskID", SqlDbType.VarChar, 20, TaskID);

            // Both sides are reduced to dates, so a begin date of today counts as due. A future
            // begin date takes the else branch and only stores the dates.
            if (PublicFuction.CNullToDate(BeginDate) <= PublicFuction.CNullToDate(DateTime.Now.ToString("yyyy-MM-dd")))
            {
                sqlStr = " DECLARE @BPMDB VARCHAR(20)   \n";
                sqlStr += " DECLARE @SQL  NVARCHAR(4000)  \n";
                sqlStr += " SELECT @BPMDB = ParamValue FROM System_ParamValue WHERE ParamTypeID = 100801 AND ParamValueID = 2  \n";
                // IsRun = 1 marks the form as applied, alongside the final dates.
                sqlStr += " SELECT @SQL=N'Update '+@BPMDB+N'..BPM_项目信息修改审批表 set IsRun = 1,BeginDate=@BeginDate,EndDate=@EndDate Where TaskID=@TaskID' \n";
                sqlStr += " exec sp_executesql @SQL, N'@BeginDate VARCHAR(50), @EndDate VARCHAR(50), @TaskID VARCHAR(20)', @BeginDate, @EndDate, @TaskID ";
                DataSource.Execute(sqlStr, pmUpdate);

                ParameterList pm = new ParameterList();
                // @TaskID is passed only when non-empty. @UAccount is the form's drafting account,
                // which is empty if no form row was found.
                if (!string.IsNullOrEmpty(TaskID)) pm.addParameter("@TaskID", SqlDbType.VarChar, 20, TaskID);
                pm.addParameter("@UAccount", SqlDbType.VarChar, 50, AccountID);
                pm.addParameter("@UserID", SqlDbType.BigInt, 0, COSystemLib.Ado.SystemUsers.UserID);
                //----- 审核
                ReturnCode rtn = DataSource.RunProc("CRM_HouseRight_Audit", pm);
                // A negative code from the main database aborts with its summary as the exception
                // message.
                if (rtn.Code < 0) throw new Exception(rtn.Summary);

                int iRunCode = 0;

                // Running the audit on other databases happens only when the UsingDBAccess app
                // setting is exactly "1".
                if (WebConfigurationManager.AppSettings["UsingDBAccess"] != null && WebConfigurationManager.AppSettings["UsingDBAccess"] == "1")
                {
                    DBAccess[] DBAccessAll = new DBAccessPageUrl().GetDBAccessAll();
                    string strDBConn = string.Empty;
                    foreach (DBAccess De in DBAccessAll)
                    {
                        strDBConn = PublicFuction.Decrypt(De.ConnStr);
                        // Each stored connection string is decrypted first. Any that match the
                        // main connection are skipped, because the procedure has already run
                        // there.
                        if (strDBConn != SysConfig.ConnectionString)
                        {
                            SqlConnection NBSConn4DB = new SqlConnection(strDBConn);
                            ParameterList pmDB = new ParameterList();
                            if (!string.IsNullOrEmpty(TaskID)) pmDB.addParameter("@TaskID", SqlDbType.VarChar, 20, TaskID);
                            pmDB.addParameter("@UAccount", SqlDbType.VarChar, 50, AccountID);
                            pmDB.addParameter("@UserID", SqlDbType.BigInt, 0, COSystemLib.Ado.SystemUsers.UserID);
                            //----- 审核
                            rtn = DataSource.RunProc(NBSConn4DB, "CRM_HouseRight_Audit", pmDB, dt);
                            // Only positive codes are added up here; a negative code from another
                            // database does not throw, unlike the main call.
                            if (rtn.Code > 0)
                            {
                                iRunCode = iRunCode + rtn.Code;
                            }
                        }
                    }
                }
            }
            else
            {
                // For a future begin date, IsRun is left unchanged and CRM_HouseRight_Audit is not
                // called.
                sqlStr = " DECLARE @BPMDB VARCHAR(20)   \n";
                sqlStr += " DECLARE @SQL  NVARCHAR(4000)  \n";
                sqlStr += " SELECT @BPMDB = ParamValue FROM System_ParamValue WHERE ParamTypeID = 100801 AND ParamValueID = 2  \n";
                sqlStr += " SELECT @SQL=N'Update '+@BPMDB+N'..BPM_项目信息修改审批表 set BeginDate=@BeginDate,EndDate=@EndDate Where TaskID=@TaskID' \n";
                sqlStr += " exec sp_executesql @SQL, N'@BeginDate VARCHAR(50), @EndDate VARCHAR(50), @TaskID VARCHAR(20)', @BeginDate, @EndDate, @TaskID ";
                DataSource.Execute(sqlStr, pmUpdate);
            }
        }

        public override string TaskDelete(bool fromBPM)
        {
            ParameterList pm = new ParameterList();
            // @TaskID is added only when TaskID converts to a positive integer. The procedure's
            // result is ignored, and the method always returns an empty string.
            if (PublicFuction.CNullToInt(TaskID) > 0) pm.addParameter("@TaskID", SqlDbType.BigInt, 0, TaskID);
            pm.addParameter("@IsDel", SqlDbType.Int, 0, 1);
             pm.addParameter("@UserID", SqlDbType.BigInt, 0, COSystemLib.Ado.SystemUsers.UserID);
            DataSource.RunProc("CRM_HouseRight_Audit", pm);
            return string.Empty;
        }

    }
}
