using System;
using System.Xml;

namespace COSystemLib.BPMWorkFlow
{
    /// <summary>
    /// BPM流程事件处理基类。
    /// BPM服务按流程名(WF_Business2BPM)找到子类，用 (taskid, processName) 构造，填上 StepID/StepName 后调用对应事件。
    /// 返回字符串的事件：空串 = 通过，非空 = 提示给用户的错误；Before* 返回 false 或抛 NSBPMException = 中止。
    /// 基类的事件什么都不做，让步骤继续。
    /// </summary>
    public class CustomBPMHandler
    {
        /// <summary>任务ID</summary>
        protected int taskID;
        /// <summary>流程名称</summary>
        protected string processName = "";
        /// <summary>调入部门ID</summary>
        protected string indepid = "";

        /// <summary>
        /// 构造函数
        /// </summary>
        public CustomBPMHandler()
        {
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="taskid">任务ID</param>
        public CustomBPMHandler(int taskid)
        {
            taskID = taskid;
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="taskid">任务ID</param>
        /// <param name="processName">流程名称</param>
        public CustomBPMHandler(int taskid, string processName)
        {
            taskID = taskid;
            this.processName = processName;
        }

        /// <summary>任务ID(业务和表单ID一致)</summary>
        public int TaskID
        {
            get { return taskID; }
            set { taskID = value; }
        }

        /// <summary>当前步骤ID（BPM服务填写）</summary>
        public int StepID { get; set; }

        /// <summary>当前步骤名称（BPM服务填写）</summary>
        public string StepName { get; set; } = "";

        /// <summary>操作类型（BPM服务填写）</summary>
        public string ActionType { get; set; }

        /// <summary>
        /// 取步骤名称
        /// </summary>
        public string GetStepName(int stepid)
        {
            return BPMUtility.GetStepName(stepid);
        }

        /// <summary>
        /// 取多个步骤的名称
        /// </summary>
        public string[] GetStepNames(int[] stepids)
        {
            return Array.ConvertAll(stepids, GetStepName);
        }

        #region 事件
        /// <summary>任务提交和审批前执行</summary>
        public virtual bool BeforeStepApproved(bool isBatchApproved, string Method, XmlDocument doc) { return true; }
        /// <summary>步骤审批通过后</summary>
        public virtual string StepApproved(int stepid) { return ""; }
        /// <summary>批量审批步骤通过后</summary>
        public virtual string StepBtachApproved(bool isTaskFinish, int stepid) { return ""; }
        /// <summary>任务审批通过前</summary>
        public virtual bool BeforeApproved() { return true; }
        /// <summary>任务审批通过后</summary>
        public virtual string Approved() { return ""; }
        /// <summary>拒绝前</summary>
        public virtual bool BeforeReject(bool fromBPM) { return true; }
        /// <summary>拒绝后</summary>
        public virtual string Reject(bool fromBPM) { return ""; }
        /// <summary>撤销前</summary>
        public virtual bool BeforeAbort(bool fromBPM) { return true; }
        /// <summary>撤销后</summary>
        public virtual string Abort(bool fromBPM) { return ""; }
        /// <summary>任务数据删除前</summary>
        public virtual bool BeforeDelete(bool fromBPM) { return true; }
        /// <summary>任务数据删除后</summary>
        public virtual string TaskDelete(bool fromBPM) { return ""; }
        /// <summary>任务销毁后</summary>
        public virtual string TaskDestroy(bool fromBPM) { return ""; }
        /// <summary>继续前</summary>
        public virtual bool BeforeContinue(bool fromBPM) { return true; }
        /// <summary>继续后</summary>
        public virtual string Continue(bool fromBPM) { return ""; }
        /// <summary>退回重填前</summary>
        public virtual bool BeforeRecedeRestart(bool fromBPM) { return true; }
        /// <summary>退回重填后</summary>
        public virtual string RecedeRestart(bool fromBPM) { return ""; }
        /// <summary>退回某步前</summary>
        public virtual bool BeforeRecedeBack(int fromStepID, int[] toStepIDs) { return true; }
        /// <summary>退回某步后</summary>
        public virtual string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs) { return ""; }
        /// <summary>退回上一步前</summary>
        public virtual bool BeforeRecedeToPrevStep(bool fromBPM) { return true; }
        /// <summary>退回上一步后</summary>
        public virtual string RecedeToPrevStep(bool fromBPM) { return ""; }
        /// <summary>取回重填前</summary>
        public virtual bool BeforePickBackRestart(bool fromBPM) { return true; }
        /// <summary>取回重填后</summary>
        public virtual string PickBackRestart(bool fromBPM) { return ""; }
        /// <summary>跳转前</summary>
        public virtual bool BeforeJump(bool fromBPM, int[] fromStepIds, string toStepName) { return true; }
        /// <summary>跳转后</summary>
        public virtual string Jump(bool fromBPM, int[] fromStepIds, string toStepName) { return ""; }
        /// <summary>节点自定义方法（体系工具>>数据接口里配置，触发时执行）</summary>
        public virtual string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved) { return ""; }
        #endregion
    }
}
