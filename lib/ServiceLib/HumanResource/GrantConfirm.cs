namespace ServiceLib.HumanResource
{
    /// <summary>
    /// 薪资发放确认明细的任务状态（HR_Salary_GrantConfirm_Detail.TaskStatus：0 未开始 1 开始 2 已确认 3 已驳回 4 已终止）
    /// </summary>
    public enum GrantConfirmTaskState
    {
        开始 = 1
    }

    /// <summary>
    /// 薪资发放确认流程的步骤标志（HR_Salary_GrantConfirm_Process.StepFlag）
    /// </summary>
    public enum StepState
    {
        End = 1
    }
}
