/*公司人事绩效考核审批流程，固化方法（节点类型：后台脚本，名称：绩效考核）
 * 流程节点设计：
 * 事业部总经理外键表单：表单引用的是当前人员和考核年份，有 UserID  年份 2列
 * 项目经理外键表单：表单引用的是当前人员考核年份，有 UserID  年份 2列
 * 
 * 流程定义XML：
 * <?xml version="1.0" encoding="utf-16"?>
<ROOT>
  <BackendScript>
    <BackendScript Stage="任务提交和审批前执行" ClassFullName="PrideNex.Process.UserAchievements" MethodName="BeforeStepApproved" Parameter1="" Parameter2="" />
    <BackendScript Stage="任务审批通过后" ClassFullName="PrideNex.Process.UserAchievements" MethodName="Approved" Parameter1="" Parameter2="" />
    <BackendScript Stage="任务数据删除前" ClassFullName="PrideNex.Process.UserAchievements" MethodName="BeforeDelete" Parameter1="" Parameter2="" />
    <BackendScript Stage="公共方法" ClassFullName="PrideNex.Process.UserAchievements" MethodName="TaskDelete" Parameter1="" Parameter2="" />
    <BackendScript Stage="公共方法" ClassFullName="PrideNex.Process.UserAchievements" MethodName="DoCustomBusiness" Parameter1="" Parameter2="" />
  </BackendScript>
 * 
 * 角色：个人绩效_事业部总经理  ，表单引用角色（“个人绩效_事业部总经理”, `UserID`字段）
个人绩效_项目经理          ，表单引用角色（“个人绩效_事业部总经理”, `UserID`字段）
年度绩效人员（事业部总经理）
年度绩效人员（项目经理）
 */
using System;
using System.Data.SqlClient;
using System.Xml;
using System.Data;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;

namespace PrideNex.Process
{
    /// <summary>
    /// 公司人事绩效考核审批流程
    /// </summary>
    public class UserAchievements : CustomBPMHandler
    {
        #region 1初始化构造方法===============================================
        /// <summary>
        /// Parameterless construction sets processName to the fixed assessment process name that
        /// the base handler works with.
        /// </summary>
        public UserAchievements()
        {
            processName = "绩效考核";
        }

        /// <summary>
        /// Binds the handler to an existing task through the base constructor, then sets the same
        /// fixed process name.
        /// </summary>
        public UserAchievements(int taskid)
            : base(taskid)
        {
            processName = "绩效考核";
        }

        /// <summary>
        /// Forwards both the task id and the supplied process name to the base constructor.
        /// </summary>
        public UserAchievements(int taskid, string processName)
            : base(taskid, processName)
        {
            processName = "绩效考核";
        }
        #endregion

        #region 2流程步骤审批执行方法===============================================
        /// <summary>
        /// 任务作废后执行
        /// </summary>
        /// <param name="fromBPM">是否从BPM流程调用此方法，true-代表从BPM流程调用(或者通过WebService调用)，false-代表从网页调用</param>
        public override string Abort(bool fromBPM)
        {
            // Nothing is undone when the task is aborted, and an empty string is returned in every
            // case.
            return string.Empty;
        }

        /// <summary>
        /// 任务数据删除前
        /// </summary>
        /// <param name="fromBPM">是否从BPM流程调用此方法，true-代表从BPM流程调用(或者通过WebService调用)，false-代表从网页调用</param>
        public override bool BeforeDelete(bool fromBPM)
        {
            // No pre-delete check is made; true is returned for every call, whatever fromBPM is.
            return true;
        }

        /// <summary>
        /// 业务任务删除
        /// </summary>
        /// <param name="fromBPM">是否从BPM流程调用此方法</param>
        public override string TaskDelete(bool fromBPM)
        {

            // Asks the stored procedure to handle deletion for this task with action "Delete". The
            // empty StepID adds no @StepID parameter, and the ReturnCode from Business2BPM is not
            // inspected.
            Business2BPM(this.TaskID.ToString(), "", "Delete");
            return string.Empty;
        }

        /// <summary>
        /// 执行自定义方法
        /// </summary>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc,
            string isSaved)
        {
            // Runs the stored procedure with no action name. A negative code surfaces its Summary
            // as the result text, while an empty string means success.
            ReturnCode reCode = new ReturnCode();
            try
            {
                reCode = Business2BPM(TaskID, StepID, "");
                if (reCode.Code < 0) return reCode.Summary;
            }
            catch (Exception e)
            {
                // Exceptions are turned into text rather than rethrown. The message is passed
                // through GetReplacedMessage, code -999 is set, and that text is returned to the
                // engine.
                reCode.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(e.Message);
                reCode.Code = -999;
                return reCode.Summary;
            }
            return "";
        }

        /// <summary>
        /// 任务审批通过后
        /// </summary>
        public override string Approved()
        {
            // Looks up the task's BPM state so the stored procedure receives the step that was
            // just approved; only the first row's StepID is used.
            DataTable dt = new BPMUtility().GetBPMInfo(TaskID);
            // With no BPM row for the task, no business step runs and approval still returns an
            // empty string.
            if (dt.Rows.Count > 0)
            {
                Business2BPM(TaskID.ToString(), dt.Rows[0]["StepID"].ToString(), "");
            }
            return string.Empty;
        }

        /// <summary>
        /// 任务提交和审批前执行
        /// </summary>
        /// <param name="isBatchApproved">是否批量审批流程</param>
        /// <param name="Method">post|process</param>
        /// <param name="doc">业务办理表单最新数据</param>
        /// <returns>true 继续操作；false 中断操作</returns>
        public override bool BeforeStepApproved(bool isBatchApproved, string Method, XmlDocument doc)
        {
            // Method is compared in lower case, so "POST" and "post" both count as a submission.
            // Any value other than post or process skips validation entirely.
            if (Method.ToLower().Equals("post"))//提交任务前执行
            {
                // On submission the freshly posted form XML is validated, so values not yet saved
                // to the tables are checked too.
                CheckAssess(doc, TaskID);
            }
            else if (Method.ToLower().Equals("process"))//审批任务前执行
            {
                // A single approval has its form XML at hand. A batch approval instead checks the
                // task from its saved tables.
                if (!isBatchApproved)//非批量审批执行
                {
                    CheckAssess(doc, TaskID);

                }
                else//批量审批执行
                {
                    // A task id of 0 has no saved rows to load, so batch validation is skipped for
                    // it.
                    if (base.TaskID != 0)
                    {
                        CheckAssess(TaskID);
                    }
                }
            }
            // Validation rejects only by throwing; when the checks return normally, true is given
            // and the step continues.
            return true;
        }

        /// <summary>
        /// 根据TaskID获取对应表的数据
        /// </summary>
        /// <param name="TableName"></param>
        /// <param name="TaskID"></param>
        /// <returns></returns>
        public DataTable GetBPMTable(string TableName, int TaskID)
        {
            // Joins the named form table to BPMInstTasks inside the BPM database named by
            // BPMDBSetting.DBName, so each row carries both form and task columns. TableName goes
            // straight into the SQL text and must be a real table name, and NOLOCK lets the read
            // see uncommitted rows.
            DataTable dt = new DataTable();
            string sqlstr = string.Format(@" 
            SELECT * FROM {0}..{1} A with(nolock) 
            Inner Join {0}..BPMInstTasks B with(nolock) ON A.TaskID=B.TaskID
            Where A.TaskID={2} ", BPMDBSetting.DBName, TableName, taskID);
            // A null parameter list is passed because the filter value is already written into the
            // SQL text.
            COSystemLib.DataSource.Query(sqlstr, null, dt);
            return dt;
        }
        #endregion

        #region 3检查方法===============================================
        /// <summary>
        /// 检查员工是否存在
        /// </summary>
        /// <param name="UserID"></param>
        /// <returns></returns>
        public bool CheckUserIsExists(string UserID)
        {
            string StrWhere = "";
            // An empty or null id throws at once, before any query runs; this method signals
            // failure only by exception and otherwise returns true.
            if (string.IsNullOrEmpty(UserID))
            {
                throw new Exception("员工不存在，请重新选择！");
            }
            DataTable dt = new DataTable();
            // Single quotes are doubled so the id can sit inside the quoted literal of the extra
            // WHERE fragment handed to QuerySmartAdv.
            StrWhere = " AND (A.UserID='" + UserID.Replace("'", "''") + "')";
            dt = new COSystemLib.Ado.SystemUsers().QuerySmartAdv(StrWhere);
            // No matching user row throws, with the id shown in the message.
            if (dt.Rows.Count == 0)
            {
                throw new Exception(string.Format("UserID[{0}]员工不存在，请重新选择！", UserID ));
            }
            return true;
        }

        /// <summary>
        /// 检查年度绩效考核是否存在
        /// </summary>
        /// <param name="UserID"></param>
        /// <returns></returns>
        public bool CheckAchievementsIsExists(string UserID, string Year, int TaskID)
        {
            // Rejects a missing id before any of the lookups below runs.
            if (string.IsNullOrEmpty(UserID))
            {
                throw new Exception("员工不存在，请重新选择！");
            }
            DataTable dt = new DataTable();
            // First rule: a saved HR_UserAchievements row for the same user and CheckYear means
            // that year has already been assessed.
            string sql = @"SELECT B.UserName FROM HR_UserAchievements A WITH(NOLOCK) 
 LEFT JOIN System_Users B WITH(NOLOCK) ON A.UserID = B.UserID WHERE A.UserID=@UserID AND A.CheckYear=@Year ";
            ParameterList pl = new ParameterList();
            pl.addParameter("@UserID", SqlDbType.VarChar,0,UserID);
            pl.addParameter("@Year", SqlDbType.VarChar, 0, Year);
            COSystemLib.DataSource.Query(sql, pl, dt);
            DataTable dtusers = new DataTable();
            // The user's name is fetched separately so every later message can show a name instead
            // of an id. An unknown user throws here, before the saved-assessment result above is
            // acted on.
            dtusers = new COSystemLib.Ado.SystemUsers().Query(" AND A.UserID='" + UserID.Replace("'", "''") + "'");
            string UserName = "";
            if (dtusers.Rows.Count == 0)
            {
                throw new Exception("员工不存在！");
            }
            UserName = dtusers.Rows[0]["UserName"].ToString();
            if (dt.Rows.Count > 0)
            {
                throw new Exception(string.Format("员工[{0}]已经存在年度[{1}]的考核！", UserName, Year));
            }

            //是否在考核的流程里
            DataTable dts = new DataTable();
            string SerialNum;
            // Second rule: the user must not be listed for the same year in another Running task
            // of the division general manager form. Excluding the current TaskID lets a task be
            // revalidated without tripping on its own rows.
            sql = @"SELECT DISTINCT B.SerialNum FROM BPM_个人绩效_事业部总经理 A WITH(NOLOCK) 
 INNER JOIN BPMInstTasks B WITH(NOLOCK) ON A.TaskID=B.TaskID AND B.State IN('Running') 
 WHERE A.UserID  =@UserID AND A.[年份] =@Year AND A.TaskID<>"+TaskID+" ";
            ParameterList pls = new ParameterList();
            pls.addParameter("@UserID", SqlDbType.VarChar, 0, UserID);
            // A null Year is sent as an empty string.
            pls.addParameter("@Year", SqlDbType.VarChar, 0, Year ?? "");
            COSystemLib.BPMWorkFlow.BPMDataSource.Query(sql, pls, dts);
            // Only the first serial number is reported when several running tasks match.
            if (dts.Rows.Count > 0)
            {
                SerialNum = dts.Rows[0]["SerialNum"].ToString();
                throw new Exception(string.Format("员工[{0}]已经发起年度[{1}]的事业部总经理考核流程，流水号[{2}]！", UserName, Year, SerialNum));
            }

            DataTable dtx = new DataTable();
            // Third rule: the same check against the project manager form, so a person may appear
            // in only one running assessment per year across both forms.
            sql = @"SELECT DISTINCT B.SerialNum FROM BPM_个人绩效_项目经理 A WITH(NOLOCK) 
 INNER JOIN BPMInstTasks B WITH(NOLOCK) ON A.TaskID=B.TaskID AND B.State IN('Running') 
 WHERE A.UserID  =@UserID AND A.[年份] =@Year AND A.TaskID<>" + TaskID + " ";
            ParameterList plx = new ParameterList();
            plx.addParameter("@UserID", SqlDbType.VarChar, 0, UserID);
            plx.addParameter("@Year", SqlDbType.VarChar, 0, Year ?? "");
            COSystemLib.BPMWorkFlow.BPMDataSource.Query(sql, plx, dtx);
            if (dtx.Rows.Count > 0)
            {
                SerialNum = dtx.Rows[0]["SerialNum"].ToString();
                throw new Exception(string.Format("员工[{0}]已经发起年度[{1}]的项目经理考核流程，流水号[{2}]！", UserName, Year, SerialNum));
            }
            return true;
        }

        /// <summary>
        /// 检查人员是否存在
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="TaskID"></param>
        /// <returns></returns>
        public bool CheckAssess(XmlDocument doc, int TaskID)
        {
            // Reads the role choice and the UserID and 年份 columns of both detail tables from the
            // posted form. Rows are paired by position, so the nth year node belongs to the nth
            // UserID node.
            XmlNode RoleType = doc.SelectSingleNode("XForm/FormData/BPM_年度个人绩效审批流程/角色选择");
            XmlNodeList UserIDS1 = doc.SelectNodes("XForm/FormData/BPM_个人绩效_项目经理/UserID");
            XmlNodeList YearS1 = doc.SelectNodes("XForm/FormData/BPM_个人绩效_项目经理/年份");
            XmlNodeList UserIDS2 = doc.SelectNodes("XForm/FormData/BPM_个人绩效_事业部总经理/UserID");
            XmlNodeList YearS2 = doc.SelectNodes("XForm/FormData/BPM_个人绩效_事业部总经理/年份");

            string RoleTypePost = "";
            string UserID = "";
            string CheckYear = "";
            // A form without the role node throws before any rows are examined.
            if (RoleType == null)
            {
                throw new Exception("角色类型未选择！");
            }
            RoleTypePost = RoleType.InnerText;

            if (UserIDS1 == null && UserIDS2 == null)
            {
                throw new Exception("员工不存在，请重新选择！");
            }
            if (YearS1 == null && YearS2 == null)
            {
                throw new Exception("年份不存在，请重新选择！");
            }
            // Role "1" checks only the project manager rows and role "2" only the division general
            // manager rows; any other role value returns true with no row checked.
            if (RoleTypePost == "1")//1-项目经理 
            {
                if (UserIDS1 != null && UserIDS1.Count > 0)
                {
                    // Each row is checked in this order: user exists, year filled, no saved or
                    // running assessment, then no repeat in a later row. For rows (A,Y), (B,Y),
                    // (A,Y), the i=0 pass finds a match at j=2 and throws naming rows 1 and 3.
                    for (int i = 0; i < UserIDS1.Count; i++)
                    {
                        UserID = UserIDS1[i].InnerText;
                        CheckUserIsExists(UserID);
                        // The year is read after the user check, so an unknown user is reported
                        // before an empty year.
                        CheckYear = YearS1[i].InnerText;
                        if (CheckYear == "")
                        {
                            throw new Exception("项目经理第" + (i + 1) + "行年份为空，请重新选择！");
                        }
                        CheckAchievementsIsExists(UserID, CheckYear, TaskID);
                        //检查是否重复
                        for (int j = i + 1; j < UserIDS1.Count; j++)
                        {
                            string UserID1 = UserIDS1[j].InnerText;
                            string Year1 = YearS1[j].InnerText;
                            if (UserID1 == UserID && Year1 == CheckYear)
                            {
                                throw new Exception("项目经理第" + (i + 1) + "行和第" + (j + 1) + "行员工重复，请重新选择！");
                            }
                        }
                    }

                }
            }
            else if (RoleTypePost == "2")//2-事业部总经理
            {
                if (UserIDS2 != null && UserIDS2.Count > 0)
                {
                    // Same row sequence as the project manager branch, applied to the division
                    // general manager rows.
                    for (int i = 0; i < UserIDS2.Count; i++)
                    {
                        UserID = UserIDS2[i].InnerText;
                        CheckUserIsExists(UserID);
                        CheckYear = YearS2[i].InnerText;
                        if (CheckYear == "")
                        {
                            throw new Exception("事业部总经理第" + (i + 1) + "行年份为空，请重新选择！");
                        }
                        CheckAchievementsIsExists(UserID, CheckYear, TaskID);
                        //检查是否重复
                        for (int j = i + 1; j < UserIDS2.Count; j++)
                        {
                            string UserID2 = UserIDS2[j].InnerText;
                            string Year2 = YearS2[j].InnerText;
                            if (UserID2 == UserID && Year2 == CheckYear)
                            {
                                throw new Exception("事业部总经理第" + (i + 1) + "行和第" + (j + 1) + "行员工重复，请重新选择！");
                            }
                        }
                    }

                }
            }

            return true;
        }

        /// <summary>
        /// 根据TaskID检查人员是否存在
        /// </summary>
        /// <param name="TaskID"></param>
        /// <returns></returns>
        public bool CheckAssess(int TaskID)
        {
            // Loads the saved main form and both detail tables for the task. Here dts1 holds the
            // division general manager rows (role "2") and dts2 the project manager rows (role
            // "1"), the reverse of the suffix numbering in the XML overload.
            DataTable dt = GetBPMTable("BPM_年度个人绩效审批流程", TaskID);
            DataTable dts1 = GetBPMTable("BPM_个人绩效_事业部总经理", TaskID);
            DataTable dts2 = GetBPMTable("BPM_个人绩效_项目经理", TaskID);

            string RoleTypePost = "";
            string UserID = "";
            string CheckYear = "";
            // Without a main row there is no role to read, so this throws; only the first row's
            // 角色选择 is used.
            if (dt.Rows.Count == 0)
            {
                throw new Exception("个人绩效审批流程不存在！");
            }
            RoleTypePost = dt.Rows[0]["角色选择"].ToString();
            // Both detail tables empty throws before the role is looked at. One empty table is
            // allowed, and then that role's branch checks nothing.
            if (dts1.Rows.Count == 0 && dts2.Rows.Count == 0)
            {
                throw new Exception("事业部总经理和项目经理数据不存在！");
            }
            if (RoleTypePost == "2")
            {
                if (dts1.Rows.Count > 0)
                {
                    // Rows are checked as in the XML overload: user exists, year filled, no saved
                    // or running assessment, no repeat in a later row.
                    for (int i = 0; i < dts1.Rows.Count; i++)
                    {
                        UserID = dts1.Rows[i]["UserID"].ToString();
                        CheckYear = dts1.Rows[i]["年份"].ToString();
                        CheckUserIsExists(UserID);
                        if (CheckYear == "")
                        {
                            throw new Exception("事业部总经理第" + (i + 1) + "行年份为空，请重新选择！");
                        }
                        CheckAchievementsIsExists(UserID, CheckYear, TaskID);
                        //检查是否重复
                        for (int j = i + 1; j < dts1.Rows.Count; j++)
                        {
                            string UserID1 = dts1.Rows[j]["UserID"].ToString();
                            string Year1 = dts1.Rows[j]["年份"].ToString();
                            if (UserID1 == UserID && Year1 == CheckYear)
                            {
                                throw new Exception("事业部总经理第" + (i + 1) + "行和第" + (j + 1) + "行员工重复，请重新选择！");
                            }
                        }
                    }

                }
            }
            else if (RoleTypePost == "1")
            {
                if (dts2.Rows.Count > 0)
                {
                    // Project manager rows go through the same sequence, with row numbers in
                    // messages counted from 1.
                    for (int i = 0; i < dts2.Rows.Count; i++)
                    {
                        UserID = dts2.Rows[i]["UserID"].ToString();
                        CheckYear = dts2.Rows[i]["年份"].ToString();
                        CheckUserIsExists(UserID);
                        if (CheckYear == "")
                        {
                            throw new Exception("项目经理第" + (i + 1) + "行年份为空，请重新选择！");
                        }
                        CheckAchievementsIsExists(UserID, CheckYear, TaskID);
                        //检查是否重复
                        for (int j = i + 1; j < dts2.Rows.Count; j++)
                        {
                            string UserID1 = dts2.Rows[j]["UserID"].ToString();
                            string Year1 = dts2.Rows[j]["年份"].ToString();
                            if (UserID1 == UserID && Year1 == CheckYear)
                            {
                                throw new Exception("项目经理第" + (i + 1) + "行和第" + (j + 1) + "行员工重复，请重新选择！");
                            }
                        }
                    }

                }
            }

            return true;
        }

        #endregion

        #region 4执行业务BPM流程Business2BPM
        /// <summary>
        /// 业务执行Business2BPM
        /// </summary>
        public ReturnCode Business2BPM(string TaskID, string StepID, string ActionName)
        {
            // Adds only parameters that carry a value, so an omitted one is simply not sent to
            // HR_BPM_Achievements.
            ParameterList paras = new ParameterList();
            if (!string.IsNullOrEmpty(TaskID))
                paras.addParameter("@TaskID", SqlDbType.VarChar, 20, TaskID);
            // StepID is sent only when it converts to a number above zero; the empty StepID from
            // TaskDelete is left out.
            if (PublicFuction.CNullToInt(StepID) > 0)
                paras.addParameter("@StepID", SqlDbType.BigInt, 0, StepID);

            // An empty ActionName is left out. Among the calls in this class, only TaskDelete
            // passes one ("Delete").
            if (ActionName != "")
            {
                paras.addParameter("@ActionName", SqlDbType.VarChar, 20, ActionName);
            }

            // The current user's id is sent as @UserID on every call.
            paras.addParameter("@UserID", SqlDbType.BigInt, 0, COSystemLib.Ado.SystemUsers.UserID);

            //调用存储过程 Business2BPM
             return COSystemLib.DataSource.RunProc("HR_BPM_Achievements", paras);
        }
        #endregion
    }
}
