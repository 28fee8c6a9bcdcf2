namespace COSystemLib.Service
{
    /// <summary>
    /// 泛微统一待办：删除流程（/rest/ofs/deleteUserRequestInfoByJson）的报文
    /// </summary>
    public class DelFanWeiBPMInfoModel
    {
        /// <summary>异构系统标识</summary>
        public string syscode { get; set; }
        /// <summary>流程实例ID</summary>
        public string flowid { get; set; }
        /// <summary>接收人</summary>
        public string userid { get; set; }
    }
}
