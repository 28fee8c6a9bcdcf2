namespace COSystemLib.Service
{
    /// <summary>
    /// 泛微统一待办：接收流程信息（/rest/ofs/ReceiveRequestInfoByJson）的报文
    /// </summary>
    public class FanWeiBPMInfoModel
    {
        /// <summary>异构系统标识</summary>
        public string syscode { get; set; }
        /// <summary>流程实例ID</summary>
        public string flowid { get; set; }
        /// <summary>标题</summary>
        public string requestname { get; set; }
        /// <summary>流程类型名称</summary>
        public string workflowname { get; set; }
        /// <summary>步骤名称（节点名称）</summary>
        public string nodename { get; set; }
        /// <summary>PC地址</summary>
        public string pcurl { get; set; }
        /// <summary>APP地址</summary>
        public string appurl { get; set; }
        /// <summary>创建人</summary>
        public string creator { get; set; }
        /// <summary>创建日期时间</summary>
        public string createdatetime { get; set; }
        /// <summary>接收人</summary>
        public string receiver { get; set; }
        /// <summary>接收日期时间</summary>
        public string receivedatetime { get; set; }
        /// <summary>流程处理状态 0待办 2已办 4办结</summary>
        public string isremark { get; set; }
        /// <summary>流程查看状态 0未读 1已读</summary>
        public string viewtype { get; set; }
    }
}
