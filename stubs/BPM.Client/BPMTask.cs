// 替身：BPM 引擎（FlowPortal）客户端 SDK 的简单替身——任务与步骤，读自引擎的表 BPMInstTasks、BPMInstProcSteps
using System;
using System.Data;
using System.Linq;

namespace BPM.Client
{
    /// <summary>
    /// 任务的一个步骤（表 BPMInstProcSteps 的一行）
    /// </summary>
    public class BPMProcStep
    {
        public int StepID { get; set; }
        public int TaskID { get; set; }
        public string NodeName { get; set; }
        public string SubNodeName { get; set; }
        public bool IsHumanStep { get; set; }
        public bool AutoProcess { get; set; }
        public bool Share { get; set; }
        public string Memo { get; set; }
        public int OwnerPositionID { get; set; }
        public string OwnerAccount { get; set; }
        public string OwnerFullName { get; set; }
        public string AgentAccount { get; set; }
        public string AgentFullName { get; set; }
        public string HandlerAccount { get; set; }
        public string HandlerFullName { get; set; }
        public string ConsignOwnerAccount { get; set; }
        public int BelongConsignID { get; set; }
        public string SelAction { get; set; }
        public string Comments { get; set; }
        public DateTime FinishAt { get; set; }
        public bool Finished { get; set; }
        public int StandardMinutesWork { get; set; }
        public int UsedMinutesWork { get; set; }

        public string OwnerDisplayName
        {
            get { return string.IsNullOrEmpty(OwnerFullName) ? OwnerAccount : OwnerFullName; }
        }

        public string AgentDisplayName
        {
            get { return string.IsNullOrEmpty(AgentFullName) ? AgentAccount : AgentFullName; }
        }

        /// <summary>
        /// 读一个步骤，没有时抛 BPMException
        /// </summary>
        public static BPMProcStep Load(BPMConnection cn, int stepID)
        {
            DataTable dt = cn.Query("SELECT * FROM BPMInstProcSteps WHERE StepID=@StepID", "@StepID", stepID);
            if (dt.Rows.Count == 0)
            {
                throw new BPMException("步骤不存在：" + stepID);
            }
            return Read(cn, dt.Rows[0]);
        }

        internal static BPMProcStep Read(BPMConnection cn, DataRow row)
        {
            BPMProcStep step = new BPMProcStep();
            step.StepID = BPMConnection.Int(row, "StepID");
            step.TaskID = BPMConnection.Int(row, "TaskID");
            step.NodeName = BPMConnection.Str(row, "NodeName");
            step.SubNodeName = BPMConnection.Str(row, "SubNodeName");
            step.IsHumanStep = BPMConnection.Bool(row, "HumanStep");
            step.AutoProcess = BPMConnection.Bool(row, "AutoProcess");
            step.Share = BPMConnection.Bool(row, "Share");
            step.Memo = BPMConnection.Str(row, "Memo");
            step.OwnerPositionID = BPMConnection.Int(row, "OwnerPositionID");
            step.OwnerAccount = BPMConnection.Str(row, "OwnerAccount");
            step.OwnerFullName = cn.FullName(step.OwnerAccount);
            step.AgentAccount = BPMConnection.Str(row, "AgentAccount");
            step.AgentFullName = cn.FullName(step.AgentAccount);
            step.HandlerAccount = BPMConnection.Str(row, "HandlerAccount");
            step.HandlerFullName = cn.FullName(step.HandlerAccount);
            step.ConsignOwnerAccount = BPMConnection.Str(row, "ConsignOwnerAccount");
            step.BelongConsignID = BPMConnection.Str(row, "BelongConsignID") == "" ? -1 : BPMConnection.Int(row, "BelongConsignID"); // 不属于加签时为 -1
            step.SelAction = BPMConnection.Str(row, "SelAction");
            step.Comments = BPMConnection.Str(row, "Comments");
            step.FinishAt = BPMConnection.Date(row, "FinishAt");
            step.Finished = step.FinishAt != DateTime.MinValue;
            step.StandardMinutesWork = BPMConnection.Int(row, "StandardMinutesWork");
            step.UsedMinutesWork = BPMConnection.Int(row, "UsedMinutesWork");
            return step;
        }
    }

    /// <summary>
    /// 步骤列表
    /// </summary>
    public class BPMStepCollection : BPMList<BPMProcStep>
    {
    }

    /// <summary>
    /// 任务（表 BPMInstTasks 的一行）
    /// </summary>
    public class BPMTask
    {
        /// <summary>
        /// 打开任务，没有时抛 BPMException
        /// </summary>
        public void Open(BPMConnection cn, int taskID)
        {
            if (cn.Query("SELECT * FROM BPMInstTasks WHERE TaskID=@TaskID", "@TaskID", taskID).Rows.Count == 0)
            {
                throw new BPMException("任务不存在：" + taskID);
            }
        }

        /// <summary>
        /// 任务的全部步骤，按 StepID 排序
        /// </summary>
        public static BPMStepCollection GetAllSteps(BPMConnection cn, int taskID)
        {
            BPMStepCollection steps = new BPMStepCollection();
            DataTable dt = cn.Query("SELECT * FROM BPMInstProcSteps WHERE TaskID=@TaskID", "@TaskID", taskID);
            steps.AddRange(dt.Rows.Cast<DataRow>().Select(r => BPMProcStep.Read(cn, r)).OrderBy(s => s.StepID));
            return steps;
        }

        /// <summary>
        /// 任务正在处理中（未完成）的步骤
        /// </summary>
        public static BPMStepCollection GetInProcessSteps(BPMConnection cn, int taskID)
        {
            BPMStepCollection steps = new BPMStepCollection();
            steps.AddRange(GetAllSteps(cn, taskID).Where(s => !s.Finished));
            return steps;
        }
    }

    /// <summary>
    /// 待办任务列表的一项
    /// </summary>
    public class BPMTaskListItem : IPackableItem
    {
        public int TaskID { get; set; }
        public int StepID { get; set; }
        public string ProcessName { get; set; }
        public string StepName { get; set; }
        public string StepPath { get; set; }
        public int OwnerPositionID { get; set; }
        public string OwnerAccount { get; set; }
        public string OwnerFullName { get; set; }
        public string AgentAccount { get; set; }
        public string AgentFullName { get; set; }
        public DateTime CreateAt { get; set; }
        public DateTime ReceiveAt { get; set; }
        public string Description { get; set; }
        public string SerialNum { get; set; }
        public bool Share { get; set; }
        public TaskState TaskState { get; set; }
        public DateTime TimeoutFirstNotifyDate { get; set; }
        public DateTime TimeoutDeadline { get; set; }
        public int TimeoutNotifyCount { get; set; }
        public int ParentTaskID { get; set; }
        public int ParentStepID { get; set; }
        public string ParentStepName { get; set; }
    }

    /// <summary>
    /// 待办任务列表
    /// </summary>
    public class BPMTaskListCollection : BPMList<BPMTaskListItem>
    {
    }
}
