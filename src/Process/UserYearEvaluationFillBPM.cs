/*
 * Connects the yearly evaluation form's workflow events to the stored procedure
 * HR_BPM_YearEvaluationFill. Reject, Abort and the Before checks for reject, recede-restart, abort
 * and delete each put the task id and an action name in a Hashtable for GOBPM. GOBPM adds the
 * current user, runs the procedure and throws NSBPMException on a negative code, so a check either
 * passes with true or stops the action by throwing. DoCustomBusiness copies the task id and year
 * from the BPM form table into HR_YearEvaluationFill on each form action, then sends status 1 once
 * the flow has finished.
 */
using System;
using System.Collections;

using System.Data;
using System.Xml;
using System.Web;

using COSystemLib;
using COSystemLib.Base;
using COSystemLib.Ado;
using COSystemLib.BPMWorkFlow;
using UsersDL = COSystemLib.Ado.SystemUsers;

namespace PrideNex.Process
{
    /// <summary>
    /// 用户年终考评流程
    /// </summary>
    public class UserYearEvaluationFillBPM : CustomBPMHandler
    {
        /// <summary>
        /// 自定义流程表单处理初始化
        /// </summary>
        public UserYearEvaluationFillBPM()
            : base()
        {
            //自定义BPM项目名称
            this.processName = "";
        }

        /// <summary>
        /// 自定义流程表单处理初始化
        /// </summary>
        /// <param name="taskid"></param>
        public UserYearEvaluationFillBPM(int taskid)
            : base(taskid)
        {
            //流程实例
            this.TaskID = taskid;

            //自定义BPM项目名称
            this.processName = "";
        }

        /// <summary>
        /// 自定义流程表单处理初始化
        /// </summary>
        /// <param name="taskid"></param>
        /// <param name="processName"></param>
        public UserYearEvaluationFillBPM(int taskid, string processName)
            : base(taskid, processName)
        {

        }

        /// <summary>
        /// 代码级退回
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string Reject(bool fromBPM)
        {
            // The keys double as the procedure's parameter names; GOBPM adds @UserID itself when
            // it is absent.
            Hashtable ht = new Hashtable();

            ht.Add("@TaskID", TaskID);
            ht.Add("@ActionName", "Reject");
            // The bool result is not needed here: GOBPM either returns true or throws
            // NSBPMException, and that exception leaves this method before the empty string is
            // returned.
            GOBPM(ht);

            return string.Empty;
        }

        /// <summary>
        /// 代码级退回前执行事件
        /// </summary>
        /// <returns></returns>
        public override bool BeforeReject(bool fromBPM)
        {
            Hashtable ht = new Hashtable();

            ht.Add("@TaskID", TaskID);
            ht.Add("@ActionName", "BeforeReject");

            // Returns true when the procedure reports a zero or positive code; a negative code
            // throws instead of returning false, so the action is stopped by the exception.
            return GOBPM(ht);
        }

        /// <summary>
        /// 代码级回退重做、回退修改前执行事件
        /// </summary>
        /// <returns></returns>
        public override bool BeforeRecedeRestart(bool fromBPM)
        {
            Hashtable ht = new Hashtable();

            ht.Add("@TaskID", TaskID);
            ht.Add("@ActionName", "BeforeRecedeRestart");

            // Only the action name differs from BeforeReject; the same procedure receives
            // BeforeRecedeRestart.
            return GOBPM(ht);
        }

        /// <summary>
        /// 代码级回退重做、回退修改
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string RecedeRestart(bool fromBPM)
        {
            //调试在BPM设置默认的前后台，此后台不会执行
            return string.Empty;
        }

        /// <summary>
        /// 代码级回退
        /// </summary>
        /// <param name="fromStepID"></param>
        /// <param name="toStepIDs"></param>
        /// <returns></returns>
        public override bool BeforeRecedeBack(int fromStepID, int[] toStepIDs)
        {
            // Recede-back is always allowed; no procedure call is made for it.
            return true;
        }

        /// <summary>
        /// 代码级回退
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <param name="fromStepID"></param>
        /// <param name="toStepIDs"></param>
        /// <returns></returns>
        public override string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs)
        {
            // No business step runs for recede-back; an empty string is returned.
            return string.Empty;
        }


        /// <summary>
        /// 代码级强制终止
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string Abort(bool fromBPM)
        {
            Hashtable ht = new Hashtable();

            ht.Add("@TaskID", TaskID);
            ht.Add("@ActionName", "Abort");
            // As in Reject, a negative code from the procedure surfaces as NSBPMException thrown
            // out of this method.
            GOBPM(ht);

            return string.Empty;
        }

        /// <summary>
        /// 代码级强制终止
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override bool BeforeAbort(bool fromBPM)
        {
            Hashtable ht = new Hashtable();

            ht.Add("@TaskID", TaskID);
            ht.Add("@ActionName", "BeforeAbort");

            // Abort is blocked only by the exception GOBPM throws for a negative code.
            return GOBPM(ht);
        }

        /// <summary>
        /// 代码级撤回
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string PickBackRestart(bool fromBPM)
        {
            return string.Empty;
        }

        /// <summary>           
        /// 代码级继续任务
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string Continue(bool fromBPM)
        {
            return string.Empty;
        }

        /// <summary>
        /// 继续任务之前程序检查点
        /// </summary>
        /// <returns></returns>
        public override bool BeforeContinue(bool fromBPM)
        {
            // Continuing a task is always allowed without a database check.
            return true;
        }

        /// <summary>
        /// Approval adds no step here; the finishing work is done in DoCustomBusiness when
        /// IsFinished is "1".
        /// </summary>
        public override string Approved()
        {
            return string.Empty;
        }


        /// <summary>
        /// 流程删除前检查点
        /// </summary>
        /// <returns></returns>
        public override bool BeforeDelete(bool fromBPM)
        {
            Hashtable ht = new Hashtable();

            ht.Add("@TaskID", TaskID);
            ht.Add("@ActionName", "BeforeDelete");


            // Deletion is stopped by the exception GOBPM throws for a negative code; otherwise
            // true lets it go ahead.
            return GOBPM(ht);
        }

        /// <summary>
        /// 代码级删除
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string TaskDelete(bool fromBPM)
        {
            //调试在BPM设置默认的前后台，此后台不会执行
            return string.Empty;
        }

        #region 跨模块的处理自定义处理例子
        /// <summary>
        /// 处理自定义的各种业务。Send/Save,Back,Browser,Rejected,recedeBack,RecedeRestart都会执行
        /// </summary>
        /// <param name="TaskID">流程ID</param>
        /// <param name="StepID">任务ID（当前待办任务ID）</param>
        /// <param name="Method">Send/Save,Back,Browser,Rejected,recedeBack,RecedeRestart等操作</param>
        /// <param name="IsFinished">Send/Save操作后，流程是否己结束。1为结束，0为未结束</param>
        /// <param name="doc">表单提交的表单域信息</param>
        /// <param name="isSaved">是否需要在此执行保存（发送前，点击了临时保存，isSave=1,否则为0，isSaved总为1）</param>
        /// <returns></returns>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            //更新对应业务关系表,和对应的实例表数据
            string sql = @"Declare @GUID  VARCHAR(50)  
 Declare @Years  VARCHAR(20)  
 SELECT @GUID=[GUID],@Years=发放年月 FROM BPM_考评填报表 WITH(NOLOCK) WHERE TaskID=@TaskID  
 Update HR_YearEvaluationFill Set TaskID=@TaskID,Years=@Years 
 Where GUID=@GUID 
";

            // The SQL looks up the form row's GUID and 发放年月 for this task and writes the task id
            // and that value to HR_YearEvaluationFill keyed by the GUID; with no form row, @GUID
            // stays NULL and, under the default ANSI_NULLS setting, no row is updated.
            ParameterList pl = new ParameterList();
            // TaskID arrives as a string and is bound as BigInt; this sync runs for every Method,
            // not only a send.
            pl.addParameter("@TaskID", SqlDbType.BigInt, 0, TaskID);

            DataSource.Execute(sql, pl);

            // Only an action that ends the flow passes "1"; then the procedure gets status 1 with
            // the finishing step and user, and no @ActionName, unlike the GOBPM calls.
            if (IsFinished == "1")
            {
                ParameterList plStatus = new ParameterList();
                plStatus.addParameter("@TaskID", SqlDbType.BigInt, 0, TaskID);
                plStatus.addParameter("@StepID", SqlDbType.BigInt, 0, StepID);
                plStatus.addParameter("@Status", SqlDbType.BigInt, 0, 1);
                plStatus.addParameter("@UserID", SqlDbType.BigInt, 0, UsersDL.UserID);

                DataSource.RunProc("HR_BPM_YearEvaluationFill", plStatus);
            }

            // Always returns an empty string.
            return "";
        }

        /// <summary>
        /// 执行流程操作
        /// </summary>
        /// <param name="ht"></param>
        public bool GOBPM(Hashtable ht)
        {
            // @UserID is added only when the caller did not supply one; the Hashtable is then
            // converted into the procedure's parameter list.
            if (ht["@UserID"] == null) ht.Add("@UserID", UsersDL.UserID);

            ParameterList pl = PublicFunction.Hashtable2Pl(ht);

            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();

            try
            {
                // rc starts as whatever RunProc returns; the result table may replace its code and
                // summary below.
                rc = DataSource.RunProc("HR_BPM_YearEvaluationFill", pl, dt);

                if (dt != null && dt.Rows.Count > 0)
                {
                    // Only the first column of the first row is read, expected in the form
                    // code|summary.
                    string rcInfo = dt.Rows[0][0].ToString();

                    // IndexOf > 0 needs at least one character before the pipe: "-1|Not allowed"
                    // gives Code -1 and Summary "Not allowed", while "|x" or text without a pipe
                    // leaves rc as RunProc set it. Only the text between the first and second pipe
                    // becomes the summary.
                    if (rcInfo.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(rcInfo.Split('|')[0]);
                        rc.Summary = rcInfo.Split('|')[1];
                    }

                    // Data2Code receives the same table and rc by reference after the split, so it
                    // can still change the code and summary.
                    PublicFunction.Data2Code(dt, ref rc);
                }
            }
            catch (Exception ex)
            {
                // Any exception from the call or the parsing becomes code -999 with the message
                // passed through GetReplacedMessage, which the check below turns into
                // NSBPMException.
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
            }

            // Every negative code, including -999, ends in an exception; zero and positive codes
            // return true.
            if (rc.Code < 0)
            {
                throw new NSBPMException(rc.Summary.ToString());
            }
            return true;
        }
        #endregion
    }
}
