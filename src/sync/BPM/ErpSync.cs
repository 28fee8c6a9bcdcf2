/*
 * Connects three workflow processes to business data: meeting-room requests, news releases and
 * material purchase settlements. Each class derives from CustomBPMHandler and overrides the hooks
 * the workflow engine calls around approval: the pre-approval check, step business, reject,
 * delete, abort and continue. Meeting reads its form row by TaskID and validates and creates the
 * meeting through V9DataInterface.Submit. It then writes the returned meeting id back to the form
 * table and later reports status changes for that id. NewsRelease copies the finished form into a
 * news record with display flags and browse permissions, and the settlement class links storehouse
 * bills to its task, unlinks them on reject, delete or abort, and can post budget totals to the
 * cost system on completion.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using COSystemLib.BPMWorkFlow;
using System.Xml;
using Obtelix.Interface;
using COSystemLib.Base;
using COSystemLib.Ado;
using COSystemLib;
using Newtonsoft.Json;

namespace PrideNex.Process.OA
{
    /// <summary>
    /// Every call keys off TaskID: GetByTaskID loads the single form row, and that row's MeetingId
    /// addresses the remote meeting record in each later service call.
    /// </summary>
    public class Meeting : CustomBPMHandler
    {
        public Meeting()
        {
            processName = "会议室使用申请单";
        }
        public Meeting(int taskid)
            : base(taskid)
        {
            processName = "会议室使用申请单";
        }
        /// <summary>
        /// Passes both task id and process name straight to the base; unlike the other two
        /// constructors it does not assign the fixed process name here.
        /// </summary>
        public Meeting(int taskid, string processName)
            : base(taskid, processName)
        {

        }
        /// <summary>
        /// 审批前执行
        /// </summary>
        /// <param name="isBatchApproved">是否批量审批</param>
        /// <param name="Method">流程方法</param>
        /// <param name="doc">流程参数</param>
        /// <returns></returns>
        public override bool BeforeStepApproved(bool isBatchApproved, string Method, XmlDocument doc)
        {
            // Builds the parameters for OA_MEETING_validateMeeting before a step is approved. With
            // an existing task, each of room, date, start and end comes from the submitted form
            // XML when its node exists and otherwise from the saved row, and the saved MeetingId
            // is sent as "id". Without a task, only the XML values present are sent and no "id" is
            // included. The XML room value is sent as a string, while the row fallback is
            // converted to an int.
            V9DataInterface sys = new V9DataInterface();
            System.Collections.Hashtable vhash = new System.Collections.Hashtable();
            
            if (TaskID > 0)
            {
                DataRow dr = null;
                DataTable dt = GetByTaskID();
                // Exactly one row is required; zero or several rows abort the approval by throwing
                // rather than by returning false.
                if (dt != null && dt.Rows.Count == 1)
                {
                    dr = dt.Rows[0];
                }
                else
                {
                    throw new NSBPMException("更新数据失败，找不到对应的流程信息。");
                }
                vhash.Add("id", PublicFuction.CNullToInt(dr["MeetingId"]));
                // The XML carries what the user just submitted, so it takes precedence over the
                // stored row, which may still hold earlier values.
                XmlNode node = doc.SelectSingleNode("XForm/FormData/BPM_会议申请填报表单/MeetingRoomId");
                if (node != null)
                {
                    vhash.Add("meetingRoomId", PublicFuction.CNullToStr(node.InnerText));
                }
                else
                {
                    vhash.Add("meetingRoomId", PublicFuction.CNullToInt(dr["MeetingRoomId"]));
                }
                node = doc.SelectSingleNode("XForm/FormData/BPM_会议申请填报表单/MeetingTime");
                if (node != null)
                {
                    vhash.Add("meetingTimeStr", PublicFuction.CNullToStr(node.InnerText));
                }
                else
                {
                    vhash.Add("meetingTimeStr", PublicFuction.CNullToStr(dr["MeetingTime"]));
                }
                node = doc.SelectSingleNode("XForm/FormData/BPM_会议申请填报表单/StartTime");
                if (node != null)
                {
                    vhash.Add("startTimeStr", PublicFuction.CNullToStr(node.InnerText));
                }
                else
                {
                    vhash.Add("startTimeStr", PublicFuction.CNullToStr(dr["StartTime"]));
                }
                node = doc.SelectSingleNode("XForm/FormData/BPM_会议申请填报表单/EndTime");
                if (node != null)
                {
                    vhash.Add("endTimeStr", PublicFuction.CNullToStr(node.InnerText));
                }
                else
                {
                    vhash.Add("endTimeStr", PublicFuction.CNullToStr(dr["EndTime"]));
                }
                
            }
            else
            {
                XmlNode node = doc.SelectSingleNode("XForm/FormData/BPM_会议申请填报表单/MeetingRoomId");
                if (node != null)
                {
                    vhash.Add("meetingRoomId", PublicFuction.CNullToStr(node.InnerText));
                }
                node = doc.SelectSingleNode("XForm/FormData/BPM_会议申请填报表单/MeetingTime");
                if (node != null)
                {
                    vhash.Add("meetingTimeStr", PublicFuction.CNullToStr(node.InnerText));
                }
                node = doc.SelectSingleNode("XForm/FormData/BPM_会议申请填报表单/StartTime");
                if (node != null)
                {
                    vhash.Add("startTimeStr", PublicFuction.CNullToStr(node.InnerText));
                }
                node = doc.SelectSingleNode("XForm/FormData/BPM_会议申请填报表单/EndTime");
                if (node != null)
                {
                    vhash.Add("endTimeStr", PublicFuction.CNullToStr(node.InnerText));
                }
            }
            string json = sys.Submit("OA_MEETING_validateMeeting", vhash);
            
            // The reply is expected to be a JSON array holding one ResultEntity. An item with
            // result false throws, with the service message appended; a null reply or an array of
            // any other length returns false instead. The engine therefore sees the two failure
            // kinds differently.
            List<ResultEntity> result = JsonConvert.DeserializeObject<List<ResultEntity>>(json);
            if (result!=null && result.Count==1)
            {
                if (!result[0].result)
                {
                    throw new NSBPMException("创建会议信息失败，" + result[0].message);
                }
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 审批进行中的事件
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
            // Only "post" and "process" are handled, compared case-insensitively through ToLower;
            // any other method returns an empty string. A non-empty return carries error text, and
            // an empty one means there is nothing to report.
            if (!"post".Equals(Method.ToLower()) && !"process".Equals(Method.ToLower()))
            {
                return "";
            }
            else
            {
                // A missing or duplicated form row is returned here as a message instead of being
                // thrown as in BeforeStepApproved.
                DataTable dt = GetByTaskID();
                DataRow dr = null;
                if (dt != null && dt.Rows.Count == 1)
                {
                    dr = dt.Rows[0];
                }
                else
                {
                    return "更新数据失败，找不到对应的流程信息。";
                }
                //发起流程
                if ("post".Equals(Method.ToLower()))
                {
                    // When the process is started, the meeting is created from the saved row. The
                    // first returned id is written to MeetingId so that updateMeeting and the
                    // status calls can address it later. If that write returns a negative Code,
                    // its Summary is returned.
                    V9DataInterface sys = new V9DataInterface();
                    System.Collections.Hashtable vhash = GetParams(dr);
                    string json = sys.Submit("OA_MEETING_addMeeting", vhash);
                    // An empty reply and an empty or null array give different messages; only a
                    // non-empty array leads to UpdateMeetingID.
                    if (!string.IsNullOrEmpty(json))
                    {
                        List<MeetingEntity> result = JsonConvert.DeserializeObject<List<MeetingEntity>>(json);
                        if (result != null && result.Count > 0)
                        {
                            ReturnCode rCode = UpdateMeetingID(result[0].id);
                            if (rCode.Code < 0)
                            {
                                return rCode.Summary;
                            }
                        }
                        else
                        {
                            return "创建会议信息失败;";
                        }
                    }
                    else
                    {
                        return "创建会议出错;";
                    }
                }
                else
                {
                    // StepFlag in the form chooses the step action. A value of 1 resends the row's
                    // current values with the stored MeetingId to updateMeeting, and 2 sets flow
                    // status 2. A missing node or any other value does nothing and returns an
                    // empty string.
                    XmlNode node = doc.SelectSingleNode("XForm/FormData/BPM_会议申请填报表单/StepFlag");
                    //同意
                    if (node != null && PublicFuction.CNullToInt64(node.InnerText) == 1)
                    {
                        V9DataInterface sys = new V9DataInterface();
                        System.Collections.Hashtable vhash = GetParams(dr);
                        // GetParams never adds "id", so this Hashtable.Add does not hit the
                        // duplicate-key exception Add throws.
                        vhash.Add("id", PublicFuction.CNullToInt(dr["MeetingId"]));
                        // The reply is not read, so the result of the update does not change what
                        // this method returns.
                        string json = sys.Submit("OA_MEETING_updateMeeting", vhash);
                    }
                    //驳回
                    if (node != null && PublicFuction.CNullToInt64(node.InnerText) == 2)
                    {
                        return UpdateMeetingFlowStatus(2);
                    }
                }
                return "";
            }
        }
        /// <summary>
        /// 流程拒绝后执行
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string Reject(bool fromBPM)
        {
            // Each hook passes a fixed status code to UpdateMeetingFlowStatus: Reject 3,
            // TaskDelete 5, Abort 4 and Continue 1, while the step rejection in DoCustomBusiness
            // passes 2.
            return UpdateMeetingFlowStatus(3);
        }
        /// <summary>
        /// 流程撤销后执行
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string TaskDelete(bool fromBPM)
        {
            return UpdateMeetingFlowStatus(5);
        }
        public override string Abort(bool fromBPM)
        {
            return UpdateMeetingFlowStatus(4);
        }
        /// <summary>
        /// 流程继续执行后执行
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string Continue(bool fromBPM)
        {
            return UpdateMeetingFlowStatus(1);
        }
        /// <summary>
        /// Sends the stored MeetingId, the current user and the given status to
        /// OA_MEETING_updateMeetingFlowStatus. It returns error text only when the form row is not
        /// found exactly once. The service reply is not examined, so every other path returns an
        /// empty string.
        /// </summary>
        private string UpdateMeetingFlowStatus(int flowStatus)
        {
            DataTable dt = GetByTaskID();
            DataRow dr = null;
            if (dt != null && dt.Rows.Count == 1)
            {
                dr = dt.Rows[0];
            }
            else
            {
                return "更新数据失败，找不到对应的流程信息。";
            }
            V9DataInterface sys = new V9DataInterface();
            System.Collections.Hashtable vhash = new System.Collections.Hashtable();
            vhash.Add("id", PublicFuction.CNullToInt(dr["MeetingId"]));
            vhash.Add("userId", SystemUsers.UserID);
            vhash.Add("flowStatus", flowStatus);
            string json = sys.Submit("OA_MEETING_updateMeetingFlowStatus", vhash);
            return "";
        }
        /// <summary>
        /// Stores the remote meeting id on the form row of this TaskID; the caller treats a
        /// negative Code in the returned ReturnCode as failure.
        /// </summary>
        private ReturnCode UpdateMeetingID(long id)
        {
            string sql = "update BPM_会议申请填报表单 set MeetingId="+id+" where TaskID=" + TaskID;
            return DataSource.Execute(sql, null);
        }
        /// <summary>
        /// Maps the saved form row to the parameter names shared by addMeeting and updateMeeting.
        /// ChargeUserID and RecordUserID come from the user joins in GetByTaskID rather than from
        /// form columns. totalPerson adds the two headcount columns, so 8 and 3 give 11.
        /// </summary>
        private System.Collections.Hashtable GetParams(DataRow dr)
        {
            System.Collections.Hashtable vhash = new System.Collections.Hashtable();
            vhash.Add("meetingRoomId", PublicFuction.CNullToInt(dr["MeetingRoomId"]));
            vhash.Add("topic", PublicFuction.CNullToStr(dr["Topic"]));
            vhash.Add("meetingTimeStr", PublicFuction.CNullToStr(dr["MeetingTime"]));
            vhash.Add("startTimeStr", PublicFuction.CNullToStr(dr["StartTime"]));
            vhash.Add("endTimeStr", PublicFuction.CNullToStr(dr["EndTime"]));
            vhash.Add("contactPhone", PublicFuction.CNullToStr(dr["ContactPhone"]));
            vhash.Add("content", PublicFuction.CNullToStr(dr["Content"]));
            vhash.Add("meetingResources", PublicFuction.CNullToStr(dr["MeetingResources"]));
            vhash.Add("chargeUserId", PublicFuction.CNullToStr(dr["ChargeUserID"]));
            vhash.Add("recordUserId", PublicFuction.CNullToStr(dr["RecordUserID"]));
            string participants = "";
            // Participants holds comma-separated accounts, which are turned into a comma-separated
            // list of UserIDs through a user query.
            string participantAccounts = PublicFuction.CNullToStr(dr["Participants"]);
            string accounts = "";
            if (participantAccounts != "")
            {
                string[] accountList = participantAccounts.Split(',');
                for (int i = 0; i < accountList.Length; i++)
                {
                    // Blank entries from doubled or trailing commas are skipped, and single quotes
                    // are doubled so that each account stays one SQL string literal. For example,
                    // "zhang,,li" becomes "'zhang','li',".
                    if (accountList[i] != "")
                        accounts += "'" + accountList[i].Replace("'", "''") + "',";
                }
                if (accounts != "")
                {
                    // Appending one more literal closes the trailing comma so the IN list parses,
                    // giving "'zhang','li','-1'".
                    accounts += "'-1'";
                    DataTable table = new SystemUsers().Query(" and a.Account in(" + accounts + ")");
                    for (int i = 0; i < table.Rows.Count; i++)
                    {
                        // Joins the UserIDs found, with no trailing comma. Accounts that match no
                        // user drop out, and the order follows the query result, not the form.
                        if (i == table.Rows.Count - 1)
                            participants += table.Rows[i]["UserID"];
                        else
                            participants += table.Rows[i]["UserID"] + ",";
                    }
                }
            }
            vhash.Add("participants", participants);
            vhash.Add("participantsNames", PublicFuction.CNullToStr(dr["ParticipantsNames"]));
            vhash.Add("otherParticipants", PublicFuction.CNullToStr(dr["OtherParticipants"]));
            vhash.Add("needRemind", PublicFuction.CNullToStr(dr["NeedRemind"]));
            vhash.Add("remindTime", PublicFuction.CNullToStr(dr["RemindTime"]));
            vhash.Add("taskId", PublicFuction.CNullToStr(dr["TaskID"]));
            vhash.Add("totalPerson", PublicFuction.CNullToInt(dr["内部人数"])+ PublicFuction.CNullToInt(dr["外部人数"]));
            vhash.Add("userId", SystemUsers.UserID);
            return vhash;
        }
        /// <summary>
        /// Loads the form row for this TaskID together with the UserIDs of its charge and record
        /// accounts. The left joins keep the form row even when an account matches no user, and
        /// those two columns are then null. Callers require exactly one row.
        /// </summary>
        private DataTable GetByTaskID()
        {
            string sql = "select a.*,b.UserID as ChargeUserID,c.UserID as RecordUserID" +
                " from BPM_会议申请填报表单 a left join System_Users b on a.ChargeUserAccount = b.Account " +
                "left join System_Users c on a.RecordUserAccount = c.Account"
                +" where TaskID=" + TaskID;
            DataTable table = new DataTable();
            DataSource.Query(sql, null, table);
            return table;
        }
        /// <summary>
        /// Reads TrainingStudentID from another form table for this TaskID into a T-SQL variable,
        /// then marks that student's memo task Approved. When no row matches, the variable stays
        /// null and the update touches no row.
        /// </summary>
        private ReturnCode UpdateForFinish()
        {
            string strSql = @"
            declare @TrainingStudentID bigint
            select @TrainingStudentID = TrainingStudentID from BPM_见习经理实岗见习备案流程表 where TaskID=@TaskID
                update HR_Training_Student set  MemoProcessTaskState='Approved' where ID=@TrainingStudentID
            ";
            ParameterList pl = new ParameterList();
            pl.addParameter("@TaskID", System.Data.SqlDbType.Int, 0, TaskID);
            return DataSource.Execute(strSql, pl);
        }
        /// <summary>
        /// Sets MemoProcessTaskID to this TaskID and the state to Running for the given student id,
        /// with all three values passed as typed parameters.
        /// </summary>
        private ReturnCode UpdateTaskInfo(long grantConfirmDetailID)
        {
            string strSql = @"update HR_Training_Student set MemoProcessTaskID = @TaskID , MemoProcessTaskState=@TaskStatus where ID=@TrainingStudentID ";
            ParameterList pl = new ParameterList();
            pl.addParameter("@TaskID", System.Data.SqlDbType.Int, 0, TaskID);
            pl.addParameter("@TaskStatus", System.Data.SqlDbType.VarChar, 20, "Running");
            pl.addParameter("@TrainingStudentID", System.Data.SqlDbType.BigInt, 0, grantConfirmDetailID);
            return DataSource.Execute(strSql, pl);
        }
    }

    /// <summary>
    /// Copies the approved form into a news record through DoRelease once the task finishes; the
    /// pre-approval hook lets every step through.
    /// </summary>
    public class NewsRelease : CustomBPMHandler
    {
        public NewsRelease()
        {
            processName = "新闻发布审批流程-城市公司";
        }
        public NewsRelease(int taskid)
            : base(taskid)
        {
            processName = "新闻发布审批流程-城市公司";
        }

        public NewsRelease(int taskid, string processName)
            : base(taskid, processName)
        {
            processName = "新闻发布审批流程-城市公司";
        }
        /// <summary>
        /// 审批进行中的事件
        /// </summary>
        /// <param name="TaskID"></param>
        /// <param name="StepID"></param>
        /// <param name="Method"></param>
        /// <param name="IsFinished"></param>
        /// <param name="doc"></param>
        /// <param name="isSaved"></param>
        /// <returns></returns>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, System.Xml.XmlDocument doc, string isSaved)
        {
            // Release runs only when the engine reports the task finished. A false result and any
            // exception, including the NSBPMException thrown inside the try, are rethrown as a new
            // NSBPMException that carries only the message.
            if (IsFinished == "1")
            {
                try
                {
                    string strResult = "";
                    bool bolResult = DoRelease(out strResult);
                    if (!bolResult)
                        throw new NSBPMException(strResult);
                }
                catch (Exception ex)
                {
                    throw new NSBPMException(ex.Message);
                }
            }
            return "";
        }

        /// <summary>
        /// 审批前执行
        /// </summary>
        /// <param name="isBatchApproved">是否批量审批</param>
        /// <param name="Method">流程方法</param>
        /// <param name="doc">流程参数</param>
        /// <returns></returns>
        public override bool BeforeStepApproved(bool isBatchApproved, string Method, XmlDocument doc)
        {
           
            return true;
        }
        /// <summary>
        /// Reads the form row, builds the news parameters and browse permissions, and adds the news
        /// through Resource().Add. On success it returns true with msg "操作成功". Any exception is
        /// logged, its message is copied to msg, and false is returned. The start, the completion
        /// and any error are each written to the operation log.
        /// </summary>
        public bool DoRelease(out string msg)
        {
            AddLog("新闻发布业务流程开始");
            string strSql = string.Empty;
            string CnfLinkDB = string.Empty;
            // The system parameter supplies the database name placed before the form table, so the
            // form is read from that configured database.
            CnfLinkDB = new SystemParamValue().getParamValue("100801", "2");
            msg = ("操作成功");

            strSql = " SELECT TOP 1 " +
                     @"[TaskID]
                      ,[Title]
                      ,[Department]
                      ,[DepartmentFullName]
                      ,[DraftPerson]
                      ,[DraftAccount]
                      ,[DraftUserID]
                      ,[CreateDate]
                      ,[发布标题]
                      ,[发布位置]
                      ,[滚动天数]
                      ,[属性设置]
                      ,[置顶天数]
                      ,[显示天数]
                      ,[发布栏目]
                      ,[是否禁止评论]
                      ,[发布日期]
                      ,[生效日期]
                      ,[有效天数]
                      ,[添加附件]
                      ,[电脑端显示图片]
                      ,[浏览权限]
                      ,[浏览人]
                      ,[新闻内容]
                      ,[BrowseU_Account]
                      ,[BrowseD_Dep]
                      ,[BrowseD_DepFullName]" +
                     " FROM " + CnfLinkDB + ".[dbo].[BPM_ELRALOR_新闻发布流程城市公司] where TaskID=" + TaskID;
            try
            {
                DataSet ds = new DataSet();
                ReturnCode rc = new ReturnCode();
                // A negative Code raises an exception, which the catch below turns into a false
                // result with Summary as msg.
                rc = DataSource.Query(strSql, ds);
                if (rc.Code < 0)
                    throw new Exception(rc.Summary);

                // When no row matches the TaskID, indexing Rows[0] throws, and the method returns
                // false with that exception's message.
                DataRow dr = ds.Tables[0].Rows[0];
                System.Collections.Hashtable htParams = new System.Collections.Hashtable();//添加新闻
                htParams.Add("TypeID", 1);
                htParams.Add("KindID", PublicFuction.CNullToStr(dr["发布栏目"]));
                // Double quotes in the title are replaced with a typographic apostrophe, the text
                // passes through CStrToSqlStr, and then every CR and LF is removed so the title
                // stays on one line.
                string strRpTitle = System.Text.RegularExpressions.Regex.Replace(PublicFuction.CStrToSqlStr(PublicFuction.CNullToStr(dr["发布标题"]).Replace("\"", "’")), @"[\n\r]", "");
                htParams.Add("Title", strRpTitle);
                htParams.Add("Content", PublicFuction.CNullToStr(dr["新闻内容"]));
                htParams.Add("CreateBy", new SystemUsers().GetUserIdsByAccount(PublicFuction.CNullToStr(dr["DraftAccount"])));
                htParams.Add("CreateDate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                htParams.Add("PublicDate", PublicFuction.CNullToStr(dr["发布日期"]));
                htParams.Add("StartDate", PublicFuction.CNullToStr(dr["生效日期"]));
                htParams.Add("LimitDay", PublicFuction.CNullToInt(dr["有效天数"]));
                htParams.Add("FromBy", PublicFuction.CNullToStr(dr["Department"]));
                htParams.Add("Hits", 0);
                htParams.Add("FileId", PublicFuction.CNullToInt64(dr["添加附件"]));
                htParams.Add("ImgFileID", PublicFuction.CNullToInt64(dr["电脑端显示图片"]));
                // The position and attribute fields are read as digit strings, and each flag is
                // "1" when its digit appears anywhere in the text. For 发布位置 "1,4", IsScroll is
                // "1", IsBar is "1" and IsPush is 1, while IsHomePic and IsHomeText are "0". In
                // 属性设置, digit 1 sets TopPoint, 2 sets IsBoldRed and 3 sets IsNew.
                htParams.Add("IsScroll", PublicFuction.CNullToStr(dr["发布位置"]).IndexOf('1') > -1 ? "1" : "0");
                htParams.Add("IsNew", PublicFuction.CNullToStr(dr["属性设置"]).IndexOf('3') > -1 ? "1" : "0");
                htParams.Add("IsBoldRed", PublicFuction.CNullToStr(dr["属性设置"]).IndexOf('2') > -1 ? "1" : "0");
                htParams.Add("NewLastDays", PublicFuction.CNullToInt(dr["显示天数"]));
                htParams.Add("TopPoint", PublicFuction.CNullToStr(dr["属性设置"]).IndexOf('1') > -1 ? "1" : "0");
                htParams.Add("IsHomePic", PublicFuction.CNullToStr(dr["发布位置"]).IndexOf('3') > -1 ? "1" : "0");
                htParams.Add("IsBar", PublicFuction.CNullToStr(dr["发布位置"]).IndexOf('4') > -1 ? "1" : "0");
                htParams.Add("IsHomeText", PublicFuction.CNullToStr(dr["发布位置"]).IndexOf('2') > -1 ? "1" : "0");
                // IsComment takes the 是否禁止评论 value as an int, unchanged.
                htParams.Add("IsComment", PublicFuction.CNullToInt(dr["是否禁止评论"]));
                htParams.Add("ScrollDays", PublicFuction.CNullToInt(dr["滚动天数"]));
                htParams.Add("State", "2");
                if (PublicFuction.CNullToStr(dr["发布位置"]).IndexOf('4') > -1)
                {
                    htParams.Add("IsPush", 1);
                }
                else
                {
                    htParams.Add("IsPush", 0);
                }
                // TopDays is added only when digit 1 is present in 属性设置; otherwise the key is
                // absent from the parameters.
                if (PublicFuction.CNullToStr(dr["属性设置"]).IndexOf('1') > -1)
                {
                    htParams.Add("TopDays", PublicFuction.CNullToInt(dr["置顶天数"]));
                }
                // PowerType is the raw browse-permission value. PowerUser is 0 for "0", the user
                // ids of BrowseU_Account for "1" and the department full names for "2". Any other
                // value adds no PowerUser key.
                System.Collections.Hashtable htPower = new System.Collections.Hashtable();//添加新闻权限
                htPower.Add("PowerType", PublicFuction.CNullToStr(dr["浏览权限"]));
                switch (PublicFuction.CNullToStr(dr["浏览权限"]))
                {
                    case "0":
                        htPower.Add("PowerUser", 0);
                        break;
                    case "1":
                        htPower.Add("PowerUser", new SystemUsers().GetUserIdsByAccount(PublicFuction.CNullToStr(dr["BrowseU_Account"])));
                        break;
                    case "2":
                        htPower.Add("PowerUser", PublicFuction.CNullToStr(dr["BrowseD_DepFullName"]));
                        break;
                }
                long newID = 0;
                new HumanResourceLib.Recruitting.Resource().Add(htParams, htPower, ref newID);
                AddLog("新闻发布完成");
            }
            catch (Exception ex)
            {
                AddLog("新闻发布错误信息:" + ex.Message);
                msg = ex.Message;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes msg to System_OperationLog with the current user, server time, an empty IP and
        /// TypeID 0, using a summary parameter sized at 500. The ReturnCode of Execute is not
        /// checked.
        /// </summary>
        private static void AddLog(string msg)
        {
            string strSql = @"INSERT INTO dbo.System_OperationLog(UserID,Summary,OperatorDate,IP,TypeID )
                            VALUES (@UserID,@Summary,GETDATE(),'',0)";
            ParameterList pl = new ParameterList();
            pl.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, SystemUsers.UserID);
            pl.addParameter("@Summary", System.Data.SqlDbType.VarChar, 500, msg);
            DataSource.Execute(strSql, pl);
        }
    }
    /// <summary>
    /// Links storehouse bills to the settlement task when the form is saved, clears that link when
    /// the task is rejected, deleted or aborted, and on completion can post the budget breakdown to
    /// the cost system.
    /// </summary>
    public class StoreHouseBuyBillSettlementProcess : CustomBPMHandler
    {
        public StoreHouseBuyBillSettlementProcess()
        {
            processName = "物料采购结算审批流程";
        }
        public StoreHouseBuyBillSettlementProcess(int taskid)
            : base(taskid)
        {
            processName = "物料采购结算审批流程";
        }

        public StoreHouseBuyBillSettlementProcess(int taskid, string processName)
            : base(taskid, processName)
        {
            processName = "物料采购结算审批流程";
        }
        /// <summary>
        /// 审批进行中的事件
        /// </summary>
        /// <param name="TaskID"></param>
        /// <param name="StepID"></param>
        /// <param name="Method"></param>
        /// <param name="IsFinished"></param>
        /// <param name="doc"></param>
        /// <param name="isSaved"></param>
        /// <returns></returns>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, System.Xml.XmlDocument doc, string isSaved)
        {
            //新增及修改时埋此方法
            if (StepID == "" && TaskID != "-1")
            {
                // Any failure here, whether a false result or an exception, is rethrown to the
                // engine as NSBPMException carrying only the message.
                try
                {
                    string strResult = "";
                    bool bolResult = SetStoreHouseBillSettlementStatus(doc,TaskID, out strResult);
                    if (!bolResult)
                        throw new NSBPMException(strResult);
                }
                catch (Exception ex)
                {
                    throw new NSBPMException(ex.Message);
                }
            }
            else if (IsFinished == "1" && TaskID != "-1")//推送到成本系统
            {
                // The push runs only when this system parameter equals "1"; otherwise completion
                // returns an empty string.
                if (new SystemParamValue().getParamValue("30502020", "5") == "1")
                {
                    // An empty result ends quietly. getProcessData yields rows only for lines
                    // whose originating purchase task is Approved.
                    DataTable dt = getProcessData(TaskID.ToString());
                    if (dt == null || dt.Rows.Count == 0)
                    {
                        return "";
                    }
                    // Builds the Detail JSON array by hand: one object per grouped row, every
                    // value written as a string, and commas between objects but none after the
                    // last, so two rows give [{...},{...}]. Values are inserted exactly as read.
                    string strDetail = "[";
                    string strApplyTaskIDs = "";
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        strDetail += "{";
                        strDetail += "\"PlanID\":\"" + PublicFuction.CNullToStr(dt.Rows[i]["BudgetPlanID"]) + "\",";
                        strDetail += "\"PlanTitle\":\"" + PublicFuction.CNullToStr(dt.Rows[i]["BudgetPlanName"]) + "\",";
                        strDetail += "\"ItemCode\":\"" + PublicFuction.CNullToStr(dt.Rows[i]["BudgetItemCode"]) + "\",";
                        strDetail += "\"ItemName\":\"" + PublicFuction.CNullToStr(dt.Rows[i]["BudgetItemName"]) + "\",";
                        strDetail += "\"Money\":\"" + PublicFuction.CNullToStr(dt.Rows[i]["Money"]) + "\"";
                        strDetail += " }";
                        if (i != dt.Rows.Count-1)
                        {
                            strDetail += ",";
                        }
                        // Each row's apply TaskID is collected with a trailing comma, and the last
                        // comma is trimmed below. Because at least one row exists, the Substring
                        // length never goes negative. For example, 101 and 102 give "101,102", and
                        // repeated ids stay repeated.
                        strApplyTaskIDs += PublicFuction.CNullToStr(dt.Rows[i]["ApplyTaskID"]) + ",";
                    }
                    strDetail += "]";
                    System.Collections.Hashtable vhash = new System.Collections.Hashtable();
                    vhash.Add("BPMName", PublicFuction.CNullToStr(dt.Rows[0]["ProcessName"]));
                    vhash.Add("SetTaskID", "");
                    vhash.Add("ApplyTaskID", strApplyTaskIDs.Substring(0, strApplyTaskIDs.Length - 1));
                    vhash.Add("DraftAccount", PublicFuction.CNullToStr(dt.Rows[0]["DraftAccount"]));
                    // The person, the department name and Detail are URL-encoded before the
                    // request, while the other values are sent as read and SetTaskID is sent
                    // empty.
                    vhash.Add("DraftPersion", System.Web.HttpUtility.UrlEncode(PublicFuction.CNullToStr(dt.Rows[0]["DraftPerson"])));
                    vhash.Add("DraftDepID", PublicFuction.CNullToStr(dt.Rows[0]["DraftDepID"]));
                    vhash.Add("DraftDepName", System.Web.HttpUtility.UrlEncode(PublicFuction.CNullToStr(dt.Rows[0]["DraftDepName"])));
                    vhash.Add("Detail",System.Web.HttpUtility.UrlEncode(strDetail));
                    string json = new AgileCostControl().sendRequest("Fin_ForeignBudget_PostBPM", vhash);
                    // A non-empty reply is returned as the step's result text; an empty reply
                    // gives an empty string.
                    if (!string.IsNullOrEmpty(json))
                    {
                        return json;
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// 流程撤销后执行
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string TaskDelete(bool fromBPM)
        {
            // Clears SettlementTaskID on every bill that carries this TaskID, so no bill keeps
            // referencing the task. Code 100 is the only value treated as success, and anything
            // else throws.
            string sql = string.Format(@"UPDATE SH_StoreHouseBill SET SettlementTaskID='' WHERE SettlementTaskID={0}", TaskID);
            ReturnCode rCode = DataSource.Execute(sql, null);
            if (rCode.Code == 100)
            {
                return "";
            }
            else
            {
                throw new NSBPMException("采购结算流程删除后更新入库单SettlementTaskID出错！");
            }
        }

        /// <summary>
        /// 流程拒绝后执行
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string Reject(bool fromBPM)
        {
            // Performs the same unlink as TaskDelete, with the same success check on Code 100 but
            // its own error message.
            string sql = string.Format(@"UPDATE SH_StoreHouseBill SET SettlementTaskID='' WHERE SettlementTaskID={0}", TaskID);
            ReturnCode rCode = DataSource.Execute(sql, null);
            if (rCode.Code == 100)
            {
                return "";
            }
            else
            {
                throw new NSBPMException("采购结算流程拒绝后更新入库单SettlementTaskID出错！");
            }
        }

        /// <summary>
        /// 流程撤回后执行
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string Abort(bool fromBPM)
        {
            // Performs the same unlink as TaskDelete and Reject, again with Code 100 as the only
            // success and its own error message.
            string sql = string.Format(@"UPDATE SH_StoreHouseBill SET SettlementTaskID='' WHERE SettlementTaskID={0}", TaskID);
            ReturnCode rCode = DataSource.Execute(sql, null);
            if (rCode.Code == 100)
            {
                return "";
            }
            else
            {
                throw new NSBPMException("采购结算流程撤销后更新入库单SettlementTaskID出错！");
            }
        }


        /// <summary>
        /// Reads the comma-separated bill ids from the form, keeps only the numeric ones, and sets
        /// SettlementTaskID on those bills. It returns false with a message when the node is
        /// missing, when no numeric id remains, or when Execute returns any Code other than 100.
        /// </summary>
        private bool SetStoreHouseBillSettlementStatus(XmlDocument doc,string TaskID, out string msg)
        {
            XmlNode node = doc.SelectSingleNode("XForm/FormData/BPM_标准_物料申购审核/StoreHouseBillIDs");
            if (node != null)
            {
                string InStoreHouseBillIDs = GetNumericIDs(node.InnerText);
                if (!string.IsNullOrEmpty(InStoreHouseBillIDs))
                {
                    string sql = string.Format(@"UPDATE SH_StoreHouseBill SET SettlementTaskID={0} WHERE ID IN ({1})",
                             PublicFuction.CNullToInt64(TaskID), InStoreHouseBillIDs);
                    ReturnCode rCode = DataSource.Execute(sql, null);
                    if (rCode.Code == 100)
                    {
                        msg = "";
                        return true;
                    }
                    else
                    {
                        msg = rCode.Summary;
                        return false;
                    }
                }
                else
                {
                    msg = "入库单ID为空！";
                    return false;
                }
            }
            else
            {
                msg = "流程xml数据为空！";
                return false;
            }
        }

        /// <summary>
        /// Trims each part and keeps only those that parse as long, rewriting them in plain form.
        /// For example, "12, 7,abc,,9" gives "12,7,9", while "abc" or an empty or null input gives
        /// "", which the caller reports as missing ids. Only these parsed numbers reach the IN
        /// list.
        /// </summary>
        private static string GetNumericIDs(string ids)
        {
            if (string.IsNullOrEmpty(ids))
                return "";
            List<string> billIDs = new List<string>();
            foreach (string part in ids.Split(','))
            {
                long billID;
                if (long.TryParse(part.Trim(), out billID))
                    billIDs.Add(billID.ToString());
            }
            return string.Join(",", billIDs.ToArray());
        }


       /// <summary>
       /// Returns one row per purchase-application bill reachable from this settlement form: form,
       /// then bills, then buy details, then purchase detail, then application bill, then the
       /// application's own form and task. Money is the sum of Balance over the buy details of that
       /// purchase detail, grouped by the application bill.
       /// </summary>
       private DataTable getProcessData(string taskID)
        {
            SystemParamValue sp = new SystemParamValue();
   
            // Bills are matched by wrapping the stored id list in commas with spaces removed, so
            // "3, 15" becomes ",3,15," and matches '%,15,%' for id 15 but not for id 5. SUBSTRING
            // from 0 with length CHARINDEX keeps the text before the first dash, so "X-Y" gives
            // "X", and text without a dash gives "". The WHERE on j.State drops rows whose
            // application task is missing or not Approved.
            string sql = @"SELECT a.结算报销流程 as ProcessName,h.TaskID AS ApplyTaskID,a.DraftPerson,a.DraftAccount,REPLACE(Substring(a.DepartmentFullName,0,charindex('-',a.DepartmentFullName)),'ObtelixOU://','') AS DraftDepID,a.Department AS DraftDepName, 
                            g.BudgetItemCode,g.BudgetItemName,g.BudgetPlanID,g.BudgetPlanName,SUM(i.Balance) AS Money
                            FROM " + BPMDBSetting.DBName + "..BPM_标准_物料申购审核 a " +
                             @"LEFT JOIN SH_StoreHouseBill b ON ',' + REPLACE(a.StoreHouseBillIDs,' ','') + ',' LIKE '%,' + CONVERT(varchar(20),b.ID) + ',%'
                            LEFT JOIN "+BPMDBSetting.DBName+@"..BPMInstTasks c ON a.TaskID=c.TaskID
                            LEFT JOIN SH_StoreHouseBill_BuyDetail d ON d.StoreHouseBillID = b.ID  
							LEFT JOIN SH_MaterialBuyBillDetail f ON d.MaterialBuyDetailID = f.ID 
							LEFT JOIN SH_MaterialApplyBuyBill g ON f.MaterialApplyBuyBillID = g.ID 
							LEFT JOIN " + BPMDBSetting.DBName+@"..BPM_标准_物料申购审核 h ON h.RecordID = g.ID 
							LEFT JOIN SH_StoreHouseBill_BuyDetail i ON f.ID= i.MaterialBuyDetailID 
                            LEFT JOIN BPMDB..BPMInstTasks j ON h.TaskID = j.TaskID
                            WHERE   a.TaskID= @TaskID AND j.State='Approved'
                            GROUP BY g.ID,a.结算报销流程,h.TaskID,a.DraftPerson,a.DraftAccount,a.DepartmentFullName,a.Department,g.BudgetItemCode,g.BudgetItemName,g.BudgetPlanID,g.BudgetPlanName
                             ";
            // TaskID is converted to long and passed as a BigInt parameter; the other values in
            // the query come from configuration settings.
            ParameterList ht = new ParameterList();
            ht.addParameter("@TaskID", System.Data.SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(taskID));
            DataTable ds = new DataTable();
            DataSource.Query(sql, ht, ds);
            return ds;
        }
    
    }
}
