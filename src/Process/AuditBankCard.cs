/*
 * Hooks a bank-card approval process into the BPM workflow by validating the form's drafter and
 * employee rows before a step is approved, and calling a stored procedure when the custom business
 * step runs on a finished task. A single approval checks the submitted XML form, while a batch
 * approval reloads the saved detail rows from the BPM database by TaskID. For each employee, the
 * checks confirm the employee exists in the user table, compare hire dates with the application
 * date, and reject an employee already listed on another running task of this process. The BPM
 * database name is read from System_ParamValue inside each batch and used in dynamic SQL run
 * through exec. Deletion is refused when the task's main-table row has IsRun 2.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Xml;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

using COSystemLib;
using COSystemLib.Base;
using COSystemLib.Ado;
using COSystemLib.BPMWorkFlow;

namespace PrideNex.Process
{
    /// <summary>
    /// 发薪银行卡审批
    /// </summary>
    public class AuditBankCard : CustomBPMHandler
    {
        /// <summary>
        /// Each of the three constructors sets processName to the same fixed process name after the
        /// base constructor runs.
        /// </summary>
        public AuditBankCard(): base()
        {
            this.processName = "发薪银行卡审批流程"; 
        }
        public AuditBankCard(int taskid)
            : base(taskid)
        {
            this.processName = "发薪银行卡审批流程"; 
        }

        public AuditBankCard(int taskid, string processName)
            : base(taskid, processName)
        {
            // The processName argument only reaches the base constructor, because it is
            // overwritten here with the fixed name.
            this.processName = "发薪银行卡审批流程"; 
        }

        const string FIRST_NODENAME = "开始";
        const string SECOND_NODENAME = "填报";

        /// <summary>
        /// 自定义业务 发薪银行卡审批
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
            //返回对象
            ReturnCode rc = new ReturnCode();
            try
            {
                // XML2Business maps the form to a business code and calls Business2BPM, which runs
                // the stored procedure only when IsFinished is "1".
                XML2Business(doc, TaskID, StepID, IsFinished);
            }
            catch (Exception ex)
            {
                // The message goes through GetReplacedMessage and is rethrown as NSBPMException,
                // so the BPM engine sees the failure; rc itself is never returned.
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
                throw new NSBPMException(rc.Summary);
            }
            // An empty string is the success result.
            return "";
        }

        public override bool BeforeDelete(bool fromBPM)
        {
            // The database name comes from the System_ParamValue row with ParamTypeID 100801 and
            // ParamValueID 2. It cannot be a variable in static SQL, so the SELECT against that
            // database is assembled into @SQL as text.
            string strSQL = " DECLARE @BPMDB VARCHAR(20)   \n";
            strSQL += " DECLARE @SQL  VARCHAR(4000)  \n";
            strSQL += " SELECT @BPMDB = ParamValue FROM System_ParamValue WHERE ParamTypeID = 100801 AND ParamValueID = 2  \n";
            strSQL += " SELECT @SQL=' Select IsRun From '+@BPMDB+'..BPM_YJL_发薪银行卡审批表 A with(nolock) Where IsRun=2   ";

            // TaskID is an int, so its string is never empty and the filter is always appended
            // (for example " AND A.TaskID= 57" inside the quoted @SQL text).
            if (!string.IsNullOrEmpty(this.TaskID.ToString()))
            {
                strSQL = strSQL + " AND A.TaskID= " + this.TaskID;
            }
            // The trailing quote closes the @SQL literal before exec runs it.
            strSQL += " ' exec(@SQL) ";

            DataTable dt = new DataTable();

            DataSource.Query(strSQL, null, dt);

            // Any returned row means this task's record already has IsRun 2, and throwing stops
            // the BPM engine from deleting the instance.
            if (dt.Rows.Count > 0)
            {
                throw new NSBPMException("发薪银行卡审批流程相关业务已经执行，不能执行本操作！");
            }

            return true;
        }

        /// <summary>
        /// Both the "post" and "process" methods validate the form. A single "process" approval
        /// reads the XML form, while a batch approval has no form and reloads the detail rows by
        /// TaskID. Any other Method value passes without checks.
        /// </summary>
        public override bool BeforeStepApproved(bool isBatchApproved, string Method, XmlDocument doc)
        {
            //方法1
            if (Method.ToLower().Equals("post"))
            {
                string tableName = "";
                XmlNodeList nodeList = doc.SelectNodes("//XForm/FormData");
                if (nodeList.Count > 0)
                {
                    // The name of the first child element under FormData identifies which form
                    // table was submitted. Only the two tables of this process go on to
                    // validation, and any other form returns true straight away.
                    tableName = nodeList.Item(0).FirstChild.Name;
                }

                switch (tableName)
                {
                    case "BPM_YJL_发薪银行卡审批子表": break;
                    case "BPM_YJL_发薪银行卡审批表": break;
                    default: return true;
                }
                // TaskID 0 is passed here, so the running-task check in GetRuningCheckBank
                // excludes no task; the "process" branch passes the handler's own TaskID so the
                // current task is not counted against itself.
                CheckBankAccount(doc, 0);
            }

            //方法2
            else if (Method.ToLower().Equals("process"))
            {
                //isBatchApproved 是否是批量审批 true：批量审批、 false：非批量审批
                if (isBatchApproved == false)
                {
                    string tableName = "";
                    XmlNodeList nodeList = doc.SelectNodes("//XForm/FormData");
                    if (nodeList.Count > 0)
                    {
                        tableName = nodeList.Item(0).FirstChild.Name;
                    }

                    switch (tableName)
                    {
                        case "BPM_YJL_发薪银行卡审批子表": break;
                        case "BPM_YJL_发薪银行卡审批表": break;
                        default: return true;
                    }
                    CheckBankAccount(doc, TaskID);
                }
                else
                {
                    #region 批量审批业务判断
                    // A batch approval with TaskID 0 skips validation.
                    if (TaskID != 0)
                    {
                        string _BusinessCode = "";

                        DataTable dtBPM = new BPMUtility().GetBPMInfo(TaskID);
                        if (dtBPM.Rows.Count > 0)
                        {
                            // The BusinessCode from the BPM task info decides whether the batch
                            // belongs to this process. Only "1025" is validated.
                            _BusinessCode = dtBPM.Rows[0]["BusinessCode"].ToString();
                        }

                        switch (_BusinessCode)
                        {
                            case "1025": break;
                            default: return true;
                        }
                        CheckBankAccount(TaskID);
                    }
                    #endregion
                }
            }

            return true;
        }

        /// <summary>
        /// All three switch branches assign "1025", so Business2BPM always receives that code
        /// whatever the form table is.
        /// </summary>
        public void XML2Business(XmlDocument doc, string TaskID, string StepID, string IsFinished)
        {
            #region XML2Business
            string tableName = "";
            string strBusinessCode = "";

            XmlNodeList nodeList = doc.SelectNodes("//XForm/FormData");

            if (nodeList.Count > 0)
            {
                tableName = nodeList.Item(0).FirstChild.Name;
            }

            switch (tableName)
            {
                case "BPM_YJL_发薪银行卡审批表":
                    strBusinessCode = "1025";
                    break;
                case "BPM_YJL_发薪银行卡审批子表":
                    strBusinessCode = "1025";
                    break;
                default:
                    strBusinessCode = "1025";
                    break;
            }

            // IsFinished is passed on as Status, which gates the stored procedure.
            Business2BPM(TaskID, StepID, strBusinessCode, IsFinished);
            #endregion
        }

        #region Business2BPM
        /// <summary>
        /// Business2BPM
        /// </summary>
        /// <param name="BusinessCode">1025</param>
        public void Business2BPM(string TaskID, string StepID, string BusinessCode, string Status)
        {
            #region OPLog
            // Every call is written to the operation log with type code "10400510", including
            // calls where Status is not "1".
            string _Summary = "发薪银行卡审批业务执行,TaskID：" + TaskID + ",StepID:" + StepID + ",BusinessCode:" + BusinessCode + ",Status:" + Status;
            ReturnCode rc = new SystemOperationLog().add(_Summary, "10400510");
            #endregion

            #region StoredProcedure
            // The stored procedure runs only for Status "1", so unfinished steps only produce the
            // log entry.
            if (Status == "1")
            {
                ParameterList sqlParams = new ParameterList();

                // TaskID and StepID are added only when CNullToInt gives a positive number. An
                // empty StepID leaves @StepID off the call.
                if (PublicFuction.CNullToInt(TaskID) > 0)
                    sqlParams.addParameter("@TaskID", SqlDbType.BigInt, 0, TaskID);
                if (PublicFuction.CNullToInt(StepID) > 0)
                    sqlParams.addParameter("@StepID", SqlDbType.BigInt, 0, StepID);

                sqlParams.addParameter("@BusinessCode", SqlDbType.BigInt, 0, BusinessCode);
                sqlParams.addParameter("@Status", SqlDbType.BigInt, 0, Status);
                sqlParams.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);

                rc = DataSource.RunProc("HR_BMP_BankAccount2BPM", sqlParams);
                // A negative code throws, and DoCustomBusiness turns that into an NSBPMException.
                if (rc.Code < 0) throw new Exception(rc.Summary);
            }
            #endregion
        }
        #endregion

        /// <summary>
        /// Validates a submitted form. Drafter fields come from the main table as single nodes, and
        /// employee columns come from the detail table as node lists. The detail lists are indexed
        /// in parallel by row i, so every detail row is expected to carry each column.
        /// </summary>
        public bool CheckBankAccount(XmlDocument doc, int TaskID)
        {
            XmlNode objDraftUsers, objDraftUserIDs, objDraftUserID, objCreateDate;

            XmlNodeList objUserIDs,objAccounts, objUsers, objWorkNo, objWorkDate, objBank;

            //填报人姓名
            objDraftUsers = doc.SelectSingleNode("XForm/FormData/BPM_YJL_发薪银行卡审批表/DraftPerson");
            //填报人姓名Account
            objDraftUserIDs = doc.SelectSingleNode("XForm/FormData/BPM_YJL_发薪银行卡审批表/DraftAccount");
            //填报人姓名UserID
            objDraftUserID = doc.SelectSingleNode("XForm/FormData/BPM_YJL_发薪银行卡审批表/DraftUserID");
            //申请日期
            objCreateDate = doc.SelectSingleNode("XForm/FormData/BPM_YJL_发薪银行卡审批表/CreateDate");

            objUserIDs = doc.SelectNodes("XForm/FormData/BPM_YJL_发薪银行卡审批子表/员工姓名UserID");
            objAccounts = doc.SelectNodes("XForm/FormData/BPM_YJL_发薪银行卡审批子表/员工姓名Account");
            objUsers = doc.SelectNodes("XForm/FormData/BPM_YJL_发薪银行卡审批子表/员工姓名");
            objWorkNo = doc.SelectNodes("XForm/FormData/BPM_YJL_发薪银行卡审批子表/员工编号");
            objWorkDate = doc.SelectNodes("XForm/FormData/BPM_YJL_发薪银行卡审批子表/部门日期");
            objBank = doc.SelectNodes("XForm/FormData/BPM_YJL_发薪银行卡审批子表/账号");


            string strDraftUserIDs = "";
            string strDraftAccounts = "";

            string strUserIDs = "";
            string strAccounts = "";
            string strUsers = "";
            string strWorkNo = "";
            DateTime? strWorkDate = null;
            string strwhere = "";

            string strCreateDate = "";
            string strBank = "";

            if (objDraftUserID != null)
            {
                strDraftUserIDs = objDraftUserID.InnerText;
            }
            if (objDraftUserIDs != null)
            {
                strDraftAccounts = objDraftUserIDs.InnerText;
            }

            if (strDraftUserIDs == "" && strDraftAccounts == "" && objUserIDs == null && objAccounts == null)
            {
                throw new Exception("员工不存在，请重新选择！");
            }

            //员工是否存在   
            CheckUserIsExists(strDraftUserIDs, strDraftAccounts);
            
            // CreateDate is optional, but if the node is present it must be non-empty and
            // parseable by DateTime.Parse.
            if (objCreateDate != null)
            {
                strCreateDate = objCreateDate.InnerText;

                if (strCreateDate == "")
                {
                    throw new Exception("申请日期不能为空！");
                }

                try
                {
                    strWorkDate = DateTime.Parse(strCreateDate);

                }
                catch
                {
                    throw new Exception("申请日期格式不正确！");
                }
            }

            DataTable dtUsers = new DataTable();

            // Matching users whose Workdate is later than the application date block the process.
            // The drafter ID or account may be a comma-separated list that f_splitstr splits, and
            // UserIDs are used in preference to accounts.
            if (strCreateDate != "")
            {
                if (strDraftUserIDs != "")
                {
                    // Every value placed in a literal goes through SqlEscape, which doubles single
                    // quotes.
                    strwhere += " AND A.UserID in (SELECT F1 FROM dbo.f_splitstr('" + SqlEscape(strDraftUserIDs) + "',',')) AND A.Workdate >'" + SqlEscape(strCreateDate) + "'";
                }
                else
                {
                    strwhere += " AND A.Account in (SELECT F1 FROM dbo.f_splitstr('" + SqlEscape(strDraftAccounts) + "',',')) AND A.Workdate >'" + SqlEscape(strCreateDate) + "'";
                }

                dtUsers = new SystemUsers().Query(strwhere);

                if (dtUsers.Rows.Count > 0)
                {
                    throw new Exception("申请日期小于填表员工的入职时间，不能发起流程！");
                }
            }

            int i;
            if (objAccounts != null)
            {
                // The loop runs once per detail-row account node, and each row is validated
                // independently. The first failing row throws, with its 1-based row number in the
                // message.
                for (i = 0; i < objAccounts.Count; i++)
                {
                    strwhere = "";
                    strBank = objBank[i].InnerText;

                    if (objUserIDs != null && objUserIDs.Count > 0)
                    {
                        strUserIDs = objUserIDs[i].InnerText;
                    }

                    if (objAccounts != null && objAccounts.Count > 0)
                    {
                        strAccounts = objAccounts[i].InnerText;
                    }
                    //员工是否存在   
                    CheckUserIsExists(strUserIDs, strAccounts);

                    if (objUsers != null && objUsers.Count > 0)
                    {
                        strUsers = objUsers[i].InnerText;
                    }
                    if (objWorkDate != null && objWorkDate.Count > 0)
                    {
                        // The value read from the 部门日期 column is held in strWorkNo and compared
                        // with the application date through CNullToDate.
                        strWorkNo = objWorkDate[i].InnerText;                        
                    }

                    if (strWorkNo != "" && strCreateDate != "")
                    {
                        if (PublicFuction.CNullToDate(strWorkNo) > PublicFuction.CNullToDate(strCreateDate))
                        {
                            throw new Exception("第" + (i + 1) + "行员工的入职时间大于申请时间，不能发起流程！");
                        }
                    }

                    // An empty bank account on any row stops the process.
                    if (strBank == "")
                    {
                        throw new Exception("第" + (i + 1) + "行账号不能为空！");
                    }

                    if (strUserIDs != "")
                    {
                        strwhere = " AND A.UserID in (SELECT F1 FROM dbo.f_splitstr('" + SqlEscape(strUserIDs) + "',',')) AND A.IsDifficulty=3 AND A.Children <'" + SqlEscape(strCreateDate) + "'";
                    }
                    else
                    {
                        strwhere = " AND A.Account in (SELECT F1 FROM dbo.f_splitstr('" + SqlEscape(strAccounts) + "',',')) AND A.IsDifficulty=3 AND A.Children <'" + SqlEscape(strCreateDate) + "'";
                    }

                    DataTable dt = new DataTable();
                    // Any row returned means this employee appears on another running task of this
                    // process.
                    dt = GetRuningCheckBank(strUserIDs,strAccounts,TaskID);

                    if (dt.Rows.Count > 0)
                    {
                        throw new Exception("员工" + strUsers + "已经存在正在走的发薪银行卡审批流程，不能发起流程！");
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Validates a batch approval from the saved detail rows instead of XML. A task with no
        /// detail rows passes.
        /// </summary>
        public bool CheckBankAccount(int TaskID)
        {
            DataTable dtBPM = GetBPMTable("BPM_YJL_发薪银行卡审批子表", TaskID);

            string strUserIDs = "", strAccounts = "", strUsers = "";

            if (dtBPM.Rows.Count == 0)
            {
                return true;
            }

            if (dtBPM.Rows.Count > 0)
            {
                for (int i = 0; i < dtBPM.Rows.Count; i++)
                {
                    // The column names match the XML node names used by the form-based overload.
                    strUserIDs = dtBPM.Rows[i]["员工姓名UserID"].ToString();
                    strAccounts = dtBPM.Rows[i]["员工姓名Account"].ToString();
                    strUsers = dtBPM.Rows[i]["员工姓名"].ToString();
                    //员工是否存在   
                    CheckUserIsExists(strUserIDs, strAccounts);

                    DataTable dt = new DataTable();
                    dt = GetRuningCheckBank(strUserIDs, strAccounts, TaskID);
                    if (dt.Rows.Count > 0)
                    {
                        throw new Exception("员工" + strUsers + "已经存在正在走的请假或者加班流程，不能发起流程！");
                    }
                }
            }
            return true;

        }

        /// <summary>
        /// Joins a BPM table to BPMInstTasks on TaskID. Because the database name is read at run
        /// time, the join is built as dynamic SQL.
        /// </summary>
        public DataTable GetBPMTable(string TableName, int TaskID)
        {
            DataTable dt = new DataTable();

            string strSQL = " DECLARE @BPMDB VARCHAR(20)   \n";
            strSQL += " DECLARE @SQL  VARCHAR(4000)  \n";
            strSQL += " SELECT @BPMDB = ParamValue FROM System_ParamValue WHERE ParamTypeID = 100801 AND ParamValueID = 2  \n";
            strSQL += " SELECT @SQL=' SELECT * FROM ' ";
            strSQL += @"    +@BPMDB+'.."+ TableName +" A with(nolock) Inner Join '";
            strSQL += @"    +@BPMDB+'..BPMInstTasks B with(nolock) ON A.TaskID=B.TaskID ";
            // Each pair of quotes inside the outer literal becomes one quote in @SQL, so TaskID 57
            // yields Where A.TaskID='57'.
            strSQL += " Where A.TaskID=''" + TaskID + "''' ";
            strSQL += " exec(@SQL) ";

            DataSource.Query(strSQL, null, dt);

            return dt;
        }

        /// <summary>
        /// Throws unless at least one of UserID and Account is given and the user table has a row
        /// matching either the ID or the account.
        /// </summary>
        public bool CheckUserIsExists(string UserID, string Account)
        {
            string strwhere = "";

            if (UserID == "" && Account == "")
            {
                throw new Exception("员工不存在，请重新选择！");
            }

            DataTable dtUsers = new DataTable();

            strwhere += " AND (A.UserID='" + SqlEscape(UserID) + "' OR A.Account='" + SqlEscape(Account) + "')";

            dtUsers = new SystemUsers().Query(strwhere);

            if (dtUsers.Rows.Count == 0)
            {
                throw new Exception("员工不存在，请重新选择！");
             }
            return true;
        }

        public DataTable GetRuningCheckBank(string UserID, string Account, int TaskID)
        {
            string strSQL = "";

            strSQL = "Declare @Temp_Users Table(Users Varchar(1000),Accounts Varchar(1000)) \n" +
                    "Declare @BPMDB\tvarchar(200) \n Declare @Sql\tvarchar(max) \n " +
                    "Select @BPMDB=ParamValue From System_ParamValue WITH(NOLOCK) where ParamTypeID='100801' and ParamValueID=2  \n " +
                    "SELECT @Sql='SELECT ISNULL(A.员工姓名UserID,''''),ISNULL(A.员工姓名Account,'''')  \n" +
                    " FROM '+@BPMDB+'..BPM_YJL_发薪银行卡审批子表 A WITH(NOLOCK)  \n" +
                    " INNER JOIN '+@BPMDB+'..BPMInstTasks B WITH(NOLOCK) ON A.TaskID=B.TaskID AND B.State IN(''Running'')  \n" +
                    " AND A.TaskID<>" + TaskID + "' \n" +
                    "Insert Into  @Temp_Users(Users,Accounts) exec(@Sql) \n";
            // UserIDs are matched when present, and accounts only when the UserID string is empty.
            // For example, Users "12,34": the first member gives UserID "12" and Split "34,", the
            // recursion gives "34" and Split "", and it stops because Split is no longer greater
            // than ''.
            if (UserID != "")
            {
                strSQL += @";with CUsers as  
 ( 
    SELECT  UserID=cast(left(Users,charindex(',',Users+',')-1) as nvarchar(max)), 
    Split=cast(stuff(Users+',',1,charindex(',',Users+','),'') as nvarchar(max))  
    FROM @Temp_Users  
    union all  
    select UserID=cast(left(Split,charindex(',',Split)-1) as nvarchar(max)), 
    Split= cast(stuff(Split,1,charindex(',',Split),'') as nvarchar(max)) 
    from CUsers where Split>'' 
  )  select 1 from  CUsers A 
 Where A.UserID in(SELECT F1 FROM dbo.f_splitstr('" + SqlEscape(UserID) + "',',')) ";
            }
            else
            {
                strSQL += @";with CUsers as  
 ( 
    SELECT  Account=cast(left(Accounts,charindex(',',Accounts+',')-1) as nvarchar(max)), 
    Split=cast(stuff(Accounts+',',1,charindex(',',Accounts+','),'') as nvarchar(max))  
    FROM @Temp_Users  
    union all  
    select Account=cast(left(Split,charindex(',',Split)-1) as nvarchar(max)), 
    Split= cast(stuff(Split,1,charindex(',',Split),'') as nvarchar(max)) 
    from CUsers where Split>'' 
  )  select 1 from  CUsers A 
 Where A.Account in(SELECT F1 FROM dbo.f_splitstr('" + SqlEscape(Account) + "',',')) ";
            }
            DataTable dt = new DataTable();

            DataSource.Query(strSQL, null, dt);

            return dt;
        }

        /// <summary>
        /// Doubles each single quote so the value stays inside its SQL string literal; null is
        /// returned unchanged.
        /// </summary>
        private static string SqlEscape(string value)
        {
            return value == null ? value : value.Replace("'", "''");
        }
    }
}
