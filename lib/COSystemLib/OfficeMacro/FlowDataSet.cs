using System;
using System.Collections.Generic;

namespace COSystemLib.OfficeMacro
{
    /// <summary>
    /// 流程表单数据（一个表单的全部表）
    /// </summary>
    public class FlowDataSet
    {
        /// <summary>表</summary>
        public List<FlowDataTable> Tables { get; } = new List<FlowDataTable>();
    }

    /// <summary>
    /// 流程表单中的一个表
    /// </summary>
    public class FlowDataTable
    {
        /// <summary>表名</summary>
        public string TableName { get; set; }
        /// <summary>数据源名称，默认数据源为空或 Default</summary>
        public string DataSourceName { get; set; }
        /// <summary>是否明细（可重复）表</summary>
        public bool IsRepeatableTable { get; set; }
        /// <summary>是否允许添加记录</summary>
        public bool AllowAddRecord { get; set; }
        /// <summary>行</summary>
        public List<FlowDataRow> Rows { get; } = new List<FlowDataRow>();
    }

    /// <summary>
    /// 流程表单中的一行：列名 -> 值
    /// </summary>
    public class FlowDataRow : Dictionary<string, object>
    {
    }

    /// <summary>
    /// 表的标识
    /// </summary>
    public static class TableIdentityHelper
    {
        /// <summary>
        /// 是否默认数据源（空或 Default）
        /// </summary>
        public static bool IsDefaultDataSource(string dataSourceName)
        {
            return string.IsNullOrEmpty(dataSourceName) || string.Equals(dataSourceName, "Default", StringComparison.OrdinalIgnoreCase);
        }
    }
}
