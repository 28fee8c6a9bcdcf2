namespace COSystemLib.Service
{
    /// <summary>
    /// 泛微统一待办接口的返回
    /// </summary>
    public class FanWeiBPMReturnModel
    {
        /// <summary>结果 1成功 0失败</summary>
        public string operResult { get; set; }
        /// <summary>说明</summary>
        public string message { get; set; }
    }
}
