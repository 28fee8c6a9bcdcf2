namespace COSystemLib
{
    /// <summary>
    /// ReturnCode.Code 的取值
    /// </summary>
    public static class ErrorCode
    {
        public const int Success = 100;
    }
}
