using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;

namespace COSystemLib.Base
{
    /// <summary>
    /// 实体列表：DataTable 每行生成一个实体，列名对应属性名（不分大小写）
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
                    PropertyInfo p = typeof(T).GetProperty(col.ColumnName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                    if (p == null || !p.CanWrite || row[col] == DBNull.Value) continue;
                    p.SetValue(item, Convert.ChangeType(row[col], p.PropertyType), null);
                }
                Add(item);
            }
        }
    }
}
