namespace WyglClass.StoreHouse.Model
{
    /// <summary>
    /// ESB 请求报文：{"I_REQUEST":{"REQ_BASEINFO":{...},"MESSAGE":{"REQ_ITEM":{...}}}}
    /// </summary>
    public class ESBReqEntity
    {
        public ESBRequest I_REQUEST { get; set; }
    }

    public class ESBRequest
    {
        public ESBReqBaseInfo REQ_BASEINFO { get; set; }
        public ESBReqMessage MESSAGE { get; set; }
    }

    /// <summary>
    /// 报文头
    /// </summary>
    public class ESBReqBaseInfo
    {
        public string REQ_TRACE_ID { get; set; }
        public string REQ_BSN_ID { get; set; }
        public string BIZTRANSACTIONID { get; set; }
    }

    public class ESBReqMessage
    {
        public ESBReqItem REQ_ITEM { get; set; }
    }

    /// <summary>
    /// 流程回调内容
    /// </summary>
    public class ESBReqItem
    {
        /// <summary>业务类型（流程）ID</summary>
        public string strBTID { get; set; }
        /// <summary>业务单据号</summary>
        public string strBOID { get; set; }
        /// <summary>创建成功 1，失败 0</summary>
        public string bSuccess { get; set; }
        /// <summary>流程实例ID</summary>
        public string iProcInstID { get; set; }
        public string procURL { get; set; }
        public string strMessage { get; set; }
        public string strComment { get; set; }
        public string dtTime { get; set; }
        /// <summary>审批结果：0拒绝 1通过 2删除</summary>
        public string eProcessInstanceResult { get; set; }
        public string strStepName { get; set; }
        public string strApproverId { get; set; }
        /// <summary>返工动作：2退回 3中止</summary>
        public string eAction { get; set; }
    }
}
