using System.Collections.Generic;
using System.Data;

namespace COSystemLib.Base
{
    /// <summary>
    /// 数据库命令参数列表
    /// </summary>
    public class ParameterList
    {
        internal class Parameter
        {
            public string Name;
            public SqlDbType? Type;
            public int Size;
            public object Value;
        }

        internal List<Parameter> Items = new List<Parameter>();

        public void addParameter(string name, object value)
        {
            Items.Add(new Parameter { Name = name, Value = value });
        }

        public void addParameter(string name, SqlDbType type, int size, object value)
        {
            Items.Add(new Parameter { Name = name, Type = type, Size = size, Value = value });
        }

        /// <summary>
        /// 清空参数
        /// </summary>
        public void clare()
        {
            Items.Clear();
        }
    }
}
