/*
 * Forwards the lifecycle events of a business-trip application process to the stored procedure
 * HR_BPM_GoOutApproval, naming each event in @ActionName. Abort, RecedeRestart, Reject,
 * RecedeBack, PickBackRestart, BeforeDelete and TaskDelete send the handler's TaskID with an
 * action name and no step, and their overrides ignore the procedure's result. DoCustomBusiness and
 * Approved send a step ID and an empty action name, so the procedure gets no @ActionName
 * parameter. DoCustomBusiness reports failures by returning the message text instead of throwing.
 * BeforeStepApproved performs no checks.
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
using COSystemLib.Ado;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;

namespace PrideNex.Process
{
    /// <summary>
    /// 出差申请单
    /// </summary>
    public class BPMGoOutApproval : CustomBPMHandler
    {
        public BPMGoOutApproval(): base()
        {
            this.processName = "出差申请单审批"; 
        }
        public BPMGoOutApproval(int taskid)
            : base(taskid)
        {
            this.processName = "出差申请单审批"; 
        }

        public BPMGoOutApproval(int taskid, string processName)
            : base(taskid, processName)
        {
            // The processName argument only reaches the base constructor, because the fixed name
            // replaces it here.
            this.processName = "出差申请单审批";
        }

        /// <summary>
        /// 流程中止 Abort
        /// </summary>
        /// <param name="fromBPM">true：BPM系统   false：业务系统 根据AdminLib.BPMService实现方式定</param>
        /// <returns></returns>
        public override string Abort(bool fromBPM)
        {
            // The empty StepID is left out of the call, so only TaskID, the action name and UserID
            // reach the procedure.
            Business2BPM(TaskID.ToString(), "", "Abort");
            return string.Empty;
        }
        /// <summary>
        /// 流程开始 RecedeRestart
        /// </summary>
        /// <param name="fromBPM">true：BPM系统   false：业务系统 根据AdminLib.BPMService实现方式定</param>
        /// <returns></returns>
        public override string RecedeRestart(bool fromBPM)
        {
            Business2BPM(TaskID.ToString(), "", "RecedeRestart");
            return string.Empty;
        }
        /// <summary>
        /// 流程不通过 Reject
        /// </summary>
        /// <param name="fromBPM">true：BPM系统   false：业务系统 根据AdminLib.BPMService实现方式定</param>
        /// <returns></returns>
        public override string Reject(bool fromBPM)
        {
            Business2BPM(TaskID.ToString(), "", "Reject");
            return string.Empty;
        }
        /// <summary>
        /// 流程撤回 RecedeBack
        /// </summary>
        /// <param name="fromBPM">true：BPM系统   false：业务系统 根据AdminLib.BPMService实现方式定</param>
        /// <param name="fromStepID">撤回步骤ID</param>
        /// <param name="toStepIDs">被撤回步骤集合</param>
        /// <returns></returns>
        public override string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs)
        {
            Business2BPM(TaskID.ToString(), "", "RecedeBack");
            return string.Empty;
        }
        /// <summary>
        /// 流程回退 PickBackRestart
        /// </summary>
        /// <param name="fromBPM">true：BPM系统   false：业务系统 根据AdminLib.BPMService实现方式定</param>
        /// <returns></returns>
        public override string PickBackRestart(bool fromBPM)
        {
            Business2BPM(TaskID.ToString(), "", "PickBackRestart");
            return string.Empty;
        }

        /// <summary>
        ///  流程实例删除前 BeforeDelete
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override bool BeforeDelete(bool fromBPM)
        {
            // BeforeDelete always returns true, so the procedure's outcome never blocks deletion.
            Business2BPM(TaskID.ToString(), "", "BeforeDelete");
            return true;
        }

        /// <summary>
        /// 流程实例删除 TaskDelete
        /// </summary>
        /// <param name="fromBPM">true：BPM系统   false：业务系统 根据AdminLib.BPMService实现方式定</param>
        /// <returns></returns>
        public override string TaskDelete(bool fromBPM)
        {
            // The action name sent for TaskDelete is "Delete", which is a different value from the
            // "BeforeDelete" sent just before it.
            Business2BPM(TaskID.ToString(), "", "Delete");
            return string.Empty;
        }


        /// <summary>
        /// 自定义业务出差申请单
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
                //业务同步BPM流程;将单据信息更新到BPM中
                rc = Business2BPM(TaskID,StepID,"");
                // A negative code returns the procedure's summary text as the result. An exception
                // returns its message after GetReplacedMessage.
                if (rc.Code < 0) return rc.Summary;
            }
            catch (Exception ex)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
                return rc.Summary;
            }
            return "";
        }

        /// <summary>
        /// 流程审批通过触发事件 ，但是在业务审批操作之后触发
        /// </summary>
        /// <returns></returns>
        public override string Approved()
        {
            // The current StepID comes from the task's BPM info, and when the task has no row
            // nothing is sent.
            DataTable dt = new BPMUtility().GetBPMInfo(TaskID);
            if (dt.Rows.Count > 0)
            {
                Business2BPM(TaskID.ToString(), dt.Rows[0]["StepID"].ToString(), "");
            }
            return string.Empty;
        }


        #region 2
        /// <summary>
        /// 在步骤审批生效前触发的事件.
        /// </summary>
        /// <param name="isBatchApproved"></param>
        /// <param name="Method"></param>
        /// <param name="doc"></param>
        /// <returns></returns>
        public override bool BeforeStepApproved(bool isBatchApproved, string Method, XmlDocument doc)
        {
            // Every step is allowed with no validation.
            return true;
        }
        #endregion


        #region GetBPMTable
        /// <summary>
        /// GetBPMTable
        /// </summary>
        /// <param name="TableName">BPM_YJL</param>
        /// <param name="TaskID"></param>
        /// <returns></returns>
        public DataTable GetBPMTable(string TableName, int TaskID)
        {
            DataTable dt = new DataTable();

            // The database name comes from BPMDBSetting.DBName and is placed into the text
            // directly, together with the table name and TaskID.
            string strSQL = String.Format(@" 
            SELECT * FROM {0}..{1} A with(nolock) 
            Inner Join {0}..BPMInstTasks B with(nolock) ON A.TaskID=B.TaskID
            Where A.TaskID={2} ", BPMDBSetting.DBName, TableName, TaskID);

            DataSource.Query(strSQL, null, dt);
            return dt;
        }
        #endregion

        #region Business2BPM
        /// <summary>
        /// Business2BPM
        /// </summary>
        public ReturnCode Business2BPM(string TaskID, string StepID, string ActionName)
        {
           
            ParameterList sqlParams = new ParameterList();

            // Only positive values are sent. TaskID goes as VarChar(20) and StepID as BigInt.
            if (PublicFuction.CNullToInt(TaskID) > 0)
                sqlParams.addParameter("@TaskID", System.Data.SqlDbType.VarChar, 20, TaskID);
            if (PublicFuction.CNullToInt(StepID) > 0)
                sqlParams.addParameter("@StepID", System.Data.SqlDbType.BigInt, 0, StepID);
            // An empty action name leaves @ActionName off the call, which separates
            // DoCustomBusiness and Approved calls from the lifecycle events.
            if(ActionName!="")
            {
                sqlParams.addParameter("@ActionName", System.Data.SqlDbType.VarChar, 20, ActionName);
            }
            sqlParams.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, SystemUsers.UserID.ToString());

            return DataSource.RunProc("HR_BPM_GoOutApproval", sqlParams);
        }
        #endregion
    }
}
