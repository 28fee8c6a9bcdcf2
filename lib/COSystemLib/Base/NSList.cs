using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

namespace COSystemLib.Base
{
    /// <summary>
    /// 实体列表：DataTable 每行生成一个实体，列名对应属性名（先找同名的，再找不分大小写的）
    /// </summary>
    public class NSList<T> : List<T> where T : NSEntityBase, new()
    {
        /// <summary>
        /// 总记录数（分页时）
        /// </summary>
        public int RecodeCount { get; set; }

        public NSList(DataTable dt)
        {
            foreach (DataRow row in dt.Rows)
            {
                T item = new T();
                foreach (DataColumn col in dt.Columns)
                {
                    // 先取与列名完全相同的属性，没有时才取大小写不同的（实体可有 TaskID 与 TaskId 两个属性）
                    PropertyInfo p = typeof(T).GetProperty(col.ColumnName, BindingFlags.Public | BindingFlags.Instance)
                        ?? typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(x => string.Equals(x.Name, col.ColumnName, StringComparison.OrdinalIgnoreCase));
                    if (p == null || !p.CanWrite || row[col] == DBNull.Value) continue;
                    p.SetValue(item, Convert.ChangeType(row[col], p.PropertyType), null);
                }
                Add(item);
            }
        }
    }
}
