namespace COSystemLib.Base
{
    /// <summary>
    /// 实体基类：NSList 按列名给同名属性赋值
    /// </summary>
    public class NSEntityBase
    {
    }
}
