namespace COSystemLib.Util
{
    /// <summary>
    /// 编码
    /// </summary>
    public static class Encode
    {
    }
}
