/*
 * Validates leave forms held in a BPM workflow against HR attendance data, and calls the
 * workflow's business procedure for the approve, reject, recede-restart, abort and delete actions.
 * BeforePost and Approved choose one of two CheckQingJia overloads: the posted JSON when it has a
 * BPM_请假单 section, otherwise the rows saved for the task. Both overloads run a chain of checks for
 * the head and then for each detail row, stopping at the first negative ReturnCode. Approved then
 * calls Business2BPM, which runs the procedure and afterwards Reset. The other actions go through
 * GOBPM. Success is reported as "0000" in RCode.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using COSystemLib;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;
using System.Web;
using COSystemLib.Ado;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PrideNex.Process
{
    /// <summary>
    /// The class holds no instance state; its only fields are the two static switches. Any instance
    /// behaves the same, and each method works only from its arguments, those switches and the
    /// database.
    /// </summary>
    public class UserQingjia
    {
        /// <summary>
        /// Both switches are static, so they are read through SystemParamValue once, when the class
        /// is first used, and every instance shares them; a later change to the parameter is not
        /// picked up while the process runs. IsCheckExists gates the overlap query and the
        /// running-flow query, and any value other than "1" skips both.
        /// </summary>
        private static string IsCheckExists = new SystemParamValue().getParamValue("1040051342", "1");
        private static string IsCheckJiaBan = new SystemParamValue().getParamValue("1040051348", "1");

        /// <summary>
        /// 请假单提交前检测
        /// </summary>
        public void BeforePost(string DataJson, ref string RCode, ref string RMsg)
        {
            // DataJson must be a JSON object with "taskid" and "stepid" keys. JObject.Parse throws
            // on malformed text, and a missing "stepid" makes ToString throw a
            // NullReferenceException, so the caller gets an exception rather than an RCode.
            JObject data = JObject.Parse(DataJson);
            int TaskID = PublicFuction.CNullToInt(data["taskid"]);
            string StepID = data["stepid"].ToString();
            ReturnCode rc = new ReturnCode();

            // The presence of the BPM_请假单 key chooses the source. Without it, the rows already
            // saved for TaskID are reloaded from the BPM database. The two overloads treat head
            // dates differently: the JSON overload rewrites them as yyyy-MM-dd, while the table
            // overload passes them on as stored.
            if (data["BPM_请假单"] != null)
            {
                rc = CheckQingJia(data, TaskID);
            }
            else
            {
                rc = CheckQingJia(TaskID);
            }
            
            // Any negative Code counts as failure and is returned as its decimal string along with
            // the summary. Non-negative codes, including the initial 100, all become "0000", and
            // RMsg is then left as the caller passed it.
            if (rc.Code < 0)
            {
                RCode = rc.Code.ToString();
                RMsg = rc.Summary;
            }
            else
            {
                RCode = "0000";
            }
        }
        /// <summary>
        /// 请假单审批通过前检测
        /// </summary>
        public void Approved(string DataJson, ref string RCode, ref string RMsg)
        {
            // Validation runs again here, so records written or months audited after submission
            // are seen before the business procedure is called.
            JObject data = JObject.Parse(DataJson);
            int TaskID = PublicFuction.CNullToInt(data["taskid"]);
            string StepID = data["stepid"].ToString();
            ReturnCode rc = new ReturnCode();

            if (data["BPM_请假单"] != null)
            {
                rc = CheckQingJia(data, TaskID);
            }
            else
            {
                rc = CheckQingJia(TaskID);
            }
            
            if (rc.Code < 0)
            {
                RCode = rc.Code.ToString();
                RMsg = rc.Summary;
            }
            else
            {
                //业务处理
                rc = Business2BPM(TaskID.ToString(), StepID, "1011", "1");
                // Business2BPM runs only after validation has passed, with business code "1011"
                // and status "1", and it also triggers Reset for the task. A negative result
                // returns early, so RCode is not overwritten with "0000".
                if (rc.Code < 0)
                {
                    RCode = rc.Code.ToString();
                    RMsg = rc.Summary;
                    return;
                }
                // "0000" is written only after both the validation and the business procedure have
                // succeeded.
                RCode = "0000";
            }
        }
        
        /// <summary>
        /// 驳回
        /// </summary>
        public void Rejected(string DataJson, ref string RCode, ref string RMsg)
        {
            // The four workflow actions below differ only in the @ActionName sent through GOBPM
            // ("Reject" here), and none of them validates the form first. They read the step from
            // the key "StepID" with a capital S, unlike BeforePost's "stepid". JObject lookups are
            // case-sensitive, so the payload must use this spelling or ToString throws.
            ReturnCode retCode = new ReturnCode();
            //Json数据解析
            JObject data = JObject.Parse(DataJson);
            int TaskID = PublicFuction.CNullToInt(data["taskid"]);
            string StepID = data["StepID"].ToString();

            Hashtable ht = new Hashtable();
            ht.Add("@TaskID", TaskID);
            ht.Add("@ActionName", "Reject");

            // The Hashtable holds only @TaskID and @ActionName. GOBPM adds the current user as
            // @UserID and turns the procedure's "code|message" reply into retCode.
            retCode = GOBPM(ht);

            if (retCode.Code < 0)
            {
                RCode = retCode.Code.ToString();
                RMsg = retCode.Summary;
            }
            else
            {
                RCode = "0000";

            }
        }
        /// <summary>
        /// 撤回重走
        /// </summary>
        public void RecedeRestart(string DataJson, ref string RCode, ref string RMsg)
        {
            // Same flow as Rejected, with @ActionName "RecedeRestart". The procedure decides what
            // happens to the task; this method only maps the returned code to RCode and RMsg.
            ReturnCode retCode = new ReturnCode();
            //Json数据解析
            JObject data = JObject.Parse(DataJson);
            int TaskID = PublicFuction.CNullToInt(data["taskid"]);
            string StepID = data["StepID"].ToString();
            Hashtable ht = new Hashtable();
            ht.Add("@TaskID", TaskID);
            ht.Add("@ActionName", "RecedeRestart");

            retCode = GOBPM(ht);

            if (retCode.Code < 0)
            {
                RCode = retCode.Code.ToString();
                RMsg = retCode.Summary;
            }
            else
            {
                RCode = "0000";

            }
        }
        /// <summary>
        /// 中止
        /// </summary>
        public void Abort(string DataJson, ref string RCode, ref string RMsg)
        {
            // Same flow as Rejected, with @ActionName "Abort".
            ReturnCode retCode = new ReturnCode();
            //Json数据解析
            JObject data = JObject.Parse(DataJson);
            int TaskID = PublicFuction.CNullToInt(data["taskid"]);
            string StepID = data["StepID"].ToString();
            Hashtable ht = new Hashtable();
            ht.Add("@TaskID", TaskID);
            ht.Add("@ActionName", "Abort");

            retCode = GOBPM(ht);

            if (retCode.Code < 0)
            {
                RCode = retCode.Code.ToString();
                RMsg = retCode.Summary;
            }
            else
            {
                RCode = "0000";

            }
        }
        /// <summary>
        /// 删除
        /// </summary>
        public void TaskDelete(string DataJson, ref string RCode, ref string RMsg)
        {
            // Same flow as Rejected, with @ActionName "Delete".
            ReturnCode retCode = new ReturnCode();
            //Json数据解析
            JObject data = JObject.Parse(DataJson);
            int TaskID = PublicFuction.CNullToInt(data["taskid"]);
            string StepID = data["StepID"].ToString();
            Hashtable ht = new Hashtable();
            ht.Add("@TaskID", TaskID);
            ht.Add("@ActionName", "Delete");

            retCode = GOBPM(ht);

            if (retCode.Code < 0)
            {
                RCode = retCode.Code.ToString();
                RMsg = retCode.Summary;
            }
            else
            {
                RCode = "0000";

            }

        }

        #region 私有方法
        /// <summary>
        ///检测请假单合法性
        /// </summary>
        public ReturnCode CheckQingJia(JObject Data, int TaskID)
        {
            // Code starts at 100 and each helper's result replaces rc, so on success the method
            // returns the last helper's non-negative result. Data["BPM_请假单"] must deserialize to
            // Qingjia. Detail rows are optional, and an absent key leaves the list empty.
            ReturnCode rc = new ReturnCode();
            rc.Code = 100;
            //BPM_请假单
            Qingjia BillHead = JsonConvert.DeserializeObject<Qingjia>(Data["BPM_请假单"].ToString());
           
            List<QingjiaDetail> BillDetail = new List<QingjiaDetail>();
            if (Data["BPM_请假单_明细"]!=null)
            {
                 BillDetail = JsonConvert.DeserializeObject<List<QingjiaDetail>>(Data["BPM_请假单_明细"].ToString());
            }
            // isBack and isSkip default to "0" when the JSON leaves the flags null. Only the exact
            // string "1" turns on the 是否为销假 path or the schedule check, so values such as "true"
            // act like "0".
            string isBack = "0";
            if (BillHead.是否为销假!=null)
            {
                isBack = BillHead.是否为销假;
            }
            string isSkip = "0";
            if (BillHead.是否跳过公休!=null)
            {
                isSkip = BillHead.是否跳过公休;
            }

            string MasterUserID = "";
            string MasterUserAccount = "";
            string DetailUserID = "";
            string DetailUserAccount = "";

            string RuningTaskID = "";

            string ExceptTypeID = "";
            string WorkCheckTypeID = "";
            string DetailExceptTypeID = "";
            string DetailWorkCheckTypeID = "";
            string DetailSQL = "";
            DateTime? BeginDate = null;
            DateTime? EndDate = null;
            string BeginDateMonth = "";
            string EndDateMonth = "";
            string DetailBeginDateMonth = "";
            string DetailEndDateMonth = "";
            DateTime? DetailBeginDate = null;
            DateTime? DetailEndDate = null;

            string QTaskID = "";
            string QingjiaID="";

            string hsql = "";

            MasterUserID = BillHead.请假人UserID;
            MasterUserAccount = BillHead.请假人Account;

            // A head with no user ID and no account is accepted only when detail rows exist, since
            // each row can name its own user. With neither, the form is rejected before any query
            // runs.
            if (MasterUserID=="" && MasterUserAccount=="" && BillDetail.Count==0)
            {
                rc.Code = -100;
                rc.Summary = "员工不存在，请重新选择！";
                return rc;
            }
             // Comma-separated lists are allowed. CheckMoreUserIsExists checks each entry, using
             // the IDs when any are given and the accounts only when the ID string is empty.
             if (MasterUserID!="" || MasterUserAccount!="")
            {
                rc = CheckMoreUserIsExists(MasterUserID, MasterUserAccount);
                if (rc.Code < 0)
                {
                    return rc;
                }
            }

             ExceptTypeID = BillHead.异常考勤类型ID;
             WorkCheckTypeID = BillHead.请休假类别ID;
            QTaskID = BillHead.QTaskID;
            QingjiaID = BillHead.QingjiaID;

            //主表开始日期
            BeginDateMonth = BillHead.开始日期;
            // Empty head dates are allowed only when detail rows carry the dates, the same rule as
            // for the user. A non-empty date is parsed with DateTime.Parse, which follows the
            // current culture. It is then rewritten as yyyy-MM-dd, so the SQL comparisons and
            // messages use one format and any time part is dropped.
            if (BeginDateMonth=="" && BillDetail.Count==0)
            {
                rc.Code = -100;
                rc.Summary = "开始时间不能为空!";
                return rc;
            }
            if (BeginDateMonth!="")
            {
                try
                {
                    BeginDate = DateTime.Parse(BeginDateMonth);
                }
                catch
                {
                    rc.Code = -100;
                    rc.Summary = "开始时间格式不正确!";
                    return rc;
                }
                BeginDateMonth = PublicFuction.CNullToDate(BeginDateMonth).ToString("yyyy-MM-dd");
            }
            //主表结束日期
              EndDateMonth = BillHead.结束日期;
           if (EndDateMonth=="" && BillDetail.Count == 0)
            {
                rc.Code = -100;
                rc.Summary = "结束时间不能为空!";
                return rc;
            }
           if (EndDateMonth != "")
           {
               try
               {
                   EndDate = DateTime.Parse(EndDateMonth);
               }
               catch
               {
                   rc.Code = -100;
                   rc.Summary = "结束时间格式不正确!";
                   return rc;
               }
               EndDateMonth = PublicFuction.CNullToDate(EndDateMonth).ToString("yyyy-MM-dd");
           }
            // The order check compares the full parsed values and runs only when both head dates
            // exist. A begin equal to the end passes, which gives a single-day range.
            if (BeginDate!=null && EndDate!=null && (BeginDate > EndDate))
            {
                rc.Code = -100;
                rc.Summary = "开始时间不能大于结束时间!";
                return rc;
            }

            DataTable TempUsersTable = new DataTable();
            // The head checks run only when both head dates are present. The type must be set
            // unless 是否为销假 is "1", and both "" and "0" count as missing.
            if (BeginDateMonth != "" && EndDateMonth != "")
            {
                if (isBack!="1" && (WorkCheckTypeID == "" || WorkCheckTypeID == "0"))
                {
                    rc.Code = -100;
                    rc.Summary = "考勤类型不能为空!";
                    return rc;
                }

                //验证员工是否存在
                rc = CheckUser(MasterUserID,MasterUserAccount,BeginDateMonth,EndDateMonth,string.Empty);
                if (rc.Code < 0)
                {
                    return rc;
                }

                //检查月份是否审核
                rc = CheckAudit(MasterUserID,MasterUserAccount,BeginDateMonth,EndDateMonth);
                if (rc.Code < 0)
                {
                    return rc;
                }
                // Only one of three paths does any work. With an exception type set, every day
                // must already carry that type (CheckChangeType). With no exception type, the
                // range is checked for holidays, overlaps, running flows and schedules. With 是否为销假
                // set, the range goes to CheckBack, and the first two paths are never reached.
                if (isBack != "1" && ExceptTypeID!="" && WorkCheckTypeID!="")
                {
                    //验证员工期间内考勤是否都为该异常类型
                    rc  = CheckChangeType(ExceptTypeID, BeginDateMonth, EndDateMonth,MasterUserID,MasterUserAccount);
                    if (rc.Code < 0)
                    {
                        return rc;
                    }
                }


                    if (isBack != "1" && ExceptTypeID == "" && WorkCheckTypeID != "")
                    {
                        //验证员工每天休假是否为节假日
                        rc = CheckHoliday(WorkCheckTypeID, BeginDateMonth, EndDateMonth);
                        if (rc.Code < 0)
                        {
                            return rc;
                        }
                        //员工在开始时间到结束时间段内是否已经存在考勤
                        bool IsUserAccount = false;
                        // With user IDs present, the filter works on HR_WorkCheck.UserID directly.
                        // Otherwise accounts are matched through System_Users, which is why only
                        // that branch sets IsUserAccount to add the join. A.TaskID <> TaskID
                        // leaves out records of this same task, so resubmitting a form does not
                        // collide with itself.
                        if (MasterUserID != "")
                        {
                            DetailSQL = @" AND A.UserID in ({0}) AND A.CheckDate <='{1}' AND A.CheckDate>='{2}' AND A.TaskID <>{3}";
                            DetailSQL = string.Format(DetailSQL, PublicFuction.FormatIN(MasterUserID), EndDateMonth, BeginDateMonth, TaskID);
                        }
                        else
                        {
                            IsUserAccount = true;
                            DetailSQL = @" AND U.Account in ({0}) AND A.CheckDate <='{1}' AND A.CheckDate>='{2}' AND A.TaskID <>{3}";
                            DetailSQL = string.Format(DetailSQL, PublicFuction.FormatStrIN(MasterUserAccount), EndDateMonth, BeginDateMonth, TaskID);

                        }
                        // With IsCheckJiaBan not "1", the @WorkCheckType filter is added so only
                        // records of the same type count as overlaps. The parameter is supplied
                        // either way, even when the text does not use it.
                        if (IsCheckJiaBan != "1")
                        {
                            DetailSQL = DetailSQL + " AND A.WorkCheckType=@WorkCheckType";
                        }
                        if (IsCheckExists == "1")
                        {
                            // "Top 1 1" only tests whether a row exists: any single HR_WorkCheck
                            // row inside the inclusive range blocks the form. The NOLOCK hint lets
                            // the read skip waiting on writers, so rows from uncommitted
                            // transactions can count too.
                            hsql = string.Format(@"Select Top 1 1 From HR_WorkCheck A WITH(NOLOCK) 
                        {0}
                        Where 1=1 {1} ", IsUserAccount ? " Left Join System_Users U WITH(NOLOCK) ON A.UserID=U.UserID" : string.Empty, DetailSQL);
                            ParameterList CheckPl = new ParameterList();
                            // The ?? keeps the parameter value non-null when the JSON leaves the
                            // type out.
                            CheckPl.addParameter("@WorkCheckType", System.Data.SqlDbType.VarChar, 0, WorkCheckTypeID ?? string.Empty);
                            DataTable checkUserDT = new DataTable();
                            DataSource.Query(hsql, CheckPl, checkUserDT);
                            if (checkUserDT.Rows.Count > 0)
                            {
                                rc.Code = -100;
                                rc.Summary = "员工在" + BeginDateMonth + "到" + EndDateMonth + "期间已经存在请假或者加班，不能发起流程！";
                                return rc;
                            }

                            //验证员工在时间内是否已经存在非当期记录的请假单
                            DataTable CheckUserRunningDT = new DataTable();
                            // GetRuningQingJia searches the BPM tables for tasks in state Running,
                            // a different source from HR_WorkCheck. The current TaskID is excluded
                            // there as well.
                            CheckUserRunningDT = GetRuningQingJia(BeginDateMonth, EndDateMonth, WorkCheckTypeID, MasterUserID, MasterUserAccount, TaskID);
                            if (CheckUserRunningDT.Rows.Count > 0)
                            {
                                // The serial numbers are joined with commas for the message, the
                                // first without a separator. For example, rows S1 and S2 give
                                // "S1,S2".
                                RuningTaskID = "";
                                for (int i = 0; i < CheckUserRunningDT.Rows.Count; i++)
                                {
                                    if (i == 0)
                                    {
                                        RuningTaskID += CheckUserRunningDT.Rows[i]["SerialNum"].ToString();
                                    }
                                    else
                                    {
                                        RuningTaskID = RuningTaskID + "," + CheckUserRunningDT.Rows[i]["SerialNum"].ToString();
                                    }
                                }
                                rc.Code = -100;
                                rc.Summary = "员工在" + BeginDateMonth + "到" + EndDateMonth + "期间已经存在正在走的请假或者加班流程(" + RuningTaskID + "),不能发起流程！";
                                return rc;
                            }
                        }
                        // The schedule check runs only when 是否跳过公休 is "1", whether or not
                        // IsCheckExists is set. IsExistsUserWorkClass answers "-100" when some day
                        // has no schedule row, and "-200" when no day in the range has a class of
                        // type 1 or 2. Any other answer passes.
                        if (isSkip == "1")
                        {
                            //员工在开始时间到结束时间段内是否都有排班
                            string ExceptMsg = IsExistsUserWorkClass(MasterUserID, MasterUserAccount, BeginDateMonth, EndDateMonth);
                            if (ExceptMsg == "-100")
                            {
                                rc.Code = -100;
                                rc.Summary = "员工在" + BeginDateMonth + "到" + EndDateMonth + "期间内没有排班，不能发起流程！";
                                return rc;
                            }
                            if (ExceptMsg == "-200")
                            {
                                rc.Code = -100;
                                rc.Summary = "员工在" + BeginDateMonth + "到" + EndDateMonth + "期间内全部为休息类排班，不能发起流程！";
                                return rc;
                            }
                        }
                    }
                    else if (isBack == "1")
                    {
                        //销假
                        rc = CheckBack(MasterUserID, MasterUserAccount, BeginDateMonth, EndDateMonth, TaskID.ToString(), WorkCheckTypeID, QTaskID, QingjiaID);
                        // CheckBack gets the head's user, the normalized dates, this task's ID,
                        // the type and the QingjiaID of the record being reversed. A negative
                        // answer ends the validation.
                        if (rc.Code < 0 )
                        {
                            return rc;
                        }
                    }
               
            }
            // Detail rows are checked even after the head has passed, each on its own range. The
            // first failing row stops the loop, and most messages start with its one-based number;
            // for example, the third row gives "第3行".
            if (BillDetail.Count > 0)
            {
                for (int i = 0; i < BillDetail.Count; i++)
                {

                    DetailSQL = "";

                    DetailUserID = "";
                    DetailUserAccount = "";

                    DetailBeginDateMonth = BillDetail[i].开始日期;


                    DetailUserID = BillDetail[i].请假人UserID;
                    DetailUserAccount = BillDetail[i].请假人Account;

                    // An empty user ID or account in a row takes the head's value, so a row can
                    // give only dates while the head names the person.
                    if (DetailUserID == "")
                    {
                        DetailUserID = MasterUserID;
                    }
                    if (DetailUserAccount  == "")
                    {
                        DetailUserAccount = MasterUserAccount;
                    }

                    if (DetailUserID != "" || DetailUserAccount != "")
                    {
                        rc = CheckMoreUserIsExists(DetailUserID, DetailUserAccount);
                        if (rc.Code < 0)
                        {
                            return rc;
                        }
                    }

                    // Unlike the head, each detail row must have both dates. They are parsed,
                    // normalized and ordered the same way as the head's.
                    if (DetailBeginDateMonth == "")
                    {
                        rc.Code = -100;
                        rc.Summary = "第" + (i + 1) + "行开始时间不能为空！";
                        return rc;
                    }
                    try
                    {
                        DetailBeginDate = DateTime.Parse(DetailBeginDateMonth);
                    }
                    catch
                    {
                        rc.Code = -100;
                        rc.Summary = "第" + (i + 1) + "行开始时间格式不正确！";
                        return rc;
                    }

                    DetailBeginDateMonth = PublicFuction.CNullToDate(DetailBeginDateMonth).ToString("yyyy-MM-dd");

                    DetailEndDateMonth = BillDetail[i].结束日期;
                    if (DetailEndDateMonth == "")
                    {
                        rc.Code = -100;
                        rc.Summary = "第" + (i + 1) + "行结束时间不能为空！";
                        return rc;
                    }

                    try
                    {
                        DetailEndDate = DateTime.Parse(DetailEndDateMonth);
                    }
                    catch
                    {
                        rc.Code = -100;
                        rc.Summary = "第" + (i + 1) + "行结束时间格式不正确！";
                        return rc;
                    }

                    DetailEndDateMonth = PublicFuction.CNullToDate(DetailEndDateMonth).ToString("yyyy-MM-dd");

                    if (DetailBeginDate > DetailEndDate)
                    {
                        rc.Code = -100;
                        rc.Summary = "第" + (i + 1) + "行开始时间不能大于结束时间！";
                        return rc;
                    }
                    rc = CheckUser(DetailUserID, DetailUserAccount, DetailBeginDateMonth, DetailEndDateMonth, "第" + (i + 1) + "行");
                    if (rc.Code < 0)
                    {
                        return rc;
                    }
                    // The exception type falls back to the head's only when the row's value is "".
                    // The leave type falls back when it is "" or "0". After the fallback, the type
                    // is required unless the form is 是否为销假.
                    DetailExceptTypeID = BillDetail[i].异常考勤类型ID;

                    if (DetailExceptTypeID == "")
                    {
                        DetailExceptTypeID = ExceptTypeID;
                    }
                    DetailWorkCheckTypeID = BillDetail[i].请休假类别ID;
                    if (DetailWorkCheckTypeID == "" || DetailWorkCheckTypeID=="0")
                    {
                        DetailWorkCheckTypeID = WorkCheckTypeID;
                    }
                    if (DetailWorkCheckTypeID == "" || DetailWorkCheckTypeID == "0")
                    {
                        DetailWorkCheckTypeID = WorkCheckTypeID;
                    }
                    if (isBack != "1" && (DetailWorkCheckTypeID == "" || DetailWorkCheckTypeID=="0"))
                    {
                        rc.Code = -100;
                        rc.Summary = "考勤类型不能为空！";
                        return rc;
                    }

                    //检查月份是否审核
                    rc = CheckAudit(DetailUserID, DetailUserAccount, DetailBeginDateMonth, DetailEndDateMonth);
                    if (rc.Code < 0)
                    {
                        return rc;
                    }
                    if (isBack != "1" && DetailExceptTypeID != "" && DetailWorkCheckTypeID != "")
                    {
                        //验证员工期间内考勤是否都为该异常类型
                        rc = CheckChangeType(DetailExceptTypeID, DetailBeginDateMonth, DetailEndDateMonth, DetailUserID, DetailUserAccount);
                        if (rc.Code < 0)
                        {
                            return rc;
                        }
                    }

                    if (isBack != "1" && DetailExceptTypeID == "" && DetailWorkCheckTypeID != "")
                    {
                        //验证员工每天休假是否为节假日
                        rc = CheckHoliday(DetailWorkCheckTypeID, DetailBeginDateMonth, DetailEndDateMonth);
                        if (rc.Code < 0)
                        {
                            return rc;
                        }
                        //员工在开始时间到结束时间段内是否已经存在考勤
                        if (DetailUserID != "")
                        {
                            // The row's user list and dates are joined into the SQL text. IDs go
                            // through FormatIN and accounts through FormatStrIN, the same helpers
                            // the head path uses.
                            DetailSQL = @" AND A.UserID in ("+PublicFuction.FormatIN(DetailUserID)+") AND A.CheckDate <='" + DetailEndDateMonth + "' AND A.CheckDate>='" + DetailBeginDateMonth + "' AND A.TaskID <>" + TaskID + "";
                        }
                        else
                        {
                            DetailSQL = @" AND U.Account in ("+PublicFuction.FormatStrIN(DetailUserAccount)+") AND A.CheckDate <='" + DetailEndDateMonth + "' AND A.CheckDate>='" + DetailBeginDateMonth + "' AND A.TaskID <>" + TaskID + "";
                        }
                        
                        if (IsCheckJiaBan != "1")
                        {
                            DetailSQL = DetailSQL + " AND A.WorkCheckType=@WorkCheckType";
                        }
                        if (IsCheckExists == "1")
                        {
                            hsql = @" Select top 1 1 
 From HR_WorkCheck A WITH(NOLOCK) 
 Left Join System_Users U WITH(NOLOCK) ON A.UserID=U.UserID 
 where 1=1 
" + DetailSQL;
                            ParameterList CheckPl = new ParameterList();
                            CheckPl.addParameter("@WorkCheckType", System.Data.SqlDbType.VarChar, 0, DetailWorkCheckTypeID ?? string.Empty);
                            DataTable checkUserDT = new DataTable();
                            DataSource.Query(hsql, CheckPl, checkUserDT);

                            if (checkUserDT.Rows.Count > 0)
                            {
                                rc.Code = -100;
                                rc.Summary = "第" + (i + 1) + "行员工在" + DetailBeginDateMonth + "到" + DetailEndDateMonth + "期间已经存在请假或者加班，不能发起流程！";
                                return rc;
                            }
                            //验证员工在时间内是否已经存在非当期记录的请假单
                            DataTable CheckUserRunningDT = new DataTable();

                            CheckUserRunningDT = GetRuningQingJia(DetailBeginDateMonth, DetailEndDateMonth, DetailWorkCheckTypeID,DetailUserID,DetailUserAccount, TaskID);
                            if (CheckUserRunningDT.Rows.Count > 0)
                            {
                                RuningTaskID = "";
                                for (int j = 0; j < CheckUserRunningDT.Rows.Count; j++)
                                {
                                    if (j == 0)
                                    {
                                        RuningTaskID += CheckUserRunningDT.Rows[j]["SerialNum"].ToString();
                                    }
                                    else
                                    {
                                        RuningTaskID = RuningTaskID + "," + CheckUserRunningDT.Rows[j]["SerialNum"].ToString();
                                    }
                                }
                                rc.Code = -100;
                                rc.Summary = "第" + (i + 1) + "行员工在" + DetailBeginDateMonth + "到" + DetailEndDateMonth + "期间已经存在正在走的请假或者加班流程(" + RuningTaskID + ")，不能发起流程！";
                                return rc;
                            }
                        }
                        // Same schedule check as for the head. These two messages do not carry the
                        // row number.
                        if (isSkip == "1")
                        {
                            //员工在开始时间到结束时间段内是否都有排班
                            string ExceptMsg = IsExistsUserWorkClass(DetailUserID, DetailUserAccount, DetailBeginDateMonth, DetailEndDateMonth);
                            if (ExceptMsg == "-100")
                            {
                                rc.Code = -100;
                                rc.Summary = "员工在" + DetailBeginDateMonth + "到" + DetailEndDateMonth + "期间内没有排班，不能发起流程！";
                                return rc;
                            }
                            if (ExceptMsg == "-200")
                            {
                                rc.Code = -100;
                                rc.Summary = "员工在" + DetailBeginDateMonth + "到" + DetailEndDateMonth + "期间内全部为休息类排班，不能发起流程！";
                                return rc;
                            }
                        }
                    }
                    else if (isBack == "1")
                    {
                        //销假
                        rc = CheckBack(DetailUserID, DetailUserAccount, DetailBeginDateMonth, DetailEndDateMonth, TaskID.ToString(), DetailWorkCheckTypeID, QTaskID, QingjiaID);
                        if (rc.Code < 0)
                        {
                            return rc;
                        }
                    }
                }
            }
            // Reaching this point means every check passed, and rc holds the last helper's
            // non-negative result.
            return rc;
        }
        /// <summary>
        ///检测请假单合法性
        /// </summary>
        public ReturnCode CheckQingJia(int TaskID)
        {
            // The saved form is read back with GetBPMTable. When the task has no head row, the
            // method returns Code 100 at once, and its detail rows are not checked either.
            ReturnCode rc = new ReturnCode();
            rc.Code = 100;
            //BPM_请假单
            DataTable MasterTable = GetBPMTable("BPM_请假单", TaskID);
            string HSQL = "";
            string hsql = "";

            string MasterUserID = "";
            string MasterUserAccount = "";
            string MasterBeginDate = "";
            string MasterEndDate = "";
            DateTime? BeginDate = null;
            DateTime? EndDate = null;

            string SchTypeID = "";
            string isHoliday = "0";
            string isSkip = "0";
            string WorkCheckTypeID = "";
            string ExceptTypeID="";
            string DetailExceptTypeID = "";
            string QTaskID = "";
            string QingjiaID = "";
            string RuningTaskID = "";
            string SerialNum = "";

            if (MasterTable.Rows.Count == 0)
            {
                return rc;
            }

            // Only the first head row is used. Values are read with ToString, so DBNull becomes
            // "", which the later tests treat as missing. Here isHoliday holds the 是否为销假 flag and
            // takes the place of isBack.
            if (MasterTable.Rows.Count > 0)
            {
                MasterBeginDate = MasterTable.Rows[0]["开始日期"].ToString();
                MasterEndDate = MasterTable.Rows[0]["结束日期"].ToString();
                MasterUserID = MasterTable.Rows[0]["请假人UserID"].ToString();
                MasterUserAccount = MasterTable.Rows[0]["请假人Account"].ToString();
                isHoliday = MasterTable.Rows[0]["是否为销假"].ToString();
                WorkCheckTypeID = MasterTable.Rows[0]["请休假类别ID"].ToString();
                ExceptTypeID = MasterTable.Rows[0]["异常考勤类型ID"].ToString();
                isSkip = MasterTable.Rows[0]["是否跳过公休"].ToString();

                QTaskID = MasterTable.Rows[0]["QTaskID"].ToString();
                QingjiaID = MasterTable.Rows[0]["QingjiaID"].ToString();
                SerialNum = MasterTable.Rows[0]["SerialNum"].ToString();
            }

            // The head checks are skipped when the saved head names no user, and the detail rows
            // must then supply one. Unlike in the JSON overload, empty head dates are not
            // rejected, and the stored date strings are passed on without reformatting.
            if (MasterUserID != "" || MasterUserAccount != "")
            {
                rc = CheckMoreUserIsExists(MasterUserID, MasterUserAccount);
                if (rc.Code < 0)
                {
                    return rc;
                }

                // Parse failures and a reversed range are reported with the task's SerialNum so
                // the message points to the flow. Equal begin and end dates pass.
                if (MasterBeginDate != "")
                {
                    try
                    {
                        BeginDate = DateTime.Parse(MasterBeginDate);
                    }
                    catch
                    {
                        rc.Code = -100;
                        rc.Summary = "流水号："+SerialNum+",开始时间格式不正确！";
                        return rc;
                    }
                }
                if (MasterEndDate != "")
                {
                    try
                    {
                        EndDate = DateTime.Parse(MasterEndDate);
                    }
                    catch
                    {
                        rc.Code = -100;
                        rc.Summary = "流水号：" + SerialNum + ",结束时间格式不正确！";
                        return rc;
                    }
                }


                if (BeginDate != null && EndDate != null && (BeginDate > EndDate))
                {
                    rc.Code = -100;
                    rc.Summary = "流水号：" + SerialNum + ",开始时间不能大于结束时间！";
                    return rc;
                }
               
                // The checks run once the begin date is present, even if the end date is empty; in
                // that case CheckUser skips its end-date query.
                if (MasterBeginDate != "")
                {

                    //验证员工是否存在
                    rc = CheckUser(MasterUserID, MasterUserAccount, MasterBeginDate, MasterEndDate, "流水号：" + SerialNum);
                    if (rc.Code < 0)
                    {
                        return rc;
                    }
                    //检查月份是否审核
                    rc = CheckAudit(MasterUserID, MasterUserAccount, MasterBeginDate, MasterEndDate);
                    if (rc.Code < 0)
                    {
                        return rc;
                    }

                    if (isHoliday != "1" && ExceptTypeID != "" && WorkCheckTypeID != "")
                    {
                        //验证员工期间内考勤是否都为该异常类型
                        rc = CheckChangeType(ExceptTypeID, MasterBeginDate, MasterEndDate, MasterUserID, MasterUserAccount);
                        if (rc.Code < 0)
                        {
                            return rc;
                        }
                    }
                    if (isHoliday != "1" && ExceptTypeID == "" && WorkCheckTypeID != "")
                    {
                        //验证员工每天休假是否为节假日
                        rc = CheckHoliday(WorkCheckTypeID, MasterBeginDate, MasterEndDate);
                        if (rc.Code < 0)
                        {
                            return rc;
                        }
                        //员工在开始时间到结束时间段内是否已经存在考勤
                        if (MasterUserID != "")
                        {
                            // The head path passes the ID and account lists as parameters and
                            // splits them in SQL with dbo.f_splitstr on commas. Both @Users and
                            // @Accounts are always added, although the text uses only one of them.
                            HSQL = @" AND A.UserID in (SELECT F1 FROM dbo.f_splitstr(@Users,',')) AND A.CheckDate <='" + MasterEndDate + "' AND A.CheckDate>='" + MasterBeginDate + "' AND A.TaskID <>" + TaskID + "";
                        }
                        else
                        {
                            HSQL = @" AND U.Account in (SELECT F1 FROM dbo.f_splitstr(@Accounts,',')) AND A.CheckDate <='" + MasterEndDate + "' AND A.CheckDate>='" + MasterBeginDate + "' AND A.TaskID <>" + TaskID + "";
                        }


                        if (IsCheckJiaBan != "1")
                        {
                            HSQL = HSQL + " AND A.WorkCheckType=@WorkCheckType";
                        }
                        if (IsCheckExists == "1")
                        {
                            hsql = @" Select top 1 1 
 From HR_WorkCheck A WITH(NOLOCK) 
 Left Join System_Users U WITH(NOLOCK) ON A.UserID=U.UserID 
 where 1=1 
" + HSQL;

                            ParameterList CheckPl = new ParameterList();
                            CheckPl.addParameter("@Users", System.Data.SqlDbType.VarChar, 0, MasterUserID);
                            CheckPl.addParameter("@Accounts", System.Data.SqlDbType.VarChar, 0, MasterUserAccount);
                            CheckPl.addParameter("@WorkCheckType", System.Data.SqlDbType.VarChar, 0, WorkCheckTypeID);
                            DataTable checkUserDT = new DataTable();
                            DataSource.Query(hsql, CheckPl, checkUserDT);

                            if (checkUserDT.Rows.Count > 0)
                            {
                                rc.Code = -100;
                                rc.Summary = "流水号：" + SerialNum + ",员工在" + MasterBeginDate + "到" + MasterEndDate + "期间已经存在请假或者加班，不能发起流程！";
                                return rc;
                            }

                            //验证员工在时间内是否已经存在非当期记录的请假单
                            DataTable CheckUserRunningDT = new DataTable();
                            CheckUserRunningDT = GetRuningQingJia(MasterBeginDate, MasterEndDate, WorkCheckTypeID, MasterUserID, MasterUserAccount, TaskID);
                            if (CheckUserRunningDT.Rows.Count > 0)
                            {
                                RuningTaskID = "";
                                for (int i = 0; i < CheckUserRunningDT.Rows.Count; i++)
                                {
                                    if (i == 0)
                                    {
                                        RuningTaskID += CheckUserRunningDT.Rows[i]["SerialNum"].ToString();
                                    }
                                    else
                                    {
                                        RuningTaskID = RuningTaskID + "," + CheckUserRunningDT.Rows[i]["SerialNum"].ToString();
                                    }
                                }
                                rc.Code = -100;
                                rc.Summary = "流水号：" + SerialNum + ",员工在" + MasterBeginDate + "到" + MasterEndDate + "期间已经存在正在走的请假或者加班流程(" + RuningTaskID + ")，不能发起流程！";
                                return rc;
                            }
                        }
                        if (isSkip == "1")
                        {
                            //员工在开始时间到结束时间段内是否都有排班
                            string ExceptMsg = IsExistsUserWorkClass(MasterUserID, MasterUserAccount, MasterBeginDate, MasterEndDate);
                            if (ExceptMsg == "-100")
                            {
                                rc.Code = -100;
                                rc.Summary = "流水号：" + SerialNum + ",员工在" + MasterBeginDate + "到" + MasterEndDate + "期间内没有排班，不能发起流程！";
                                return rc;
                            }
                            if (ExceptMsg == "-200")
                            {
                                rc.Code = -100;
                                rc.Summary = "流水号：" + SerialNum + ",员工在" + MasterBeginDate + "到" + MasterEndDate + "期间内全部为休息类排班，不能发起流程！";
                                return rc;
                            }
                        }
                    }
                    else if (isHoliday == "1")
                    {
                        //销假
                        rc = CheckBack(MasterUserID, MasterUserAccount, MasterBeginDate, MasterEndDate, TaskID.ToString(), WorkCheckTypeID, QTaskID, QingjiaID);
                        if (rc.Code < 0)
                        {
                            return rc;
                        }
                    }
                }
            }

            //BPM_请假单_明细
            DataTable DetailTable = GetBPMTable("BPM_请假单_明细", TaskID);
            string DetailuserID = "";
            string DetailuserAccount = "";
            string DetailBeginDateMonth = "";
            string DetailEndDateMonth = "";
            DateTime? DetailBeginDate = null;
            DateTime? DetailEndDate = null;

            if (DetailTable.Rows.Count > 0)
            {
                for (int i = 0; i < DetailTable.Rows.Count; i++)
                {

                    DetailuserID = DetailTable.Rows[i]["请假人UserID"].ToString();
                    DetailuserAccount = DetailTable.Rows[i]["请假人Account"].ToString();
                    SchTypeID = DetailTable.Rows[i]["请休假类别ID"].ToString();
                    DetailExceptTypeID = DetailTable.Rows[i]["异常考勤类型ID"].ToString();
                    // A row is rejected only when neither the row nor the head names a user.
                    // Otherwise empty row values take the head's, and the types fall back to the
                    // head's when they are "" or "0".
                    if (DetailuserID == "" && DetailuserAccount=="" && MasterUserID == "" && MasterUserAccount=="")
                    {
                        rc.Code = -100;
                        rc.Summary = "流水号：" + SerialNum + ",员工不存在，不能提交！";
                        return rc;
                    }
                    if (DetailuserID == "")
                    {
                        DetailuserID = MasterUserID;
                    }
                    if (DetailuserAccount == "")
                    {
                        DetailuserAccount = MasterUserAccount;
                    }
                    rc = CheckMoreUserIsExists(DetailuserID, DetailuserAccount);
                    if (rc.Code < 0)
                    {
                        return rc;
                    }
                    if (SchTypeID == "" || SchTypeID == "0")
                    {
                        SchTypeID = WorkCheckTypeID;
                    }
                    if (DetailExceptTypeID == "" || DetailExceptTypeID == "0")
                    {
                        DetailExceptTypeID = ExceptTypeID;
                    }
                    DetailBeginDateMonth = DetailTable.Rows[i]["开始日期"].ToString();
                    if (DetailBeginDateMonth == "")
                    {
                        rc.Code = -100;
                        rc.Summary = "流水号：" + SerialNum + ",第" + (i + 1) + "行开始时间不能为空！";
                        return rc;
                    }
                    try
                    {
                        DetailBeginDate = DateTime.Parse(DetailBeginDateMonth);
                    }
                    catch
                    {
                        rc.Code = -100;
                        rc.Summary = "流水号：" + SerialNum + ",第" + (i + 1) + "行开始时间格式不正确！";
                        return rc;
                    }
                    // Unlike the head dates in this overload, row dates are rewritten as
                    // yyyy-MM-dd after parsing, so the later SQL compares strings in one format.
                    DetailBeginDateMonth = PublicFuction.CNullToDate(DetailBeginDateMonth).ToString("yyyy-MM-dd");

                    DetailEndDateMonth = DetailTable.Rows[i]["结束日期"].ToString();
                    if (DetailEndDateMonth == "")
                    {
                        rc.Code = -100;
                        rc.Summary = "流水号：" + SerialNum + ",第" + (i + 1) + "行结束时间格式不能为空！";
                        return rc;
                    }
                    try
                    {
                        DetailEndDate = DateTime.Parse(DetailEndDateMonth);
                    }
                    catch
                    {
                        rc.Code = -100;
                        rc.Summary = "流水号：" + SerialNum + ",第" + (i + 1) + "行结束时间格式不正确！";
                        return rc;
                    }
                    DetailEndDateMonth = PublicFuction.CNullToDate(DetailEndDateMonth).ToString("yyyy-MM-dd");

                    if (DetailBeginDate > DetailEndDate)
                    {
                        rc.Code = -100;
                        rc.Summary = "流水号：" + SerialNum + ",第" + (i + 1) + "行开始时间不能大于结束时间！";
                        return rc;
                    }
                    // A CheckUser failure for a row carries the serial number but not the row
                    // index, while the empty-date, format and order messages carry both.
                    rc = CheckUser(DetailuserID, DetailuserAccount, DetailBeginDateMonth, DetailEndDateMonth, "流水号：" + SerialNum);
                    if (rc.Code < 0)
                    {
                        return rc;
                    }
                    //检查月份是否审核
                    rc = CheckAudit(DetailuserID, DetailuserAccount, DetailBeginDateMonth, DetailEndDateMonth);
                    if (rc.Code < 0)
                    {
                        return rc;
                    }
                    if (isHoliday != "1" && DetailExceptTypeID != "" && SchTypeID != "")
                    {
                        //验证员工期间内考勤是否都为该异常类型
                        rc = CheckChangeType(DetailExceptTypeID, DetailBeginDateMonth, DetailEndDateMonth, DetailuserID, DetailuserAccount);
                        if (rc.Code < 0)
                        {
                            return rc;
                        }
                    }
                    if (isHoliday != "1" && DetailExceptTypeID == "" && SchTypeID != "")
                    {
                        //验证员工每天休假是否为节假日
                        rc = CheckHoliday(SchTypeID, DetailBeginDateMonth, DetailEndDateMonth);
                        if (rc.Code < 0)
                        {
                            return rc;
                        }
                        //员工在开始时间到结束时间段内是否已经存在考勤
                        if (DetailuserID != "")
                        {
                            HSQL = @" AND A.UserID in (" + PublicFuction.FormatIN(DetailuserID) + ") AND A.CheckDate <='" + DetailEndDateMonth + "' AND A.CheckDate>='" + DetailBeginDateMonth + "' AND A.TaskID <>" + TaskID + "";
                        }
                        else
                        {
                            HSQL = @" AND U.Account in (" + PublicFuction.FormatStrIN(DetailuserAccount) + ") AND A.CheckDate <='" + DetailEndDateMonth + "' AND A.CheckDate>='" + DetailBeginDateMonth + "' AND A.TaskID <>" + TaskID + "";
                        }
                        if (IsCheckJiaBan != "1")
                        {
                            HSQL = HSQL + " AND A.WorkCheckType=@WorkCheckType";
                        }
                        if (IsCheckExists == "1")
                        {
                            hsql = @" Select top 1 1 
 From HR_WorkCheck A WITH(NOLOCK) 
 Left Join System_Users U WITH(NOLOCK) ON A.UserID=U.UserID 
 where 1=1 
" + HSQL;
                            ParameterList CheckPl = new ParameterList();
                            CheckPl.addParameter("@WorkCheckType", System.Data.SqlDbType.VarChar, 0, SchTypeID);
                            DataTable checkUserDT = new DataTable();
                            DataSource.Query(hsql, CheckPl, checkUserDT);

                            if (checkUserDT.Rows.Count > 0)
                            {
                                rc.Code = -100;
                                rc.Summary = "流水号：" + SerialNum + ",员工在" + DetailBeginDateMonth + "到" + DetailEndDateMonth + "期间已经存在请假或者加班，不能发起流程！";
                                return rc;
                            }

                            DataTable CheckUserRunningDT = new DataTable();
                            CheckUserRunningDT = GetRuningQingJia(DetailBeginDateMonth, DetailEndDateMonth, SchTypeID, DetailuserID, DetailuserAccount, TaskID);
                            if (CheckUserRunningDT.Rows.Count > 0)
                            {
                                RuningTaskID = "";
                                for (int j = 0; j < CheckUserRunningDT.Rows.Count; j++)
                                {
                                    if (j == 0)
                                    {
                                        RuningTaskID += CheckUserRunningDT.Rows[j]["SerialNum"].ToString();
                                    }
                                    else
                                    {
                                        RuningTaskID = RuningTaskID + "," + CheckUserRunningDT.Rows[j]["SerialNum"].ToString();
                                    }
                                }
                                rc.Code = -100;
                                rc.Summary = "流水号：" + SerialNum + ",员工在" + DetailBeginDateMonth + "到" + DetailEndDateMonth + "期间已经存在正在走的请假或者加班流程(" + RuningTaskID + ")，不能发起流程！";
                                return rc;
                            }
                        }
                        if (isSkip == "1")
                        {
                            //员工在开始时间到结束时间段内是否都有排班
                            string ExceptMsg = IsExistsUserWorkClass(DetailuserID, DetailuserAccount, DetailBeginDateMonth, DetailEndDateMonth);
                            if (ExceptMsg == "-100")
                            {
                                rc.Code = -100;
                                rc.Summary = "流水号：" + SerialNum + ",员工在" + DetailBeginDateMonth + "到" + DetailEndDateMonth + "期间内没有排班，不能发起流程！";
                                return rc;
                            }
                            if (ExceptMsg == "-200")
                            {
                                rc.Code = -100;
                                rc.Summary = "流水号：" + SerialNum + ",员工在" + DetailBeginDateMonth + "到" + DetailEndDateMonth + "期间内全部为休息类排班，不能发起流程！";
                                return rc;
                            }
                        }
                    }
                    else if (isHoliday == "1")
                    {
                        //销假
                        rc = CheckBack(DetailuserID, DetailuserAccount, DetailBeginDateMonth, DetailEndDateMonth, TaskID.ToString(), SchTypeID, QTaskID, QingjiaID);
                        if (rc.Code < 0)
                        {
                            return rc;
                        }
                    }
                }
            }
            return rc;
        }
        /// <summary>
        /// 根据表名，TaskID获取对应表单结构数据
        /// </summary>
        public DataTable GetBPMTable(string TableName, int TaskID)
        {
            // The query runs against the BPM database named by BPMDBSetting.DBName and joins the
            // requested table to BPMInstTasks on TaskID. SELECT * returns the columns of both
            // tables, so callers also get SerialNum. TableName and TaskID are written into the
            // text, so TableName must name an existing table. A TaskID with no rows returns an
            // empty table.
            DataTable dt = new DataTable();

            string sql = string.Format(@" 
            SELECT * FROM {0}..{1} A with(nolock) 
            Inner Join {0}..BPMInstTasks B with(nolock) ON A.TaskID=B.TaskID
            Where A.TaskID={2} ", BPMDBSetting.DBName, TableName, TaskID);
            DataSource.Query(sql, null, dt);

            return dt;
        }

        /// <summary>
        /// 检查员工列表是否都合法
        /// </summary>
        public ReturnCode CheckMoreUserIsExists(string UserID,string Account)
        {
            // Splits on commas and checks each entry in order, returning the first failure; for
            // example, "12,34" checks 12 and then 34. IDs take precedence, and accounts are used
            // only when UserID is "". If both are empty, Code 100 comes back without any query, so
            // callers guard that case themselves. An empty entry, such as the one a trailing comma
            // in "12," produces, fails in CheckUserIsExists.
            ReturnCode rc = new ReturnCode();
            rc.Code = 100;

            if (UserID != "")
            {
                string[] Users = UserID.Split(',');
                for (int i = 0; i < Users.Length; i++)
                {
                    rc =CheckUserIsExists(Users[i],string.Empty);
                    if (rc.Code < 0)
                    {
                        return rc;
                    }
                }
            }
            else if (Account!="")
            {
                // Accounts are split the same way; for example, "a,b" checks account a and then
                // account b.
                string[] Accounts = Account.Split(',');
                for (int i = 0; i < Accounts.Length; i++)
                {
                    rc =CheckUserIsExists(string.Empty, Accounts[i]);
                    if (rc.Code < 0)
                    {
                        return rc;
                    }
                }
            }
            return rc;
        }
        /// <summary>
        /// 检查员工是否正确
        /// </summary>
        public ReturnCode CheckUserIsExists(string UserID,string Account)
        {
            // Checks a single user through SystemUsers.QuerySmartAdv, which takes a WHERE fragment
            // starting with AND. Single quotes in the value are doubled so it stays inside the
            // T-SQL literal. UserID wins over Account, and no matching row gives -100 with the
            // value in brackets in the message.
            ReturnCode rc = new ReturnCode();
            rc.Code = 100;
            string Where = "";

            if (UserID=="" && Account=="")
            {
                rc.Code = -100;
                rc.Summary = "员工不存在，请重新选择！";
                return rc;
            }
            DataTable dt;
            if (!string.IsNullOrEmpty(UserID))
            {
                dt = new DataTable();
                Where = " AND (A.UserID='" + UserID.Replace("'", "''") + "')";
                dt = new SystemUsers().QuerySmartAdv(Where);
                if (dt.Rows.Count == 0)
                {
                    rc.Code = -100;
                    rc.Summary = string.Format("UserID[{0}]员工不存在，请重新选择！", UserID);
                    return rc;
                }
            }
            else if (!string.IsNullOrEmpty(Account))
            {
                dt = new DataTable();
                Where = " AND (A.Account='" + Account.Replace("'", "''") + "')";
                dt = new SystemUsers().QuerySmartAdv(Where);
                if (dt.Rows.Count == 0)
                {
                    rc.Code = -100;
                    rc.Summary =string.Format("帐号[{0}]员工不存在，请重新选择！",Account);
                    return rc;
                }
            }
            return rc;
        }
        /// <summary>
        /// 检查月份是否经审核
        /// </summary>
        public ReturnCode CheckAudit(string UserID, string Account, string BeginDate, string EndDate)
        {
            ReturnCode rc = new ReturnCode();
            rc.Code = 100;

            // HR_MonthClosing rows with BeginDate <= the request's end and EndDate >= the
            // request's begin overlap the range, which is why EndDate is format argument 0 and
            // BeginDate is argument 1. A period that ends before the request begins fails the
            // second test and is ignored. Audits of the matched close months are then joined
            // through their department list to the users, by ID list when UserID is set, otherwise
            // by account list.
            string SQL = string.Format(@"SELECT Top 2 D.DepartmentName,A.AuditMonth FROM dbo.HR_WorkCheckAudit A WITH(NOLOCK)
                 LEFT JOIN HR_WorkCheckAuditList B WITH(NOLOCK) ON A.ID=B.AuditID 
                 INNER JOIN ( SELECT CloseMonth 
                 FROM dbo.HR_MonthClosing  WITH(NOLOCK)
                 WHERE BeginDate<='{0}' AND EndDate>='{1}' 
                 ) C ON A.CurrAuditMonth=C.CloseMonth 
                 LEFT JOIN dbo.System_Users U WITH(NOLOCK) ON B.DepartmentID=U.DepartmentID             
                 LEFT JOIN dbo.System_Department D WITH(NOLOCK) ON A.TrialDepartmentID=D.DepartmentID 
                 WHERE A.AuditStatus IN(5,6) {2} ", EndDate, BeginDate, string.IsNullOrEmpty(UserID) ? "AND  U.Account IN(" + PublicFuction.FormatStrIN(Account) + ")" : " AND  U.UserID IN(" + PublicFuction.FormatIN(UserID) + ") ");
            
            DataTable dt = new DataTable();
            DataSource.Query(SQL, null, dt);
            // Top 2 returns at most two rows, but only the first supplies the department name and
            // audit month for the message. Any row at all blocks the form.
            if (dt.Rows.Count > 0)
            {
                string DepartmentName = dt.Rows[0]["DepartmentName"].ToString();
                string AuditMonth =PublicFuction.CNullToDate( dt.Rows[0]["AuditMonth"]).ToString("yyyy-MM-dd");
                rc.Code = -100;
                rc.Summary = DepartmentName + "等部门" + AuditMonth + "已经报审,不能发起！";
                return rc;
            }
            return rc;
        }
        /// <summary>
        /// 检查开始日期和结束日期是否都是考勤类型为假
        /// </summary>
        public ReturnCode CheckHoliday(string WorkCheckType, string BeginDate, string EndDate)
        {
            // Only types with IsHoliday=1 are restricted, and NULL counts as 0. Any other type, or
            // an ID that is not found, returns 100 at once. For a flagged type, every day from
            // BeginDate to EndDate must have an HR_WorkDay row with WorkTypeID above 1, one query
            // per day. A three-day range runs up to three queries and stops at the first day
            // without such a row.
            ReturnCode rc = new ReturnCode();
            rc.Code = 100;
            string SQL = "";
            DataTable dt = new DataTable();

            SQL = "Select 1 From HR_WorkCheckType A WITH(NOLOCK) Where ISNULL(A.IsHoliday,0)=1 AND A.ID=@ID";
            ParameterList pl = new ParameterList();
            pl.addParameter("@ID", System.Data.SqlDbType.VarChar, 0, WorkCheckType ?? string.Empty);
            DataSource.Query(SQL, pl, dt);

            if (dt.Rows.Count == 0)
            {
                return rc;
            }

            SQL = "";
            // ChangeDate goes into the SQL through DateTime's default ToString, so the literal
            // follows the current culture's date and time format and includes a time part.
            DateTime ChangeDate = PublicFuction.CNullToDate(BeginDate);
            while (PublicFuction.CNullToDate(ChangeDate) <= PublicFuction.CNullToDate(EndDate))
            {
                SQL = "SELECT 1 FROM  dbo.HR_WorkDay A WITH(NOLOCK) Where A.WorkDate='" + ChangeDate + "' AND A.WorkTypeID>1";
                DataTable WorkDayDT = new DataTable();
                DataSource.Query(SQL, null, WorkDayDT);

                if (WorkDayDT.Rows.Count == 0)
                {
                    rc.Code = -100;
                    rc.Summary = "员工在" + BeginDate + "到" + EndDate + "期间内有不为法定节假日的考勤，不能发起节假日考勤的流程！";
                    return rc;
                }
                ChangeDate = ChangeDate.AddDays(1);
                
            }

            return rc;
        }
        /// <summary>
        /// 获取时间段内是否请假流程正在走
        /// </summary>
        public DataTable GetRuningQingJia(string BeginDate,string EndDate, string WorkCheckTypeID, string UserID,string Account,int TaskID)
        {
            string SQL = "";

            // The batch fills a table variable with the user list, account list and serial number
            // of each Running task whose dates overlap the range. It looks from three angles: the
            // head's dates; each detail row's dates, with empty row users taking the head's; and
            // the head's users matched by a detail row's dates. Overlap means start <= EndDate and
            // end >= BeginDate, tested after converting the stored dates with CONVERT to
            // varchar(10).
            SQL = @"Declare @Temp_Users Table(Users Varchar(1000),Accounts Varchar(1000),SerialNum Varchar(100)) 
Insert Into  @Temp_Users(Users,Accounts,SerialNum)  
 SELECT A.请假人UserID,A.请假人Account,B.SerialNum  
 FROM BPM_请假单 A WITH(NOLOCK)  
 INNER JOIN BPMInstTasks B WITH(NOLOCK) ON A.TaskID=B.TaskID AND B.State IN('Running')  
 WHERE CONVERT(varchar(10),A.开始日期) <='" + EndDate + "' AND CONVERT(varchar(10),A.结束日期)>='" + BeginDate + "'";
            if (IsCheckJiaBan != "1")
            {
                SQL = SQL + " AND A.请休假类别ID=@WorkCheckType";
            }
            // Each insert skips forms whose 是否为销假 flag is set (NULL counts as 0), and skips the
            // current task, so a flow never blocks itself. The first two inserts follow
            // IsCheckJiaBan for the type filter, while the third always filters on @WorkCheckType.
            SQL = SQL + @" AND isnull(A.是否为销假,0) =0 AND A.TaskID<>" + TaskID + @" 
Insert Into  @Temp_Users(Users,Accounts,SerialNum) 
 SELECT ISNULL(CONVERT(VARCHAR(1000),A.请假人UserID),C.请假人UserID),ISNULL(A.请假人Account,C.请假人Account),B.SerialNum  
 FROM BPM_请假单_明细 A WITH(NOLOCK)  
 INNER JOIN BPMInstTasks B WITH(NOLOCK) ON A.TaskID=B.TaskID AND B.State IN('Running')  
 LEFT JOIN BPM_请假单 C WITH(NOLOCK) ON A.TaskID=C.TaskID  
 WHERE CONVERT(varchar(10),A.开始日期) <='" + EndDate + "' AND CONVERT(varchar(10),A.结束日期)>='" + BeginDate+"'" ;

            if (IsCheckJiaBan != "1")
            {
                SQL = SQL + " AND A.请休假类别ID=@WorkCheckType";
            }
            SQL =SQL+  @" AND isnull(C.是否为销假,0) =0 AND A.TaskID<>" + TaskID + @" 
Insert Into  @Temp_Users(Users,Accounts,SerialNum) 
 SELECT ISNULL(A.请假人UserID,C.请假人UserID),ISNULL(A.请假人Account,C.请假人Account),B.SerialNum  
 FROM BPM_请假单 A WITH(NOLOCK)  
 INNER JOIN BPMInstTasks B WITH(NOLOCK) ON A.TaskID=B.TaskID AND B.State IN('Running')  
 LEFT JOIN BPM_请假单_明细 C WITH(NOLOCK) ON A.TaskID=C.TaskID  
 WHERE CONVERT(varchar(10),C.开始日期) <='" + EndDate + "' AND CONVERT(varchar(10),C.结束日期)>='" + BeginDate+"' AND A.请休假类别ID=@WorkCheckType AND isnull(A.是否为销假,0)=0 AND A.TaskID<>" + TaskID+@" 
";

            // Stored user fields can hold comma lists, so a recursive CTE splits them. For "5,7",
            // the anchor yields 5 with the remainder "7,", and the next step yields 7 with the
            // remainder "". Recursion then stops because "" is not > ''. Each matching SerialNum
            // is returned once, through DISTINCT.
            if (UserID != "")
            {
                SQL = SQL+@";with CUsers as  
 ( 
    SELECT  UserID=cast(left(Users,charindex(',',Users+',')-1) as nvarchar(max)), 
    Split=cast(stuff(Users+',',1,charindex(',',Users+','),'') as nvarchar(max)),SerialNum=SerialNum  
    FROM @Temp_Users  
    union all  
    select UserID=cast(left(Split,charindex(',',Split)-1) as nvarchar(max)), 
    Split= cast(stuff(Split,1,charindex(',',Split),'') as nvarchar(max)),SerialNum=SerialNum 
    from CUsers where Split>'' 
  )  select DISTINCT SerialNum from  CUsers A 
 Where A.UserID in("+PublicFuction.FormatIN(UserID)+") ";
            }
            else
            {
                // The same split is applied to the account lists when the caller has no user IDs.
                SQL = SQL + @";with CUsers as  
 ( 
    SELECT  Account=cast(left(Accounts,charindex(',',Accounts+',')-1) as nvarchar(max)), 
    Split=cast(stuff(Accounts+',',1,charindex(',',Accounts+','),'') as nvarchar(max)),SerialNum=SerialNum  
    FROM @Temp_Users  
    union all  
    select Account=cast(left(Split,charindex(',',Split)-1) as nvarchar(max)), 
    Split= cast(stuff(Split,1,charindex(',',Split),'') as nvarchar(max)),SerialNum=SerialNum 
    from CUsers where Split>'' 
  )  select DISTINCT SerialNum from  CUsers A 
 Where A.Account in(" + PublicFuction.FormatStrIN(Account) + ") ";
            }
            ParameterList pl = new ParameterList();
            pl.addParameter("@WorkCheckType", System.Data.SqlDbType.VarChar, 0, WorkCheckTypeID ?? string.Empty);
            DataTable dt = new DataTable();
            // The tables here have no database prefix, so the batch runs on BPMDataSource rather
            // than DataSource.
            BPMDataSource.Query(SQL, pl, dt);

            return dt;
        }
        /// <summary>
        /// 验证员工某段时间内是否都有排班
        /// </summary>
        public string IsExistsUserWorkClass(string UserID, string Account, string BeginDate, string EndDate)
        {

            
           // Returns status strings rather than a ReturnCode. It returns "-100" at the first day
           // in the inclusive range with no HR_UserWorkClass row for the user. It returns "-200"
           // when every day has a row but none has a class TypeID of 1 or 2, where a missing class
           // counts as 0. Otherwise it returns "100". The user is matched by UserID when one is
           // given, else by Account, each passed as a parameter.
           DateTime ChangeDate = PublicFuction.CNullToDate(BeginDate);
           string SQL = "";
          while (PublicFuction.CNullToDate(ChangeDate) <= PublicFuction.CNullToDate(EndDate))
            {
            SQL = "SELECT 1 FROM dbo.HR_UserWorkClass A WITH(NOLOCK) \n INNER JOIN dbo.System_Users B WITH(NOLOCK) ON A.UserID=B.UserID \n WHERE  A.WorkDate='"+ChangeDate+"' ";
            ParameterList pl = new ParameterList();
                // The day loop runs one query per day, so a five-day range with schedules on every
                // day runs five queries before the range query below.
                if (!string.IsNullOrEmpty(UserID))
                {
                    SQL = SQL + " AND B.UserID=@UserID";
                    pl.addParameter("@UserID", System.Data.SqlDbType.VarChar, 0, UserID);
                }
                else
                {
                    SQL = SQL + " AND B.Account=@Account";
                    pl.addParameter("@Account", System.Data.SqlDbType.VarChar, 0, Account ?? string.Empty);
                }
            DataTable dt = new DataTable();
            DataSource.Query(SQL, pl, dt);
            if (dt.Rows.Count == 0)
            {
                return "-100";
            }
                ChangeDate =ChangeDate.AddDays(1);
                
            }

            // The second query covers the whole range at once; one day with a class TypeID of 1 or
            // 2 is enough to pass.
            SQL = "SELECT 1 FROM dbo.HR_UserWorkClass A WITH(NOLOCK) \n INNER JOIN dbo.System_Users B WITH(NOLOCK) ON A.UserID=B.UserID \n LEFT JOIN dbo.HR_WorkClass C WITH(NOLOCK) ON C.ID=A.ClassID \n WHERE  A.WorkDate>='" + BeginDate + "' AND A.WorkDate<='" + EndDate + "' AND ISNULL(C.TypeID,0) IN(1,2)";
            ParameterList WorkClassPl = new ParameterList();
            if (!string.IsNullOrEmpty(UserID))
            {
                SQL = SQL + " AND B.UserID=@UserID";
                WorkClassPl.addParameter("@UserID", System.Data.SqlDbType.VarChar, 0, UserID);
            }
            else
            {
                SQL = SQL + " AND B.Account=@Account";
                WorkClassPl.addParameter("@Account", System.Data.SqlDbType.VarChar, 0, Account ?? string.Empty);
            }
            DataTable WorkClassDT = new DataTable();

            DataSource.Query(SQL, WorkClassPl, WorkClassDT);

            if (WorkClassDT.Rows.Count == 0)
            {
                return "-200";
            }

            return "100";
        }
        /// <summary>
        /// 销假验证
        /// </summary>
        public ReturnCode CheckBack(string UserID,string Account,string BeginDate, string EndDate, string TaskID,string WorkCheckTypeID,string QTaskID,string QingjiaID)
        {
            // The method makes two checks. First, when QingjiaID is set (not "" or "0"), another
            // Running BPM task already in HR_BPM_WorkCheckBackQingjia with the same QingjiaID
            // blocks the form. Second, every day in the inclusive range must still have an
            // HR_WorkCheck row for the user or users, or the form is rejected at the first missing
            // day.
            ReturnCode rc = new ReturnCode();
            rc.Code = 100;
            

            string SQL = "";

            if (QingjiaID != "" && QingjiaID != "0")
            {
                SQL = string.Format(@"SELECT TOP 1 1 FROM HR_BPM_WorkCheckBackQingjia A WITH(NOLOCK) 
                    INNER JOIN {0}..BPMInstTasks B WITH(NOLOCK) ON A.TaskID=B.TaskID AND B.State='Running'
                   WHERE A.QingjiaID=@QingjiaID ", BPMDBSetting.DBName);

                if (TaskID != "" && TaskID != "0")
                {
                    // TaskID is compared as a quoted string. When it is "" or "0", nothing is
                    // excluded and every Running match blocks.
                    SQL = SQL + " AND A.TaskID <> '" + TaskID + "'";
                }
                ParameterList pl = new ParameterList();
                pl.addParameter("@QingjiaID", System.Data.SqlDbType.VarChar, 0, QingjiaID ?? string.Empty);
                DataTable dt = new DataTable();
                DataSource.Query(SQL, pl, dt);
                if (dt.Rows.Count > 0)
                {
                    rc.Code = -100;
                    rc.Summary = "对应的请假或加班记录已经存在正在走的销假或者销加班流程,不能重复发起！";
                    return rc;
                }

            }

            // ChangeDate is formatted as yyyy-MM-dd for CheckDate, so the walk works on whole
            // days. In a two-day range, both dates are checked, and an empty result on the second
            // day still fails.
            DateTime ChangeDate = PublicFuction.CNullToDate(BeginDate);
            while (PublicFuction.CNullToDate(ChangeDate) <= PublicFuction.CNullToDate(EndDate))
            {
                if (UserID != "")
                {
                    SQL = "SELECT TOP 1 1 FROM dbo.HR_WorkCheck A WITH(NOLOCK) Where A.CheckDate='" + PublicFuction.CNullToDate(ChangeDate).ToString("yyyy-MM-dd") + "' AND A.UserID in(" + PublicFuction.FormatIN(UserID) + ") ";
                }
                else
                {
                    SQL = @"SELECT TOP 1 1 FROM dbo.HR_WorkCheck A WITH(NOLOCK) 
                        LEFT JOIN dbo.System_Users B WITH(NOLOCK) ON A.UserID=B.UserID
                        Where A.CheckDate='" + PublicFuction.CNullToDate(ChangeDate).ToString("yyyy-MM-dd") + "' AND B.Account in(" + PublicFuction.FormatStrIN(Account) + ") ";
                }

                ParameterList CheckPl = new ParameterList();
                // The type filter is added only for a real type. With "" or "0", any attendance
                // record on the day is enough.
                if (WorkCheckTypeID != "" && WorkCheckTypeID != "0")
                {
                    SQL = SQL + " AND A.WorkCheckType=@WorkCheckType";
                    CheckPl.addParameter("@WorkCheckType", System.Data.SqlDbType.VarChar, 0, WorkCheckTypeID ?? string.Empty);
                }
                DataTable dt = new DataTable();
                DataSource.Query(SQL, CheckPl, dt);

                if (dt.Rows.Count == 0)
                {
                    rc.Code = -100;
                    rc.Summary = "对应的请假或加班记录不存在,不能发起！";
                    return rc;
                }
                ChangeDate = ChangeDate.AddDays(1);
            }

            return rc;
        }
        /// <summary>
        /// 验证员工,部门,开始时间,结束时间是否都正确
        /// </summary>
        public ReturnCode CheckUser(string UserID, string Account, string BeginDate, string EndDate,string SerialNum)
        {
            // Does nothing when BeginDate is empty. Otherwise it fails the form when a matching
            // user's Workdate is later than BeginDate. Then, if EndDate is given, it also fails
            // the form when a matching user has IsDifficulty=3 and Children earlier than EndDate.
            // SerialNum is only used as the message prefix.
            ReturnCode rc=new ReturnCode();
            rc.Code=100;
            string sql = string.Empty;
            string Where = string.Empty;

            DataTable dt = new DataTable();

            if(BeginDate !="")
            {
                if (UserID != "")
                {
                    Where = Where + " AND A.UserID IN (" + PublicFuction.FormatIN(UserID) + ") ";
                }
                else
                {
                    if (Account.IndexOf(",") > 0)
                    {
                        Where = Where + string.Format(" AND A.Account in ({0}) ", PublicFuction.FormatStrIN(Account));
                    }
                    else
                    {
                        // An account counts as a list only when IndexOf(",") > 0, so a comma at
                        // position 0 is not a list. A single account has its quotes doubled and is
                        // compared with =.
                        Where = Where + " AND A.Account ='" + Account.Replace("'", "''") + "' ";
                    }
                }
                //员工入职时间
                sql = string.Format("{0} AND A.Workdate >'{1}'", Where, BeginDate);
                dt = new SystemUsers().QuerySmartAdv(sql);
                if (dt.Rows.Count > 0)
                {
                    rc.Code = -100;
                    rc.Summary = string.Format("{0}员工开始时间小于的入职时间，不能发起流程！", SerialNum);
                    return rc;
                }
            
            
                //员工离职时间
                if (EndDate != "")
                {
                sql =string.Format("{0} And A.IsDifficulty=3 AND A.Children <'{1}'", Where, EndDate);
                dt = new DataTable();
                dt = new SystemUsers().QuerySmartAdv(sql);

                if (dt.Rows.Count > 0)
                {
                    rc.Code = -100;
                    rc.Summary = string.Format("{0}员工已经离职，并且结束时间小于员工的离职时间，不能发起流程！", SerialNum);
                    return rc;
                }
                }
            }
            return rc;
        }
        /// <summary>
        /// 验证员工在时间内是否存在不为异常类型的考勤记录
        /// </summary>
        public ReturnCode CheckChangeType(string ChangeTypeID,string BeginDate, string EndDate,string UserID,string Account)
        {
            // The type row must exist, or the result is -100. After that, every day from BeginDate
            // to EndDate must already have an HR_WorkCheck row of that type for the user, and the
            // first day without one fails.
            ReturnCode rc = new ReturnCode();
            rc.Code = 100;
            DataTable dt = new DataTable();
            string sql = "Select TOP 1 * From HR_WorkCheckType A WITH(NOLOCK) Where A.ID=@ChangeTypeID";
            ParameterList pl = new ParameterList();
            pl.addParameter("@ChangeTypeID", System.Data.SqlDbType.VarChar, 0, ChangeTypeID ?? string.Empty);
            DataSource.Query(sql, pl, dt);

            if (dt.Rows.Count == 0)
            {
                rc.Code = -100;
                rc.Summary = "异常类型不存在，不能发起异常考勤调整流程！";
                return rc;
            }
            DateTime ChangeDate = PublicFuction.CNullToDate(BeginDate);

            sql = "SELECT Top 1 A.* FROM dbo.HR_WorkCheck A WITH(NOLOCK) ";
            string Where="";
            // A UserID that CNullToInt64 turns into a positive number is filtered by number; for
            // example, "42" gives A.UserID=42. Anything that yields 0 or less filters on B.Account
            // through @Account instead.
            if (PublicFuction.CNullToInt64(UserID) > 0)
            {
                Where = " AND A.UserID=" + PublicFuction.CNullToInt64(UserID);
            }
            else
            {
                Where = " AND B.Account=@Account";
            }

            while (PublicFuction.CNullToDate(ChangeDate) <= PublicFuction.CNullToDate(EndDate))
            {
                // Each day runs its own query with ChangeDate in its default string form. @Account
                // is always supplied, even when the UserID filter is used.
                sql = @"SELECT Top 1 A.* FROM dbo.HR_WorkCheck A WITH(NOLOCK) 
                        Left Join System_Users B WITH(NOLOCK) ON A.UserID=B.UserID
                        Where A.CheckDate='" + ChangeDate + "' AND A.WorkCheckType=@ChangeTypeID";
                sql = sql + Where;

                ParameterList CheckPl = new ParameterList();
                CheckPl.addParameter("@ChangeTypeID", System.Data.SqlDbType.VarChar, 0, ChangeTypeID ?? string.Empty);
                CheckPl.addParameter("@Account", System.Data.SqlDbType.VarChar, 0, Account ?? string.Empty);
                DataTable WorkCheckDT = new DataTable();
                DataSource.Query(sql, CheckPl, WorkCheckDT);

                if (WorkCheckDT.Rows.Count == 0)
                {
                    rc.Code = -100;
                    // dt still holds the type row from the lookup above, so the message names the
                    // type that was expected.
                    rc.Summary = "员工在" + BeginDate + "到" + EndDate + "期间内有不为'"+ dt.Rows[0]["WorkCheckName"].ToString() +"'的考勤，不能发起异常考勤调整流程！";
                    return rc;
                }
                ChangeDate = ChangeDate.AddDays(1);
            }
            return rc;
        }

        /// <summary>
        /// 流程流程业务数据
        /// 1、传入一个BusinessCode编号
        /// 2、状态值
        /// 3、任务编号
        /// </summary>
        public ReturnCode Business2BPM(string TaskID, string StepID, string BusinessCode, string Status)
        {
            // A log line records the call first, and its ReturnCode is then replaced by the
            // procedure's result. PublicFunction.Data2Code turns the result table into rc. Reset
            // then runs for the task whatever the procedure's outcome, and its own ReturnCode is
            // not passed back.
            string log = "人事流程业务执行,TaskID：" + TaskID + ",StepID:" + StepID + ",BusinessCode:" + BusinessCode + ",Status:" + Status;
            ReturnCode rc = new SystemOperationLog().add(log, "10400510");

            ParameterList pl = new ParameterList();
            // TaskID and StepID are sent only when CNullToInt gives a positive value.
            // BusinessCode, Status and the current user's ID are always sent.
            if (PublicFuction.CNullToInt(TaskID) > 0) pl.addParameter("@TaskID", System.Data.SqlDbType.BigInt, 0, TaskID);
            if (PublicFuction.CNullToInt(StepID) > 0) pl.addParameter("@StepID", System.Data.SqlDbType.BigInt, 0, StepID);
            pl.addParameter("@BusinessCode", System.Data.SqlDbType.BigInt, 0, BusinessCode);
            pl.addParameter("@Status", System.Data.SqlDbType.BigInt, 0, Status);
            pl.addParameter("@UserID",System.Data.SqlDbType.BigInt,0,SystemUsers.UserID);

            DataTable dt = new DataTable();
            rc = DataSource.RunProc("HR_BMP_Business2BPM", pl, dt);
            PublicFunction.Data2Code(dt, ref rc);
            Reset(TaskID);
            return rc;
        }
        public ReturnCode Reset(string TaskID)
        {
            // Works through every HR_WorkCheck_Reset row queued for the task. CurrentYear comes
            // from a system parameter. Year starts there and is lowered to the earliest year found
            // in a started row's CheckMonth, so the yearly recompute at the end covers that year
            // through CurrentYear.
            ReturnCode rc = new ReturnCode();
            rc.Code = 100;
            string sql = " Select A.*  " +
                " FROM HR_WorkCheck_Reset A WITH(NOLOCK)  " +
                " WHERE TaskID='" + TaskID + "'";
            DataTable dt = new DataTable();
            DataSource.Query(sql, null, dt);

            int CurrentYear = PublicFuction.CNullToInt(new SystemParamValue().getParamValue("10401505", "3"));
            int Year = CurrentYear;
            string Users="";
            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    DataRow Dr = dt.Rows[i];
                    // CheckMonth is an integer. The part above the last two digits becomes the
                    // text before the dash, and the last two digits the text after it, with no
                    // zero padding, so a value ending in 03 gives "3". The same string with "-01"
                    // appended is then used to find the row's year.
                    string CheckMonth = (PublicFuction.CNullToInt(Dr["CheckMonth"]) / 100).ToString() + "-" + (PublicFuction.CNullToInt(Dr["CheckMonth"]) % 100).ToString();

                    DateTime BeginDate = PublicFuction.CNullToDate(Dr["BeginDate"]);
                    DateTime EndDate = PublicFuction.CNullToDate(Dr["EndDate"]);
                    // Rows that have already started run HR_WorkCheck_Express for that user and
                    // month. The end is clamped to today, so a row ending next week loads only up
                    // to today. The row is then marked IsSync=1 with the sync time.
                    if (BeginDate <= DateTime.Now)
                    {
                        string BeginMonth = BeginDate.ToString("yyyy-MM-dd");
                        string EndMonth = EndDate <= DateTime.Now ? EndDate.ToString("yyyy-MM-dd") : DateTime.Now.ToString("yyyy-MM-dd");

                        ParameterList pl = new ParameterList();
                        pl.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, Dr["UserID"].ToString());
                        pl.addParameter("@Month", System.Data.SqlDbType.VarChar, 0, CheckMonth);
                        pl.addParameter("@LoadBegin", System.Data.SqlDbType.VarChar, 0, BeginMonth);
                        pl.addParameter("@LoadEnd", System.Data.SqlDbType.VarChar, 0, EndMonth);
                        pl.addParameter("@CreateUserID", System.Data.SqlDbType.BigInt, 0, SystemUsers.UserID);
                        // This call's result overwrites rc, and so does the update below; neither
                        // is checked before the loop moves on.
                        rc = DataSource.RunProc("HR_WorkCheck_Express", pl);
                        int y = PublicFuction.CNullToDate(CheckMonth + "-01").Year;
                        // Year only moves down, so it keeps the earliest year among started rows.
                        // Their user IDs collect in Users, and duplicates are kept.
                        if (Year > y)
                        {
                            Year = y;
                        }

                        if (Users == "")
                        {
                            Users = Dr["UserID"].ToString();
                        }
                        else
                        {
                            Users = Users + "," + Dr["UserID"].ToString();
                        }

                        sql = " UPDATE HR_WorkCheck_Reset SET IsSync=1,SyncDate=GetDate() WHERE ID=@ID \n";
                        pl = new ParameterList();
                        pl.addParameter("@ID", System.Data.SqlDbType.BigInt, 0, Dr["ID"].ToString());
                        rc = DataSource.Execute(sql, pl);
                    }
                    else
                    {
                        // Rows that start in the future skip the monthly load. They only get
                        // HR_WorkCheck_Year_Reset for that one user and the start year, then are
                        // marked synced, and they add nothing to Users or Year.
                        string Year0 = BeginDate.Year.ToString();
                        ParameterList pl = new ParameterList();
                        pl.addParameter("@Users", System.Data.SqlDbType.VarChar, 0, Dr["UserID"].ToString());
                        pl.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, SystemUsers.UserID);
                        pl.addParameter("@Year", System.Data.SqlDbType.VarChar, 0, Year0);
                        rc = DataSource.RunProc("HR_WorkCheck_Year_Reset", pl);

                        sql = "UPDATE HR_WorkCheck_Reset SET IsSync=1,SyncDate=GetDate() WHERE ID=@ID \n";
                        pl = new ParameterList();
                        pl.addParameter("@ID", System.Data.SqlDbType.BigInt, 0, Dr["ID"].ToString());
                        rc = DataSource.Execute(sql, pl);
                        
                    }
                }
                // When at least one started row was processed, HR_WorkCheck_Year_Reset runs once
                // per year from Year to CurrentYear for all collected users; a Year two below
                // CurrentYear gives three calls. Each call overwrites rc, so only the last result
                // is returned. An empty queue returns Code 100.
                if (Users!="" && Year != 0)
                {
                    if (CurrentYear == 0)
                    {
                        CurrentYear = Year;
                    }

                    while (Year <= CurrentYear)
                    {
                        ParameterList pl = new ParameterList();
                        pl.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, SystemUsers.UserID);
                        pl.addParameter("@Users", System.Data.SqlDbType.VarChar, 0, Users);
                        pl.addParameter("@Year", System.Data.SqlDbType.Int, 0, Year);
                        rc = DataSource.RunProc("HR_WorkCheck_Year_Reset", pl);
                        Year++;
                    }
                }
            }
            
            return rc;
        }
        /// <summary>
        /// 提交表单到BPM
        /// </summary>
        public ReturnCode GOBPM(Hashtable ht)
        {
            // Adds the current user as @UserID unless the caller already set one, then runs
            // HR_BMP_Business2BPM.
            if (ht["@UserID"] == null) ht.Add("@UserID", SystemUsers.UserID);
            ParameterList pl = PublicFunction.Hashtable2Pl(ht);
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            rc.Code = 100;
            try
            {
                // RunProc's code is kept as the result unless the reply overrides it. The reply is
                // the first cell of the first row; when it has a "|" after its first character, it
                // is split. For example, "-100|text" gives Code -100 and Summary "text". Any text
                // after a second "|" is dropped.
                rc = DataSource.RunProc("HR_BMP_Business2BPM", pl, dt);

                if (dt != null && dt.Rows.Count > 0)
                {
                    string Msg = dt.Rows[0][0].ToString();
                    if (Msg.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(Msg.Split('|')[0]);
                        rc.Summary = Msg.Split('|')[1];
                    }

                }
            }
            catch (Exception ex)
            {
                // An exception becomes Code -999, with its message passed through
                // PublicFrame.GetReplacedMessage, so the action methods receive a code rather than
                // the exception.
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
            }

            return rc;
        }

        #endregion
    }
}
