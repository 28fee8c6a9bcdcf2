// 替身：SQL Server 及 ERP 数据库的简单替身（数据来自 DataSet XML 文件），值的比较、运算与类型转换
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SqlServerStub
{
    /// <summary>表中没有的列（或未声明的变量）的值：含它的条件按原规则略去，选出时为 NULL</summary>
    internal sealed class Missing
    {
        public static readonly Missing Value = new Missing();
        private Missing() { }
    }

    /// <summary>条件的结果：真、假、未知（NULL），Skip = 条件因缺列而略去（在 AND / OR 中不起作用，单独时算真）</summary>
    internal enum Truth { True, False, Unknown, Skip }

    internal static class SqlValues
    {
        private static readonly CultureInfo inv = CultureInfo.InvariantCulture;

        public static bool IsNull(object v) { return v == null || v is DBNull; }

        public static bool IsIntegral(object v)
        {
            return v is int || v is long || v is short || v is byte || v is sbyte || v is ushort || v is uint || v is ulong || v is bool;
        }

        public static bool IsNumber(object v)
        {
            return IsIntegral(v) || v is decimal || v is double || v is float;
        }

        /// <summary>数值：数字本身，或可读作数字的文本（不接受千分位、货币符号）</summary>
        public static bool TryNumber(object v, out decimal d)
        {
            d = 0;
            if (IsNull(v) || v is Missing) return false;
            if (v is bool) { d = (bool)v ? 1 : 0; return true; }
            if (v is double || v is float)
            {
                double x = Convert.ToDouble(v, inv);
                if (double.IsNaN(x) || double.IsInfinity(x) || Math.Abs(x) > 7.9e28) return false;
                d = (decimal)x;
                return true;
            }
            if (IsNumber(v)) { d = Convert.ToDecimal(v, inv); return true; }
            string s = v as string;
            return s != null && decimal.TryParse(s.Trim(), NumberStyles.Float, inv, out d);
        }

        /// <summary>日期：DateTime，或像日期的文本（含 - / : 之一）</summary>
        public static bool TryDate(object v, out DateTime d)
        {
            d = DateTime.MinValue;
            if (v is DateTime) { d = (DateTime)v; return true; }
            if (v is DateTimeOffset) { d = ((DateTimeOffset)v).DateTime; return true; }
            string s = v as string;
            if (s == null) return false;
            s = s.Trim();
            if (s.Length == 8 && s.All(char.IsDigit))
                return DateTime.TryParseExact(s, "yyyyMMdd", inv, DateTimeStyles.None, out d);
            if (s.IndexOfAny(new[] { '-', '/', ':' }) < 0 || !s.Any(char.IsDigit)) return false;
            return DateTime.TryParse(s, inv, DateTimeStyles.AllowWhiteSpaces, out d);
        }

        /// <summary>比较两个非 NULL 值：都像数字按数值，都像日期按日期，否则按文本（不分大小写、忽略尾部空格）</summary>
        public static int Compare(object a, object b)
        {
            decimal x, y;
            if ((a is double || b is double || a is float || b is float) && IsNumber(a) && IsNumber(b))
                return Convert.ToDouble(a, inv).CompareTo(Convert.ToDouble(b, inv));
            if (TryNumber(a, out x) && TryNumber(b, out y)) return x.CompareTo(y);
            DateTime d, e;
            if (TryDate(a, out d) && TryDate(b, out e)) return d.CompareTo(e);
            return string.Compare(Str(a).TrimEnd(), Str(b).TrimEnd(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>值的文本：日期 yyyy-MM-dd HH:mm:ss，数字按不变区域</summary>
        public static string Str(object v)
        {
            if (IsNull(v) || v is Missing) return null;
            if (v is DateTime) return ((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss", inv);
            if (v is bool) return (bool)v ? "1" : "0";
            if (v is double) return ((double)v).ToString("R", inv);
            if (v is byte[]) return "0x" + BitConverter.ToString((byte[])v).Replace("-", "");
            return Convert.ToString(v, inv);
        }

        /// <summary>去重、分组用的键：相等（Compare == 0）的值键相同</summary>
        public static string Key(object v)
        {
            if (IsNull(v) || v is Missing) return "\u0000";
            decimal d;
            if (TryNumber(v, out d)) return "n" + (d / 1.0000000000000000000000000000m).ToString(inv);
            DateTime t;
            if (TryDate(v, out t)) return "d" + t.Ticks;
            return "s" + Str(v).TrimEnd().ToUpperInvariant();
        }

        public static string RowKey(object[] values)
        {
            var sb = new StringBuilder();
            foreach (object v in values) sb.Append(Key(v)).Append('\u0001');
            return sb.ToString();
        }

        /// <summary>+ - * / % &amp; | ^</summary>
        public static object Arith(string op, object a, object b)
        {
            if (a is Missing || b is Missing) return Missing.Value;
            if (IsNull(a) || IsNull(b)) return null;
            if (op == "+")
            {
                if (a is string && b is string) return (string)a + (string)b;
                if (a is DateTime && !(b is DateTime)) { decimal n; return TryNumber(b, out n) ? (object)((DateTime)a).AddDays((double)n) : null; }
                if (b is DateTime && !(a is DateTime)) { decimal n; return TryNumber(a, out n) ? (object)((DateTime)b).AddDays((double)n) : null; }
                decimal x, y;
                if ((a is string || b is string) && !(TryNumber(a, out x) && TryNumber(b, out y))) return Str(a) + Str(b);
            }
            if (op == "-" && a is DateTime)
            {
                if (b is DateTime) return ((DateTime)a - (DateTime)b).TotalDays;
                decimal n;
                return TryNumber(b, out n) ? (object)((DateTime)a).AddDays(-(double)n) : null;
            }
            decimal m, k;
            if (!TryNumber(a, out m) || !TryNumber(b, out k)) return null;
            bool integral = IntegralLike(a) && IntegralLike(b);
            if (op == "&" || op == "|" || op == "^")
            {
                long p = (long)m, q = (long)k;
                return Narrow(op == "&" ? p & q : op == "|" ? p | q : p ^ q, a, b);
            }
            if ((a is double || b is double || a is float || b is float) && op != "%")
            {
                double p = Convert.ToDouble(m), q = Convert.ToDouble(k);
                switch (op)
                {
                    case "+": return p + q;
                    case "-": return p - q;
                    case "*": return p * q;
                    case "/": return q == 0 ? (object)null : p / q;
                }
            }
            switch (op)
            {
                case "+": return integral ? Narrow((long)(m + k), a, b) : (object)(m + k);
                case "-": return integral ? Narrow((long)(m - k), a, b) : (object)(m - k);
                case "*": return integral ? Narrow((long)(m * k), a, b) : (object)(m * k);
                case "/":
                    if (k == 0) return null;
                    return integral ? Narrow((long)decimal.Truncate(m / k), a, b) : (object)(m / k);
                case "%":
                    if (k == 0) return null;
                    return integral ? Narrow((long)(m % k), a, b) : (object)(m % k);
            }
            return null;
        }

        /// <summary>整数或读作整数的文本</summary>
        private static bool IntegralLike(object v)
        {
            if (IsIntegral(v)) return true;
            string s = v as string;
            long l;
            return s != null && long.TryParse(s.Trim(), NumberStyles.AllowLeadingSign, inv, out l);
        }

        private static object Narrow(long v, object a, object b)
        {
            if ((a is int || a is short || a is byte || a is bool) && (b is int || b is short || b is byte || b is bool) && v >= int.MinValue && v <= int.MaxValue) return (int)v;
            return v;
        }

        public static bool IsStringType(string name)
        {
            switch (name.ToLowerInvariant())
            {
                case "char": case "varchar": case "nchar": case "nvarchar": case "text": case "ntext": case "sysname": case "uniqueidentifier": case "xml":
                    return true;
            }
            return false;
        }

        /// <summary>CAST / CONVERT / 赋给已声明类型的变量；转不了的为 NULL</summary>
        public static object ConvertTo(object v, SqlType t, int style = -1)
        {
            if (v is Missing) return v;
            if (IsNull(v) || t == null) return IsNull(v) ? null : v;
            string name = t.Name.ToLowerInvariant();
            if (IsStringType(name))
            {
                string s = v is DateTime ? DateText((DateTime)v, style) : Str(v);
                int len = t.Length;
                if (len > 0 && s.Length > len) s = s.Substring(0, len);
                return s;
            }
            decimal d;
            DateTime dt;
            switch (name)
            {
                case "int": case "smallint": case "tinyint":
                    return TryNumber(v, out d) && Math.Abs(d) < 2147483648m ? (object)(int)decimal.Truncate(d) : null;
                case "bigint":
                    return TryNumber(v, out d) ? (object)(long)decimal.Truncate(d) : null;
                case "bit":
                    if (v is string && ((string)v).Trim().Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
                    if (v is string && ((string)v).Trim().Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
                    return TryNumber(v, out d) ? (object)(d != 0) : null;
                case "decimal": case "numeric": case "money": case "smallmoney":
                    return TryNumber(v, out d) ? (object)d : null;
                case "float": case "real":
                    return TryNumber(v, out d) ? (object)(double)d : v is double ? v : null;
                case "datetime": case "smalldatetime": case "datetime2": case "datetimeoffset":
                    if (TryDate(v, out dt)) return dt;
                    return IsNumber(v) ? (object)new DateTime(1900, 1, 1).AddDays(Convert.ToDouble(v, inv)) : null;
                case "date":
                    return TryDate(v, out dt) ? (object)dt.Date : null;
            }
            return v;
        }

        /// <summary>日期转文本（CONVERT 的样式）</summary>
        public static string DateText(DateTime d, int style)
        {
            switch (style)
            {
                case 23: return d.ToString("yyyy-MM-dd", inv);
                case 112: return d.ToString("yyyyMMdd", inv);
                case 111: return d.ToString("yyyy/MM/dd", inv);
                case 102: return d.ToString("yyyy.MM.dd", inv);
                case 101: return d.ToString("MM/dd/yyyy", inv);
                case 103: return d.ToString("dd/MM/yyyy", inv);
                case 8: case 108: return d.ToString("HH:mm:ss", inv);
                case 121: case 21: return d.ToString("yyyy-MM-dd HH:mm:ss.fff", inv);
                case 126: return d.ToString("yyyy-MM-ddTHH:mm:ss.fff", inv);
                default: return d.ToString("yyyy-MM-dd HH:mm:ss", inv);
            }
        }

        /// <summary>结果集的列类型：各行值同一类型时用它，都为数字时取数值类型，否则为文本</summary>
        public static Type ColumnType(IEnumerable<object> values)
        {
            var types = new HashSet<Type>();
            foreach (object v in values)
                if (!IsNull(v) && !(v is Missing)) types.Add(v.GetType());
            if (types.Count == 0) return typeof(string);
            if (types.Count == 1) return types.First();
            if (types.All(x => x == typeof(int) || x == typeof(long) || x == typeof(short) || x == typeof(byte))) return typeof(long);
            if (types.All(x => x == typeof(double) || x == typeof(float))) return typeof(double);
            if (types.All(x => IsNumericType(x))) return typeof(decimal);
            return typeof(string);
        }

        private static bool IsNumericType(Type t)
        {
            return t == typeof(int) || t == typeof(long) || t == typeof(short) || t == typeof(byte) || t == typeof(decimal) || t == typeof(double) || t == typeof(float);
        }

        /// <summary>LIKE 模式 -> 正则（% _ [...]），不分大小写，忽略尾部空格</summary>
        public static bool Like(string value, string pattern)
        {
            var sb = new StringBuilder("^");
            for (int i = 0; i < pattern.Length; i++)
            {
                char c = pattern[i];
                if (c == '%') sb.Append(".*");
                else if (c == '_') sb.Append('.');
                else if (c == '[')
                {
                    int close = pattern.IndexOf(']', i + 1);
                    if (close < 0) { sb.Append("\\["); continue; }
                    string set = pattern.Substring(i + 1, close - i - 1);
                    if (set.StartsWith("^")) sb.Append("[^").Append(System.Text.RegularExpressions.Regex.Escape(set.Substring(1)).Replace("\\-", "-")).Append(']');
                    else sb.Append('[').Append(System.Text.RegularExpressions.Regex.Escape(set).Replace("\\-", "-")).Append(']');
                    i = close;
                }
                else sb.Append(System.Text.RegularExpressions.Regex.Escape(c.ToString()));
            }
            sb.Append("$");
            return System.Text.RegularExpressions.Regex.IsMatch(value.TrimEnd(), sb.ToString().Replace("\\ ", " "),
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline)
                || System.Text.RegularExpressions.Regex.IsMatch(value, sb.ToString(), System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
        }
    }
}
