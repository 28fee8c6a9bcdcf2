/*
 * Runs the house-quit approval process's workflow callbacks by calling a Sales_Quit_BPM_* stored
 * procedure for each event with the task ID and the session user. Each procedure reports back
 * through its first result cell as "code|summary". Code 100 is success: an empty string, or true
 * in BeforeDelete. Other codes, or -999 when an exception is caught, return the summary. A
 * successful approval and a successful finishing custom step call DoGhSend, which resolves the
 * Sales_Quit row's contract and posts it through ICBCInterface when IsGhMortgage is "1".
 * TaskDelete and Abort run the same procedure, and BeforeContinue always throws.
 */
using System;
using System.Linq;
using System.Data;
using COSystemLib;
using COSystemLib.BPMWorkFlow;
using COSystemLib.Base;
using System.Xml;
using System.Web;

namespace PrideNex.Process
{
    /// <summary>
    /// 【客户服务管理】退房申请审批流程
    /// </summary>
    public class HouseQuitApply : CustomBPMHandler
    {
        /// <summary>
        /// Sets only the process name; the base class gets no task ID from this constructor.
        /// </summary>
        public HouseQuitApply()
        {
            this.processName = "退房申请审批流程";
        }

        /// <summary>
        /// Passes the task ID to the base class, then fixes the process name, which is also the
        /// literal the step lookup in DoGhSend filters on.
        /// </summary>
        public HouseQuitApply(int taskid)
            : base(taskid)
        {
            this.processName = "退房申请审批流程";
        }

        /// <summary>
        /// Both the task ID and the process name come from the caller; nothing is overridden here.
        /// </summary>
        public HouseQuitApply(int taskid, string processName)
            : base(taskid, processName)
        {
        }

        #region 重写CustomBPMHandler类方法

        /// <summary>
        /// 点击退回按钮时执行,true允许退回，false不允许退回
        /// </summary>
        /// <returns></returns>
        public override string Reject(bool fromBPM)
        {
            // A fresh table collects the procedure's result set; just the cell at row 0, column 0
            // matters to the parsing below.
            DataTable rtnDs = new DataTable();
            ReturnCode rtn = new ReturnCode();

            try
            {
                ParameterList parameter = new ParameterList();
                parameter.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                // A missing session UserID is replaced by "1" so the BigInt parameter is never
                // empty; if HttpContext.Current itself is null, the resulting exception lands in
                // the catch and yields -999.
                parameter.addParameter("@UserID", SqlDbType.BigInt, 0, (HttpContext.Current.Session["UserID"] == null) ? ("1") : (HttpContext.Current.Session["UserID"].ToString()));//屏蔽登录链接
                string SQLStr = "Sales_Quit_BPM_Reject";

                // Whatever code RunProc returns is kept unless the result cell supplies a parsable
                // "code|summary".
                rtn = DataSource.RunProc(SQLStr, parameter, rtnDs);

                if (rtnDs != null && rtnDs.Rows.Count > 0)
                {
                    string msg = rtnDs.Rows[0][0].ToString();
                    // The pipe must sit past index 0: "100|Done" parses to 100 and "Done", whereas
                    // "|Done" or a message with no pipe is skipped and RunProc's code stands.
                    if (msg.IndexOf("|") > 0)
                    {
                        rtn.Code = PublicFuction.CNullToInt(msg.Split('|')[0]);
                        // Text after a second pipe is dropped, so "205|x|y" gives the summary "x".
                        rtn.Summary = msg.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                // GetReplacedMessage rewrites the exception text before it becomes the returned
                // summary, and -999 guarantees a non-success code.
                rtn.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                rtn.Code = -999;
            }

            // Success returns an empty string; every other code, including RunProc's own when the
            // cell was not parsed, returns the summary.
            if (rtn.Code == 100)
            {
                return "";
            }
            else
            {
                return rtn.Summary;
            }
        }

        /// <summary>
        /// Recede-restart follows the same parameter, call and parse steps with its own procedure,
        /// and never triggers a contract post.
        /// </summary>
        public override string RecedeRestart(bool fromBPM)
        {
            DataTable rtnDs = new DataTable();
            ReturnCode rtn = new ReturnCode();

            try
            {
                ParameterList parameter = new ParameterList();
                parameter.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                parameter.addParameter("@UserID", SqlDbType.BigInt, 0, (HttpContext.Current.Session["UserID"] == null) ? ("1") : (HttpContext.Current.Session["UserID"].ToString()));//屏蔽登录链接
                string SQLStr = "Sales_Quit_BPM_RecedeRestart";

                rtn = DataSource.RunProc(SQLStr, parameter, rtnDs);

                if (rtnDs != null && rtnDs.Rows.Count > 0)
                {
                    string msg = rtnDs.Rows[0][0].ToString();
                    if (msg.IndexOf("|") > 0)
                    {
                        rtn.Code = PublicFuction.CNullToInt(msg.Split('|')[0]);
                        rtn.Summary = msg.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                rtn.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                rtn.Code = -999;
            }

            if (rtn.Code == 100)
            {
                return "";
            }
            else
            {
                return rtn.Summary;
            }
        }

        /// <summary>
        /// 业务数据删除前执行
        /// </summary>
        public override bool BeforeDelete(bool fromBPM)
        {
            DataTable rtnDs = new DataTable();
            ReturnCode rtn = new ReturnCode();

            try
            {
                ParameterList parameter = new ParameterList();
                parameter.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                parameter.addParameter("@UserID", SqlDbType.BigInt, 0, (HttpContext.Current.Session["UserID"] == null) ? ("1") : (HttpContext.Current.Session["UserID"].ToString()));//屏蔽登录链接
                string SQLStr = "Sales_Quit_BPM_BeforeDelete";

                rtn = DataSource.RunProc(SQLStr, parameter, rtnDs);

                if (rtnDs != null && rtnDs.Rows.Count > 0)
                {
                    string msg = rtnDs.Rows[0][0].ToString();
                    if (msg.IndexOf("|") > 0)
                    {
                        rtn.Code = PublicFuction.CNullToInt(msg.Split('|')[0]);
                        rtn.Summary = msg.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                rtn.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                rtn.Code = -999;
            }
            // A non-100 code is raised as NSBPMException with the summary as its message; the
            // method never returns false.
            if (rtn.Code == 100)
            {
                return true;
            }
            else
            {
                throw new NSBPMException(rtn.Summary.ToString());
            }
        }

        /// <summary>
        /// 任务撤销执行后事件
        /// </summary>
        public override string TaskDelete(bool fromBPM)
        {
            // After a withdrawal, Sales_Quit_BPM_Delete is run for the task; Abort below calls
            // exactly this procedure too.
            DataTable rtnDs = new DataTable();
            ReturnCode rtn = new ReturnCode();

            try
            {
                ParameterList parameter = new ParameterList();
                parameter.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                parameter.addParameter("@UserID", SqlDbType.BigInt, 0, (HttpContext.Current.Session["UserID"] == null) ? ("1") : (HttpContext.Current.Session["UserID"].ToString()));//屏蔽登录链接
                string SQLStr = "Sales_Quit_BPM_Delete";

                rtn = DataSource.RunProc(SQLStr, parameter, rtnDs);

                if (rtnDs != null && rtnDs.Rows.Count > 0)
                {
                    string msg = rtnDs.Rows[0][0].ToString();
                    if (msg.IndexOf("|") > 0)
                    {
                        rtn.Code = PublicFuction.CNullToInt(msg.Split('|')[0]);
                        rtn.Summary = msg.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                rtn.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                rtn.Code = -999;
            }
            if (rtn.Code == 100)
            {
                return "";
            }
            else
            {
                return rtn.Summary;
            }
        }

        /// <summary>
        /// 点击强制终止按钮时执行,true允许强制终止，false不允许强制终止
        /// </summary>
        /// <returns></returns>
        public override string Abort(bool fromBPM)
        {
            DataTable rtnDs = new DataTable();
            ReturnCode rtn = new ReturnCode();

            try
            {
                ParameterList parameter = new ParameterList();
                parameter.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                parameter.addParameter("@UserID", SqlDbType.BigInt, 0, (HttpContext.Current.Session["UserID"] == null) ? ("1") : (HttpContext.Current.Session["UserID"].ToString()));//屏蔽登录链接
                // Forced termination reuses the withdrawal procedure, so both end the quit record
                // the same way in the database.
                string SQLStr = "Sales_Quit_BPM_Delete";

                rtn = DataSource.RunProc(SQLStr, parameter, rtnDs);

                if (rtnDs != null && rtnDs.Rows.Count > 0)
                {
                    string msg = rtnDs.Rows[0][0].ToString();
                    if (msg.IndexOf("|") > 0)
                    {
                        rtn.Code = PublicFuction.CNullToInt(msg.Split('|')[0]);
                        rtn.Summary = msg.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                rtn.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                rtn.Code = -999;
            }
            if (rtn.Code == 100)
            {
                return "";
            }
            else
            {
                return rtn.Summary;
            }
        }

        /// <summary>
        /// 业务撤回前执行操作,返回TRUE则检查时间戳，FALSE则跳过
        /// </summary> 
        public override bool BeforeContinue(bool fromBPM)
        {
            // Always throws, so a withdrawn quit task can never be continued; the message says the
            // business record was deleted or withdrawn.
            throw new NSBPMException("流程对应的业务已删除或已撤销");
        }

        /// <summary>
        /// 点击同意按钮时执行,true允许同意，false不允许同意
        /// </summary>
        /// <returns></returns>
        public override string Approved()
        {
            DataTable rtnDs = new DataTable();
            ReturnCode rtn = new ReturnCode();

            try
            {
                ParameterList parameter = new ParameterList();
                parameter.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                parameter.addParameter("@UserID", SqlDbType.BigInt, 0, (HttpContext.Current.Session["UserID"] == null) ? ("1") : (HttpContext.Current.Session["UserID"].ToString()));//屏蔽登录链接
                string SQLStr = "Sales_Quit_BPM_Approved";

                rtn = DataSource.RunProc(SQLStr, parameter, rtnDs);

                if (rtnDs != null && rtnDs.Rows.Count > 0)
                {
                    string msg = rtnDs.Rows[0][0].ToString();
                    if (msg.IndexOf("|") > 0)
                    {
                        rtn.Code = PublicFuction.CNullToInt(msg.Split('|')[0]);
                        rtn.Summary = msg.Split('|')[1];
                        // The post runs only after the approve procedure reports 100 and receives
                        // this handler's task ID as type 2; DoGhSend catches its own exceptions,
                        // so a failed post leaves this result unchanged.
                        if (rtn.Code == 100) { DoGhSend(this.TaskID.ToString(), 2); }
                    }
                }
            }
            catch (Exception ex)
            {
                rtn.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                rtn.Code = -999;
            }

            if (rtn.Code == 100)
            {
                return "";
            }
            else
            {
                return rtn.Summary;
            }
        }

        /// <summary>
        /// 业务自定义处理
        /// </summary>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            DataTable rtnDs = new DataTable();
            ReturnCode rtn = new ReturnCode();

            try
            {
                ParameterList parameter = new ParameterList();
                // The caller supplies the task and step IDs as strings, bound as VarChar(50);
                // this.TaskID is not used on this path.
                parameter.addParameter("@TaskID", SqlDbType.VarChar, 50, TaskID);//附加参数
                parameter.addParameter("@StepID", SqlDbType.VarChar, 50, StepID);//附加参数
                parameter.addParameter("@IsSaved", SqlDbType.VarChar, 50, isSaved);//附加参数
                parameter.addParameter("@IsFinished", SqlDbType.VarChar, 50, IsFinished);//附加参数
                parameter.addParameter("@UserID", SqlDbType.BigInt, 0, (HttpContext.Current.Session["UserID"] == null) ? ("1") : (HttpContext.Current.Session["UserID"].ToString()));//屏蔽登录链接
                string SQLStr = "Sales_Quit_BPM_CustomBusiness";

                rtn = DataSource.RunProc(SQLStr, parameter, rtnDs);

                if (rtnDs != null && rtnDs.Rows.Count > 0)
                {
                    string msg = rtnDs.Rows[0][0].ToString();
                    if (msg.IndexOf("|") > 0)
                    {
                        rtn.Code = PublicFuction.CNullToInt(msg.Split('|')[0]);
                        rtn.Summary = msg.Split('|')[1];
                        // Only a finishing step (IsFinished equal to "1") with code 100 posts the
                        // contract, and the step ID goes in as type 1 so it is mapped to a task
                        // first.
                        if (IsFinished == "1" && rtn.Code == 100) { DoGhSend(StepID, 1); }
                    }
                }
            }
            catch (Exception ex)
            {
                rtn.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                rtn.Code = -999;
            }

            if (rtn.Code == 100)
            {
                return "";
            }
            else
            {
                return rtn.Summary;
            }
        }
        #endregion

        #region 其他方法
        /// <summary>
        /// 工行抵押数据发送
        /// </summary>
        public void DoGhSend(string StepOrTaskID, int type)
        {
            // Finds the contract behind the first Sales_Quit row for a task and posts it with
            // ICBCInterface.PostContract when IsGhMortgage reads "1". Any exception is caught and
            // discarded, so it returns the same way whether the post happened or not.
            DataTable rs = new System.Data.DataTable();
            try
            {
                string sql = "";
                // With type 2 the argument is already a task ID and is matched to
                // Sales_Quit.TaskID; nolock lets the read proceed without waiting on locks, at the
                // cost of possibly seeing uncommitted data.
                if (type == 2)
                {
                    sql = @"select a.ContractID,b.IsGhMortgage from Sales_Quit a with(nolock)
                    inner join Sales_Contract b with(nolock) on b.ID = a.ContractID
                    where a.TaskID = @StepOrTaskID ";
                }
                else if (type == 1)
                {
                    // With type 1 the argument is a step ID. It is first turned into a task ID
                    // through BPMInstProcSteps, in the database named by BPMDBSetting.DBName and
                    // restricted to this process name, before the same join runs. Any other type
                    // leaves the SQL empty.
                    sql = @"declare @intTaskID int
                    select @intTaskID = TaskID from " + COSystemLib.BPMWorkFlow.BPMDBSetting.DBName + @"..BPMInstProcSteps with(nolock) where StepID = @StepOrTaskID and ProcessName = '退房申请审批流程' 
                    select a.ContractID,b.IsGhMortgage from Sales_Quit a with(nolock)
                    inner join Sales_Contract b with(nolock) on b.ID = a.ContractID
                    where a.TaskID = @intTaskID ";
                }
                ParameterList pr = new ParameterList();
                // Both SQL shapes take the same BigInt parameter, so the string is converted by
                // CNullToInt64 before binding.
                pr.addParameter("@StepOrTaskID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(StepOrTaskID));
                DataSource.Query(sql, pr, rs);
                string ContractID = "0";
                // Rows beyond the first are ignored, and an empty result posts nothing.
                if (rs != null && rs.Rows.Count > 0)
                {
                    ContractID = rs.Rows[0]["ContractID"].ToString();
                    string IsGhMortgage = rs.Rows[0]["IsGhMortgage"].ToString();
                    // The flag's string form must be exactly "1" for the contract to be posted.
                    if (IsGhMortgage == "1") 
                    {
                        ObteLix.Sales.ICBCInterface gh = new ObteLix.Sales.ICBCInterface();
                        gh.PostContract(ContractID); 
                    }
                }
            }
            catch(Exception) { }
        }
        #endregion
    }
}
