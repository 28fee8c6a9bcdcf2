/*
 * Three workflow handlers override the CustomBPMHandler hooks to keep human-resources business
 * tables in step with BPM tasks. PerGrantApply moves HR_Per_Grant rows through Running, Approved,
 * Rejected, Aborted and Deleted, always finding them by TaskID. TrainingAuthentication uses a
 * StepFlag in the submitted form XML to mark an HR_Training_Student record Running and later
 * Approved. UserScore leaves most actions without business effect and sends submission, approval
 * and deletion to one stored procedure through Business2BPM. No state is held in memory; the
 * handlers share database rows keyed by TaskID, so the start step must link rows to the task
 * before the later hooks can find them.
 */
using COSystemLib;
using COSystemLib.Ado;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;
using Obtelix.Interface;
using Newtonsoft.Json;
using System;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Web.Security;
using System.Xml;

namespace PrideNex.Process.HumanResources
{
    /// <summary>并购-绩效奖金发放</summary>
    public class PerGrantApply : CustomBPMHandler
    {
        /// <summary>
        /// 在本业务流程开始节点后调用，流程开始记录人力运营操作日志
        /// 收集已经选中的数据行，判断不能为已存在于执行中或者已批准状态的流程的业务id，修改其关联的流程为执行中状态
        /// </summary>
        /// <param name="TaskID">流程ID</param>
        /// <param name="StepID">步骤ID</param>
        /// <param name="Method">启动Starter / 提交Post / 处理Process</param>
        /// <param name="IsFinished">是否结束最后状态 0 没有结束 1 完成</param>
        /// <param name="doc">业务数据</param>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, System.Xml.XmlDocument doc, string isSaved)
        {
            // Any exception, including the NSBPMException raised by the checks below, is caught
            // and its message returned; an empty string means success, so callers get failures as
            // text rather than as an exception.
            try
            {
                // An empty StepName is treated as the start step, where the grant ids selected on
                // the form are claimed for this task.
                if (this.StepName == "")//发起申请
                {
                    string strlog = "绩效发放业务执行,TaskID：" + TaskID + ",StepID:" + StepID + ",BusinessCode:" + 10350110;
                    // The log entry is written before validation, so a submission that is later
                    // refused is still logged.
                    new COSystemLib.Ado.SystemOperationLog().add(strlog, "10400510");

                    // Ids holds a comma-separated id list that f_splitstr splits on the server,
                    // e.g. "12,15" matches grant ids 12 and 15; a missing or empty node claims
                    // nothing and raises no error.
                    XmlNode xnIDs = doc.SelectSingleNode("XForm/FormData/BPM_HR_Per_Grant/Ids");
                    if (xnIDs != null && PublicFuction.CNullToStr(xnIDs.InnerText) != "")
                    {
                        string Ids = PublicFuction.CNullToStr(xnIDs.InnerText);
                        ParameterList pl = new ParameterList();
                        pl.addParameter("@Ids", Ids);

                        #region 判断
                        DataTable dt = new DataTable();
                        // The check runs before the update so a grant already tied to a Running or
                        // Approved task cannot be claimed twice; rows in Rejected, Aborted or
                        // Deleted state may be resubmitted, and a single conflicting row aborts
                        // the whole batch.
                        string sqlCheck = @"select 1 from HR_Per_Grant with(nolock) where State in ('Running','Approved') and id in (select F1 from f_splitstr(@Ids,','))";
                        DataSource.Query(sqlCheck, pl, dt);
                        if (dt != null && dt.Rows.Count > 0)
                        {
                            throw new NSBPMException("业务处理失败，失败原因是您要报审的绩效中，存在已关联处理中或者已批准状态的流程");
                        }
                        #endregion

                        // The same ParameterList is reused, so @Ids from the check is still
                        // present alongside the new @TaskID.
                        pl.addParameter("@TaskID", TaskID);
                        // CreateAt is reset on each submission, and this TaskID is what the final
                        // step and the Reject, Abort and TaskDelete hooks later use to find the
                        // rows.
                        string sql = "update HR_Per_Grant" + @" set TaskID = @TaskID,CreateAt=getdate(),State='Running' where id in (select F1 from f_splitstr(@Ids,','))";
                        ReturnCode rc = DataSource.Execute(sql, pl);
                        // A negative ReturnCode.Code signals a database failure; throwing here
                        // routes the message to the catch block.
                        if (rc.Code < 0)
                        {
                            throw new NSBPMException("业务处理失败，失败原因:" + rc.Message);
                        }
                    }
                }
                // At this review step only the acting user's detail rows are touched, because
                // @UserID is the current system user.
                if (this.StepName == "本人复核")
                {
                    string strlog = "绩效发放业务执行,TaskID：" + TaskID + ",StepID:" + StepID + ",BusinessCode:" + 10350110;
                    new COSystemLib.Ado.SystemOperationLog().add(strlog, "10400510");
                    //信息复核，经理确定发放方式全部和主表发放方式一致
                    string sql = "update  a" + @"
set a.GtMode = b.GtMode
from HR_Per_Grant_Detail a
inner join
(select g.ids,d.UserID,d.GtMode
from  " + BPMDBSetting.DBName + "..BPM_HR_Per_Grant_Detail d with(nolock)" + @"
inner join " + BPMDBSetting.DBName + "..BPM_HR_Per_Grant g with(nolock) on d.TaskID = g.TaskID" + @"
where d.TaskID = @TaskID
and UserID = @UserID) b on a.PID in (select F1 from f_splitstr(b.ids,',')) and a.UserID = b.UserID";
                    // The update joins the business detail rows to the BPM form tables in the
                    // database named by BPMDBSetting.DBName, matching rows whose PID is in the
                    // form's comma-separated ids and whose UserID matches, and copies GtMode from
                    // the form.
                    ParameterList pl = new ParameterList();
                    pl.addParameter("@TaskID", TaskID);
                    pl.addParameter("@UserID", SystemUsers.UserID.ToString());
                    ReturnCode rc = DataSource.Execute(sql, pl);
                    if (rc.Code < 0)
                    {
                        throw new NSBPMException("业务处理失败，失败原因:" + rc.Message);
                    }
                }
                // This check is independent of the step name, so on a final step a step branch
                // above and this approval can both run in one call.
                if (IsFinished == "1")//完成最后步骤
                {
                    string sql = "update HR_Per_Grant set FinishedAt=getdate(),State='Approved' where TaskID = @TaskID";
                    ParameterList pl = new ParameterList();
                    pl.addParameter("@TaskID", TaskID);
                    ReturnCode rc = DataSource.Execute(sql, pl);
                    if (rc.Code < 0)
                    {
                        throw new NSBPMException("业务处理失败，失败原因:" + rc.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is kept; the caller sees the failure as the returned string.
                return ex.Message;
            }

            return "";
        }

        /// <summary>
        /// 入口是 ‘不同意(拒绝)’  按钮后  调用   TaskRejected
        /// </summary>
        /// <param name="fromBPM">true（默认）：来自页面；false：绕过页面（webAPI等xml形式），系统注入时使用</param>
        public override string Reject(bool fromBPM)
        {
            // Every grant linked to this TaskID becomes Rejected, which lets those ids pass the
            // start-step check again; unlike DoCustomBusiness, a failure here is thrown, not
            // returned.
            string sql = "update HR_Per_Grant set FinishedAt=getdate(),State='Rejected' where TaskID = " + this.TaskID;
            ReturnCode rc = DataSource.Execute(sql, null);
            if (rc.Code < 0)
            {
                throw new NSBPMException("业务处理失败，失败原因:" + rc.Message);
            }
            return "";
        }

        /// <summary>
        /// 入口是 ‘撤回作废’ 按钮后  调用   TaskAborted
        /// </summary>
        public override string Abort(bool fromBPM)
        {
            // Same pattern as Reject with state Aborted; the rows become claimable by a new
            // submission.
            string sql = "update HR_Per_Grant set FinishedAt=getdate(),State='Aborted' where TaskID = " + this.TaskID;
            ReturnCode rc = DataSource.Execute(sql, null);
            if (rc.Code < 0)
            {
                throw new NSBPMException("业务处理失败，失败原因:" + rc.Message);
            }
            return "";
        }

        /// <summary>
        /// 删除当前流程时，业务数据状态一律改为Deleted
        /// 入口是 ‘完全撤销’ 按钮，终态，调用TaskDeleted
        /// </summary>
        public override string TaskDelete(bool fromBPM)
        {
            // Deletion marks the linked grants Deleted and stamps FinishedAt; the rows themselves
            // stay in the table.
            string sql = "update HR_Per_Grant set FinishedAt=getdate(),State='Deleted' where TaskID = " + this.TaskID;
            ReturnCode rc = DataSource.Execute(sql, null);
            if (rc.Code < 0)
            {
                throw new NSBPMException("业务处理失败，失败原因:" + rc.Message);
            }
            return "";
        }
    }
}

namespace PrideNex.Process.HumanResources
{
    using System;
    using System.Xml;
    using COSystemLib;
    using COSystemLib.Base;
    using COSystemLib.BPMWorkFlow;
    using COSystemLib.Ado;
    using System.Data;
    using System.Diagnostics;
    using System.Linq;
    using System.Web.Security;
    using Obtelix.Interface;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;


    /// <summary>
    /// BPM见习经理实岗见习备案流程
    /// </summary>
    public class TrainingAuthentication : CustomBPMHandler
    {
        public TrainingAuthentication() : base()
        {
            // processName is set for this process; the two-argument constructor instead takes
            // whatever name the caller passes.
            this.processName = "见习经理实岗见习备案流程";
            
        }

        public TrainingAuthentication(int taskid) : base(taskid)
        {
            this.processName = "见习经理实岗见习备案流程";
        }

       /// <summary> 
       /// BPM见习经理实岗见习备案流程构造函数，声明同cs业务处理。
       /// </summary> 
        public TrainingAuthentication(int taskid, string processName) : base(taskid, processName)
        {
            
        }

        /// <summary>
        /// 处理BPM流程业务(提交和回退时触发业务，最终节点回调业务完成)
        /// 流程提交时触发此业务
        /// </summary>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, System.Xml.XmlDocument doc, string isSaved)
        {
            // Only post and process calls act, compared case-insensitively; a start call returns
            // success without touching business data.
            if (!Method.ToLower().Equals("post") && !Method.ToLower().Equals("process"))
                return "";
            // StepFlag selects the action: 1 links the student to this task, 2 marks it approved,
            // and any other value or a missing node does nothing.
            XmlNode stepFlagNode = doc.SelectSingleNode("XForm/FormData/BPM_见习经理实岗见习备案流程表/StepFlag");
            XmlNode trainingStudentIDNode = doc.SelectSingleNode("XForm/FormData/BPM_见习经理实岗见习备案流程表/TrainingStudentID");  
            // Linking needs both nodes present, a positive student id and StepFlag 1.
            if (trainingStudentIDNode != null && PublicFuction.CNullToInt64(trainingStudentIDNode.InnerText) > 0
                    && stepFlagNode != null && PublicFuction.CNullToInt64(stepFlagNode.InnerText) == 1)
            {
                ReturnCode rc = UpdateTaskInfo(PublicFuction.CNullToInt64(trainingStudentIDNode.InnerText));
                if (rc.Code < 0)
                {
                    // Errors are returned as text built from rc.Summary rather than thrown.
                    return "更新业务数据发生错误,原因:" + rc.Summary;
                }
            }
            // StepFlag can equal only one value, so at most one of the two updates runs per call.
            if (stepFlagNode != null && PublicFuction.CNullToInt64(stepFlagNode.InnerText) == 2)  //当回调到最后“信息复核”时调用
            {

                ReturnCode rc = UpdateForFinish(); //对业务表操作
                if (rc.Code < 0)
                {
                    return "更新业务数据发生错误,原因:" + rc.Summary;
                }
            }
            return "";
        }

        private ReturnCode UpdateForFinish()
        {
            // The student id is read from the BPM form table for this task; if no form row exists
            // the variable stays null, so the update matches no row and still reports success.
            string sql = @"
            declare @TrainingStudentID bigint
            select @TrainingStudentID = TrainingStudentID from " + BPMDBSetting.DBName + @"..BPM_见习经理实岗见习备案流程表 where TaskID=@TaskID
                update HR_Training_Student set  MemoProcessTaskState='Approved' where ID=@TrainingStudentID
            ";
            ParameterList pl = new ParameterList();
            pl.addParameter("@TaskID", SqlDbType.Int, 0, this.TaskID);
            return DataSource.Execute(sql, pl);
        }
        /// <summary>
        /// 更新见习学员关联的流程信息
        /// </summary>
        private ReturnCode UpdateTaskInfo(long grantConfirmDetailID)
        {
            // The student is linked to this task with state Running, replacing any task id stored
            // on that student earlier; the parameter holds the student id despite its name.
            string sql = "update HR_Training_Student set MemoProcessTaskID = @TaskID , MemoProcessTaskState=@TaskStatus where ID=@TrainingStudentID ";
            ParameterList pl = new ParameterList();
            pl.addParameter("@TaskID", SqlDbType.Int, 0, this.TaskID);
            pl.addParameter("@TaskStatus", SqlDbType.VarChar, 20, "Running");
            pl.addParameter("@TrainingStudentID", SqlDbType.BigInt, 0, grantConfirmDetailID);
            return DataSource.Execute(sql, pl);
        }
    }
}

namespace PrideNex.Process.HumanResources
{
    using System;
    using System.Xml;
    using COSystemLib;
    using COSystemLib.Base;
    using COSystemLib.BPMWorkFlow;
    using COSystemLib.Ado;
    using System.Data;
    using System.Diagnostics;
    using System.Linq;
    using System.Web.Security;
    using Obtelix.Interface;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Score-adjustment handler whose reject, recede, abort, pick-back and continue hooks do
    /// nothing and allow the action, while submission, approval and deletion all go through
    /// Business2BPM.
    /// </summary>
    public class UserScore : CustomBPMHandler
    {
        public UserScore() : base()
        {
            this.processName = "";
            
        }
        public UserScore(int taskid) : base(taskid)
        {
            // TaskID is assigned again after the base constructor, leaving processName empty.
            this.TaskID = taskid;
            this.processName = "";
        }
        
        public UserScore(int taskid,string processName) : base(taskid,processName)
        {

            
        }
        /// <summary>
        /// Rejection changes no business data.
        /// </summary>
        public override string Reject(bool fromBPM)
        {

            return string.Empty;
        }

        /// <summary>
        /// 不同意之前的判断，如果返回False，则流程不会继续进行
        /// </summary>
        public override bool BeforeReject(bool fromBPM)
        {
            // Always allows the reject to proceed.
            return true;
        }

        /// <summary>
        /// 撤回重办之前执行，如果返回false，撤回重办失败
        /// </summary>
        public override bool BeforeRecedeRestart(bool fromBPM)
        {
            return true;
        }

        /// <summary>
        /// 撤回到发起者
        /// </summary>
        public override string RecedeRestart(bool fromBPM)
        {
            return string.Empty;
        }

        /// <summary>
        /// 回退之前执行，如果返回false，回退失败
        /// </summary>
        public override bool BeforeRecedeBack(int fromStepID, int[] toStepIDs)
        {
            // Recede back is never blocked, whatever the step ids.
            return true;
        }

        /// <summary>
        /// 回退到以前的某个步骤
        /// </summary>
        public override string RecedeBack(bool fromBPM,int fromStepID,int[] toStepIDs)
        {
            return string.Empty;
        }

        /// <summary>
        /// 作废流程
        /// </summary>
        public override string Abort(bool fromBPM)
        {
            return string.Empty;
        }
        /// <summary>
        /// 作废之前执行，如果返回false，作废失败
        /// </summary>
        public override bool BeforeAbort(bool fromBPM)
        {
            // Abort is always allowed and, through Abort above, has no business effect.
            return true;
        }

        /// <summary>
        /// 拿回重办
        /// </summary>
        public override string PickBackRestart(bool fromBPM)
        {
            return string.Empty;
        }

        /// <summary>
        /// 继续流程
        /// </summary>
        public override string Continue(bool fromBPM)
        {
            //继续审批
            return string.Empty;
        }
        /// <summary>
        /// 继续之前执行，如果返回false，继续失败
        /// </summary>
        public override bool BeforeContinue(bool fromBPM)
        {
            return true;
        }

        /// <summary>
        /// 获取BPM表数据
        /// </summary>
        public DataTable GetBPMTable(string TableName, int TaskID)
        {
            DataTable dt = new DataTable();
            // TableName and TaskID are formatted into the SQL text; the join keeps only form rows
            // that have a BPMInstTasks row, and the query runs on the BPM connection, not the
            // business one.
            string Sql = string.Format(@" 
            SELECT * FROM {0} A with(nolock) 
            Inner Join BPMInstTasks B with(nolock) ON A.TaskID=B.TaskID
            Where A.TaskID={1} ",TableName,TaskID);
            BPMDataSource.Query(Sql, null, dt);
            return dt;
        }

        /// <summary>
        /// 根据步骤ID获取流程ID
        /// </summary>
        public string GetTaskID(string StepID)
        {
            // Returns the first matching row's TaskID as a string, or "0" when the step is not
            // found.
            DataTable dt = new DataTable();
            string Sql = @" 
            SELECT * FROM BPMInstProcSteps A with(nolock) 
            Where A.StepID=@StepID ";
            ParameterList pl = new ParameterList();
            pl.addParameter("@StepID", SqlDbType.BigInt, 0, StepID);
            BPMDataSource.Query(Sql, pl, dt);
            string TaskID = "0";
            if (dt.Rows.Count > 0)
            {
                TaskID = dt.Rows[0]["TaskID"].ToString();
            }
            return TaskID;
        }

        /// <summary>
        /// 获取业务表数据
        /// </summary>
        public DataTable GetTable(string TableName,string GUID)
        {
            DataTable dt = new DataTable();
            // Unlike GetBPMTable this reads from the business database, filtering on the GUID
            // column.
            string Sql = string.Format(@" 
            SELECT * FROM {0} A with(nolock) 
            Where A.GUID=@GUID ", TableName);
            ParameterList pl = new ParameterList();
            pl.addParameter("@GUID", GUID);
            DataSource.Query(Sql, pl, dt);
            return dt;
        }

        /// <summary>
        /// 提交BPM成功,流程完成之后
        /// </summary>
        public override string Approved()
        {
             // Approval replays Business2BPM with status "1" using the StepID from the first row
             // of the task info; if no row is found nothing is recorded.
             DataTable dt = new BPMUtility().GetBPMInfo(TaskID);
            if(dt.Rows.Count > 0)
            {
                Business2BPM(TaskID.ToString(),dt.Rows[0]["StepID"].ToString(), "1", false);
            }
            return string.Empty;
        }

        /// <summary>
        /// 删除之前执行，如果返回false，删除失败
        /// </summary>
        public override bool BeforeDelete(bool fromBPM)
        {
            // rc serves only as a flag; its Summary message is never returned, so the caller only
            // sees false.
            ReturnCode rc = new ReturnCode();
            DataTable dt = new DataTable();
            string Sql = string.Format(@"SELECT * FROM BPMInstTasks A with(nolock)
            Where A.TaskID={0} ", this.TaskID);
            BPMDataSource.Query(Sql, null, dt);
            rc.Code = 100;
            if (dt.Rows.Count > 0)
            {
                string State = dt.Rows[0]["State"].ToString();
                // Only a task whose trimmed State is Approved blocks deletion; a missing task row
                // allows it.
                if (State.Trim().Equals("Approved"))
                {
                    rc.Code = -100;
                    rc.Summary = "已经走完的流程不能删除!";
                }
            }
            if (rc.Code > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// 删除任务
        /// </summary>
        public override string TaskDelete(bool fromBPM)
        {
            // Deletion passes IsDel true with no step or status, so the procedure must identify
            // the task from TaskID alone.
            Business2BPM(TaskID.ToString(), null, null, true);
            return string.Empty;
        }

        /// <summary>
        /// 从页面提交后
        /// </summary>
        /// <param name="doc">BPM业务表内容</param>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            // IsFinished is passed on as Status, so each submission and the final approval both
            // call the stored procedure.
            Business2BPM(TaskID, StepID, IsFinished, false);
            return "";
        }


        /// <summary>
        /// 积分发生变化后插入记录
        /// </summary>
        public void Business2BPM(string TaskID,string StepID, string Status, bool IsDel)
        {
            string Memo = "积分调整流程业务执行,TaskID：" + TaskID + ",StepID:" + StepID + ",IsFinished"+Status+",IsDel"+IsDel;
            // Every call is logged first, including deletions, with TaskID, StepID, status and
            // delete flag in the memo.
            new HumanResourceLib.Config.OperationLog("System_EHR_OperationLog").AddLog("1040051155", "积分调整", "", Memo, "");

            ParameterList pl = new ParameterList();
            // TaskID resolution: a positive TaskID is used directly; otherwise a positive StepID
            // is looked up, e.g. TaskID "0" and StepID "345" gives GetTaskID("345"), which may
            // itself return "0"; if both are non-positive, @TaskID is not sent at all.
            if(PublicFuction.CNullToInt(TaskID) > 0)
            {
                pl.addParameter("@TaskID", SqlDbType.BigInt, 0, TaskID);
            }
            else
            {
                if(PublicFuction.CNullToInt(StepID) > 0)
                {
                    TaskID = GetTaskID(StepID);
                    pl.addParameter("@TaskID", SqlDbType.BigInt, 0, TaskID);
                }
            }
            if(PublicFuction.CNullToInt(StepID) > 0)
                pl.addParameter("@StepID", SqlDbType.BigInt, 0, StepID);
            // IsDel is sent as 1 or 0 in a VarChar parameter, and Status may be null when called
            // from TaskDelete.
            pl.addParameter("@IsDel", SqlDbType.VarChar, 8, IsDel ? 1 : 0);
            pl.addParameter("@Status", SqlDbType.VarChar, 8, Status);
            pl.addParameter("@OpUserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            // The stored procedure does the actual score insert or removal from these parameters,
            // with the current user recorded as the operator.
            DataSource.RunProc("HR_BPM_AddUserScore", pl);
        }

        /// <summary>
        /// 跳转之前执行，如果返回false，继续失败
        /// </summary>
        public override bool BeforeJump(bool fromBPM, int[] fromStepIds, string toStepName)
        {
            // Returning false refuses every jump for this process, regardless of source or target
            // step.
            return false;
        }
    }
}
