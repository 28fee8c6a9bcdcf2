namespace COSystemLib
{
    /// <summary>
    /// 业务单据审批状态（IsSubmitCheck）
    /// </summary>
    public enum ApprovalStatus
    {
        /// <summary>审批通过</summary>
        Agree = 2
    }
}
