// 替身：SQL Server 及 ERP 数据库的简单替身（数据来自 DataSet XML 文件），执行命令：查询表、存储过程结果集与日志
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStub
{
    /// <summary>
    /// 一个连接的状态：所连的库、临时表（#t）、事务中改过的表
    /// </summary>
    public sealed class StubSession
    {
        public readonly Dictionary<string, DataTable> TempTables = new Dictionary<string, DataTable>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Initial Catalog，未给出为 ""（主库）</summary>
        public string Database = "";
        /// <summary>事务中：改过的表 -> 改前的副本（事务中新加的表为 null）；不在事务中为 null</summary>
        internal Dictionary<DataTable, DataTable> Undo;
    }

    /// <summary>
    /// 执行命令（ADO.NET 提供程序与其它前端共用）。文本命令由 SqlInterpreter 逐条执行：DECLARE / SET / SELECT @v = ...、IF / ELSE /
    /// BEGIN ... END、exec(@SQL) 与 sp_executesql、#临时表与 @表变量、f_splitstr；每个不是赋值的 SELECT 按种子表求一个结果集
    /// （选出的列、WHERE 的各种条件、连接、分组与聚合、子查询、UNION、ORDER BY、TOP）；条件中引用种子表没有的列时该条件略去。
    /// 存储过程答与过程同名的表（后续结果集：过程名_2、过程名_3 ...）；UPDATE / INSERT / DELETE 改读进来的数据（文件不写），
    /// 答实际影响的行数。每条命令连同参数值写入日志一行：Text|Proc: 命令文本 | @p1=v1; @p2=v2，批中每次写入另记一行
    /// Write: UPDATE|INSERT|DELETE 表 (行数) | @列=值; ...（多行以 " / " 分开）
    /// </summary>
    public static class StubEngine
    {
        private static readonly object journalLock = new object();

        /// <summary>写日志并求结果集；affected：影响的行数，查询为 -1</summary>
        public static DataTable[] Execute(string commandText, CommandType commandType, IList<DbParameter> parameters,
            string dataPath, string journalPath, StubSession session, out int affected)
        {
            string text = (commandText ?? "").Trim();
            Match exec = Regex.Match(text, @"^exec(?:ute)?\s+(?:@\w+\s*=\s*)?([\w\.\[\]#]+)", RegexOptions.IgnoreCase);
            bool proc = commandType == CommandType.StoredProcedure
                || (exec.Success && !LastName(exec.Groups[1].Value).Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) && !Regex.IsMatch(text.Substring(exec.Length), @"\b(select|insert|update|delete|declare|exec|execute)\b", RegexOptions.IgnoreCase));
            affected = 1;
            Journal(journalPath, (proc ? "Proc: " : "Text: ") + commandText, parameters);
            DataSet db = StubDatabase.Get(dataPath, session.Database);
            if (proc)
            {
                string name = LastName(exec.Success && commandType != CommandType.StoredProcedure ? exec.Groups[1].Value : text);
                var list = new List<DataTable>();
                for (int i = 1; db.Tables.Contains(i == 1 ? name : name + "_" + i); i++)
                    list.Add(db.Tables[i == 1 ? name : name + "_" + i].Copy());
                return list.ToArray();
            }
            var engine = new SqlInterpreter(db, session, line => Journal(journalPath, line, null));
            lock (db)
                engine.RunBatch(text, (parameters ?? new DbParameter[0]).Select(p => new KeyValuePair<string, object>(p.ParameterName ?? "", p.Value)));
            affected = engine.Affected;
            return engine.Results.ToArray();
        }

        /// <summary>写读进来的表之前：事务中留下改前的副本</summary>
        internal static void BeforeWrite(StubSession session, DataTable dt)
        {
            if (session.Undo != null && !session.Undo.ContainsKey(dt)) session.Undo[dt] = dt.Copy();
        }

        /// <summary>按列的类型存的值：字符串列存其文本，NULL 为 DBNull</summary>
        internal static object Stored(object v, Type type)
        {
            if (SqlValues.IsNull(v) || v is Missing) return DBNull.Value;
            if (type == typeof(string)) return SqlValues.Str(v);
            return type == typeof(object) || v.GetType() == type ? v : Convert.ChangeType(v, type, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>事务：开始时记下改过的表，提交时忘掉，回滚时把改过的表恢复为改前的副本、去掉事务中新加的表</summary>
        public static void Transaction(StubSession session, string dataPath, bool begin, bool commit)
        {
            Dictionary<DataTable, DataTable> undo = session.Undo;
            session.Undo = begin ? new Dictionary<DataTable, DataTable>() : null;
            if (begin || commit || undo == null) return;
            lock (StubDatabase.Get(dataPath, session.Database))
                foreach (var kv in undo)
                {
                    DataTable dt = kv.Key;
                    if (kv.Value == null)
                    {
                        if (dt.DataSet != null) dt.DataSet.Tables.Remove(dt);
                        continue;
                    }
                    dt.Rows.Clear();
                    foreach (DataColumn c in dt.Columns.Cast<DataColumn>().Where(c => !kv.Value.Columns.Contains(c.ColumnName)).ToList()) dt.Columns.Remove(c);
                    foreach (DataRow r in kv.Value.Rows) dt.Rows.Add(r.ItemArray);
                }
        }

        /// <summary>
        /// 旧规则（读不懂的 SELECT 用）：FROM 后第一张表中符合 WHERE 里简单条件（列 = @变量 | '文本' | 数字，以 AND 连接）的行；
        /// variable 答变量的值，没有该变量时答 Missing.Value（条件略去）
        /// </summary>
        internal static DataTable LegacySelect(string text, Func<string, object> variable, DataSet db)
        {
            Match from = Regex.Match(text, @"\bfrom\s+((?:\[[^\]]+\]|[\w#]+|\.)+)(?:\s+(?:as\s+)?(?!(?:where|join|inner|left|right|full|cross|outer|on|order|group|having|union|with)\b)(\w+))?", RegexOptions.IgnoreCase);
            if (!from.Success || !db.Tables.Contains(LastName(from.Groups[1].Value))) return new DataTable();
            DataTable table = db.Tables[LastName(from.Groups[1].Value)];
            string alias = from.Groups[2].Success ? from.Groups[2].Value : table.TableName;
            var conditions = new List<KeyValuePair<DataColumn, object>>();
            Match where = Regex.Match(text.Substring(from.Index + from.Length), @"\bwhere\b(.*?)(?:\border\s+by\b|\bgroup\s+by\b|\bhaving\b|\bunion\b|;|$)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (where.Success)
            {
                foreach (string part in Regex.Split(where.Groups[1].Value, @"\band\b", RegexOptions.IgnoreCase))
                {
                    Match c = Regex.Match(part, @"^\s*\(*\s*(?:\[?(\w+)\]?\.)?\[?(\w+)\]?\s*=\s*(@\w+|N?'(?:[^']|'')*'|-?\d+(?:\.\d+)?)\s*\)*\s*$", RegexOptions.IgnoreCase);
                    if (!c.Success || !table.Columns.Contains(c.Groups[2].Value)) continue;
                    if (c.Groups[1].Success && !c.Groups[1].Value.Equals(alias, StringComparison.OrdinalIgnoreCase) && !c.Groups[1].Value.Equals(table.TableName, StringComparison.OrdinalIgnoreCase)) continue;
                    string v = c.Groups[3].Value;
                    object value;
                    if (v.StartsWith("@"))
                    {
                        value = variable(v);
                        if (value is Missing) continue;
                    }
                    else if (v.EndsWith("'")) value = v.Substring(v.IndexOf('\'') + 1, v.Length - v.IndexOf('\'') - 2).Replace("''", "'");
                    else value = v;
                    conditions.Add(new KeyValuePair<DataColumn, object>(table.Columns[c.Groups[2].Value], value));
                }
            }
            DataTable result = table.Clone();
            foreach (DataRow row in table.Rows)
                if (conditions.All(c => Same(row[c.Key], c.Value))) result.ImportRow(row);
            return result;
        }

        /// <summary>去掉库名、架构名、方括号：db..T、xx.dbo.[T] -> T</summary>
        internal static string LastName(string name)
        {
            string[] parts = name.Trim().Split('.');
            return parts[parts.Length - 1].Trim().Trim('[', ']');
        }

        /// <summary>按 SQL 比较：NULL 不等于任何值；数字按数值，日期按日期，其余不分大小写、忽略尾部空格</summary>
        private static bool Same(object a, object b)
        {
            if (SqlValues.IsNull(a) || SqlValues.IsNull(b)) return false;
            return SqlValues.Compare(a, b) == 0;
        }

        private static string Str(object v)
        {
            return SqlValues.Str(v) ?? "NULL";
        }

        /// <summary>日志一行：Text|Proc: 命令文本（换行变空格） | @p1=v1; @p2=v2</summary>
        public static void Journal(string path, string line, IList<DbParameter> parameters)
        {
            if (path == null) return;
            if (parameters != null && parameters.Count > 0)
                line += " | " + string.Join("; ", parameters.Select(p => "@" + (p.ParameterName ?? "").TrimStart('@') + "=" + Str(p.Value)));
            line = Regex.Replace(line, @"\s*[\r\n]+\s*", " ").Trim();
            lock (journalLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // 读日志的一方（测试、运行中的查看）可能正开着文件：稍候再写，不丢行
                for (int attempt = 0; ; attempt++)
                {
                    try
                    {
                        File.AppendAllText(path, line + "\n", new UTF8Encoding(false));
                        return;
                    }
                    catch (IOException) when (attempt < 100)
                    {
                        System.Threading.Thread.Sleep(10);
                    }
                }
            }
        }
    }
}
