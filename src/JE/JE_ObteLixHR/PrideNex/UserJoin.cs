/*
 * Handles the workflow callbacks of an employee onboarding process. Each callback takes a JSON
 * payload with a taskid and reports back through ref RCode and RMsg, with "0000" meaning success.
 * Submit and approval run CheckJoin, which reads the BPM_录用 form from the payload or loads it from
 * the BPM database for the task. It then chains checks for existence, stopped department,
 * blacklist, headcount, duplicate hires and date order, and the first negative Code stops the
 * chain. Approval then records the result through HR_BMP_Business2BPM, and reject, restart, abort
 * and delete reach the same procedure through GOBPM.
 */
using System;
using System.Linq;
using System.Web;
using Newtonsoft.Json.Linq;
using System.Data;
using System.Data.SqlClient;
using System.Collections;
using COSystemLib;
using COSystemLib.Base;
using COSystemLib.Ado;
using AdministrationLib;
using COSystemLib.BPMWorkFlow;

namespace PrideNex.Process
{
    //入职报道
    public class UserJoin
    {
        #region 员工入职

        #region 业务执行

        //提交前
        public void BeforePost(string DataJson, ref string RCode, ref string RMsg)
        {
            // Validates the hire without recording anything. The form comes from the payload's
            // BPM_录用 field when present, otherwise from the stored row for the task.
            JObject jo = JObject.Parse(DataJson);
            int TaskID = PublicFuction.CNullToInt(jo["taskid"]);
            // Unlike the other handlers, the step is read from the lowercase key stepid. JObject
            // indexing is case-sensitive, so a payload carrying only StepID leaves a null token
            // here and ToString throws.
            string StepID = jo["stepid"].ToString();
            ReturnCode rc = new ReturnCode();
            //校验主记录是否已经存在员工入职记录
            if (jo["BPM_录用"] != null)
            {
                // With the form embedded in the payload, the submitted values are checked rather
                // than whatever is stored for the task.
                rc = CheckJoin(jo, TaskID);
            }
            else
            {
                // No embedded form: this overload loads BPM_录用 joined to BPMInstTasks for the
                // TaskID, and passes with Code 100 when no row exists.
                rc = CheckJoin(TaskID);
            }
            // Every check in CheckJoin signals failure with Code -100, which is handed to the
            // caller as the text "-100" together with the check's message.
            if (rc.Code < 0)
            {
                RCode = rc.Code.ToString();
                RMsg = rc.Summary;
                return;
            }

            // On success RMsg keeps whatever value the caller passed in.
            RCode = "0000";
        }

        //审批通过后
        public void Approved(string DataJson, ref string RCode, ref string RMsg)
        {
            // Runs the same checks as BeforePost again, so an approval never reaches Business2BPM
            // while one of them fails.
            JObject jo = JObject.Parse(DataJson);
            int TaskID = PublicFuction.CNullToInt(jo["taskid"]);
            // Read with the lowercase key stepid and passed on to Business2BPM, which sends it
            // only when it converts to a positive number.
            string StepID = jo["stepid"].ToString();
            ReturnCode rc = new ReturnCode();
            
            //校验主记录是否已经存在员工入职记录
            if (jo["BPM_录用"] != null)
            {
                rc = CheckJoin(jo, TaskID);
            }
            else
            {
                rc = CheckJoin(TaskID);
            }
            if (rc.Code < 0)
            {
                RCode = rc.Code.ToString();
                RMsg = rc.Summary;
                return;
            }
            // Records the approval with business code "1001" and status "1". CheckUserExists and
            // CheckJobSeekerExists look for the same code among open WF_BusinessUserBPM rows when
            // detecting duplicate hires.
            rc = Business2BPM(TaskID.ToString(), StepID, "1001", "1");
            // A failure from the stored procedure is reported in the same way as a failed check.
            if (rc.Code < 0)
            {
                RCode = rc.Code.ToString();
                RMsg = rc.Summary;
                return;
            }
            RCode = "0000";
        }

        //审批退回后
        public void Rejected(string DataJson, ref string RCode, ref string RMsg)
        {
            ReturnCode rc = new ReturnCode();

            // Reject, RecedeRestart, Abort and TaskDelete share this shape: they run no validation
            // and pass only the TaskID and an action name to GOBPM.
            JObject jo = JObject.Parse(DataJson);
            int TaskID = PublicFuction.CNullToInt(jo["taskid"]);
            // Read with capital letters, unlike BeforePost and Approved. The key must exist, or
            // ToString on the missing token throws.
            string StepID = jo["StepID"].ToString();

            Hashtable ht = new Hashtable();
            // The Hashtable keys are the stored procedure's parameter names. GOBPM adds @UserID
            // before converting them to a ParameterList.
            ht.Add("@TaskID", TaskID);
            // The four handlers differ only in this action text: Reject, RecedeRestart, Abort or
            // Delete.
            ht.Add("@ActionName", "Reject");
            rc = GOBPM(ht);

            // GOBPM returns -999 when the call throws, and otherwise the code parsed from the
            // procedure's first result cell.
            if (rc.Code < 0)
            {
                RCode = rc.Code.ToString();
                RMsg = rc.Summary;
                return;
            }
            RCode = "0000";
        }

        //恢复发起
        public void RecedeRestart(string DataJson, ref string RCode, ref string RMsg)
        {
            ReturnCode rc = new ReturnCode();

            // Same flow as Rejected with action RecedeRestart. The restarted task is not validated
            // here; in this class CheckJoin runs only from BeforePost and Approved.
            JObject jo = JObject.Parse(DataJson);
            int TaskID = PublicFuction.CNullToInt(jo["taskid"]);
            string StepID = jo["StepID"].ToString();

            Hashtable ht = new Hashtable();
            ht.Add("@TaskID", TaskID);
            ht.Add("@ActionName", "RecedeRestart");
            rc = GOBPM(ht);

            if (rc.Code < 0)
            {
                RCode = rc.Code.ToString();
                RMsg = rc.Summary;
                return;
            }
            RCode = "0000";
        }

        //终止
        public void Abort(string DataJson, ref string RCode, ref string RMsg)
        {
            ReturnCode rc = new ReturnCode();

            // Same flow as Rejected, with the action name Abort.
            JObject jo = JObject.Parse(DataJson);
            int TaskID = PublicFuction.CNullToInt(jo["taskid"]);
            string StepID = jo["StepID"].ToString();

            Hashtable ht = new Hashtable();
            ht.Add("@TaskID", TaskID);
            ht.Add("@ActionName", "Abort");
            rc = GOBPM(ht);

            if (rc.Code < 0)
            {
                RCode = rc.Code.ToString();
                RMsg = rc.Summary;
                return;
            }
            RCode = "0000";
        }

        //删除
        public void TaskDelete(string DataJson, ref string RCode, ref string RMsg)
        {
            ReturnCode rc = new ReturnCode();

            // Same flow as Rejected. The action text is Delete, not the method name.
            JObject jo = JObject.Parse(DataJson);
            int TaskID = PublicFuction.CNullToInt(jo["taskid"]);
            string StepID = jo["StepID"].ToString();

            Hashtable ht = new Hashtable();
            ht.Add("@TaskID", TaskID);
            ht.Add("@ActionName", "Delete");
            rc = GOBPM(ht);

            if (rc.Code < 0)
            {
                RCode = rc.Code.ToString();
                RMsg = rc.Summary;
                return;
            }
            RCode = "0000";
        }

        #endregion

        #region 2018-12-31 使用JSon直接校验

        /// <summary>
        /// 验证录用信息，使用JSon格式
        /// </summary>
        /// <param name="TaskID"></param>
        /// <returns></returns>
        public ReturnCode CheckJoin(JObject Data, int TaskID)
        {
            // Code 100 is the pass value that every check here starts from. A path that ends
            // without setting a negative code returns a ReturnCode with Code 100.
            ReturnCode rc = new ReturnCode();
            rc.Code = 100;

            // Callers reach this overload only when BPM_录用 exists. ToString followed by Parse
            // accepts it either as a nested object or as a JSON string.
            JObject jo = JObject.Parse(Data["BPM_录用"].ToString());
            string WorkDate = "";
            string IDCard = "";
            string UserType = "";
            string UserStatus = "";
            string UserID = "";
            string JobSeekerID = "";
            string Account = "";
            string FlowSerialNum = "";
            string DepartmentID = "";
            string FullName = "";
            string BeginWorkDate = "";
            // Defaults to "0", so the waiting-join headcount variant stays off unless the form
            // sends "1".
            string IsWaitingJoin = "0";
            string PostID = "";

            // Every form field is optional. A missing key keeps the empty default, and the checks
            // below treat an empty value as not supplied.
            if (jo["预计到岗时间"] != null)
                WorkDate = jo["预计到岗时间"].ToString();
            if (jo["身份证号码"] != null)
                IDCard = jo["身份证号码"].ToString();
            if (jo["UserType"] != null)
                UserType = jo["UserType"].ToString();
            if (jo["职业现状"] != null)
                UserStatus = jo["职业现状"].ToString();
            if (jo["UserID"] != null)
                UserID = jo["UserID"].ToString();
            if (jo["JobSeekerID"] != null)
                JobSeekerID = jo["JobSeekerID"].ToString();

            string SYS_Account = "";
            string Employee_Account = "";
            if (jo["DraftAccount"] != null)
                SYS_Account = jo["DraftAccount"].ToString();
            if (jo["录用人员帐号"] != null)
                Employee_Account = jo["录用人员帐号"].ToString();
            // DraftAccount wins whenever it is non-empty; 录用人员帐号 is only the fallback.
            Account = SYS_Account == "" ? Employee_Account : SYS_Account;
            if (jo["转正日期"] != null)
                BeginWorkDate = jo["转正日期"].ToString();
            // SerialNum comes from the outer payload, not the form, and has no null guard, so the
            // payload must contain it. It is used only to prefix error messages.
            FlowSerialNum = Data["SerialNum"].ToString();
            if (jo["用人部门全称"] != null)
                DepartmentID = jo["用人部门全称"].ToString();
            string[] ss = DepartmentID.Replace("ObtelixOU://", "").Split('-');
            DepartmentID = ss[0].ToString();

            // Without an expected arrival date, today's date in yyyy-MM-dd form becomes the date
            // that the later checks compare against.
            if (WorkDate == "")
                WorkDate = DateTime.Now.ToString("yyyy-MM-dd");

            // An empty string is normalised to "0", so only an explicit "1" enables the
            // waiting-join variant.
            if (jo["IsWaitingJoin"] != null)
                IsWaitingJoin = jo["IsWaitingJoin"].ToString() == "" ? "0" : jo["IsWaitingJoin"].ToString();
            if (jo["岗位ID"] != null)
                PostID = jo["岗位ID"].ToString();

            bool joinExists = false;
            // Holds the string result of the date checks. "100" passes, while "-100" and "-200"
            // select the messages in the switch below.
            string userExistsDate = "100";

            SystemParamValue spv = new SystemParamValue();
            // When item 1 of parameter 1040102505 reads "1", the rules keyed on UserType and
            // JobSeekerID apply. Otherwise the employee-record rules in the else branch apply.
            bool hasTalentPool = spv.getParamValue("1040102505", "1").Equals("1");

            if (hasTalentPool)
            {
                // UserType "3" with a UserID returns at once with Code 100 and skips every later
                // check. Without a UserID it fails.
                if (UserType.Equals("3"))    //复职人员
                {
                    if (UserID == "")
                    {
                        rc.Code = -100;
                        rc.Summary = "流水号：" + FlowSerialNum + ",员工不存在，请重新选择！";
                    }
                    return rc;
                }

                // UserType "2" selects the job-seeker path. Every other UserType except "3" takes
                // the employee path below.
                bool isTalentPool = UserType.Equals("2");

                // If both IDs are empty, nothing more is checked in this branch and the hire
                // passes with Code 100.
                if (JobSeekerID != "" || UserID != "")
                {
                    joinExists = false;
                    if (isTalentPool)     //新入职
                    {
                        // The job seeker ID must be present and must also be found in
                        // WEB_JobSeeker.
                        if (JobSeekerID == "")
                        {
                            rc.Code = -100;
                            rc.Summary = "流水号：" + FlowSerialNum + ",通过人才库发起流程，但是人才库不存在，请重新选择！";
                            return rc;
                        }

                        if (!IsJobSeekerExists(PublicFuction.CNullToInt64(JobSeekerID)))
                        {
                            rc.Code = -100;
                            rc.Summary = "流水号：" + FlowSerialNum + ",通过人才库发起流程，但是人才库不存在，请重新选择！";
                            return rc;
                        }

                        // Only JobSeekerID is passed. A non-empty DepartmentID still takes
                        // precedence inside CheckDepIsStop, so the job seeker's stored department
                        // is used only when the form names none.
                        rc = CheckDepIsStop("", "", JobSeekerID, DepartmentID);
                        if (rc.Code < 0)
                        {
                            return rc;
                        }

                        //解析信息验证黑名单
                        DataTable td = GetJobSeeker(PublicFuction.CNullToInt64(JobSeekerID));
                        string CUserName = "";
                        // When the stored IdType is "1", the stored IdCard replaces the form's ID
                        // number for the blacklist and date checks. With any other IdType, or no
                        // row, the form value stays.
                        if (td.Rows.Count > 0)
                        {
                            if (td.Rows[0]["IdType"].ToString() == "1")
                                IDCard = td.Rows[0]["IdCard"].ToString();
                            CUserName = td.Rows[0]["Name"].ToString();
                        }

                        // An empty ID number or name disables that part of the match in IsBlack. A
                        // job seeker without a row therefore fails only on a blacklisted ID taken
                        // from the form.
                        rc = IsBlack(IDCard, CUserName);
                        if (rc.Code < 0)
                        {
                            return rc;
                        }

                        //判断人事控制是否开启
                        SystemParamValue ent = new SystemParamValue();
                        // Item 1 of parameter 10400561 turns headcount control on. Item 3 enables
                        // the waiting-join variant, which also needs IsWaitingJoin "1" from the
                        // form.
                        string isDept = ent.getParamValue("10400561", "1");
                        string IsOpenWaitingJoin = new SystemParamValue().getParamValue("10400561", "3");
                        if (isDept == "1")
                        {
                            // Headcount is checked only when CheckExcludePost returns true for the
                            // post. PostID is not filled from any record on this path, so it is
                            // whatever the form sent.
                            if (new SystemUsers().CheckExcludePost(PostID))
                            {
                                // The waiting-join overload returns a ReturnCode and fails on a
                                // negative Code, while the two-argument overload returns true when
                                // the department is full. The user ID is empty because a job
                                // seeker has no employee record.
                                if (IsOpenWaitingJoin == "1" && IsWaitingJoin == "1")
                                {
                                    //验证部门是否已经新增超出编制
                                    ReturnCode rcFixed = new SystemUsers().OverDeptFixed(DepartmentID, "", IsWaitingJoin);
                                    if (rcFixed.Code < 0)
                                    {
                                        rc.Code = -100;
                                        rc.Summary = "流水号：" + FlowSerialNum + ",当前部门待入职人员已满，不能再新增员工！";
                                        return rc;
                                    }
                                }
                                else
                                {
                                    //验证部门是否已经新增超出编制
                                    if (new SystemUsers().OverDeptFixed(DepartmentID, ""))
                                    {
                                        rc.Code = -100;
                                        rc.Summary = "流水号：" + FlowSerialNum + ",当前部门定编人员已满，不能再新增员工！";
                                        return rc;
                                    }
                                }
                            }
                        }

                        // Both results are only stored here and evaluated after the branch, so a
                        // duplicate hire is reported before a date conflict.
                        userExistsDate = CheckJobSeekerDate(IDCard, WorkDate, TaskID);
                        joinExists = CheckJobSeekerExists(PublicFuction.CNullToInt64(JobSeekerID), TaskID);
                    }
                    else    //复职或转正
                    {
                        // Covers returning staff and confirmation. A UserID is required, and the
                        // current employee record supplies the blacklist inputs.
                        if (UserID == "")
                        {
                            rc.Code = -100;
                            rc.Summary = "流水号：" + FlowSerialNum + ",通过员工发起流程，但是员工不存在，请重新选择！";
                            return rc;
                        }

                        // Checks with the UserID; as above, a department named in the form is
                        // checked first.
                        rc = CheckDepIsStop(UserID, "", "", DepartmentID);
                        if (rc.Code < 0)
                        {
                            return rc;
                        }

                        //解析信息验证黑名单
                        DataTable ud = new SystemUsers().QuerySmartAdv(" AND (A.UserID='" + SqlEscape(UserID) + "')");
                        // The employee's posttitle column is passed to IsBlack as the ID number.
                        // If no employee row matches, the blacklist check is skipped.
                        if (ud.Rows.Count > 0)
                        {
                            rc = IsBlack(ud.Rows[0]["posttitle"].ToString(), ud.Rows[0]["UserName"].ToString());
                            if (rc.Code < 0)
                            {
                                return rc;
                            }
                        }

                        //判断人事控制是否开启
                        SystemParamValue ent = new SystemParamValue();
                        string isDept = ent.getParamValue("10400561", "1");
                        string IsOpenWaitingJoin = new SystemParamValue().getParamValue("10400561", "3");
                        if (isDept == "1")
                        {
                            if (new SystemUsers().CheckExcludePost(PostID))
                            {
                                // Same headcount rules as the job-seeker path, except that the
                                // UserID is passed to OverDeptFixed.
                                if (IsOpenWaitingJoin == "1" && IsWaitingJoin == "1")
                                {
                                    //验证部门是否已经新增超出编制
                                    ReturnCode rcFixed = new SystemUsers().OverDeptFixed(DepartmentID, UserID, IsWaitingJoin);
                                    if (rcFixed.Code < 0)
                                    {
                                        rc.Code = -100;
                                        rc.Summary = "流水号：" + FlowSerialNum + ",当前部门待入职人员已满，不能再新增员工！";
                                        return rc;
                                    }
                                }
                                else
                                {
                                    //验证部门是否已经新增超出编制
                                    if (new SystemUsers().OverDeptFixed(DepartmentID, UserID))
                                    {
                                        rc.Code = -100;
                                        rc.Summary = "流水号：" + FlowSerialNum + ",当前部门定编人员已满，不能再新增员工！";
                                        return rc;
                                    }
                                }
                            }
                        }

                        // Passes the form's ID number, not the UserID. CheckUserDate also matches
                        // System_Users.PostTitle against it for the change-history test.
                        userExistsDate = CheckUserDate(IDCard, WorkDate, TaskID);
                        // UserStatus decides whether an existing active employee record counts as
                        // a duplicate; see CheckUserExists.
                        joinExists = CheckUserExists(PublicFuction.CNullToInt64(UserID), UserStatus, TaskID);
                    }

                    // A pending or earlier hire for the same person is reported ahead of any date
                    // conflict.
                    if (joinExists)
                    {
                        rc.Code = -100;
                        rc.Summary = "流水号：" + FlowSerialNum + ",该人员已通过录用审批或正在审批中，不能重复发起！";
                        return rc;
                    }

                    string msg = "";
                    // Any other value, including the initial "100", leaves msg empty, and the hire
                    // passes.
                    switch (userExistsDate)
                    {
                        case "-100":
                            msg = "流水号：" + FlowSerialNum + ",该员工入职报到中存在已报道和未报到的日期大于入职或者复职日期的记录！";
                            break;
                        case "-200":
                            msg = "流水号：" + FlowSerialNum + ",该员工最后一条变动日期大于入职或者复职日期！";
                            break;
                    }

                    if (msg != "")
                    {
                        rc.Code = -100;
                        rc.Summary = msg;
                        return rc;
                    }
                }
            }
            else
            {
                //解析信息验证黑名单
                rc = CheckBlack(UserID, Account);
                // Without the talent-pool parameter the person must already exist as an employee.
                // CheckBlack fails when both UserID and Account are empty or no record matches
                // them.
                if (rc.Code < 0)
                {
                    return rc;
                }

                //是否开启转正日期检查（招聘录用环节调用需要开启）
                if (new SystemParamValue().getParamValue("1040051220", "1").Equals("1"))
                {
                    // Runs only when item 1 of parameter 1040051220 is "1". A confirmation date
                    // earlier than WorkDate fails.
                    rc = CheckBeginDate(UserID, Account, WorkDate, BeginWorkDate);
                    if (rc.Code < 0)
                    {
                        return rc;
                    }
                }

                if (rc.Code < 0)
                {
                    return rc;
                }
                // The three-argument CheckUserDate tests only change history and never returns
                // "-100", so only "-200" is handled.
                if (UserID != "" || Account != "")
                {
                    userExistsDate = CheckUserDate(UserID, Account, WorkDate);
                }
                if (userExistsDate == "-200")
                {
                    rc.Code = -100;
                    rc.Summary = "流水号：" + FlowSerialNum + ",该员工最后一条变动日期大于入职或者复职日期！";
                    return rc;
                }

                // A department or post missing from the form is filled from the employee's current
                // record, matched by UserID or Account. The stopped-department and headcount
                // checks below then have values to work with.
                if (string.IsNullOrEmpty(DepartmentID) || string.IsNullOrEmpty(PostID))
                {
                    string strWhere = " AND (A.UserID='" + SqlEscape(UserID) + "' OR A.Account='" + SqlEscape(Account) + "') ";
                    DataTable dtUserInfo = new DataTable();
                    dtUserInfo = new SystemUsers().QuerySmartAdv(strWhere);
                    // Only the first matching employee row is used.
                    if (dtUserInfo.Rows.Count > 0)
                    {
                        if (string.IsNullOrEmpty(DepartmentID))
                        {
                            DepartmentID = PublicFuction.CNullToStr(dtUserInfo.Rows[0]["DepartmentID"]);
                        }

                        if (string.IsNullOrEmpty(PostID))
                        {
                            PostID = PublicFuction.CNullToStr(dtUserInfo.Rows[0]["Post"]);
                        }
                    }
                }

                // All identifiers are passed, but once DepartmentID is filled the check is made
                // against that department directly.
                rc = CheckDepIsStop(UserID, Account, "", DepartmentID);
                if (rc.Code < 0)
                {
                    return rc;
                }

                //判断人事控制是否开启
                SystemParamValue ent = new SystemParamValue();
                string isDept = ent.getParamValue("10400561", "1");
                string IsOpenWaitingJoin = new SystemParamValue().getParamValue("10400561", "3");
                // Headcount control works as in the talent-pool branch. The user ID argument is
                // empty in both variants here.
                if (isDept == "1")
                {
                    if (new SystemUsers().CheckExcludePost(PostID))
                    {
                        if (IsOpenWaitingJoin == "1" && IsWaitingJoin == "1")
                        {
                            //验证部门是否已经新增超出编制
                            ReturnCode rcFixed = new SystemUsers().OverDeptFixed(DepartmentID, "", IsWaitingJoin);
                            if (rcFixed.Code < 0)
                            {
                                rc.Code = -100;
                                rc.Summary = "流水号：" + FlowSerialNum + ",当前部门待入职人员已满，不能再新增员工！";
                                return rc;
                            }
                        }
                        else
                        {
                            //验证部门是否已经新增超出编制
                            if (new SystemUsers().OverDeptFixed(DepartmentID, ""))
                            {
                                rc.Code = -100;
                                rc.Summary = "流水号：" + FlowSerialNum + ",当前部门定编人员已满，不能再新增员工！";
                                return rc;
                            }
                        }
                    }
                }
            }
            // Reaching this line means every enabled check passed, and rc carries the pass code
            // 100 from the last check that ran.
            return rc;
        }

        #endregion

        #region 2018-12-31 从Table表中计算

        /// <summary>
        /// 验证录用信息
        /// </summary>
        /// <param name="TaskID"></param>
        /// <returns></returns>
        public ReturnCode CheckJoin(int TaskID)
        {
            // Applies the same rules as the JSON overload, but reads the values from the stored
            // BPM_录用 row for TaskID. It also adds an IsExistsRunningBPM step in the
            // non-talent-pool branch.
            ReturnCode rc = new ReturnCode();
            rc.Code = 100;

            // GetBPMTable joins BPMInstTasks, so SerialNum and the form columns arrive in the same
            // row.
            DataTable dt = GetBPMTable("BPM_录用", TaskID);

            string WorkDate = "";
            string IDCard = "";
            string UserType = "";
            string UserStatus = "";
            string UserID = "";
            string JobSeekerID = "";
            string Account = "";
            string FlowSerialNum = "";
            string DepartmentID = "";
            string FullName = "";
            string BeginWorkDate = "";
            string IsWaitingJoin = "0";
            string PostID = "";

            // No stored form row means there is nothing to validate, and the task passes.
            if (dt.Rows.Count == 0)
            {
                rc.Code = 100;
                return rc;
            }

            // Only the first row is read. Each named column must exist or the DataRow indexer
            // throws ArgumentException; IsWaitingJoin alone is guarded by Columns.Contains. NULL
            // values become "" because DBNull converts to an empty string.
            if (dt.Rows.Count > 0)
            {
                WorkDate = dt.Rows[0]["预计到岗时间"].ToString();
                IDCard = dt.Rows[0]["身份证号码"].ToString();
                UserType = dt.Rows[0]["UserType"].ToString();
                UserStatus = dt.Rows[0]["职业现状"].ToString();
                UserID = dt.Rows[0]["UserID"].ToString();
                JobSeekerID = dt.Rows[0]["JobSeekerID"].ToString();
                // As in the JSON overload, DraftAccount wins unless it is empty.
                Account = dt.Rows[0]["DraftAccount"].ToString() == "" ? dt.Rows[0]["录用人员帐号"].ToString() : dt.Rows[0]["DraftAccount"].ToString();
                BeginWorkDate = dt.Rows[0]["转正日期"].ToString();
                FlowSerialNum = dt.Rows[0]["SerialNum"].ToString();
                DepartmentID = dt.Rows[0]["用人部门全称"].ToString();
                // Same parsing as the JSON overload: the prefix is removed and the text before the
                // first hyphen is kept.
                string[] ss = DepartmentID.Replace("ObtelixOU://", "").Split('-');
                DepartmentID = ss[0].ToString();

                if (WorkDate == "")
                    WorkDate = DateTime.Now.ToString("yyyy-MM-dd");

                if (dt.Columns.Contains("IsWaitingJoin"))
                    IsWaitingJoin = dt.Rows[0]["IsWaitingJoin"].ToString() == "" ? "0" : dt.Rows[0]["IsWaitingJoin"].ToString();

                // An empty PostID means the form has no post; in the non-talent-pool branch it may
                // be filled from the employee record.
                PostID = dt.Rows[0]["岗位ID"].ToString();
            }

            bool joinExists = false;
            string userExistsDate = "100";

            SystemParamValue spv = new SystemParamValue();
            // This parameter chooses between the same two rule sets as the JSON overload.
            bool hasTalentPool = spv.getParamValue("1040102505", "1").Equals("1");

            if (hasTalentPool)
            {
                // UserType "3" passes immediately when a UserID is present, exactly as in the JSON
                // overload.
                if (UserType.Equals("3"))    //复职人员
                {
                    if (UserID == "")
                    {
                        rc.Code = -100;
                        rc.Summary = "流水号：" + FlowSerialNum + ",员工不存在，请重新选择！";
                    }
                    return rc;
                }

                bool isTalentPool = UserType.Equals("2");

                // With no JobSeekerID and no UserID, the talent-pool branch passes without further
                // checks.
                if (JobSeekerID != "" || UserID != "")
                {
                    joinExists = false;
                    if (isTalentPool)     //新入职
                    {
                        if (JobSeekerID == "")
                        {
                            rc.Code = -100;
                            rc.Summary = "流水号：" + FlowSerialNum + ",通过人才库发起流程，但是人才库不存在，请重新选择！";
                            return rc;
                        }

                        if (!IsJobSeekerExists(PublicFuction.CNullToInt64(JobSeekerID)))
                        {
                            rc.Code = -100;
                            rc.Summary = "流水号：" + FlowSerialNum + ",通过人才库发起流程，但是人才库不存在，请重新选择！";
                            return rc;
                        }

                        // The form's department, if any, is checked before the job seeker's stored
                        // department.
                        rc = CheckDepIsStop("", "", JobSeekerID, DepartmentID);
                        if (rc.Code < 0)
                        {
                            return rc;
                        }

                        //解析信息验证黑名单
                        DataTable td = GetJobSeeker(PublicFuction.CNullToInt64(JobSeekerID));
                        string CUserName = "";
                        if (td.Rows.Count > 0)
                        {
                            // The stored IdCard replaces the form value only when IdType is "1".
                            if (td.Rows[0]["IdType"].ToString() == "1")
                                IDCard = td.Rows[0]["IdCard"].ToString();
                            CUserName = td.Rows[0]["Name"].ToString();
                        }

                        rc = IsBlack(IDCard, CUserName);
                        if (rc.Code < 0)
                        {
                            return rc;
                        }

                        //判断人事控制是否开启
                        SystemParamValue ent = new SystemParamValue();
                        // Parameter 10400561 item 1 enables headcount control; item 3 together
                        // with the form's IsWaitingJoin selects the waiting-join variant.
                        string isDept = ent.getParamValue("10400561", "1");
                        string IsOpenWaitingJoin = new SystemParamValue().getParamValue("10400561", "3");
                        if (isDept == "1")
                        {
                            if (new SystemUsers().CheckExcludePost(PostID))
                            {
                                if (IsOpenWaitingJoin == "1" && IsWaitingJoin == "1")
                                {
                                    //验证部门是否已经新增超出编制
                                    ReturnCode rcFixed = new SystemUsers().OverDeptFixed(DepartmentID, "", IsWaitingJoin);
                                    if (rcFixed.Code < 0)
                                    {
                                        rc.Code = -100;
                                        rc.Summary = "流水号：" + FlowSerialNum + ",当前部门待入职人员已满，不能再新增员工！";
                                        return rc;
                                    }
                                }
                                else
                                {
                                    //验证部门是否已经新增超出编制
                                    if (new SystemUsers().OverDeptFixed(DepartmentID, ""))
                                    {
                                        rc.Code = -100;
                                        rc.Summary = "流水号：" + FlowSerialNum + ",当前部门定编人员已满，不能再新增员工！";
                                        return rc;
                                    }
                                }
                            }
                        }

                        // The date and duplicate results are evaluated together after both paths
                        // have finished.
                        userExistsDate = CheckJobSeekerDate(IDCard, WorkDate, TaskID);
                        joinExists = CheckJobSeekerExists(PublicFuction.CNullToInt64(JobSeekerID), TaskID);
                    }
                    else    //复职或转正
                    {
                        if (UserID == "")
                        {
                            rc.Code = -100;
                            rc.Summary = "流水号：" + FlowSerialNum + ",通过员工发起流程，但是员工不存在，请重新选择！";
                            return rc;
                        }

                        // The employee path requires a UserID and checks the stopped department
                        // first.
                        rc = CheckDepIsStop(UserID, "", "", DepartmentID);
                        if (rc.Code < 0)
                        {
                            return rc;
                        }

                        //解析信息验证黑名单
                        DataTable ud = new SystemUsers().QuerySmartAdv(" AND (A.UserID='" + SqlEscape(UserID) + "')");
                        if (ud.Rows.Count > 0)
                        {
                            // The employee's posttitle column serves as the ID number for the
                            // blacklist.
                            rc = IsBlack(ud.Rows[0]["posttitle"].ToString(), ud.Rows[0]["UserName"].ToString());
                            if (rc.Code < 0)
                            {
                                return rc;
                            }
                        }
                        //判断人事控制是否开启
                        SystemParamValue ent = new SystemParamValue();
                        string isDept = ent.getParamValue("10400561", "1");
                        string IsOpenWaitingJoin = new SystemParamValue().getParamValue("10400561", "3");
                        if (isDept == "1")
                        {
                            if (new SystemUsers().CheckExcludePost(PostID))
                            {
                                if (IsOpenWaitingJoin == "1" && IsWaitingJoin == "1")
                                {
                                    //验证部门是否已经新增超出编制
                                    ReturnCode rcFixed = new SystemUsers().OverDeptFixed(DepartmentID, UserID, IsWaitingJoin);
                                    if (rcFixed.Code < 0)
                                    {
                                        rc.Code = -100;
                                        rc.Summary = "流水号：" + FlowSerialNum + ",当前部门待入职人员已满，不能再新增员工！";
                                        return rc;
                                    }
                                }
                                else
                                {
                                    //验证部门是否已经新增超出编制
                                    if (new SystemUsers().OverDeptFixed(DepartmentID, UserID))
                                    {
                                        rc.Code = -100;
                                        rc.Summary = "流水号：" + FlowSerialNum + ",当前部门定编人员已满，不能再新增员工！";
                                        return rc;
                                    }
                                }
                            }
                        }

                        // Passes the form's ID number. The "-100" and "-200" results are mapped to
                        // messages below.
                        userExistsDate = CheckUserDate(IDCard, WorkDate, TaskID);
                        joinExists = CheckUserExists(PublicFuction.CNullToInt64(UserID), UserStatus, TaskID);
                    }

                    // Duplicate hires take priority over date conflicts.
                    if (joinExists)
                    {
                        rc.Code = -100;
                        rc.Summary = "流水号：" + FlowSerialNum + ",该人员已通过录用审批或正在审批中，不能重复发起！";
                        return rc;
                    }

                    string msg = "";
                    // Only "-100" and "-200" produce messages; any other result passes.
                    switch (userExistsDate)
                    {
                        case "-100":
                            msg = "流水号：" + FlowSerialNum + ",该员工入职报到中存在已报道和未报到的日期大于入职或者复职日期的记录！";
                            break;
                        case "-200":
                            msg = "流水号：" + FlowSerialNum + ",该员工最后一条变动日期大于入职或者复职日期！";
                            break;
                    }

                    if (msg != "")
                    {
                        rc.Code = -100;
                        rc.Summary = msg;
                        return rc;
                    }
                }
            }
            else
            {
                //解析信息验证黑名单
                rc = CheckBlack(UserID, Account);
                // The person must exist as an employee, matched by UserID first and then by
                // Account.
                if (rc.Code < 0)
                {
                    return rc;
                }

                //是否开启转正日期检查（招聘录用环节调用需要开启）
                if (new SystemParamValue().getParamValue("1040051220", "1").Equals("1"))
                {
                    // The confirmation-date check runs only when parameter 1040051220 item 1 is
                    // "1".
                    rc = CheckBeginDate(UserID, Account, WorkDate, BeginWorkDate);
                    if (rc.Code < 0)
                    {
                        return rc;
                    }
                }

                // Blocks the hire while another open business record with a code from 1001 to 1006
                // exists for this person on a different task. The JSON overload has no such step.
                rc = IsExistsRunningBPM(UserID, Account, TaskID);
                if (rc.Code < 0)
                {
                    return rc;
                }

                // With both identifiers empty no query runs, but CheckBlack has already failed in
                // that case.
                if (UserID != "" || Account != "")
                {
                    userExistsDate = CheckUserDate(UserID, Account, WorkDate);
                }
                if (userExistsDate == "-200")
                {
                    rc.Code = -100;
                    rc.Summary = "流水号：" + FlowSerialNum + ",该员工最后一条变动日期大于入职或者复职日期！";
                    return rc;
                }
                // Missing department or post values are filled from the first employee row matched
                // by UserID or Account.
                if (string.IsNullOrEmpty(DepartmentID) || string.IsNullOrEmpty(PostID))
                {
                    string strWhere = " AND (A.UserID='" + SqlEscape(UserID) + "' OR A.Account='" + SqlEscape(Account) + "') ";
                    DataTable dtUserInfo = new DataTable();
                    dtUserInfo = new SystemUsers().QuerySmartAdv(strWhere);
                    if (dtUserInfo.Rows.Count > 0)
                    {
                        if (string.IsNullOrEmpty(DepartmentID))
                        {
                            DepartmentID = PublicFuction.CNullToStr(dtUserInfo.Rows[0]["DepartmentID"]);
                        }

                        if (string.IsNullOrEmpty(PostID))
                        {
                            PostID = PublicFuction.CNullToStr(dtUserInfo.Rows[0]["Post"]);
                        }
                    }
                }
                // By now DepartmentID is usually filled, so that department is the one checked.
                rc = CheckDepIsStop(UserID, Account, "", DepartmentID);
                if (rc.Code < 0)
                {
                    return rc;
                }

                //判断人事控制是否开启
                SystemParamValue ent = new SystemParamValue();
                // Headcount control runs as in the JSON overload, with an empty user ID.
                string isDept = ent.getParamValue("10400561", "1");
                string IsOpenWaitingJoin = new SystemParamValue().getParamValue("10400561", "3");
                if (isDept == "1")
                {
                    if (new SystemUsers().CheckExcludePost(PostID))
                    {
                        if (IsOpenWaitingJoin == "1" && IsWaitingJoin == "1")
                        {
                            //验证部门是否已经新增超出编制
                            ReturnCode rcFixed = new SystemUsers().OverDeptFixed(DepartmentID, "", IsWaitingJoin);
                            if (rcFixed.Code < 0)
                            {
                                rc.Code = -100;
                                rc.Summary = "流水号：" + FlowSerialNum + ",当前部门待入职人员已满，不能再新增员工！";
                                return rc;
                            }
                        }
                        else
                        {
                            //验证部门是否已经新增超出编制
                            if (new SystemUsers().OverDeptFixed(DepartmentID, ""))
                            {
                                rc.Code = -100;
                                rc.Summary = "流水号：" + FlowSerialNum + ",当前部门定编人员已满，不能再新增员工！";
                                return rc;
                            }
                        }
                    }
                }
            }
            // Returns the pass code 100 when no check failed.
            return rc;
        }
        public DataTable GetBPMTable(string TableName, int TaskID)
        {
            // TableName and BPMDBSetting.DBName are placed in the SQL text unquoted, so TableName
            // must be a plain table name; TaskID is an int and formats as digits. NOLOCK reads can
            // see uncommitted rows, and the inner join drops a form row whose task is missing from
            // BPMInstTasks.
            DataTable dt = new DataTable();
            string strSql = string.Format(@" 
            SELECT * FROM {0}..{1} A with(nolock) 
            Inner Join {0}..BPMInstTasks B with(nolock) ON A.TaskID=B.TaskID
            Where A.TaskID={2} ", BPMDBSetting.DBName, TableName, TaskID);
            DataSource.Query(strSql, null, dt);
            return dt;
        }


        #endregion

        /// <summary>
        /// 单主记录：验证求职人员是否存在
        /// </summary>
        /// <param name="jobSeekerID"></param>
        /// <returns></returns>
        public bool IsJobSeekerExists(Int64 jobSeekerID)
        {
            // The numeric ID is concatenated directly into the SQL. TOP 1 1 only tests whether a
            // row exists.
            string sql = @"select TOP 1 1 from WEB_JobSeeker WITH(NOLOCK) where ID=" + jobSeekerID;
            DataTable dt = new DataTable();
            DataSource.Query(sql, null, dt);
            if (dt.Rows.Count > 0)
            {
                return true; //已存在
            }
            return false;    //不存在
        }

        /// <summary>
        /// 单主记录：验证部门是否已经被停用
        /// </summary>
        /// <param name="UserID"></param>
        /// <param name="Account"></param>
        /// <param name="JobSeekerID"></param>
        /// <param name="DepartmentID"></param>
        /// <returns></returns>
        public ReturnCode CheckDepIsStop(string UserID, string Account, string JobSeekerID, string DepartmentID)
        {
            // Code 100 means the department is usable. Any row found means the department has
            // Status 0 in System_Department, which gives -100.
            ReturnCode rc = new ReturnCode();
            rc.Code = 100;

            DataTable dt = new DataTable();

            // A department named by the caller is checked directly, and the person identifiers are
            // then ignored.
            if (DepartmentID != "")
            {
                string s = " AND A.DepartmentID='" + SqlEscape(DepartmentID) + "' AND A.Status=0";
                dt = new SystemDepartment().Query(s);
            }
            else
            {
                // Without a department, the person's stored department is checked instead.
                // Precedence is UserID, then Account, then JobSeekerID; with none of them dt stays
                // empty and the check passes.
                string sql = "";
                if (UserID != "")
                {
                    // The WHERE on B.Status means a row is returned only when the joined
                    // department exists and has Status 0.
                    sql = @"SELECT TOP 1 1 FROM dbo.System_Users A WITH(NOLOCK) 
 LEFT JOIN dbo.System_Department B WITH(NOLOCK) ON A.DepartmentID=B.DepartmentID 
 WHERE B.Status=0 AND A.UserID='" + SqlEscape(UserID) + @"'";
                    DataSource.Query(sql, null, dt);
                }
                else if (Account != "")
                {
                    sql = @"SELECT TOP 1 1 FROM dbo.System_Users A WITH(NOLOCK) 
 LEFT JOIN dbo.System_Department B WITH(NOLOCK) ON A.DepartmentID=B.DepartmentID 
 WHERE B.Status=0 AND A.Account='" + SqlEscape(Account) + @"'";
                    DataSource.Query(sql, null, dt);
                }
                else if (JobSeekerID != "")
                {
                    // Job seekers carry their own DepartmentID in WEB_JobSeeker. Here the ID is
                    // compared as quoted text.
                    sql = @"SELECT TOP 1 1 FROM dbo.WEB_JobSeeker A WITH(NOLOCK) 
 LEFT JOIN dbo.System_Department B WITH(NOLOCK) ON A.DepartmentID=B.DepartmentID 
 WHERE B.Status=0 AND A.ID='" + SqlEscape(JobSeekerID) + @"'";
                    DataSource.Query(sql, null, dt);
                }
            }

            if (dt.Rows.Count > 0)
            {
                rc.Code = -100;
                rc.Summary = "入职或复职部门已经停用，请重新选择！";
                return rc;
            }
            return rc;
        }

        /// <summary>
        /// 单主记录：验证该员工变动日期是否大于入职日期
        /// </summary>
        /// <param name="IDCard"></param>
        /// <param name="WorkDate"></param>
        /// <param name="TaskID">指定当前流程TaskID去除验证</param>
        /// <returns></returns>
        public string CheckUserDate(string IDCard, string WorkDate, int TaskID)
        {
            // Runs two tests in order. An entrant record with the same ID number, a later JoinDate
            // and ReportStatus 1 or 2 gives "-100". Otherwise a change record with a later
            // ForceDate gives "-200"; with neither, the result is "100".
            string sql = @"SELECT 1 FROM HR_Recruitting_Entrant A  WITH(NOLOCK)
                WHERE A.IDCard='" + SqlEscape(IDCard) + "' AND A.JoinDate > '" + SqlEscape(WorkDate) + @"' AND ReportStatus IN(1,2)";

            // TaskID 0 disables the exclusion. Any other value leaves the current task's own
            // entrant row out of the test.
            if (TaskID != 0)
            {
                sql += " AND A.TaskID <> '" + TaskID + "'";
            }

            DataTable dt = new DataTable();
            DataSource.Query(sql, null, dt);

            if (dt.Rows.Count > 0)
            {
                return "-100";   //该员工入职报到中存在已报到日期大于入职日期的记录
            }

            // The employee is matched through System_Users.PostTitle, the same column IsBlack
            // treats as the ID number. An empty IDCard matches only employees whose PostTitle is
            // empty.
            sql = @"SELECT 1 FROM dbo.HR_ChangeDetail_View A
                    LEFT JOIN dbo.System_Users B WITH(NOLOCK) ON A.UserId=B.UserID
                    WHERE B.PostTitle='" + SqlEscape(IDCard) + "' AND A.ForceDate>'" + SqlEscape(WorkDate) + @"'";
            DataTable dtUserChange = new DataTable();
            DataSource.Query(sql, null, dtUserChange);

            if (dtUserChange.Rows.Count > 0)
            {
                return "-200";   //该员工变动日期大于入职日期
            }
            return "100";
        }

        /// <summary>
        /// 单主记录：验证员工变动日期是否大于入职日期
        /// </summary>
        /// <param name="UserID"></param>
        /// <param name="Account"></param>
        /// <param name="WorkDate"></param>
        /// <returns></returns>
        public string CheckUserDate(string UserID, string Account, string WorkDate)
        {
            // Tests only change history, so the result is "-200" or "100". UserID takes precedence
            // over Account; with both empty no query runs and "100" is returned.
            DataTable dtUserChange = new DataTable();
            string sql = @"SELECT 1 FROM dbo.HR_ChangeDetail_View A ";
            if (UserID != "")
            {
                sql += @" WHERE A.UserID='" + SqlEscape(UserID) + "' AND A.ForceDate>'" + SqlEscape(WorkDate) + @"'";
                DataSource.Query(sql, null, dtUserChange);
            }
            else if (Account != "")
            {
                // The account path needs System_Users to map the Account to the UserId used in the
                // change view.
                sql += @" LEFT JOIN dbo.System_Users B WITH(NOLOCK) ON A.UserId=B.UserID WHERE B.Account='" + SqlEscape(Account) + "' AND A.ForceDate>'" + SqlEscape(WorkDate) + @"'";
                DataSource.Query(sql, null, dtUserChange);
            }

            if (dtUserChange.Rows.Count > 0)
            {
                return "-200";   //该员工变动日期大于入职日期
            }
            return "100";
        }

        /// <summary>
        /// 单主记录：验证是否存在有未结束的入职异动流程
        /// </summary>
        /// <param name="UserID"></param>
        /// <param name="Account"></param>
        /// <param name="TaskID"></param>
        /// <returns></returns>
        public ReturnCode IsExistsRunningBPM(string UserID, string Account, int TaskID)
        {
            ReturnCode rc = new ReturnCode();
            rc.Code = 100;

            // Finds open business records (Status 0) for codes 1001 to 1006. The task's owner
            // account is joined to System_Users to name who started the flow.
            string sql = @"SELECT C.SerialNum,C.OwnerAccount,U.UserName
                FROM dbo.WF_BusinessUserBPM A WITH(NOLOCK)
                LEFT JOIN dbo.System_Users B WITH(NOLOCK) ON A.UserID=B.UserID
                LEFT JOIN " + BPMDBSetting.DBName + @"..BPMInstTasks C WITH(NOLOCK) ON A.TaskID=C.TaskID
                LEFT JOIN dbo.System_Users U WITH(NOLOCK) ON C.OwnerAccount=U.Account
                WHERE A.BusinessCode IN('1001','1002','1003','1004','1005','1006') AND A.Status=0 ";

            // The current task is excluded unconditionally, even when TaskID is 0.
            string sWhere = @" AND A.TaskID<>'" + TaskID + "'";
            // UserID takes precedence. Otherwise the match is on Account through System_Users, and
            // an empty Account would match employees whose Account is empty; CheckJoin reaches
            // this only after CheckBlack has required an identifier.
            if (!string.IsNullOrEmpty(UserID))
            {
                sWhere += " AND A.UserID='" + SqlEscape(UserID) + "'";
            }
            else
            {
                sWhere += " AND B.Account='" + SqlEscape(Account) + "'";
            }
            sql += sWhere;

            DataTable dt = new DataTable();
            DataSource.Query(sql, null, dt);

            if (dt.Rows.Count > 0)
            {
                // Only the first open record is named in the message. Because of the LEFT JOINs,
                // SerialNum and UserName may be empty when the task row or the owner row is
                // missing.
                string mSerialNum = dt.Rows[0]["SerialNum"].ToString();
                string mUserName = dt.Rows[0]["UserName"].ToString();
                rc.Code = -100;
                rc.Summary = "该员工有正在走的人事流程，不能发起流程！流水号：" + mSerialNum + ",发起人：" + mUserName + "。";
                return rc;
            }

            return rc;
        }

        /// <summary>
        /// 单主记录：验证转正日期是否小于入职日期
        /// </summary>
        /// <param name="UserID"></param>
        /// <param name="Account"></param>
        /// <param name="WorkDate"></param>
        /// <param name="BeginWorkDate"></param>
        /// <returns></returns>
        public ReturnCode CheckBeginDate(string UserID, string Account, string WorkDate, string BeginWorkDate)
        {
            // A confirmation date from the form is compared directly; without one, the employee's
            // stored BeginWorkDate is used. Only a date strictly earlier than WorkDate fails, so
            // equal dates pass.
            ReturnCode rc = new ReturnCode();
            rc.Code = 100;

            if (BeginWorkDate != "")
            {
                // For example, a confirmation date ten days before the work date fails, while the
                // same day as the work date passes.
                if (PublicFuction.CNullToDate(BeginWorkDate) < PublicFuction.CNullToDate(WorkDate))
                {
                    rc.Code = -100;
                    rc.Summary = string.Format("员工转正日期{0}小于入职日期{1}，请重新选择！", BeginWorkDate, WorkDate);
                    return rc;
                }
            }
            else
            {
                DataTable dt = new DataTable();
                string sql = "";
                // Looks the employee up by UserID first, then by Account. A missing employee fails
                // here even though no confirmation date was supplied.
                if (!string.IsNullOrEmpty(UserID))
                {
                    sql = " AND (A.UserID='" + SqlEscape(UserID) + "')";
                    dt = new SystemUsers().Query(sql);
                    if (dt.Rows.Count == 0)
                    {
                        rc.Code = -100;
                        rc.Summary = string.Format("UserID[{0}]员工不存在，请重新选择！", UserID);
                        return rc;
                    }
                }
                else if (!string.IsNullOrEmpty(Account))
                {
                    sql = " AND (A.Account='" + SqlEscape(Account) + "')";
                    dt = new SystemUsers().Query(sql);
                    if (dt.Rows.Count == 0)
                    {
                        rc.Code = -100;
                        rc.Summary = string.Format("帐号[{0}]员工不存在，请重新选择！", Account);
                        return rc;
                    }
                }

                // With neither identifier dt is empty and the check passes. An empty stored
                // BeginWorkDate also passes.
                if (dt.Rows.Count > 0)
                {
                    BeginWorkDate = dt.Rows[0]["BeginWorkDate"].ToString();
                    if (BeginWorkDate != "" && PublicFuction.CNullToDate(BeginWorkDate) < PublicFuction.CNullToDate(WorkDate))
                    {
                        rc.Code = -100;
                        rc.Summary = string.Format("员工转正日期{0}小于入职日期{1}，请重新选择！", BeginWorkDate, WorkDate);
                        return rc;
                    }
                }
            }

            return rc;
        }

        /// <summary>
        /// 单主记录：信息验证黑名单(实体人事系统)
        /// </summary>
        /// <param name="UserID"></param>
        /// <param name="Account"></param>
        /// <returns></returns>
        public ReturnCode CheckBlack(string UserID, string Account)
        {
            ReturnCode rc = new ReturnCode();
            rc.Code = 100;

            string s = "";
            // At least one identifier is required before any lookup.
            if (UserID == "" && Account == "")
            {
                rc.Code = -100;
                rc.Summary = "员工不存在，请重新选择！";
                return rc;
            }

            // UserID wins over Account, and only the first matching employee row is checked.
            if (!string.IsNullOrEmpty(UserID))
            {
                DataTable dt = new DataTable();
                s = " AND (A.UserID='" + SqlEscape(UserID) + "')";
                dt = new SystemUsers().QuerySmartAdv(s);
                if (dt.Rows.Count == 0)
                {
                    rc.Code = -100;
                    rc.Summary = string.Format("UserID[{0}]员工不存在，请重新选择！", UserID);
                    return rc;
                }

                // The employee's posttitle column is what IsBlack compares as the ID number.
                rc = IsBlack(dt.Rows[0]["posttitle"].ToString(), dt.Rows[0]["UserName"].ToString());
                if (rc.Code < 0)
                {
                    return rc;
                }
            }
            else if (!string.IsNullOrEmpty(Account))
            {
                DataTable dt = new DataTable();
                s = " AND (A.Account='" + SqlEscape(Account) + "')";
                dt = new SystemUsers().QuerySmartAdv(s);
                if (dt.Rows.Count == 0)
                {
                    rc.Code = -100;
                    rc.Summary = string.Format("帐号[{0}]员工不存在，请重新选择！", Account);
                    return rc;
                }

                rc = IsBlack(dt.Rows[0]["posttitle"].ToString(), dt.Rows[0]["UserName"].ToString());
                if (rc.Code < 0)
                {
                    return rc;
                }
            }
            return rc;
        }

        /// <summary>
        /// 单主记录：信息验证黑名单(人才库)
        /// </summary>
        /// <param name="IDCard"></param>
        /// <param name="UserName"></param>
        /// <returns></returns>
        public ReturnCode IsBlack(string IDCard, string UserName)
        {
            ReturnCode rc = new ReturnCode();
            rc.Code = 100;

            // The whole check is skipped unless item 1 of parameter 10400550 is "1"; otherwise
            // Code 100 is returned.
            if (new SystemParamValue().getParamValue("10400550", "1") == "1")
            {
                DataTable dtWeb = new DataTable();
                // First test: an employee record whose PostTitle equals the ID number and whose
                // IsBlackList is "1". Only the first matching row is inspected.
                if (IDCard != "")
                {
                    string s = string.Format(@"SELECT A.IsBlackList FROM dbo.System_Users A WITH(NOLOCK) WHERE A.Posttitle = '{0}'", SqlEscape(IDCard));
                    DataSource.Query(s, null, dtWeb);
                    if (dtWeb.Rows.Count > 0)
                    {
                        if (dtWeb.Rows[0]["IsBlackList"].ToString() == "1")
                        {
                            rc.Code = -100;
                            rc.Summary = "已列入黑名单，不予录用！";
                            return rc;
                        }
                    }
                }

                // Matches the name only against blacklist entries without a PostTitle. The query
                // runs before the UserName check because && evaluates left to right, but an empty
                // name can never fail.
                if (IsExistBlackList(" and A.UserName='" + SqlEscape(UserName) + "' and A.PostTitle is null ") && UserName != "")
                {
                    rc.Code = -100;
                    rc.Summary = "已列入黑名单，不予录用！";
                    return rc;
                }

                // Matches the ID number against any blacklist entry. An empty IDCard cannot fail
                // even when the query returns rows.
                if (IsExistBlackList(" and A.PostTitle='" + SqlEscape(IDCard) + "' ") && IDCard != "")
                {
                    rc.Code = -100;
                    rc.Summary = "已列入黑名单，不予录用！";
                    return rc;
                }
            }
            return rc;
        }

        /// <summary>
        /// 是否存在黑名单
        /// </summary>
        /// <param name="condition">查询条件</param>
        /// <returns>true or false</returns>
        public bool IsExistBlackList(string condition)
        {
            // The condition is appended after where 1=1, so it must begin with and. Callers escape
            // its values with SqlEscape, and any matching row counts as listed.
            string sql = " select A.* from HR_BlackList A where 1=1 " + condition + " ";
            DataTable dt = new DataTable();

            DataSource.Query(sql, null, dt);

            if (dt.Rows.Count > 0)
            {
                return true;//已存在
            }
            else
            {
                return false;//不存在
            }
        }

        /// <summary>
        /// 单主记录：得到求职人员信息
        /// </summary>
        /// <param name="ID"></param>
        /// <returns></returns>
        public DataTable GetJobSeeker(Int64 ID)
        {
            // Uses a bound BigInt parameter rather than concatenated text. CheckJoin reads IdType,
            // IdCard and Name from the result, and an unknown ID yields an empty table.
            string sql = @"Select * From WEB_JobSeeker WITH(NOLOCK) Where ID=@ID ";

            ParameterList pl = new ParameterList();
            pl.addParameter("@ID", SqlDbType.BigInt, 0, ID);

            DataTable dt = new DataTable();
            DataSource.Query(sql, pl, dt);
            return dt;
        }

        /// <summary>
        /// 单主记录：验证是否存在录用审批
        /// </summary>
        /// <param name="userID">人员ID</param>
        /// <param name="TaskID">指定当前流程TaskID去除验证</param>
        /// <returns></returns>
        public bool CheckUserExists(Int64 userID, string UserStatus, int TaskID)
        {
            // Any one of three tests counts the person as already hired. The first is an open 1001
            // business record for this user on another task. The second is an entrant record with
            // ReportStatus 0, and the third, when UserStatus is not "1", is an employee record
            // with IsDifficulty 1 or 2.
            string sql = @"select TOP 1 1 from WF_BusinessUserBPM WITH(NOLOCK) where Status=0 and BusinessCode='1001' and BusinessID=" + userID;
            // TaskID 0 means no task is excluded.
            if (TaskID != 0)
            {
                sql += " AND TaskID <> '" + TaskID + "'";
            }
            DataTable dt = new DataTable();
            DataSource.Query(sql, null, dt);
            if (dt.Rows.Count > 0)
            {
                return true;//存在入职审批
            }

            // The entrant test uses the same TaskID exclusion as the business-record test.
            sql = @"select TOP 1 1 from HR_Recruitting_Entrant a WITH(NOLOCK) where a.ReportStatus=0 and a.UserID=" + userID;
            if (TaskID != 0)
            {
                sql += " AND TaskID <> '" + TaskID + "'";
            }
            DataTable dtUserInfo = new DataTable();
            DataSource.Query(sql, null, dtUserInfo);
            if (dtUserInfo.Rows.Count > 0)
            {
                return true;//存在入职登记未报到
            }

            // UserStatus "1" skips the employee-record test; any other value, including empty,
            // runs it.
            if (!UserStatus.Equals("1"))
            {
                sql = @"select TOP 1 1 from System_Users a WITH(NOLOCK) where a.IsDifficulty in(1,2) and a.UserID=" + userID;
                DataTable dtUserYPY = new DataTable();
                DataSource.Query(sql, null, dtUserYPY);
                if (dtUserYPY.Rows.Count > 0)
                {
                    return true;//存在在职员工
                }
            }

            return false;  //不存在录用审批
        }

        /// <summary>
        /// 单主记录：验证入职报到中是否存在日期大于入职日期的记录
        /// </summary>
        /// <param name="IDCard"></param>
        /// <param name="WorkDate"></param>
        /// <param name="TaskID">指定当前流程TaskID去除验证</param>
        /// <returns></returns>
        public string CheckJobSeekerDate(string IDCard, string WorkDate, int TaskID)
        {
            // This is the same entrant test as the first half of the three-argument CheckUserDate,
            // so the result is only "-100" or "100".
            string sql = @"SELECT 1 FROM HR_Recruitting_Entrant A WITH(NOLOCK)
                WHERE A.IDCard='" + SqlEscape(IDCard) + "' AND A.JoinDate > '" + SqlEscape(WorkDate) + @"' AND ReportStatus IN(1,2)";
            if (TaskID != 0)
            {
                sql += " AND A.TaskID <> '" + TaskID + "'";
            }

            DataTable dt = new DataTable();
            DataSource.Query(sql, null, dt);

            if (dt.Rows.Count > 0)
            {
                return "-100";   //该员工入职报到中存在已报到日期大于入职日期的记录
            }
            return "100";
        }

        /// <summary>
        /// 单主记录：验证是否存在录用审批
        /// </summary>
        /// <param name="jobSeekerID">人员ID</param>
        /// <param name="TaskID">指定当前流程TaskID去除验证</param>
        /// <returns></returns>
        public bool CheckJobSeekerExists(Int64 jobSeekerID, int TaskID)
        {
            // An open 1001 business record for this job seeker on another task counts as a
            // duplicate.
            string sql = @"select TOP 1 1 from WF_BusinessUserBPM WITH(NOLOCK) where Status=0 and BusinessCode='1001' and JobSeekerID=" + jobSeekerID;

            if (TaskID != 0)
            {
                sql += " and TaskID <> '" + TaskID + "'";
            }

            DataTable dt = new DataTable();
            DataSource.Query(sql, null, dt);
            if (dt.Rows.Count > 0)
            {
                return true;//存在入职审批
            }

            // This query has no TaskID filter. Any entrant row for the job seeker whose
            // ReportStatus is not 2 counts, whichever task created it.
            sql = @"select TOP 1 1 from HR_Recruitting_Entrant a WITH(NOLOCK) where a.ReportStatus<>2 and a.JobSeekerID=" + jobSeekerID;
            DataTable dtUserInfo = new DataTable();
            DataSource.Query(sql, null, dtUserInfo);
            if (dtUserInfo.Rows.Count > 0)
            {
                return true;//存在入职登记未报到
            }
            return false;  //不存在录用审批
        }

        /// <summary>
        /// 业务执行保存入职报道信息
        /// </summary>
        /// <param name="TaskID">流程实例ID</param>
        /// <param name="StepID">流程步骤ID</param>
        /// <param name="BusinessCode">流程编号</param>
        /// <param name="Status">业务执行状态(0,失败;1,成功)</param>
        public ReturnCode Business2BPM(string TaskID, string StepID, string BusinessCode, string Status)
        {
            // Logs the call under operation code 10400510 before running HR_BMP_Business2BPM. The
            // log's ReturnCode is overwritten, so only the procedure's result reaches the caller.
            string message = @"人事流程业务执行,TaskID：" + TaskID + ",StepID:" + StepID + ",BusinessCode:" + BusinessCode + ",Status:" + Status;
            SystemOperationLog Log = new SystemOperationLog();
            ReturnCode ret_code = Log.add(message, "10400510");//业务审批 10400510
            ParameterList pl = new ParameterList();
            // TaskID and StepID are sent only when they convert to a positive number.
            // BusinessCode, Status and SystemUsers.UserID are always sent.
            if (PublicFuction.CNullToInt(TaskID) > 0)
                pl.addParameter("@TaskID", SqlDbType.BigInt, 0, TaskID);
            if (PublicFuction.CNullToInt(StepID) > 0)
                pl.addParameter("@StepID", SqlDbType.BigInt, 0, StepID);
            pl.addParameter("@BusinessCode", SqlDbType.BigInt, 0, BusinessCode);
            pl.addParameter("@Status", SqlDbType.BigInt, 0, Status);
            pl.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            DataTable dt = new DataTable();
            ret_code = DataSource.RunProc("HR_BMP_Business2BPM", pl, dt);
            // Data2Code receives ret_code by reference and can set it from the procedure's result
            // table.
            PublicFunction.Data2Code(dt, ref ret_code);
            return ret_code;
        }

        /// <summary>
        /// 检测退回或审批
        /// </summary>
        /// <param name="ht"></param>
        /// <returns></returns>
        public ReturnCode GOBPM(Hashtable ht)
        {
            // An @UserID the caller already set is kept. Otherwise SystemUsers.UserID is added,
            // which also changes the caller's Hashtable.
            if (ht["@UserID"] == null)
                ht.Add("@UserID", SystemUsers.UserID);
            ParameterList pl = PublicFunction.Hashtable2Pl(ht);
            DataTable dt = new DataTable();

            ReturnCode rc = new ReturnCode();
            rc.Code = 100;
            try
            {
                // RunProc's ReturnCode is returned as is unless the first result cell overrides
                // it.
                rc = DataSource.RunProc("HR_BMP_Business2BPM", pl, dt);

                if (dt != null && dt.Rows.Count > 0)
                {
                    string rcString = dt.Rows[0][0].ToString();
                    // The first cell is read as code|summary, e.g. "-100|text" gives Code -100 and
                    // Summary "text". A cell without a pipe, or one that starts with it, leaves rc
                    // as RunProc returned it.
                    if (rcString.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(rcString.Split('|')[0]);
                        rc.Summary = rcString.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception becomes Code -999, with the message passed through
                // GetReplacedMessage, so callers get a negative code rather than an exception.
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
            }

            return rc;
        }

        /// <summary>
        /// SQL字符串值转义单引号
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string SqlEscape(string value)
        {
            // Doubling single quotes keeps the value inside a quoted SQL literal, so a'b becomes
            // a''b. Null becomes "", so a lookup for a null value compares against an empty
            // string.
            if (value == null)
                return "";
            return value.Replace("'", "''");
        }
        #endregion
    }
}
