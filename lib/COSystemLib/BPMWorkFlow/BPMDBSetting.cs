using COSystemLib.Ado;

namespace COSystemLib.BPMWorkFlow
{
    /// <summary>
    /// BPM数据库设置
    /// </summary>
    public static class BPMDBSetting
    {
        /// <summary>
        /// BPM数据库名（System_ParamValue 100801/2）
        /// </summary>
        public static string DBName
        {
            get { return new SystemParamValue().getParamValue("100801", "2"); }
        }

        /// <summary>
        /// 拼SQL用的BPM库前缀：“库名..”，未配置时为空（同库）
        /// </summary>
        public static string DBNameSql
        {
            get
            {
                string name = DBName;
                return string.IsNullOrEmpty(name) ? "" : name + "..";
            }
        }
    }
}
