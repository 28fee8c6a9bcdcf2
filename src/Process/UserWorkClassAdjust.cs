/*
 * Handles the BPM workflow hooks for the shift-adjustment form (BPM_调班审批表 with its BPM_调班审批明细表
 * detail rows). It checks requests before approval steps and sends the form to the
 * HR_BPM_UserWorkClassAdjust stored procedure afterwards. BeforeStepApproved picks a check by step
 * method. Submission and single approval use the XmlDocument overload of CheckUserWorkClass, and
 * batch approval uses the TaskID overload, which reloads the form from the BPM database.
 * DoCustomBusiness and Approved both go through XML2Business, which logs the action and runs the
 * procedure, and BeforeDelete runs the same procedure with a delete flag. Most other hooks permit
 * the action without doing any work.
 */
using System;
using System.Data;
using System.Xml;
using System.Web.Services.Protocols;
using System.Collections;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;
using COSystemLib.Ado;
using COSystemLib;
using System.Linq;
using System.Collections.Generic;

namespace PrideNex.Process
{
    /// <summary>
    /// 个人工作量调整流程
    /// </summary>
    public class UserWorkClassAdjust : CustomBPMHandler
    {

        #region 构造函数
        public UserWorkClassAdjust() 
        {
            processName = "";
        }

        public UserWorkClassAdjust(int taskid) : base(taskid)
        {
            TaskID = taskid;
            processName = "";
        }

        /// <summary>
        /// 任务ID赋值(业务和表单ID一致)
        /// </summary>
        /// <param name="taskid"></param>
        /// <param name="processName"></param>
        public UserWorkClassAdjust(int taskid, string processName) : base(taskid, processName)
        {
        }
        #endregion

        #region 驳回

        /// <summary>
        /// Reject, the recede hooks, Abort, PickBackRestart, Continue and TaskDelete in this class
        /// all return an empty string, and their Before* counterparts return true, so none of these
        /// actions adds a check or a business step for this process.
        /// </summary>
        public override string Reject(bool fromBPM)
        {
            return string.Empty;
        }
        public override bool BeforeReject(bool fromBPM)
        {
            return true;
        }
        #endregion
        #region 退回

        public override bool BeforeRecedeRestart(bool fromBPM)
        {

            return true;
        }

        public override string RecedeRestart(bool fromBPM)
        {
            return string.Empty;


        }


        public override bool BeforeRecedeBack(int fromStepID, int[] toStepIDs)
        {
            return true;
        }


        public override string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs)
        {
            return string.Empty;


        }

        #endregion
        #region 终止

        /// <summary>
        /// 判断流程是否允许终止
        /// 返回“”允许终止，返回非空为不允许终止，返回的内容自动会写入BPM流程审批记录表
        /// </summary>
        /// <returns></returns>
        public override string Abort(bool fromBPM)
        {
            return string.Empty;
        }
        public override bool BeforeAbort(bool fromBPM)
        {
            return true;
        }

        #endregion
        #region 重新发起退回

        public override String PickBackRestart(bool fromBPM)
        {
            return string.Empty;
        }
        #endregion
        #region 撤销

        public override string Continue(bool fromBPM)
        {
            return string.Empty;
        }

        public override bool BeforeContinue(bool fromBPM)
        {
            return true;
        }
        #endregion
        #region 审批通过

        public override string Approved()
        {
            // Looks up the task's current BPM row only to learn its StepID; when no row comes back
            // nothing is written, and the hook still returns an empty string.
            DataTable IBPMTasks = new COSystemLib.BPMWorkFlow.BPMUtility().GetBPMInfo(TaskID);
            if (IBPMTasks.Rows.Count > 0)
            {
                // IsFinished is hard-coded as "1" here rather than taken from BPM, so an approval
                // always reaches the procedure with @Status 1.
                XML2Business(TaskID.ToString(), IBPMTasks.Rows[0]["StepID"].ToString(), "1");
            }
            return string.Empty;
        }
        #endregion
        #region 删除

        public override bool BeforeDelete(bool fromBPM)
        {
            Hashtable ht = new Hashtable();
            ht.Add("@TaskID", TaskID);
            ht.Add("@ActionName", "BeforeDelete");
            ParameterList pl = new ParameterList();
            // TaskID and StepID are sent only when they convert to a positive integer; otherwise
            // that parameter is left out of the call.
            if (PublicFuction.CNullToInt(TaskID) > 0) pl.addParameter("@TaskID", SqlDbType.BigInt, 0, TaskID);
            if (PublicFuction.CNullToInt(StepID) > 0) pl.addParameter("@StepID", SqlDbType.BigInt, 0, StepID);
            pl.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            // @IsDel 1 is what separates this call from XML2Business, which runs the same
            // procedure with @Status instead.
            pl.addParameter("@IsDel", SqlDbType.Int, 0, 1);
            ReturnCode val = DataSource.RunProc("HR_BPM_UserWorkClassAdjust", pl);
            // Deletion is allowed only when the procedure reports a positive Code; a zero or
            // negative code returns false.
            if (val.Code > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }


        public override string TaskDelete(bool fromBPM)
        {
            return string.Empty;
        }
        #endregion
        /// <summary>
        /// 该方法每步骤结束都会被调用
        /// </summary>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            // Only TaskID, StepID and IsFinished are used, and the returned string is always
            // empty, so this hook never reports an error back to BPM.
            XML2Business(TaskID, StepID, IsFinished);

            return "";
        }



        /// <summary>
        /// 审批步骤前
        /// </summary>
        public override bool BeforeStepApproved(bool isBatchApproved, string Method, XmlDocument doc)
        {
            // Method is lowercased before comparing, so "POST" and "post" match alike, and any
            // other method skips every check. Only submission passes ischeck true, which adds the
            // monthly rest-day limit query; single approval checks dates, entry date and schedules
            // only.
            if (Method.ToLower().Equals("post"))
            {
                CheckUserWorkClass(doc, true);//流程提交时检验
            }
            else if (Method.ToLower().Equals("process"))
            {
                if (!isBatchApproved)
                {
                    CheckUserWorkClass(doc);//流程审批时检验
                }
                else
                {
                    // Batch approval checks the stored form for this task through the TaskID
                    // overload instead of a posted document; a TaskID of 0 skips the check.
                    if (base.TaskID != 0)
                    {
                        CheckUserWorkClass(base.TaskID);//批量审核
                    }
                }
            }

            // Always true: a failed check surfaces as the exception thrown by CheckUserWorkClass,
            // which stops the step instead of a false return.
            return true;
        }

        /// <summary>
        /// 将流水号月份添加至集合中
        /// </summary>
        /// <param name="MonthList"></param>
        /// <param name="times"></param>
        /// <returns></returns>
        public List<string> SetMonth(List<string> MonthList,DateTime times)
        {
            // Months are keyed as six-digit yyyyMM strings; a date whose month is already listed
            // leaves the list unchanged. The same list instance is modified and returned.
            string setMonth = times.ToString("yyyyMM");
            if (MonthList.IndexOf(setMonth)==-1)
            {
                MonthList.Add(setMonth);
            }
            return MonthList;
        }

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        private static string SqlText(string value)
        {
            // Doubles each single quote so the value can be placed inside a quoted SQL literal;
            // null is returned as null.
            return value == null ? value : value.Replace("'", "''");
        }

        /// <summary>
        /// 当提交时按照流水号（不检验入职时间）
        /// 当审批时按照员工（检验入职时间）
        /// 验证调班单員工是否会超过上月可休假天数限制
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="ischeck"></param>
        /// <returns></returns>
        public bool CheckUserWorkClass(XmlDocument doc, bool ischeck = false)
        {
            string FormName = "";
            // Only the first child element of the first FormData node names the form; if it is not
            // BPM_调班审批表, the method returns true without checking anything.
            XmlNodeList NodeList = doc.SelectNodes("//XForm/FormData");
            if (NodeList.Count > 0)
                FormName = NodeList.Item(0).FirstChild.Name;
            if ("BPM_调班审批表".Equals(FormName))
            {
                XmlNode o = doc.SelectSingleNode("XForm/FormData/BPM_调班审批表/调班人UserID");
                XmlNode n = doc.SelectSingleNode("XForm/FormData/BPM_调班审批表/入职日期");
                // The detail node lists are read in parallel by the same index i, so each detail
                // row's start date, end date and class fields are expected at position i in every
                // list.
                XmlNodeList kStartDateArr = doc.SelectNodes("XForm/FormData/BPM_调班审批明细表/开始日期");
                XmlNodeList kEndDateArr = doc.SelectNodes("XForm/FormData/BPM_调班审批明细表/结束日期");
                XmlNodeList oldwork = doc.SelectNodes("XForm/FormData/BPM_调班审批明细表/调整前班次");
                XmlNodeList oldworkId = doc.SelectNodes("XForm/FormData/BPM_调班审批明细表/调整前班次ID");
                XmlNodeList newworkId = doc.SelectNodes("XForm/FormData/BPM_调班审批明细表/调整后班次ID");
                string buildDate = "";
                string userId = "";
                string StartDate = "";
                string EndDate = "";
                DateTime? dtStartDate = null;
                DateTime? dtEndDate = null;
                string oldClassId = "";
                string oldClass = "";
                string newClassId = "";
                string strSQL = "";
                if (n != null)
                {
                    buildDate = n.InnerText;
                }
                if (o != null)
                {
                    userId = o.InnerText;
                }

                if (kStartDateArr != null)
                {   
                    //支持修改流水总月份检查
                    List<string> MonthList = new List<string>();
                    // SQL gathers one UPDATE per detail row against @tabList. It is only spliced
                    // into the limit batch further down, so the simulated schedule there includes
                    // every row's requested class.
                    string SQL = "";
                    for (int i = 0; i < kStartDateArr.Count; i++)
                    {
                        StartDate = kStartDateArr[i].InnerText;
                        //统计操作月份
                        if (StartDate == "")
                        {
                            throw new Exception("第" + (i + 1) + "行开始时间格式不能为空！");
                        }
                        try
                        {
                            dtStartDate = DateTime.Parse(StartDate);
                            // Both the start and the end month are recorded, so a row that spans
                            // two months adds both of them to the limit check.
                            MonthList = SetMonth(MonthList, dtStartDate.Value);
                        }
                        catch
                        {
                            throw new Exception("第" + (i + 1) + "行开始时间格式不正确！");
                        }
                        if (kEndDateArr != null)
                        {
                            EndDate = kEndDateArr[i].InnerText;
                            if (EndDate == "")
                            {
                                throw new Exception("第" + (i + 1) + "行结束时间格式不能为空！");
                            }
                            try
                            {
                                dtEndDate = DateTime.Parse(EndDate);
                                MonthList = SetMonth(MonthList, dtEndDate.Value);
                            }
                            catch
                            {
                                throw new Exception("第" + (i + 1) + "行结束时间格式不正确！");
                            }
                            // Rejects a row whose start is later than its end; the same day for
                            // both is allowed.
                            if (dtStartDate > dtEndDate)
                            {
                                throw new Exception("第" + (i + 1) + "行开始时间不能大于结束时间！");
                            }
                        }

                        //部分已入职员工  新入职员工  此处入职日期都为当天 因考勤班次数据从transfordate开始记录  故入职日期和开始日期相同可视为当天申请调班 
                        string where = "";
                        // Workdate is compared strictly greater than the start date, so a start
                        // date equal to it is not blocked.
                        if (userId != "")
                            where += " AND A.UserID in ('" + SqlText(userId) + "') AND A.Workdate >'" + SqlText(StartDate) + "'";

                        DataTable dtInfo = new DataTable();
                        dtInfo = new SystemUsers().Query(where);
                        // Any returned row blocks the whole form, not only the current row.
                        if (dtInfo.Rows.Count > 0)
                        {
                            throw new Exception("开始时间小于员工的入职时间，不能发起流程！");
                        }
                        if (oldworkId != null)
                        {
                            if (oldworkId[i] != null)
                                oldClassId = oldworkId[i].InnerText;
                        }
                        if (newworkId != null)
                        {
                            newClassId = newworkId[i].InnerText;
                            if (newClassId == "")
                            {
                                throw new Exception("第" + (i + 1) + "行请选择调整后班次！");
                            }
                            long newClassValue;
                            // TryParse leaves 0 when the ID is not numeric, so the UPDATE always
                            // receives a number rather than the raw text.
                            long.TryParse(newClassId, out newClassValue);
                            //--调整排班
                            SQL += " UPDATE @tabList SET ClassId=" + newClassValue + " WHERE WorkDate>='" + SqlText(StartDate) + "' and WorkDate<='" + SqlText(EndDate) + "' \n";
                        }

                        where = "";
                        // This filter bounds Workdate to the inclusive start–end range, so the
                        // schedule query returns only the days being adjusted.
                        if (userId != "")
                            where += " AND A.UserID in ('" + SqlText(userId) + "') AND A.Workdate >='" + SqlText(StartDate) + "' And A.Workdate<='" + SqlText(EndDate) + "'";

                        DataTable dtUserWorkClass = new DataTable();
                        string strSql = @"Select A.* From HR_UserWorkClass A 
 Where 1=1 
" + where;
                        DataSource.Query(strSql, null, dtUserWorkClass);
                        // The existing-schedule check runs only when the row names a
                        // pre-adjustment class ID; without one, any current schedule is accepted.
                        if (oldClassId != "")
                        {
                            if (dtUserWorkClass == null || dtUserWorkClass.Rows.Count == 0)
                            {
                                throw new Exception("未找到该员工" + StartDate + "到" + EndDate + "的排班！");
                            }
                            dtStartDate = DateTime.Parse(StartDate);

                            if (oldwork != null)
                            {
                                oldClass = oldwork[i].InnerText;
                            }
                            // Walks every calendar day from start to end inclusive and requires a
                            // schedule row on that day with the old class ID; a missing day or a
                            // different class throws. For example, a three-day range needs three
                            // matching rows, one per day.
                            while (dtStartDate <= dtEndDate)
                            {
                                DataRow[] dr = dtUserWorkClass.Select("Workdate='" + dtStartDate + "' AND ClassID='" + oldClassId + "'");
                                if (dr.Length == 0)
                                {
                                    throw new Exception(StartDate + "到" + EndDate + "之间，存在班次不为" + oldClass + "的排班");
                                }
                                // Advances by one day; the loop ends once the date passes
                                // dtEndDate.
                                dtStartDate = DateTime.Parse(dtStartDate.ToString()).AddDays(1);
                            }
                        }
                    }
                    //拼接月份参数
                    string SetMonthString = "";
                    // Joins the months into a quoted, comma-separated list for an SQL IN clause;
                    // the Substring below trims the trailing comma, so two months give two quoted
                    // yyyyMM values separated by one comma.
                    foreach (string tempMonth in MonthList)
                    {
                        string Month = tempMonth;
                        SetMonthString += "'" + Month + "',";
                    }
                    if (SetMonthString != "")
                    {
                        SetMonthString = SetMonthString.Substring(0, SetMonthString.Length - 1);
                    }

                    // The rest-day limit is checked only on submission, and only when at least one
                    // month was collected.
                    if (ischeck && SetMonthString!="")
                    {
                        long userIdValue;
                        long.TryParse(userId, out userIdValue);
                        // The batch runs only when the switch row in System_ParamValue is present.
                        // @MaxDay comes from the ParamText configured for the employee's Post, or
                        // stays -1 when none is configured, and then nothing is checked. Otherwise
                        // the employee's schedule for the affected months is copied into @tabList,
                        // and the gathered UPDATEs apply the requested classes to that copy,
                        // leaving HR_UserWorkClass unchanged.
                        strSQL = @"--判断是否开启了限制  判断对应月份的限制是否超标  返回结果
                            IF EXISTS(SELECT 1 FROM dbo.System_ParamValue WHERE ParamTypeID='1040051336' AND ParamValueID='2' AND ParamValue='1')
                            BEGIN
	                            --定义一个临时表存放数据
	                            DECLARE @isB INT = 0
	                            DECLARE @MaxDay INT = -1 --最大休息天数
	                            DECLARE @WorkDay INT = 0 --工作天数
	                            DECLARE @MonthDay INT = 0 --月份天数
	                            DECLARE @tabList TABLE(
	                            Id BIGINT,
	                            UserId BIGINT,
	                            WorkDate DATETIME,
	                            ClassId INT
	                            )
	                            SELECT @MaxDay = CONVERT(INT, CONVERT(NVARCHAR(100), ISNULL(b.ParamText,'-1'))) FROM system_users a WITH(NOLOCK)
                                LEFT JOIN dbo.System_ParamValue b WITH(NOLOCK) ON a.Post=b.ParamValue AND b.ParamTypeID=30
                                WHERE a.UserID = " + userIdValue + @"
	                            --如果有配置岗位限制休息天数 则验证调班是否通过
	                            IF(@MaxDay>-1)
	                            BEGIN
		                            INSERT INTO @tabList( Id, UserId, WorkDate, ClassId )
		                            SELECT id,UserID,WorkDate,ClassID FROM HR_UserWorkClass WHERE UserId=" + userIdValue + @" AND CONVERT(varchar(6), WorkDate, 112) IN (" + SetMonthString + @")
		                            " + SQL;
                        // For each month, @MonthDay is the day number of the month's last day (the
                        // first of the next month minus one day). @WorkDay counts @tabList rows in
                        // that month whose class TypeID is 1 or 2. A month fails when @MonthDay >
                        // @WorkDay + @MaxDay: for a 30-day month with @MaxDay 5, 24 such days
                        // gives 30 > 29 and fails, while 25 days gives 30 > 30, which is false,
                        // and passes.
                        foreach (string tempMonth in MonthList)
                        {
                            string Month = tempMonth;
                            strSQL += @"
		                SELECT @MonthDay =day(dateadd(month,1,'"+ Month + @"01 ')-1)
		                SELECT @WorkDay = COUNT(0) FROM @tabList a
		                LEFT JOIN HR_WorkClass b WITH(NOLOCK) ON a.ClassId=b.ID
		                WHERE b.TypeID IN (1,2) AND CONVERT(varchar(6), a.WorkDate, 112) =" + Month + @"
		                IF(@MonthDay>@WorkDay+@MaxDay)
		                BEGIN
			                SELECT @isB = 1
		                END";
                        }
                        // A result row is produced only when some month was flagged, and it
                        // carries @MaxDay for the message.
                        strSQL += @"
	                            END
	                            --如果超出 则返回最大休息天数
	                            IF(@isB=1)
	                            BEGIN
		                            SELECT @MaxDay MaxDay
	                            END
                            END";
                        DataTable dtWorkDay = new DataTable();
                        DataSource.Query(strSQL, null, dtWorkDay);
                        // Any returned row is treated as a breach, and its MaxDay value is quoted
                        // in the exception text.
                        if (dtWorkDay != null && dtWorkDay.Rows.Count > 0)
                        {
                            throw new Exception("该员工调班后休息天数超出当月可休息天数上限[" + dtWorkDay.Rows[0]["MaxDay"] + "]天！请调整后重新提交");
                        }
                    }
                    
                }
            }
            // Reaching here means every check passed, or the form was not the shift-adjustment
            // form.
            return true;
        }

        /// <summary>
        /// 当提交时按照流水号（不检验入职时间）
        /// 当审批时按照员工（检验入职时间）
        /// 验证调班单員工是否会超过上月可休假天数限制
        /// </summary>
        /// <param name="TaskID"></param>
        /// <returns></returns>
        public bool CheckUserWorkClass(int TaskID)
        {
            DataTable IBPMTask = new DataTable();
            // Reads the BPM database name from System_ParamValue and builds dynamic SQL, so the
            // header table in that database can be joined to BPMInstTasks. The task ID sits as a
            // quoted literal inside the dynamic string, hence the doubled quotes.
            string strSql = " DECLARE @BPMDB VARCHAR(20)   \n";
            strSql += " DECLARE @SQL  VARCHAR(4000)  \n";
            strSql += " SELECT @BPMDB = ParamValue FROM System_ParamValue WHERE ParamTypeID = 100801 AND ParamValueID = 2  \n";
            strSql += " SELECT @SQL=' SELECT * FROM ' ";
            strSql += "    +@BPMDB+'..BPM_调班审批表 A with(nolock) Inner Join '";
            strSql += "    +@BPMDB+'..BPMInstTasks B with(nolock) ON A.TaskID=B.TaskID ";
            strSql += " Where A.TaskID=''" + TaskID + "''' ";
            strSql += " exec(@SQL) ";
            DataSource.Query(strSql, null, IBPMTask);
            // No header row for the task means there is nothing to check, and the batch item
            // passes.
            if (IBPMTask.Rows.Count == 0)
            {
                return true;
            }
            string buildDate = "";
            string userId = "";
            string serialNum = "";
            if (IBPMTask.Rows.Count > 0)
            {
                buildDate = IBPMTask.Rows[0]["入职日期"].ToString();
                userId = IBPMTask.Rows[0]["调班人UserID"].ToString();
                // SerialNum prefixes every error message below, so a batch failure names the form
                // it came from.
                serialNum = IBPMTask.Rows[0]["SerialNum"].ToString();
            }
            DataTable IBPMtask_add = new DataTable();

            // Same dynamic-query pattern, this time for the detail rows of BPM_调班审批明细表.
            strSql = " DECLARE @BPMDB VARCHAR(20)   \n";
            strSql += " DECLARE @SQL  VARCHAR(4000)  \n";
            strSql += " SELECT @BPMDB = ParamValue FROM System_ParamValue WHERE ParamTypeID = 100801 AND ParamValueID = 2  \n";
            strSql += " SELECT @SQL=' SELECT * FROM ' ";
            strSql += "    +@BPMDB+'..BPM_调班审批明细表 A with(nolock) Inner Join '";
            strSql += "    +@BPMDB+'..BPMInstTasks B with(nolock) ON A.TaskID=B.TaskID ";
            strSql += " Where A.TaskID=''" + TaskID + "''' ";
            strSql += " exec(@SQL) ";
            DataSource.Query(strSql, null, IBPMtask_add);
            if (IBPMtask_add.Rows.Count == 0)
            {
                return true;
            }
            string startDate = "";
            string endDate = "";
            DateTime? dtStartDate = null;
            DateTime? dtEndDate = null;
            string oldClassId = "";
            string oldClass = "";
            string newClassId = "";
            string where = "";
            // Applies the same per-row checks as the XmlDocument overload (dates, entry date, new
            // class, old-class schedule), but with no monthly rest-day limit, and it skips date
            // parsing when a date column is empty.
            for (int i = 0; i < IBPMtask_add.Rows.Count; i++)
            {
                startDate = IBPMtask_add.Rows[i]["开始日期"].ToString();
                if (startDate != "")
                {
                    try
                    {
                        dtStartDate = DateTime.Parse(startDate);
                    }
                    catch
                    {
                        throw new Exception("流水号：" +serialNum+",第" + (i + 1) + "行开始时间格式不正确！");
                    }
                }
                endDate = IBPMtask_add.Rows[i]["结束日期"].ToString();
                if (endDate != "")
                {
                    try
                    {
                        dtEndDate = DateTime.Parse(endDate);
                    }
                    catch
                    {
                        throw new Exception("流水号：" + serialNum + ",第" + (i + 1) + "行结束时间格式不正确！");
                    }
                    if (dtStartDate > dtEndDate)
                    {
                        throw new Exception("流水号：" + serialNum + ",第" + (i + 1) + "行开始时间不能大于结束时间！");
                    }
                }
                if (dtStartDate > dtEndDate)
                {
                    throw new Exception("流水号：" + serialNum + ",第" + (i + 1) + "行开始时间不能大于结束时间！");
                }
                if (userId != "")
                    where = " AND A.UserID in ('" + SqlText(userId) + "') AND A.Workdate >'" + SqlText(startDate) + "'";
                DataTable dtInfo = new DataTable();
                dtInfo = new SystemUsers().Query(where);
                if (dtInfo.Rows.Count > 0)
                {
                    throw new Exception("流水号：" + serialNum + ",开始时间小于员工的入职时间，不能发起流程！");
                }
                //默认按照员工账号审批调班单  反审按照流水号  不反审不提示不影响业务
                oldClassId = IBPMtask_add.Rows[i]["调整前班次ID"].ToString();
                oldClass = IBPMtask_add.Rows[i]["调整前班次"].ToString();
                newClassId = IBPMtask_add.Rows[i]["调整后班次ID"].ToString();
                if (newClassId == "")
                {
                    throw new Exception("流水号：" + serialNum + ",第" + (i + 1) + "行请选择调整后班次！");
                }
                if (userId != "")
                    where = " AND A.UserID in ('" + SqlText(userId) + "') AND A.Workdate >='" + SqlText(startDate) + "' And A.Workdate<='" + SqlText(endDate) + "'";
                DataTable dtUserWorkClass = new DataTable();
                strSql = @"Select A.* From HR_UserWorkClass A 
 Where 1=1 
" + where;
                DataSource.Query(strSql, null, dtUserWorkClass);
                if (oldClassId != "")
                {
                    if (dtUserWorkClass == null || dtUserWorkClass.Rows.Count == 0)
                    {
                        throw new Exception("流水号：" + serialNum + ",未找到该员工" + startDate + "到" + endDate + "的排班！");
                    }
                    dtStartDate = DateTime.Parse(startDate);
                    // Same day-by-day walk as the document overload: each day from start to end
                    // must have a schedule row with the old class ID.
                    while (dtStartDate <= dtEndDate)
                    {
                        DataRow[] dr = dtUserWorkClass.Select("Workdate='" + dtStartDate + "' AND ClassID='" + oldClassId + "'");
                        if (dr.Length == 0)
                        {
                            throw new Exception("流水号：" + serialNum + "," + startDate + "到" + endDate + "之间，存在班次不为" + oldClass + "的排班");
                        }
                        dtStartDate = DateTime.Parse(dtStartDate.ToString()).AddDays(1);
                    }
                }
            }
            return true;
        }

        #region XML2Business

        /// <summary>
        /// Writes an operation-log entry, then runs HR_BPM_UserWorkClassAdjust; neither ReturnCode
        /// is passed back, so callers cannot see the procedure's result.
        /// </summary>
        public void XML2Business(string TaskID, string StepID, string IsFinished)
        {
            string strSummary = "调班流程业务执行,TaskID：" + TaskID + ",StepID:" + StepID;
            ReturnCode val = new SystemOperationLog().add(strSummary, "10400510");
            ParameterList pl = new ParameterList();
            if (PublicFuction.CNullToInt(TaskID) > 0) pl.addParameter("@TaskID", SqlDbType.BigInt, 0, TaskID);
            if (PublicFuction.CNullToInt(StepID) > 0) pl.addParameter("@StepID", SqlDbType.BigInt, 0, StepID);
            pl.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            // @Status receives IsFinished as given: "1" from Approved, or the value BPM hands to
            // DoCustomBusiness.
            pl.addParameter("@Status", SqlDbType.BigInt, 0, IsFinished);
            DataSource.RunProc("HR_BPM_UserWorkClassAdjust", pl);

        }
        #endregion
        /// <summary>
        /// 表示不允许跳转步骤
        /// </summary>
        /// <param name="toStepName"></param>
        public override bool BeforeJump(bool fromBPM, int[] fromStepIds, string toStepName)
        {
            return false;


        }
    }
}
