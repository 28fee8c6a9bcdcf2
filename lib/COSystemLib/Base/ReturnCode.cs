namespace COSystemLib.Base
{
    /// <summary>
    /// 返回结果：Code = 100 成功，小于 0 失败；Summary/Message 为提示信息
    /// </summary>
    public class ReturnCode
    {
        public int Code;
        public string Summary = "";
        public string Message = "";
    }
}
