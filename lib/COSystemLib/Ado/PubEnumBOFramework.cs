namespace COSystemLib.Ado
{
    /// <summary>
    /// 业务对象框架枚举
    /// </summary>
    public class PubEnumBOFramework
    {
        /// <summary>
        /// ReturnCode.Code 取值
        /// </summary>
        public enum CodeValue
        {
            SUCCESS = 100,
            Exception = -999
        }
    }
}
