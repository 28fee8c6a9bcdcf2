namespace WyglClass.StoreHouse
{
    /// <summary>
    /// 单据流程状态（SH_StoreHouseBill.TaskCheckStatus）：0未处理 1处理中 2已处理 3拒绝 4退回 5取消 6删除
    /// </summary>
    public enum BillTaskFlow
    {
        /// <summary>可创建（未处理）</summary>
        canCreate = 0,
        /// <summary>拒绝</summary>
        reject = 3,
        /// <summary>退回</summary>
        backChange = 4,
        /// <summary>撤回（退回后可重新发起）</summary>
        chehui = 4,
        /// <summary>取消</summary>
        cancel = 5,
        /// <summary>作废（取消后可重新发起）</summary>
        despeans = 5,
        /// <summary>删除</summary>
        Delete = 6
    }
}
