// 替身：SQL Server 及 ERP 数据库的简单替身（数据来自 DataSet XML 文件），内置函数（处理类用到的）
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SqlServerStub
{
    /// <summary>标量函数；不认识的函数、窗口函数得 NULL；参数中有缺列时得缺列（条件略去）</summary>
    internal static class SqlFunctions
    {
        private static readonly CultureInfo inv = CultureInfo.InvariantCulture;

        public static object Call(SqlInterpreter engine, FuncCall f, Ctx c)
        {
            if (f.Window) return null;
            switch (f.Name)
            {
                case "COUNT": case "COUNT_BIG": case "SUM": case "AVG": case "MIN": case "MAX":
                    return engine.Aggregate(f, c);
                case "IIF":
                    {
                        if (f.Args.Count < 3) return null;
                        Truth t = engine.Test(f.Args[0], c);
                        return t == Truth.Skip ? Missing.Value : engine.Eval(t == Truth.True ? f.Args[1] : f.Args[2], c);
                    }
                case "COALESCE":
                    foreach (Expr a in f.Args)
                    {
                        object v = engine.Eval(a, c);
                        if (v is Missing) return v;
                        if (!SqlValues.IsNull(v)) return v;
                    }
                    return null;
                case "ISNULL":
                    {
                        if (f.Args.Count < 2) return null;
                        object v = engine.Eval(f.Args[0], c);
                        if (v is Missing) return v;
                        return SqlValues.IsNull(v) ? engine.Eval(f.Args[1], c) : v;
                    }
            }
            var args = new List<object>();
            foreach (Expr a in f.Args)
            {
                object v = a is StarExpr ? null : engine.Eval(a, c);
                if (v is Missing) return v;
                args.Add(SqlValues.IsNull(v) ? null : v);
            }
            object a0 = args.Count > 0 ? args[0] : null, a1 = args.Count > 1 ? args[1] : null, a2 = args.Count > 2 ? args[2] : null;
            string s0 = SqlValues.Str(a0);
            switch (f.Name)
            {
                case "CAST":
                    return SqlValues.ConvertTo(a0, f.Type);
                case "CONVERT":
                    {
                        decimal style;
                        return SqlValues.ConvertTo(a0, f.Type, SqlValues.TryNumber(a1, out style) ? (int)style : -1);
                    }
                case "NULLIF":
                    return a0 != null && a1 != null && SqlValues.Compare(a0, a1) == 0 ? null : a0;
                case "LEN":
                    return s0 == null ? null : (object)s0.TrimEnd(' ').Length;
                case "DATALENGTH":
                    return s0 == null ? null : (object)(a0 is string ? s0.Length * 2 : s0.Length);
                case "LEFT":
                    {
                        int? n = Int(a1);
                        if (s0 == null || n == null) return null;
                        return s0.Substring(0, Math.Max(0, Math.Min(n.Value, s0.Length)));
                    }
                case "RIGHT":
                    {
                        int? n = Int(a1);
                        if (s0 == null || n == null) return null;
                        int k = Math.Max(0, Math.Min(n.Value, s0.Length));
                        return s0.Substring(s0.Length - k);
                    }
                case "SUBSTRING":
                    {
                        int? start = Int(a1), len = Int(a2);
                        if (s0 == null || start == null || len == null) return null;
                        // 从第 start 个字符起 len 个（start 可为 0 或负数：只取到 start + len - 1）
                        int from = Math.Max(start.Value, 1), to = start.Value + len.Value - 1;
                        if (to < from || from > s0.Length) return "";
                        return s0.Substring(from - 1, Math.Min(to, s0.Length) - from + 1);
                    }
                case "CHARINDEX":
                    {
                        string within = SqlValues.Str(a1);
                        if (s0 == null || within == null) return null;
                        int start = Math.Max(1, Int(a2) ?? 1);
                        if (s0.Length == 0) return 0;
                        int i = start - 1 < within.Length ? within.IndexOf(s0, start - 1, StringComparison.OrdinalIgnoreCase) : -1;
                        return i + 1;
                    }
                case "PATINDEX":
                    {
                        string within = SqlValues.Str(a1);
                        if (s0 == null || within == null) return null;
                        for (int i = 0; i < within.Length; i++)
                            for (int j = within.Length; j > i; j--)
                                if (SqlValues.Like(within.Substring(i, j - i), s0.Trim('%'))) return i + 1;
                        return 0;
                    }
                case "UPPER": return s0 == null ? null : s0.ToUpperInvariant();
                case "LOWER": return s0 == null ? null : s0.ToLowerInvariant();
                case "LTRIM": return s0 == null ? null : s0.TrimStart(' ');
                case "RTRIM": return s0 == null ? null : s0.TrimEnd(' ');
                case "TRIM": return s0 == null ? null : s0.Trim(' ');
                case "REVERSE": return s0 == null ? null : new string(s0.Reverse().ToArray());
                case "REPLACE":
                    {
                        string find = SqlValues.Str(a1), with = SqlValues.Str(a2);
                        if (s0 == null || find == null || with == null) return null;
                        if (find.Length == 0) return s0;
                        return System.Text.RegularExpressions.Regex.Replace(s0, System.Text.RegularExpressions.Regex.Escape(find), with.Replace("$", "$$"), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    }
                case "REPLICATE":
                    {
                        int? n = Int(a1);
                        return s0 == null || n == null || n < 0 ? null : string.Concat(Enumerable.Repeat(s0, n.Value));
                    }
                case "SPACE":
                    {
                        int? n = Int(a0);
                        return n == null || n < 0 ? null : new string(' ', n.Value);
                    }
                case "STUFF":
                    {
                        int? start = Int(a1), len = Int(args.Count > 2 ? args[2] : null);
                        string insert = SqlValues.Str(args.Count > 3 ? args[3] : null) ?? "";
                        if (s0 == null || start == null || len == null || start < 1 || start > s0.Length) return null;
                        return s0.Substring(0, start.Value - 1) + insert + s0.Substring(Math.Min(s0.Length, start.Value - 1 + len.Value));
                    }
                case "CONCAT":
                    return string.Concat(args.Select(a => SqlValues.Str(a) ?? ""));
                case "STR":
                    {
                        decimal d;
                        return SqlValues.TryNumber(a0, out d) ? Math.Round(d, 0).ToString(inv).PadLeft(Int(a1) ?? 10) : null;
                    }
                case "CHAR":
                case "NCHAR":
                    {
                        int? n = Int(a0);
                        return n == null ? null : ((char)n.Value).ToString();
                    }
                case "ASCII":
                case "UNICODE":
                    return string.IsNullOrEmpty(s0) ? null : (object)(int)s0[0];
                case "GETDATE": case "SYSDATETIME": case "CURRENT_TIMESTAMP":
                    return DateTime.Now;
                case "GETUTCDATE": case "SYSUTCDATETIME":
                    return DateTime.UtcNow;
                case "YEAR": case "MONTH": case "DAY":
                    {
                        DateTime d;
                        if (!Date(a0, out d)) return null;
                        return f.Name == "YEAR" ? d.Year : f.Name == "MONTH" ? d.Month : d.Day;
                    }
                case "DATEPART":
                    {
                        DateTime d;
                        return Date(a1, out d) ? (object)DatePart(s0, d) : null;
                    }
                case "DATENAME":
                    {
                        DateTime d;
                        return Date(a1, out d) ? Convert.ToString(DatePart(s0, d), inv) : null;
                    }
                case "DATEADD":
                    {
                        DateTime d;
                        decimal n;
                        if (!Date(a2, out d) || !SqlValues.TryNumber(a1, out n)) return null;
                        return DateAdd(s0, (int)n, d);
                    }
                case "DATEDIFF":
                case "DATEDIFF_BIG":
                    {
                        DateTime x, y;
                        if (!Date(a1, out x) || !Date(a2, out y)) return null;
                        return DateDiff(s0, x, y);
                    }
                case "EOMONTH":
                    {
                        DateTime d;
                        if (!Date(a0, out d)) return null;
                        d = new DateTime(d.Year, d.Month, 1).AddMonths(1 + (Int(a1) ?? 0)).AddDays(-1);
                        return d;
                    }
                case "ISDATE":
                    {
                        DateTime d;
                        return a0 != null && SqlValues.TryDate(a0, out d) ? 1 : 0;
                    }
                case "ISNUMERIC":
                    {
                        decimal d;
                        return a0 != null && SqlValues.TryNumber(a0, out d) ? 1 : 0;
                    }
                case "ABS":
                    {
                        decimal d;
                        if (!SqlValues.TryNumber(a0, out d)) return null;
                        return SqlValues.IsIntegral(a0) ? (object)Math.Abs(Convert.ToInt64(a0)) : Math.Abs(d);
                    }
                case "CEILING":
                case "FLOOR":
                    {
                        decimal d;
                        if (!SqlValues.TryNumber(a0, out d)) return null;
                        return f.Name == "CEILING" ? Math.Ceiling(d) : Math.Floor(d);
                    }
                case "ROUND":
                    {
                        decimal d;
                        if (!SqlValues.TryNumber(a0, out d)) return null;
                        int digits = Int(a1) ?? 0;
                        if (digits >= 0) return Math.Round(d, Math.Min(digits, 28), MidpointRounding.AwayFromZero);
                        decimal p = (decimal)Math.Pow(10, -digits);
                        return Math.Round(d / p, MidpointRounding.AwayFromZero) * p;
                    }
                case "SIGN":
                    {
                        decimal d;
                        return SqlValues.TryNumber(a0, out d) ? (object)Math.Sign(d) : null;
                    }
                case "POWER":
                    {
                        decimal x, y;
                        return SqlValues.TryNumber(a0, out x) && SqlValues.TryNumber(a1, out y) ? (object)Math.Pow((double)x, (double)y) : null;
                    }
                case "NEWID":
                    return Guid.NewGuid().ToString().ToUpperInvariant();
                case "OBJECT_ID":
                    return engine.ObjectId(s0);
                case "DB_NAME":
                    return "ERP";
                case "SCOPE_IDENTITY":
                    return engine.LastIdentity;
                case "IDENT_CURRENT":
                    return engine.IdentCurrent(s0);
            }
            return null;
        }

        private static int? Int(object v)
        {
            decimal d;
            if (!SqlValues.TryNumber(v, out d)) return null;
            return (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, decimal.Truncate(d)));
        }

        private static bool Date(object v, out DateTime d)
        {
            if (SqlValues.IsNumber(v)) { d = new DateTime(1900, 1, 1).AddDays(Convert.ToDouble(v, inv)); return true; }
            return SqlValues.TryDate(v, out d);
        }

        private static string Part(string p)
        {
            switch ((p ?? "").ToLowerInvariant())
            {
                case "year": case "yy": case "yyyy": return "year";
                case "quarter": case "qq": case "q": return "quarter";
                case "month": case "mm": case "m": return "month";
                case "dayofyear": case "dy": case "y": return "dayofyear";
                case "day": case "dd": case "d": return "day";
                case "week": case "wk": case "ww": return "week";
                case "weekday": case "dw": case "w": return "weekday";
                case "hour": case "hh": return "hour";
                case "minute": case "mi": case "n": return "minute";
                case "second": case "ss": case "s": return "second";
                case "millisecond": case "ms": return "millisecond";
            }
            return p;
        }

        private static int DatePart(string part, DateTime d)
        {
            switch (Part(part))
            {
                case "year": return d.Year;
                case "quarter": return (d.Month - 1) / 3 + 1;
                case "month": return d.Month;
                case "dayofyear": return d.DayOfYear;
                case "day": return d.Day;
                case "week": return CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(d, CalendarWeekRule.FirstDay, DayOfWeek.Sunday);
                case "weekday": return (int)d.DayOfWeek + 1;
                case "hour": return d.Hour;
                case "minute": return d.Minute;
                case "second": return d.Second;
                case "millisecond": return d.Millisecond;
            }
            return 0;
        }

        private static DateTime DateAdd(string part, int n, DateTime d)
        {
            switch (Part(part))
            {
                case "year": return d.AddYears(n);
                case "quarter": return d.AddMonths(3 * n);
                case "month": return d.AddMonths(n);
                case "week": return d.AddDays(7 * n);
                case "hour": return d.AddHours(n);
                case "minute": return d.AddMinutes(n);
                case "second": return d.AddSeconds(n);
                case "millisecond": return d.AddMilliseconds(n);
                default: return d.AddDays(n);
            }
        }

        /// <summary>跨过的边界数（同 SQL Server）</summary>
        private static long DateDiff(string part, DateTime x, DateTime y)
        {
            switch (Part(part))
            {
                case "year": return y.Year - x.Year;
                case "quarter": return (y.Year - x.Year) * 4 + (y.Month - 1) / 3 - (x.Month - 1) / 3;
                case "month": return (y.Year - x.Year) * 12 + y.Month - x.Month;
                case "week": return (long)Math.Floor((y.Date.AddDays(-(int)y.DayOfWeek) - x.Date.AddDays(-(int)x.DayOfWeek)).TotalDays / 7);
                case "hour": return (long)(Trunc(y, TimeSpan.TicksPerHour) - Trunc(x, TimeSpan.TicksPerHour)) / TimeSpan.TicksPerHour;
                case "minute": return (long)(Trunc(y, TimeSpan.TicksPerMinute) - Trunc(x, TimeSpan.TicksPerMinute)) / TimeSpan.TicksPerMinute;
                case "second": return (long)(Trunc(y, TimeSpan.TicksPerSecond) - Trunc(x, TimeSpan.TicksPerSecond)) / TimeSpan.TicksPerSecond;
                case "millisecond": return (long)(Trunc(y, TimeSpan.TicksPerMillisecond) - Trunc(x, TimeSpan.TicksPerMillisecond)) / TimeSpan.TicksPerMillisecond;
                default: return (long)(y.Date - x.Date).TotalDays;
            }
        }

        private static long Trunc(DateTime d, long unit) { return d.Ticks / unit * unit; }
    }
}
