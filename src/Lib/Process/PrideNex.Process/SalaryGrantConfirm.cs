/*
 * Keeps salary payment confirmation detail rows in step with their approval task. On post or
 * process actions, DoCustomBusiness links the detail row named in the form XML to this task with
 * the start state. When StepFlag marks the end step, UpdateForFinish sets that row to status 2 and
 * recounts the confirmed and unconfirmed rows on the parent confirmation. Abort, Reject and
 * TaskDelete find the detail row through HR_Salary_GrantConfirm_Process by task ID and set its
 * status to 4, 3 or 0. Errors come back as returned text rather than exceptions.
 */
using System;
using COSystemLib.BPMWorkFlow;
using System.Xml;
using COSystemLib;
using System.Data;
using COSystemLib.Ado;
using ServiceLib.HumanResource;
using System.Web;
using COSystemLib.Base;

namespace PrideNex.Process
{
    /// <summary>
    /// 薪资发放确认流程
    /// </summary>
    public class SalaryGrantConfirm : CustomBPMHandler
    {
        //实例化CustomBPMHandler如果要调用父类的带参构造函数必须重写所有待参构造 
        public SalaryGrantConfirm() { this.processName = "薪资发放确认流程"; }
        public SalaryGrantConfirm(int taskid) : base(taskid) { this.processName = "薪资发放确认流程"; }
        /// <summary>
        /// Unlike the other two constructors, this one leaves processName as the base sets it.
        /// </summary>
        public SalaryGrantConfirm(int taskid, string processName) : base(taskid, processName) { }
        /// <summary>
        /// Only the post and process methods (any letter case) do work; any other method returns an
        /// empty string at once.
        /// </summary>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            //自定义业务处理,对于特殊逻辑的流程节点可以写在此处,同时也可以作为事件处理程序

            if (!Method.ToLower().Equals("post") && !Method.ToLower().Equals("process"))
                return "";
            //是否为发放接口方法
            XmlNode GrantConfirmDetailID = doc.SelectSingleNode("XForm/FormData/HR_Salary_GrantConfirm_Process/GrantConfirmDetailID");

            ReturnCode ret = new ReturnCode();
            // Linking happens only when the node exists and its value, converted by CNullToInt64,
            // is above zero.
            if (GrantConfirmDetailID != null && PublicFuction.CNullToInt64(GrantConfirmDetailID.InnerText) > 0)
            {//根据条件修改业务系统的状态
                // Writes both this task's ID and the start state, so the detail row records which
                // task is confirming it.
                ret = UpdateTaskInfo((int)GrantConfirmTaskState.开始, PublicFuction.CNullToInt64(GrantConfirmDetailID.InnerText));
                // Failure here is a negative Code, unlike the file handlers above that compare
                // with 100.
                if (ret.Code < 0)
                {
                    return "更新业务数据发生错误,原因:" + ret.Summary;
                }
            }

            XmlNode StepFlag = doc.SelectSingleNode("XForm/FormData/HR_Salary_GrantConfirm_Process/StepFlag");
            // This check runs after linking, so one call can both link the row and finish it.
            if (StepFlag != null && PublicFuction.CNullToInt64(StepFlag.InnerText) == (int)StepState.End)
            {
                ret = UpdateForFinish();
                if (ret.Code < 0)
                {
                    return "更新业务数据发生错误,原因:" + ret.Summary;
                }
            }
            return "";
        }

        /// <summary>
        /// Finds the detail row through the process table, marks it 2, then counts its siblings
        /// under the same GrantConfirmID. Statuses 2 and 3 count as confirmed and all others as
        /// unconfirmed; e.g. siblings with statuses 2,3,2,0,1 give ConfirmCount 3 and
        /// UnConfirmCount 2.
        /// </summary>
        private ReturnCode UpdateForFinish()
        {
            var sql = @"
            declare @GrantConfirmDetailID bigint,
                    @GrantConfirmID bigint,
                    @UnConfirmCount int,
                    @ConfirmCount int
            select @GrantConfirmDetailID = GrantConfirmDetailID from HR_Salary_GrantConfirm_Process where TaskID=@TaskID
            select @GrantConfirmID =GrantConfirmID  from HR_Salary_GrantConfirm_Detail where id=@GrantConfirmDetailID
                update HR_Salary_GrantConfirm_Detail set TaskStatus=2 where ID=@GrantConfirmDetailID
                select @UnConfirmCount =count(1) from HR_Salary_GrantConfirm_Detail where GrantConfirmID = @GrantConfirmID and TaskStatus not in (2,3)
                select @ConfirmCount =count(1) from HR_Salary_GrantConfirm_Detail where GrantConfirmID = @GrantConfirmID and TaskStatus in (2,3)
                update HR_Salary_GrantConfirm set UnConfirmCount=@UnConfirmCount,ConfirmCount=@ConfirmCount where ID=@GrantConfirmID
            ";

            ParameterList pList = new ParameterList();
            // The task ID comes from the base handler, not from the string passed to
            // DoCustomBusiness.
            pList.addParameter("@TaskID", SqlDbType.Int, 0, base.TaskID);
            return DataSource.Execute(sql, pList);

        }

        /// <summary>
        /// Writes TaskID and TaskStatus on the single detail row with the given ID.
        /// </summary>
        private ReturnCode UpdateTaskInfo(int state, long grantConfirmDetailID)
        {
            var sql = "update HR_Salary_GrantConfirm_Detail set TaskID = @TaskID , TaskStatus=@TaskStatus where ID=@GrantConfirmDetailID ";

            ParameterList pList = new ParameterList();
            pList.addParameter("@TaskID", SqlDbType.Int, 0, base.TaskID);
            pList.addParameter("@TaskStatus", SqlDbType.Int, 0, state);
            pList.addParameter("@GrantConfirmDetailID", SqlDbType.BigInt, 0, grantConfirmDetailID);

            return DataSource.Execute(sql, pList);

        }

        /// <summary>
        /// 终止时将发放明细表的状态更新为已终止
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string Abort(bool fromBPM)
        {

            //自定义业务处理,对于特殊逻辑的流程节点可以写在此处,同时也可以作为事件处理程序
            var sql = @"
            declare @GrantConfirmDetailID bigint,
                    @GrantConfirmID bigint
            select @GrantConfirmDetailID = GrantConfirmDetailID from HR_Salary_GrantConfirm_Process where TaskID=@TaskID
                update HR_Salary_GrantConfirm_Detail set TaskStatus=4 where ID=@GrantConfirmDetailID
            ";

            // Status 4 is written to the detail row found through this task's process row.
            ParameterList pList = new ParameterList();
            pList.addParameter("@TaskID", SqlDbType.Int, 0, base.TaskID);

            DataSource.Execute(sql, pList);

            ReturnCode ret = DataSource.Execute(sql, pList);

            // Only a negative Code from the last execution is reported, as its Summary.
            return ret.Code < 0 ? ret.Summary : "";
        }
        /// <summary>
        /// 驳回时将发放明细表的状态更新为已驳回
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string Reject(bool fromBPM)
        {
            // Same lookup as Abort but writes status 3; if no process row matches, the variable
            // stays null and no detail row changes.
            var sql = @"
            declare @GrantConfirmDetailID bigint,
                    @GrantConfirmID bigint
            select @GrantConfirmDetailID = GrantConfirmDetailID from HR_Salary_GrantConfirm_Process where TaskID=@TaskID
                update HR_Salary_GrantConfirm_Detail set TaskStatus=3 where ID=@GrantConfirmDetailID
            ";

            ParameterList pList = new ParameterList();
            pList.addParameter("@TaskID", SqlDbType.Int, 0, base.TaskID);

            DataSource.Execute(sql, pList);

            ReturnCode ret = DataSource.Execute(sql, pList);

            return ret.Code < 0 ? ret.Summary : "";

        }

        /// <summary>
        /// 删除时将发放明细表的状态更新为未开始
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string TaskDelete(bool fromBPM)
        {
            //自定义业务处理,对于特殊逻辑的流程节点可以写在此处,同时也可以作为事件处理程序

            var sql = @"
            declare @GrantConfirmDetailID bigint,
                    @GrantConfirmID bigint
            select @GrantConfirmDetailID = GrantConfirmDetailID from HR_Salary_GrantConfirm_Process where TaskID=@TaskID
                update HR_Salary_GrantConfirm_Detail set TaskStatus=0 where ID=@GrantConfirmDetailID
            ";

            ParameterList pList = new ParameterList();
            pList.addParameter("@TaskID", SqlDbType.Int, 0, base.TaskID);

            // Status 0 is written with the same lookup, and a negative Code returns its Summary.
            ReturnCode ret = DataSource.Execute(sql, pList);

            return ret.Code < 0 ? ret.Summary : "";
        }


    }


}
