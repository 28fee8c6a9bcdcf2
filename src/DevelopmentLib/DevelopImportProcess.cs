/*
 * Moves one task's imported payment-confirmation data from the main database to a partition
 * database and runs the business procedure Wygl_DevelopImportProcess_BPM_CustomBusiness there.
 * DoCustomBusiness and StepBtachApproved both resolve a DBAccess and a partition connection, run
 * that procedure, and read its first result cell as a "code|summary" pair. On first submission
 * DoCustomBusiness copies the task's rows of both BPM_HD_地产支付确认 tables with AddDataToSubServer and
 * stores the partition's DBID on the main row. Later steps find the partition again through that
 * stored DBID. When a task finishes with code 0, each Charge_DevelopCarCharge row is sent to the
 * smart community charge API and the parking system.
 */
using System;
using System.Collections.Generic;
using COSystemLib;
using COSystemLib.Ado;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using COSystemLib.Base;
using System.Collections;
using COSystemLib.BPMWorkFlow;
using BudgetManageLib;
using System.Web;
using Obtelix.MessageCenter.Bus;
using Obtelix.MessageCenter.Model;
using WyglClass.Charge;

namespace PrideNex.Process
{
    /// <summary>
    /// 地产支助导入确认流程
    /// </summary>
    public class DevelopImportProcess : CustomBPMHandler
    {
        public DevelopImportProcess()
            : base()
        {
            this.processName = "地产支付导入确认流程";
        }

        public DevelopImportProcess(int taskid)
            : base(taskid)
        {
            this.processName = "地产支付导入确认流程";
        }

        public DevelopImportProcess(int taskid, string processName)
            : base(taskid, processName)
        {
            // The processName argument goes to the base constructor but is then overwritten here,
            // so every constructor leaves the same fixed process name on the instance.
            this.processName = "地产支付导入确认流程";
        }

        /// <summary>                
        /// 从主库获得数据               
        /// </summary>                
        /// <returns></returns>          
        private DataTable GetDataFromMain(string sql, string mainConn)
        {
            // Runs the caller's SQL against the given connection string and returns the filled
            // table, which is empty rather than null when no row matches. Exceptions are not
            // caught here; AddDataToSubServer catches them and reports code -100.
            DataTable dt = new DataTable();
            SqlConnection Connection = new SqlConnection(mainConn);
            DataSource.Query(Connection, sql, null, dt);

            return dt;
        }

        /// <summary>                
        /// 获得字段的名称               
        /// </summary>                
        /// <returns></returns>          
        private Hashtable GetColumnName(string connStr, string tableName)
        {
            // Builds a name-to-same-name map of the table's columns as seen through connStr.
            // AddDataToSubServer uses it as SqlBulkCopy column mappings, so columns are matched by
            // name instead of by position.
            try
            {
                Hashtable columnHashtable = new Hashtable();
                DataTable dataTable = new DataTable();
                SqlConnection conn = new SqlConnection(connStr);
                // object_id resolves the table name in the target database, so the column list
                // reflects the partition's schema, not the main server's.
                string sql = "select name from syscolumns where id=object_id(@TableName)";
                ParameterList param = new ParameterList();
                param.addParameter("@TableName", SqlDbType.NVarChar, 128, tableName);
                DataSource.Query(conn, sql, param, dataTable);
                if (dataTable != null)
                {

                    for (int i = 0; i < dataTable.Rows.Count; i++)
                    {
                        string column = dataTable.Rows[i]["name"].ToString();
                        // A column named ID in any letter case is left out of the map, so the bulk
                        // copy never writes the source row's ID into the destination.
                        if (!column.ToUpper().Equals("ID"))
                        {
                            columnHashtable.Add(column, column);
                        }

                    }
                }
                return columnHashtable;
            }
            catch (Exception)
            {
                // Any failure yields null instead of an exception; the caller then adds no
                // mappings, and SqlBulkCopy falls back to matching columns by ordinal position.
                return null;
            }

        }

        /// <summary>                
        /// 添加日志               
        /// </summary>                
        /// <returns></returns>          
        private void AddLog(string msg)
        {
            // Writes one row to System_OperationLog on the default DataSource connection under
            // SystemUsers.UserID, with a blank IP and TypeID 0. Every progress and error message
            // in this class is recorded through this method.
            string sql = @"INSERT INTO dbo.System_OperationLog( UserID ,Summary ,OperatorDate ,IP ,TypeID )
                            VALUES (@UserID,@Summary,GETDATE(),'',0)";
            ParameterList param = new ParameterList();
            param.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            param.addParameter("@Summary", SqlDbType.VarChar, 500, msg);
            DataSource.Execute(sql, param);
        }

        /// <summary>
        /// 去掉连接串中的密码
        /// </summary>
        /// <returns></returns>
        private static string HidePassword(string connString)
        {
            try
            {
                // Parses the string and drops the Password key, so a connection string can be
                // written to the log. For example, "Data Source=db1;User ID=u;Password=p" becomes
                // "Data Source=db1;User ID=u". A null input is treated as empty and gives an empty
                // result.
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connString ?? string.Empty);
                builder.Remove("Password");
                return builder.ConnectionString;
            }
            catch (Exception)
            {
                // A string that SqlConnectionStringBuilder cannot parse is logged as empty rather
                // than echoed.
                return string.Empty;
            }
        }

        /// <summary>                
        /// 获得BLL数据库连接               
        /// </summary>                
        /// <returns></returns>          
        private SqlConnection GetBllServer(string mainConnString, out string connString)
        {
            SqlConnection Connection = null;
            connString = string.Empty;
            // Finds the partition's System_ParamValue entry (ParamTypeID 90100585) whose
            // ParamValueID equals the DBID saved on this task's BPM_HD_地产支付确认 row on the main
            // server. The task ID is concatenated into the text, and TOP 1 picks a single DBID if
            // the task has several rows.
            string sql = @"select * from System_ParamValue with(nolock) where ParamTypeID = 90100585 and ParamValueID = (
	                            SELECT TOP 1 DBID FROM BPM_HD_地产支付确认 with(nolock) WHERE TaskID = " + taskID + @"
                            )";

            DataTable dt = new DataTable();
            try
            {
                SqlConnection mainConn = new SqlConnection(mainConnString);
                DataSource.Query(mainConn, sql, null, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    // ParamValue is stored encrypted. It is decrypted into the out parameter so
                    // callers can both open the partition and pass the plain string to
                    // AddDataToSubServer.
                    connString = PublicFuction.Decrypt(PublicFuction.CNullToStr(dt.Rows[0]["ParamValue"]));
                    Connection = new SqlConnection(connString);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed. The caller then receives a null connection and
                // an empty connString, the same result as when no matching row exists.
                string msg = string.Format("地产支付导入确认流程TaskID={0}" + ex.Message + " " + ex.StackTrace, taskID);
                this.AddLog(msg);
            }

            return Connection;
        }

        public override string StepBtachApproved(bool isTaskFinish, int stepid)
        {
            DataTable dt = new DataTable();
            ReturnCode returnCode = new ReturnCode();
            try
            {
                // Batch approval path. It mirrors the step branch of DoCustomBusiness but never
                // copies data or updates IsSubmitCheck.
                DBAccessPageUrl pages = new DBAccessPageUrl();
                DBAccess dbAccess = pages.GetDBAccess();

                if (dbAccess == null)
                {
                    // With no DBAccess from the page context, the task's own partition record is
                    // looked up, but only when the UsingDBAccess setting is "1". Otherwise
                    // dbAccess stays null and nothing below runs.
                    if (ConfigurationSettings.AppSettings["UsingDBAccess"] == "1")
                    {
                        dbAccess = GetDBAccess(pages.GetMainServer());
                    }
                }
                if (dbAccess != null)
                {
                    SqlConnection bllConn = null;
                    SqlConnection mainConn = null;
                    string bllConnStr = string.Empty;


                    string mainConnectionString = pages.GetMainServer();
                    mainConn = new SqlConnection(mainConnectionString);
                    // For a real task the partition is taken from the DBAccess connection string.
                    // When taskID is -1, the partition is looked up through the DBID stored for
                    // that task ID on the main server.
                    if (taskID != -1)
                    {
                        string DBConnectionString = PublicFuction.Decrypt(dbAccess.ConnStr);
                        bllConn = new SqlConnection(DBConnectionString);
                    }
                    else
                    {
                        bllConn = GetBllServer(mainConnectionString, out bllConnStr);
                    }

                    string isFinished = isTaskFinish ? "1" : "0";
                    ParameterList param = new ParameterList();
                    // IsSaved is fixed to "0" for batch approval. IsFinished is "1" only when the
                    // batch step finishes the whole task.
                    param.addParameter("@TaskID", SqlDbType.VarChar, 50, taskID);
                    param.addParameter("@StepID", SqlDbType.VarChar, 50, this.StepID);
                    param.addParameter("@IsSaved", SqlDbType.VarChar, 50, "0");
                    param.addParameter("@IsFinished", SqlDbType.VarChar, 50, isFinished);
                    // A missing session user falls back to user ID 1 instead of failing.
                    param.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                    string procName = "Wygl_DevelopImportProcess_BPM_CustomBusiness";
                    returnCode = DataSource.RunProc(bllConn, procName, param, dt);

                    if (dt != null && dt.Rows.Count > 0)
                    {
                        string ReturnValue = dt.Rows[0][0].ToString();
                        // The procedure reports through its first cell. For example, "-100|余额不足"
                        // sets Code to -100 and Summary to the text after the bar. A cell with no
                        // bar, or with the bar at position 0, leaves the RunProc result unchanged.
                        if (ReturnValue.IndexOf("|") > 0)
                        {
                            returnCode.Code = PublicFuction.CNullToInt(ReturnValue.Split('|')[0]);
                            returnCode.Summary = ReturnValue.Split('|')[1];
                        }
                    }
                    //调用智能停车接口进行收费同步
                    if (returnCode.Code == 0 && isFinished == "1")
                    {
                        // Charge sync runs only after the procedure reports code 0 and the task is
                        // finished.
                        DataTable calcTable = new DataTable();
                        param = new ParameterList();
                        param.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                        // Charge_DevelopCarCharge is run on the partition with no parameters. Each
                        // row it returns describes one monthly car charge to publish.
                        DataSource.RunProc(bllConn, "Charge_DevelopCarCharge", null, calcTable);
                        if (calcTable != null && calcTable.Rows.Count > 0)
                        {
                            SmartCommunity smartCommunity = new SmartCommunity(dbAccess.ConnStr);
                            for (int i = 0; i < calcTable.Rows.Count; i++)
                            {
                                // The charge amount is sent in cents. Convert.ToInt32 rounds a
                                // decimal half to even, so 12.345 becomes 1234.5 and then 1234,
                                // and 12.355 becomes 1236.
                                int money = Convert.ToInt32(PublicFuction.CNullToDec(calcTable.Rows[i]["ActualChargeSum"]) * 100);
                                string carNo = PublicFuction.CNullToStr(calcTable.Rows[i]["CarNum"]);
                                string houseShortName = PublicFuction.CNullToStr(calcTable.Rows[i]["HouseShortName"]);
                                string erpHouseId = calcTable.Rows[i]["HouseID"].ToString();
                                // Dates are normalised to yyyy-MM-dd. A null or unparsable date
                                // throws, which the outer catch turns into code -999, and rows not
                                // yet sent are skipped.
                                string endDate = DateTime.Parse(calcTable.Rows[i]["CalcEndDate"].ToString()).ToString("yyyy-MM-dd");
                                string startDate = DateTime.Parse(calcTable.Rows[i]["CalcStartDate"].ToString()).ToString("yyyy-MM-dd");
                                string erpPrecinctId = calcTable.Rows[i]["PrecinctID"].ToString();
                                // Each row becomes one monthly charge with a fresh GUID serial
                                // number. PrecinctID fills both courtId and courtErpId, and
                                // HouseID serves as the carport's ERP ID.
                                Erp2SmartCommunityHD.chargeOnlineObj obj = new Erp2SmartCommunityHD.chargeOnlineObj
                                {
                                    money = money,
                                    chargeType = "MONTH",
                                    chargeNum = 1,
                                    carNum = carNo,
                                    carportCode = "",
                                    carportErpId = erpHouseId,
                                    chargeMode = 9,
                                    validEndTime = endDate,
                                    validStartDate = startDate,
                                    serialNumber = Guid.NewGuid().ToString(),
                                    courtId = erpPrecinctId,
                                    precinctShortName = houseShortName,
                                    courtErpId = erpPrecinctId
                                };
                                string m = Newtonsoft.Json.JsonConvert.SerializeObject(obj);
                                // The JSON body goes to the chargeOnline endpoint; what
                                // Post2Community does with the reply is not inspected here.
                                smartCommunity.Post2Community(m, "chargeOnline", "/api/parkinglotapp/chargeOnline");
                                //同步停车场数据
                                WyglClass.ParingCloud.ParkingCloud parkingCloud = new WyglClass.ParingCloud.ParkingCloud(dbAccess.ConnStr);
                                // After the charge post, the same house and the charge row's ID
                                // are sent to the parking system.
                                parkingCloud.PostDataToParkingSystemDevelop(0, PublicFuction.CNullToInt64(calcTable.Rows[i]["HouseID"].ToString()), 3, 0, PublicFuction.CNullToInt64(calcTable.Rows[i]["ID"]));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is reduced to code -999 with the message passed through
                // GetReplacedMessage.
                returnCode.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                returnCode.Code = -999;
            }

            // Only code 100 counts as success and returns an empty string. Every other code,
            // including 0 after a successful sync, returns its Summary text.
            if (returnCode.Code == 100)
            {
                return "";
            }
            else
            {
                return returnCode.Summary;
            }
        }

        /// <summary>
        /// 当编写自定义流程
        /// </summary>
        /// <param name="TaskID"></param>
        /// <param name="Method"></param>
        /// <param name="doc"></param>
        /// <param name="isSaved">是否保存数据</param>
        /// <returns></returns>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, System.Xml.XmlDocument doc, string isSaved)
        {
            // The TaskID parameter is used only in log text. Every query and procedure call below
            // uses the inherited taskID field.
            string msg = string.Format("地产支付导入确认流程TaskID={0} DoCustomBusiness开始 StepID={1} IsFinished={2}", TaskID, StepID, IsFinished);
            this.AddLog(msg);

            DataTable dt = new DataTable();
            ReturnCode returnCode = new ReturnCode();
            try
            {
                // A missing session user is treated as an expired login and rejected before any
                // database work. The catch below turns it into the returned message.
                if (System.Web.HttpContext.Current.Session["UserID"] == null)
                {
                    throw new NSBPMException("登录信息过期，请重新登陆");
                }

                string sql = string.Empty;
                SqlConnection bllConn = null;
                SqlConnection mainConn = null;
                DBAccessPageUrl pages = new DBAccessPageUrl();
                DBAccess dbAccess = pages.GetDBAccess();
                ParameterList param = new ParameterList();
                // Parameters for the business procedure are built once and shared by both branches
                // below. @DBID is added later, and only on first submission.
                param.addParameter("@TaskID", SqlDbType.VarChar, 50, taskID);
                param.addParameter("@StepID", SqlDbType.VarChar, 50, StepID);
                param.addParameter("@IsSaved", SqlDbType.VarChar, 50, isSaved);
                param.addParameter("@IsFinished", SqlDbType.VarChar, 50, IsFinished);
                param.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                string procName = "Wygl_DevelopImportProcess_BPM_CustomBusiness";

                string bllConnStr = string.Empty;
                // A StepID of "" marks the initial submission. For later steps with no DBAccess in
                // the page context, the partition record stored for the task is looked up, but
                // only when UsingDBAccess is "1".
                if (StepID != "" && dbAccess == null)
                {
                    if (ConfigurationSettings.AppSettings["UsingDBAccess"] == "1")
                    {
                        dbAccess = GetDBAccess(pages.GetMainServer());
                    }
                }

                if (dbAccess != null)
                {
                    string mainConnectionString = pages.GetMainServer();
                    mainConn = new SqlConnection(mainConnectionString);
                    // On first submission the current DBAccess chooses the partition. Later steps,
                    // or a taskID of -1, locate the partition through the DBID saved on the main
                    // row, which the first submission writes.
                    if (StepID == "" && taskID != -1)
                    {
                        bllConnStr = PublicFuction.Decrypt(dbAccess.ConnStr);
                        bllConn = new SqlConnection(bllConnStr);
                    }
                    else
                    {
                        bllConn = GetBllServer(mainConnectionString, out bllConnStr);
                    }
                    if (StepID == "" && taskID != -1)
                    {
                        // Copying must precede the procedure call so the partition already holds
                        // the task's rows. A -100 from either copy aborts the submission through
                        // the catch below.
                        param.addParameter("@DBID", SqlDbType.Int, 0, dbAccess.DBAccessID);
                        string msg2 = string.Format("地产支付导入确认流程TaskID={0} mainConn={1}", taskID, HidePassword(mainConnectionString));
                        string msg3 = string.Format("地产支付导入确认流程TaskID={0} SubConn={1}", taskID, HidePassword(bllConnStr));
                        this.AddLog(msg2);
                        this.AddLog(msg3);
                        ReturnCode subCode = this.AddDataToSubServer("BPM_HD_地产支付确认", mainConnectionString, bllConnStr);
                        if (subCode.Code == -100)
                            throw new NSBPMException(subCode.Summary);
                        subCode = this.AddDataToSubServer("BPM_HD_地产支付确认子表", mainConnectionString, bllConnStr);
                        if (subCode.Code == -100)
                            throw new NSBPMException(subCode.Summary);
                        // Marks the main row as submitted and records which partition holds its
                        // data. GetBllServer and GetDBAccess depend on this DBID in later steps.
                        sql = @"UPDATE BPM_HD_地产支付确认 SET IsSubmitCheck = 1,DBID = " + dbAccess.DBAccessID + " WHERE TaskID = " + taskID;
                        string msg4 = string.Format("更新分区编号sql={0} TaskID={1}", sql, taskID);
                        this.AddLog(msg4);
                        DataSource.Execute(mainConn, sql, null);
                    }

                    // For an intermediate step IsSubmitCheck stays 1; when the task finishes it
                    // becomes 2. These updates go to the main server, while the procedure below
                    // runs on the partition.
                    if (StepID != "" && IsFinished == "0")
                    {
                        sql = @"UPDATE BPM_HD_地产支付确认 SET IsSubmitCheck = 1 WHERE TaskID = " + taskID;
                        DataSource.Execute(mainConn, sql, null);
                    }

                    if (StepID != "" && IsFinished == "1")
                    {
                        sql = @"UPDATE BPM_HD_地产支付确认 SET IsSubmitCheck = 2 WHERE TaskID = " + taskID;
                        DataSource.Execute(mainConn, sql, null);
                        string msg5 = string.Format("地产支付导入确认流程TaskID={0} 流程结束", taskID);
                        this.AddLog(msg5);
                    }
                    // The business procedure runs on the partition connection with the shared
                    // parameters.
                    returnCode = DataSource.RunProc(bllConn, procName, param, dt);

                    //调用智能停车接口进行收费同步
                    if (returnCode.Code == 0 && StepID != "" && IsFinished == "1")
                    {
                        // Same charge and parking sync as in StepBtachApproved, triggered only on
                        // a finishing step with code 0. A failure here is caught below and
                        // returned as the error message.
                        DataTable calcTable = new DataTable();
                        param = new ParameterList();
                        param.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                        DataSource.RunProc(bllConn, "Charge_DevelopCarCharge", null, calcTable);
                        if (calcTable != null && calcTable.Rows.Count > 0)
                        {
                            SmartCommunity smartCommunity = new SmartCommunity(dbAccess.ConnStr);
                            for (int i = 0; i < calcTable.Rows.Count; i++)
                            {
                                int money = Convert.ToInt32(PublicFuction.CNullToDec(calcTable.Rows[i]["ActualChargeSum"]) * 100);
                                string carNo = PublicFuction.CNullToStr(calcTable.Rows[i]["CarNum"]);
                                string houseShortName = PublicFuction.CNullToStr(calcTable.Rows[i]["HouseShortName"]);
                                string erpHouseId = calcTable.Rows[i]["HouseID"].ToString();
                                string endDate = DateTime.Parse(calcTable.Rows[i]["CalcEndDate"].ToString()).ToString("yyyy-MM-dd");
                                string startDate = DateTime.Parse(calcTable.Rows[i]["CalcStartDate"].ToString()).ToString("yyyy-MM-dd");
                                string erpPrecinctId = calcTable.Rows[i]["PrecinctID"].ToString();
                                Erp2SmartCommunityHD.chargeOnlineObj obj = new Erp2SmartCommunityHD.chargeOnlineObj
                                {
                                    money = money,
                                    chargeType = "MONTH",
                                    chargeNum = 1,
                                    carNum = carNo,
                                    carportCode = "",
                                    carportErpId = erpHouseId,
                                    chargeMode = 9,
                                    validEndTime = endDate,
                                    validStartDate = startDate,
                                    serialNumber = Guid.NewGuid().ToString(),
                                    courtId = erpPrecinctId,
                                    precinctShortName = houseShortName,
                                    courtErpId = erpPrecinctId
                                };
                                string m = Newtonsoft.Json.JsonConvert.SerializeObject(obj);
                                smartCommunity.Post2Community(m, "chargeOnline", "/api/parkinglotapp/chargeOnline");
                                //同步停车场数据
                                WyglClass.ParingCloud.ParkingCloud parkingCloud = new WyglClass.ParingCloud.ParkingCloud(dbAccess.ConnStr);
                                parkingCloud.PostDataToParkingSystemDevelop(0, PublicFuction.CNullToInt64(calcTable.Rows[i]["HouseID"].ToString()), 3, 0,PublicFuction.CNullToInt64(calcTable.Rows[i]["ID"]));
                            }
                        }
                    }
                }
                else
                {
                    // Without any DBAccess, the procedure runs on DataSource's default connection
                    // and no data is copied.
                    string msg2 = string.Format("地产支付导入确认流程TaskID={0} dbAccess=null", taskID);
                    this.AddLog(msg2);
                    returnCode = DataSource.RunProc(procName, param, dt);
                }
                if (dt != null && dt.Rows.Count > 0)
                {
                    string ReturnValue = dt.Rows[0][0].ToString();
                    // The first cell is parsed as "code|summary". For example, "-100|Error" sets
                    // Code to -100, which is then thrown and reported through the catch.
                    if (ReturnValue.IndexOf("|") > 0)
                    {
                        returnCode.Code = PublicFuction.CNullToInt(ReturnValue.Split('|')[0]);
                        returnCode.Summary = ReturnValue.Split('|')[1];
                    }
                    if (returnCode.Code == -100)
                        throw new NSBPMException(ReturnValue.Split('|')[1]);
                }

            }
            catch (Exception ex)
            {
                // Errors are logged with the exception message and returned at once as the cleaned
                // summary.
                returnCode.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                returnCode.Code = -999;
                string msg2 = string.Format("地产支付导入确认流程申请TaskID={0} DoCustomBusiness异常[{1}]", TaskID, ex.Message);
                this.AddLog(msg2);
                return returnCode.Summary;
            }

            // Unlike StepBtachApproved, any non-negative code, including 0, counts as success and
            // returns an empty string.
            if (returnCode.Code < 0) return returnCode.Summary;
            return string.Empty;
        }

        /// <summary>                
        /// 检查数据到分库               
        /// </summary>                
        /// <returns></returns>          
        private ReturnCode CheckDataToSubServer(string mainConn, string subConn)
        {
            // Resynchronises the partition copy of this task. It first deletes the task's rows
            // from both tables on the partition and then copies them again from the main server.
            ReturnCode returnCode = new ReturnCode();

            SqlConnection conn = new SqlConnection(subConn);
            string sql;
            try
            {
                // Both DELETE statements are sent as one batch. The comment below gives the
                // reason: clearing first keeps a re-created task from mixing old and new rows.
                sql = " DELETE FROM BPM_HD_地产支付确认 WHERE TaskID=" + taskID;
                sql += " DELETE FROM BPM_HD_地产支付确认子表 WHERE TaskID=" + taskID;
                DataSource.Execute(conn, sql, null);

                //为了避免不同步，这边先清空一次（如果之前成功更新了，这个无影响；如果没成功，那案件之前删除重新建，这个也可防止数据结果不完整）
                string msg = string.Format("地产支付导入确认流程TaskID={0} mainConn={1}", taskID, HidePassword(mainConn));
                string msg2 = string.Format("地产支付导入确认流程TaskID={0} SubConn={1}", taskID, HidePassword(subConn));
                this.AddLog(msg);
                this.AddLog(msg2);
                // The copies report failure through their ReturnCode rather than by throwing, and
                // those codes are not inspected here.
                this.AddDataToSubServer("BPM_HD_地产支付确认", mainConn, subConn);
                this.AddDataToSubServer("BPM_HD_地产支付确认子表", mainConn, subConn);
                // Code 100 is set once both copies have been attempted. Only an exception from the
                // delete or the logging step gives -100.
                returnCode.Code = 100;
            }
            catch (Exception ex)
            {
                returnCode.Code = -100;
                returnCode.Summary = new PublicFrame().GetReplacedMessage(ex.Message);

                string msg = string.Format("地产支付导入确认流程TaskID={0} 异常[{1}]", taskID, returnCode.Summary);
                this.AddLog(msg);
            }
            return returnCode;
        }


        /// <summary>                
        /// 添加数据到分库               
        /// </summary>                
        /// <returns></returns>          
        private ReturnCode AddDataToSubServer(string tableName, string mainConn, string subConn)
        {
            // Copies all rows for this task from one table on the main server into the same table
            // on the partition, inside a single transaction. It returns 100 on success and -100 on
            // error. When the main server has no rows, the code is left unset.
            ReturnCode returnCode = new ReturnCode();
            SqlTransaction trans = null;
            SqlConnection conn = new SqlConnection(subConn);
            try
            {
                string sql;
                DataTable dataTable;
                try
                {

                    // The table name is concatenated into the SQL, so callers pass only the fixed
                    // table names used in this class.
                    sql = @"SELECT * FROM " + tableName + " WHERE TaskID = " + taskID;
                    dataTable = this.GetDataFromMain(sql, mainConn);

                    // When nothing needs copying, no connection is opened and no transaction is
                    // started.
                    if (dataTable != null && dataTable.Rows.Count > 0)
                    {

                        // Mappings come from the destination's columns. Each mapped name must also
                        // exist in the main server's result, or WriteToServer throws; extra source
                        // columns are ignored.
                        Hashtable columnHashtable = this.GetColumnName(subConn, tableName);
                        //如果表关闭就打开   
                        if (conn.State == ConnectionState.Closed)
                        {
                            conn.Open();
                        }
                        // The bulk copy is enlisted in this transaction, so either all rows are
                        // committed or none are. KeepIdentity has no effect on ID because the
                        // mappings leave it out.
                        using (trans = conn.BeginTransaction())
                        {
                            //将数据拷贝到连接的数据库表    
                            using (SqlBulkCopy sqlBulkCopy = new SqlBulkCopy(conn, SqlBulkCopyOptions.KeepIdentity, trans))
                            {
                                if (columnHashtable != null)
                                {
                                    foreach (string key in columnHashtable.Keys)
                                    {
                                        sqlBulkCopy.ColumnMappings.Add(key, columnHashtable[key].ToString());
                                    }
                                }
                                //定义批量插入数量为3000   
                                sqlBulkCopy.BatchSize = 3000;
                                // The timeout is in seconds, so a single copy may run for up to
                                // 6000 seconds. Rows are sent in batches of 3000 within the one
                                // transaction.
                                sqlBulkCopy.BulkCopyTimeout = 6000; //超时时间   
                                sqlBulkCopy.DestinationTableName = tableName;
                                //把新数据批量插入   
                                sqlBulkCopy.WriteToServer(dataTable);
                            }
                            //提交事务    
                            trans.Commit();
                        }

                        // Success is logged with the table name after the commit.
                        returnCode.Code = 100;
                        string msg = string.Format("地产支付导入确认流程TaskID={0} 主服务器表{1}同步完成", taskID, tableName);
                        this.AddLog(msg);
                    }
                    else
                    {
                        // A table with no rows for the task is logged as empty and not treated as
                        // an error.
                        string msg = string.Format("地产支付导入确认流程TaskID={0} 主服务器表[{1}]无数据", taskID, tableName);
                        this.AddLog(msg);
                    }
                }
                catch (Exception ex)
                {
                    // After Commit or after the using block disposes the transaction,
                    // trans.Connection is null, so Rollback is called only on a transaction that
                    // is still active.
                    if (null != trans && trans.Connection != null)
                    {
                        trans.Rollback();
                    }
                    returnCode.Code = -100;
                    returnCode.Summary = new PublicFrame().GetReplacedMessage(ex.Message);

                    string msg = string.Format("地产支付导入确认流程TaskID={0} 异常[{1}]", taskID, returnCode.Summary);
                    this.AddLog(msg);
                }

            }
            finally
            {
                // The connection is closed here on both success and failure, but only if it was
                // opened.
                if (conn != null && conn.State == ConnectionState.Open)
                {
                    conn.Close();
                    conn.Dispose();
                }
            }
            return returnCode;
        }

        public override bool BeforeRecedeBack(int fromStepID, int[] toStepIDs)
        {
            // Recall of this process is always refused by throwing NSBPMException.
            throw new NSBPMException("该流程不能取回，请使用调度功能！");
        }

        public override bool BeforeAbort(bool fromBPM)
        {
            // Cancelling this process is always refused by throwing NSBPMException.
            throw new NSBPMException("该流程不能撤销，要作废流程请使用删除功能！");
        }

        public DBAccess GetDBAccess(string mainConnString)
        {
            // Same partition lookup as GetBllServer, but ParamValue is kept encrypted in ConnStr.
            // Callers decrypt it before connecting.
            string sql = @"select * from System_ParamValue with(nolock) where ParamTypeID = 90100585 and ParamValueID = (
	                            SELECT TOP 1 DBID FROM dbo.BPM_HD_地产支付确认 with(nolock) WHERE TaskID = " + taskID + @"
                            )";

            DataTable dt = new DataTable();
            DBAccess db = new DBAccess();
            SqlConnection mainConn = new SqlConnection(mainConnString);
            DataSource.Query(mainConn, sql, null, dt);
            // With no matching row the method still returns a non-null, unfilled DBAccess, so
            // callers' null checks pass. Query errors and a non-numeric ParamValueID are not
            // caught.
            if (dt.Rows.Count > 0)
            {
                db.DBAccessID = long.Parse(dt.Rows[0]["ParamValueID"].ToString());
                db.DBAccessName = dt.Rows[0]["ParamValueName"].ToString();
                db.ConnStr = dt.Rows[0]["ParamValue"].ToString();
            }
            // The result is the lookup's first row, or an empty object if nothing matched.
            return db;
        }
    }
}
