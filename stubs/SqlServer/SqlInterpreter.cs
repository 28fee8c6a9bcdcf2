// 替身：SQL Server 及 ERP 数据库的简单替身（数据来自 DataSet XML 文件），执行一批 T-SQL：变量、IF、动态 SQL、临时表、游标、查询与写入
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStub
{
    /// <summary>内部的表：临时表、表变量、查询结果，以及读进来的种子表</summary>
    internal sealed class Table
    {
        public string Name;
        public List<string> Columns = new List<string>();
        public List<SqlType> Types;
        public List<bool> Identity;
        public List<object[]> Rows = new List<object[]>();
        /// <summary>种子中没有这张表</summary>
        public bool Exists = true;
        /// <summary>来自种子表时，各列的类型</summary>
        public List<Type> SourceTypes;
        /// <summary>种子表：读进来的数据中的表（写入时写回）</summary>
        public DataTable Origin;
        public long NextIdentity = 1;
        /// <summary>单表查询的结果：各行来自的基表行与各列来自的基表列（-1 为算出的列），UPDATE 派生表时写到基表</summary>
        public Source Base;
        public List<object[]> Origins;
        public List<int> BaseColumns;

        public int IndexOf(string column)
        {
            for (int i = 0; i < Columns.Count; i++)
                if (string.Equals(Columns[i], column, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        public static Table Define(string name, List<ColumnDef> defs)
        {
            var t = new Table { Name = name, Types = new List<SqlType>(), Identity = new List<bool>() };
            foreach (ColumnDef c in defs)
            {
                t.Columns.Add(c.Name);
                t.Types.Add(c.Type);
                t.Identity.Add(c.Identity);
            }
            return t;
        }
    }

    internal sealed class Variable
    {
        public SqlType Type;
        public object Value;
        public Table Table;
    }

    /// <summary>FROM 中的一个来源：别名、表</summary>
    internal sealed class Source
    {
        public string Alias, Name;
        public Table Table;
    }

    /// <summary>求值的上下文：当前行（每个来源一组值，null = 外连接补的空行）、外层查询、分组、变量</summary>
    internal sealed class Ctx
    {
        public List<Source> Sources = new List<Source>();
        public object[][] Row;
        public List<object[][]> Group;
        public Ctx Outer;
        public Scope Scope;
        /// <summary>ORDER BY 可用的输出列</summary>
        public List<string> OutNames;
        public object[] OutValues;
        /// <summary>连接的 ON 条件中：缺列按 NULL（不略去，否则成了交叉连接）</summary>
        public bool MissingAsNull;
    }

    /// <summary>一批命令的变量与 CTE（exec(@SQL) 另开一批，看不到外面的变量）</summary>
    internal sealed class Scope
    {
        public readonly Dictionary<string, Variable> Vars = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, Table> Ctes = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);
        public string Text;
    }

    internal enum Flow { Normal, Return, Break, Continue }

    internal sealed class SqlEvalException : Exception
    {
        public SqlEvalException(string message) : base(message) { }
    }

    /// <summary>
    /// 执行一批命令：逐条执行，每个不是赋值的 SELECT 加一个结果集；UPDATE / INSERT / DELETE 改临时表、表变量和读进来的种子数据
    /// （每次写入记日志一行，影响的行数计入 Affected）；读不懂或算不了的 SELECT 按旧规则（FROM 后第一张表 + 简单等值条件）答
    /// </summary>
    internal sealed class SqlInterpreter
    {
        private readonly DataSet db;
        private readonly StubSession session;
        private readonly Dictionary<DataTable, Table> seedCache = new Dictionary<DataTable, Table>();
        private readonly Action<string> journal;
        public readonly List<DataTable> Results = new List<DataTable>();
        /// <summary>各次写入影响的行数之和，没有写入为 -1</summary>
        public int Affected = -1;
        private int rowCount;
        private int depth;
        private readonly Dictionary<string, Cursor> cursors = new Dictionary<string, Cursor>(StringComparer.OrdinalIgnoreCase);
        private int fetchStatus = -1;
        /// <summary>本批最后给出的标识值（SCOPE_IDENTITY、@@IDENTITY），没有为 null</summary>
        public object LastIdentity;

        /// <summary>游标：查询，OPEN 时取出的行（未打开为 null），下一次 FETCH 的位置</summary>
        private sealed class Cursor
        {
            public QueryExpr Query;
            public List<object[]> Rows;
            public int At;
        }

        public SqlInterpreter(DataSet db, StubSession session, Action<string> journal)
        {
            this.db = db;
            this.session = session ?? new StubSession();
            this.journal = journal;
        }

        /// <summary>执行一批；parameters 为命令的参数（作为已赋值的变量）</summary>
        public void RunBatch(string text, IEnumerable<KeyValuePair<string, object>> parameters)
        {
            var scope = new Scope { Text = text };
            if (parameters != null)
                foreach (var p in parameters)
                    scope.Vars[p.Key.StartsWith("@") ? p.Key : "@" + p.Key] = new Variable { Value = SqlValues.IsNull(p.Value) ? null : p.Value };
            Run(scope);
        }

        private void Run(Scope scope)
        {
            if (++depth > 32) throw new SqlEvalException("动态 SQL 嵌套过深");
            try
            {
                List<Stmt> batch;
                try
                {
                    batch = SqlParser.ParseBatch(scope.Text);
                }
                catch (SqlSyntaxException ex)
                {
                    // 切不成词（如未结束的字符串）：整批当作一条读不懂的语句
                    string text = scope.Text.TrimStart();
                    batch = new List<Stmt> { new FailedStmt { Start = 0, End = scope.Text.Length, Error = ex.Message, IsSelect = text.StartsWith("select", StringComparison.OrdinalIgnoreCase) } };
                }
                foreach (Stmt s in batch)
                    if (Exec(s, scope) == Flow.Return) break;
            }
            finally
            {
                depth--;
            }
        }

        // ---------- 语句 ----------
        private Flow Exec(Stmt s, Scope scope)
        {
            try
            {
                return ExecCore(s, scope);
            }
            catch (Exception ex) when (ex is SqlEvalException || ex is SqlSyntaxException || ex is InvalidCastException || ex is FormatException
                || ex is OverflowException || ex is ArgumentException || ex is IndexOutOfRangeException || ex is NullReferenceException || ex is InvalidOperationException)
            {
                System.Diagnostics.Trace.WriteLine("SqlServerStub: " + ex.Message + " in: " + Snippet(s, scope));
                if (s is SelectStmt && !IsAssignment(((SelectStmt)s).Query) && ((SelectStmt)s).Query is SelectSpec && ((SelectSpec)((SelectStmt)s).Query).Into == null)
                    Results.Add(Legacy(Snippet(s, scope), scope));
                return Flow.Normal;
            }
        }

        private static string Snippet(Stmt s, Scope scope)
        {
            int start = Math.Max(0, Math.Min(s.Start, scope.Text.Length));
            int end = Math.Max(start, Math.Min(s.End, scope.Text.Length));
            return scope.Text.Substring(start, end - start);
        }

        private Flow ExecCore(Stmt s, Scope scope)
        {
            var sel = s as SelectStmt;
            if (sel != null)
            {
                WithCtes(sel.Ctes, scope, () => RunSelect(sel.Query, scope));
                return Flow.Normal;
            }
            var decl = s as DeclareStmt;
            if (decl != null)
            {
                foreach (VarDecl d in decl.Vars)
                {
                    var v = new Variable { Type = d.Type };
                    if (d.TableColumns != null) v.Table = Table.Define(d.Name, d.TableColumns);
                    scope.Vars[d.Name] = v;
                    if (d.Init != null) v.Value = SqlValues.ConvertTo(Value(Eval(d.Init, Top(scope))), d.Type);
                }
                return Flow.Normal;
            }
            var set = s as SetStmt;
            if (set != null)
            {
                Assign(scope, set.Var, set.Op, Eval(set.Value, Top(scope)));
                return Flow.Normal;
            }
            var iff = s as IfStmt;
            if (iff != null)
            {
                Truth t = Test(iff.Cond, Top(scope));
                if (t == Truth.True || t == Truth.Skip) return Exec(iff.Then, scope);
                return iff.Else != null ? Exec(iff.Else, scope) : Flow.Normal;
            }
            var loop = s as WhileStmt;
            if (loop != null)
            {
                for (int i = 0; i < 10000; i++)
                {
                    Truth t = Test(loop.Cond, Top(scope));
                    if (t != Truth.True) break;
                    Flow f = Exec(loop.Body, scope);
                    if (f == Flow.Return) return f;
                    if (f == Flow.Break) break;
                }
                return Flow.Normal;
            }
            var block = s as BlockStmt;
            if (block != null)
            {
                foreach (Stmt b in block.Body)
                {
                    Flow f = Exec(b, scope);
                    if (f != Flow.Normal) return f;
                }
                return Flow.Normal;
            }
            var exec = s as ExecStmt;
            if (exec != null)
            {
                foreach (Table t in RunExec(exec, scope)) Results.Add(ToDataTable(t));
                return Flow.Normal;
            }
            var create = s as CreateTableStmt;
            if (create != null)
            {
                if (create.Name.StartsWith("#")) session.TempTables[create.Name] = ToDataTable(Table.Define(create.Name, create.Columns));
                return Flow.Normal;
            }
            var drop = s as DropTableStmt;
            if (drop != null)
            {
                foreach (string n in drop.Names) session.TempTables.Remove(n);
                return Flow.Normal;
            }
            var ins = s as InsertStmt;
            if (ins != null)
            {
                WithCtes(ins.Ctes, scope, () => Insert(ins, scope));
                return Flow.Normal;
            }
            var upd = s as UpdateStmt;
            if (upd != null) { Update(upd, scope); return Flow.Normal; }
            var del = s as DeleteStmt;
            if (del != null) { Delete(del, scope); return Flow.Normal; }
            var dc = s as DeclareCursorStmt;
            if (dc != null)
            {
                cursors[dc.Name] = new Cursor { Query = dc.Query };
                return Flow.Normal;
            }
            var cs = s as CursorStmt;
            if (cs != null)
            {
                Cursor cur;
                if (!cursors.TryGetValue(cs.Name, out cur)) throw new SqlEvalException("游标 " + cs.Name + " 不存在");
                if (cs.Op == "DEALLOCATE") cursors.Remove(cs.Name);
                cur.Rows = cs.Op == "OPEN" ? EvalQuery(cur.Query, Top(scope)).Rows : null;
                cur.At = 0;
                return Flow.Normal;
            }
            var fetch = s as FetchStmt;
            if (fetch != null)
            {
                fetchStatus = -1;
                rowCount = 0;
                Cursor cur;
                if (!cursors.TryGetValue(fetch.Name, out cur) || cur.Rows == null) throw new SqlEvalException("游标 " + fetch.Name + " 没有打开");
                if (cur.At >= cur.Rows.Count) return Flow.Normal;
                object[] row = cur.Rows[cur.At++];
                for (int i = 0; i < fetch.Into.Count && i < row.Length; i++) Assign(scope, fetch.Into[i], "=", row[i]);
                fetchStatus = 0;
                rowCount = 1;
                return Flow.Normal;
            }
            if (s is ReturnStmt) return Flow.Return;
            var lc = s as LoopControlStmt;
            if (lc != null) return lc.Break ? Flow.Break : Flow.Continue;
            var failed = s as FailedStmt;
            if (failed != null)
            {
                System.Diagnostics.Trace.WriteLine("SqlServerStub: " + failed.Error + " in: " + Snippet(s, scope));
                if (failed.IsSelect && !IsAssignmentText(Snippet(s, scope))) Results.Add(Legacy(Snippet(s, scope), scope));
            }
            rowCount = 1;
            return Flow.Normal;
        }

        private static bool IsAssignment(QueryExpr q)
        {
            var spec = q as SelectSpec;
            return spec != null && spec.Items.Any(i => i.AssignVar != null);
        }

        private static bool IsAssignmentText(string text)
        {
            return System.Text.RegularExpressions.Regex.IsMatch(text, @"^\s*select\s+(top\s*\(?\s*\d+\s*\)?\s*)?@\w+\s*=", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        private Ctx Top(Scope scope) { return new Ctx { Scope = scope, Row = new object[0][] }; }

        private void WithCtes(List<Cte> ctes, Scope scope, Action action)
        {
            if (ctes == null || ctes.Count == 0) { action(); return; }
            var saved = new Dictionary<string, Table>(scope.Ctes, StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (Cte c in ctes) scope.Ctes[c.Name] = EvalCte(c, scope);
                action();
            }
            finally
            {
                scope.Ctes.Clear();
                foreach (var kv in saved) scope.Ctes[kv.Key] = kv.Value;
            }
        }

        /// <summary>CTE；递归的（UNION ALL 中引用自己的部分）反复求值直到不再有新行，至多 100 层</summary>
        private Table EvalCte(Cte c, Scope scope)
        {
            var u = c.Query as UnionQuery;
            Table result;
            if (u != null && u.Parts.Any(p => References(p, c.Name)))
            {
                var anchors = u.Parts.Where(p => !References(p, c.Name)).ToList();
                var recursive = u.Parts.Where(p => References(p, c.Name)).ToList();
                result = null;
                foreach (QueryExpr a in anchors) result = Append(result, EvalQuery(a, Top(scope)));
                if (result == null) throw new SqlEvalException("递归 CTE 没有起点");
                Rename(result, c.Columns);
                Table working = result;
                for (int level = 0; level < 100 && working.Rows.Count > 0; level++)
                {
                    scope.Ctes[c.Name] = working;
                    Table next = null;
                    foreach (QueryExpr r in recursive) next = Append(next, EvalQuery(r, Top(scope)));
                    if (next == null || next.Rows.Count == 0) break;
                    Rename(next, result.Columns);
                    result.Rows.AddRange(next.Rows);
                    working = next;
                }
                scope.Ctes.Remove(c.Name);
            }
            else
            {
                result = EvalQuery(c.Query, Top(scope));
                Rename(result, c.Columns);
            }
            result.Name = c.Name;
            return result;
        }

        private static Table Append(Table acc, Table t)
        {
            if (acc == null) return t;
            acc.Rows.AddRange(t.Rows.Select(r => r.Length == acc.Columns.Count ? r : r.Concat(new object[Math.Max(0, acc.Columns.Count - r.Length)]).Take(acc.Columns.Count).ToArray()));
            return acc;
        }

        private static void Rename(Table t, List<string> names)
        {
            if (names == null) return;
            for (int i = 0; i < names.Count && i < t.Columns.Count; i++) t.Columns[i] = names[i];
        }

        private static bool References(QueryExpr q, string name)
        {
            var u = q as UnionQuery;
            if (u != null) return u.Parts.Any(p => References(p, name));
            var s = (SelectSpec)q;
            return References(s.From, name);
        }

        private static bool References(TableSource t, string name)
        {
            if (t == null) return false;
            var n = t as NamedTable;
            if (n != null) return string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase);
            var j = t as JoinSource;
            if (j != null) return References(j.Left, name) || References(j.Right, name);
            var d = t as DerivedTable;
            return d != null && References(d.Query, name);
        }

        private void RunSelect(QueryExpr q, Scope scope)
        {
            var spec = q as SelectSpec;
            if (spec != null && spec.Items.Any(i => i.AssignVar != null))
            {
                // SELECT @v = 列 ...：按行依次赋值，末行的值留下；没有行时变量不变
                List<Ctx> units = Units(spec, Top(scope), true);
                foreach (Ctx u in units)
                    foreach (SelectItem item in spec.Items)
                        if (item.AssignVar != null) Assign(scope, item.AssignVar, item.AssignOp, Eval(item.Expr, u));
                rowCount = units.Count;
                return;
            }
            Table t = EvalQuery(q, Top(scope));
            rowCount = t.Rows.Count;
            if (spec != null && spec.Into != null)
            {
                t.Name = spec.Into;
                if (spec.Into.StartsWith("#")) session.TempTables[spec.Into] = ToDataTable(t);
                return;
            }
            Results.Add(ToDataTable(t));
        }

        private void Assign(Scope scope, string name, string op, object value)
        {
            Variable v;
            if (!scope.Vars.TryGetValue(name, out v)) scope.Vars[name] = v = new Variable();
            value = Value(value);
            if (op != null && op != "=") value = SqlValues.Arith(op.Substring(0, 1), v.Value, value);
            v.Value = SqlValues.ConvertTo(Value(value), v.Type);
        }

        /// <summary>Missing 作 NULL</summary>
        private static object Value(object v) { return v is Missing ? null : v; }

        /// <summary>exec(@SQL)、sp_executesql、存储过程（答与过程同名的表：过程名、过程名_2 ...）</summary>
        private List<Table> RunExec(ExecStmt e, Scope scope)
        {
            var produced = new List<Table>();
            if (e.Dynamic != null)
            {
                RunNested(SqlValues.Str(Value(Eval(e.Dynamic, Top(scope)))) ?? "", new Scope());
                return produced;
            }
            string proc = e.Proc;
            if (proc.StartsWith("@")) proc = SqlValues.Str(Value(Eval(new VarRef { Name = proc }, Top(scope)))) ?? "";
            proc = proc.Split('.').Last().Trim('[', ']');
            if (proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                if (e.Args.Count == 0) return produced;
                string sql = SqlValues.Str(Value(Eval(e.Args[0].Value, Top(scope)))) ?? "";
                var inner = new Scope();
                if (e.Args.Count > 1)
                {
                    List<VarDecl> decls = SqlParser.ParseParamDeclarations(SqlValues.Str(Value(Eval(e.Args[1].Value, Top(scope)))));
                    foreach (VarDecl d in decls)
                        inner.Vars[d.Name] = new Variable { Type = d.Type, Value = d.Init == null ? null : SqlValues.ConvertTo(Value(Eval(d.Init, Top(scope))), d.Type) };
                    for (int i = 2; i < e.Args.Count; i++)
                    {
                        ExecArg a = e.Args[i];
                        string name = a.Name ?? (i - 2 < decls.Count ? decls[i - 2].Name : null);
                        if (name == null) continue;
                        Variable v;
                        if (!inner.Vars.TryGetValue(name, out v)) inner.Vars[name] = v = new Variable();
                        v.Value = SqlValues.ConvertTo(Value(Eval(a.Value, Top(scope))), v.Type);
                    }
                }
                RunNested(sql, inner);
                return produced;
            }
            for (int i = 1; db.Tables.Contains(i == 1 ? proc : proc + "_" + i); i++)
                produced.Add(Seed(db.Tables[i == 1 ? proc : proc + "_" + i]));
            if (e.ReturnVar != null) Assign(scope, e.ReturnVar, "=", 0);
            return produced;
        }

        private void RunNested(string sql, Scope inner)
        {
            inner.Text = sql;
            Run(inner);
        }

        private Table TargetTable(string name, Scope scope)
        {
            if (name.StartsWith("#"))
            {
                DataTable dt;
                return session.TempTables.TryGetValue(name, out dt) ? FromTemp(dt) : null;
            }
            Variable v;
            if (name.StartsWith("@") && scope.Vars.TryGetValue(name, out v)) return v.Table;
            return null;
        }

        /// <summary>写入的目标：#临时表、@表变量、种子表；没有时为 null</summary>
        private Table WriteTarget(string name, Scope scope)
        {
            if (name.StartsWith("#") || name.StartsWith("@")) return TargetTable(name, scope);
            return db.Tables.Contains(name) ? Seed(db.Tables[name]) : null;
        }

        /// <summary>写回：#临时表存回会话，种子表写回读进来的数据（事务中先留下改前的副本）</summary>
        private void Store(string name, Table t)
        {
            if (name.StartsWith("#")) { session.TempTables[name] = ToDataTable(t); return; }
            DataTable dt = t.Origin;
            if (dt == null) return;
            StubEngine.BeforeWrite(session, dt);
            for (int i = dt.Columns.Count; i < t.Columns.Count; i++) dt.Columns.Add(t.Columns[i], typeof(object));
            dt.Rows.Clear();
            foreach (object[] r in t.Rows)
                dt.Rows.Add(dt.Columns.Cast<DataColumn>().Select(c => StubEngine.Stored(c.Ordinal < r.Length ? r[c.Ordinal] : null, c.DataType)).ToArray());
        }

        /// <summary>表没有的列加在最后（各行为 NULL），答列的位置</summary>
        private static int AddColumn(Table t, string column)
        {
            int k = t.IndexOf(column);
            if (k >= 0) return k;
            t.Columns.Add(column);
            if (t.SourceTypes != null) t.SourceTypes.Add(null);
            if (t.Types != null) t.Types.Add(null);
            if (t.Identity != null) t.Identity.Add(false);
            int n = t.Columns.Count;
            t.Rows = t.Rows.Select(r => r.Concat(new object[n - r.Length]).ToArray()).ToList();
            return n - 1;
        }

        /// <summary>一次写入：行数计入 @@ROWCOUNT 与 Affected，日志记一行 Write: 动作 表 (行数) | @列=值; ...（各行以 " / " 分开）</summary>
        private void Wrote(string action, string table, List<string> rows, int n)
        {
            rowCount = n;
            Affected = Math.Max(Affected, 0) + n;
            if (journal != null) journal("Write: " + action + " " + table + " (" + n + ")" + (rows.Count > 0 ? " | " + string.Join(" / ", rows) : ""));
        }

        private static string Written(List<string> columns, List<object> values)
        {
            return string.Join("; ", columns.Select((c, i) => "@" + c + "=" + (SqlValues.Str(Value(values[i])) ?? "NULL")));
        }

        private void Insert(InsertStmt ins, Scope scope)
        {
            List<object[]> rows = new List<object[]>();
            List<string> names = null;
            if (ins.Values != null)
                foreach (List<Expr> r in ins.Values) rows.Add(r.Select(x => Value(Eval(x, Top(scope)))).ToArray());
            else if (ins.Query != null)
            {
                Table q = EvalQuery(ins.Query, Top(scope));
                names = q.Columns;
                rows.AddRange(q.Rows);
            }
            else if (ins.Exec != null)
            {
                // INSERT ... EXEC：过程、动态 SQL 答出的行插入目标表，不答给客户端
                int before = Results.Count;
                foreach (Table t in RunExec(ins.Exec, scope)) rows.AddRange(t.Rows);
                foreach (DataTable dt in Results.Skip(before))
                    rows.AddRange(dt.Rows.Cast<DataRow>().Select(r => r.ItemArray.Select(v => v is DBNull ? null : v).ToArray()));
                Results.RemoveRange(before, Results.Count - before);
            }
            Table target = WriteTarget(ins.Target, scope);
            if (target == null && !ins.Target.StartsWith("#") && !ins.Target.StartsWith("@"))
            {
                // 种子中没有的表：按插入的列加上，没有标识列时加上 ID
                DataTable dt = db.Tables.Add(ins.Target);
                foreach (string c in ins.Columns ?? names ?? Enumerable.Range(1, rows.Count > 0 ? rows[0].Length : 0).Select(i => "Column" + i).ToList())
                    dt.Columns.Add(c, typeof(object));
                if (IdentityColumn(dt) < 0) dt.Columns.Add("ID", typeof(object));
                if (session.Undo != null) session.Undo[dt] = null;
                target = Seed(dt);
            }
            if (target == null) { Wrote("INSERT", ins.Target, new List<string>(), 0); return; }
            List<int> map;
            if (ins.Columns != null) map = ins.Columns.Select(c => AddColumn(target, c)).ToList();
            else map = Enumerable.Range(0, target.Columns.Count).Where(i => target.Identity == null || !target.Identity[i]).ToList();
            var written = new List<string>();
            int idc = target.Identity == null ? -1 : target.Identity.IndexOf(true);
            foreach (object[] r in rows)
            {
                var values = new object[target.Columns.Count];
                for (int i = 0; i < map.Count && i < r.Length; i++)
                    if (map[i] >= 0) values[map[i]] = Typed(target, map[i], r[i]);
                List<int> cols = map.Take(r.Length).ToList();
                decimal d;
                if (idc >= 0 && !cols.Contains(idc))
                {
                    // 标识列：没有插入的行给下一个号
                    LastIdentity = (decimal)target.NextIdentity;
                    values[idc] = Typed(target, idc, target.NextIdentity++);
                    cols.Add(idc);
                }
                else if (idc >= 0 && SqlValues.TryNumber(values[idc], out d) && d >= target.NextIdentity) target.NextIdentity = (long)d + 1;
                target.Rows.Add(values);
                written.Add(Written(cols.Select(i => target.Columns[i]).ToList(), cols.Select(i => values[i]).ToList()));
            }
            Store(ins.Target, target);
            Wrote("INSERT", ins.Target, written, rows.Count);
        }

        private static object Typed(Table t, int i, object v)
        {
            v = Value(v);
            return t.Types != null && i < t.Types.Count ? SqlValues.ConvertTo(v, t.Types[i]) : v;
        }

        /// <summary>UPDATE / DELETE 的目标（别名或表名）在 FROM 中所指的表，没有时为 null</summary>
        private static NamedTable Find(TableSource from, string target)
        {
            var n = from as NamedTable;
            if (n != null)
                return string.Equals(n.Alias ?? n.Name, target, StringComparison.OrdinalIgnoreCase)
                    || (n.Alias != null && string.Equals(n.Name, target, StringComparison.OrdinalIgnoreCase)) ? n : null;
            var j = from as JoinSource;
            return j == null ? null : Find(j.Left, target) ?? Find(j.Right, target);
        }

        private static string TargetName(string target, TableSource from)
        {
            NamedTable n = Find(from, target);
            return n == null ? target : n.Name;
        }

        /// <summary>UPDATE / DELETE 所在的行：FROM（目标不在其中时与目标表交叉连接），没有 FROM 时为目标表；index 为目标在各来源中的位置</summary>
        private Rows WriteRows(string target, string name, TableSource from, Scope scope, out int index)
        {
            var own = new NamedTable { Name = name };
            Rows rows = Build(from == null ? own : Find(from, target) != null ? from : new JoinSource { Left = own, Right = from, Kind = "CROSS" }, Top(scope));
            index = rows.Sources.FindIndex(x => Matches(x, target));
            return rows;
        }

        /// <summary>FROM 中别名为 target 的派生表</summary>
        private static DerivedTable Derived(TableSource from, string target)
        {
            var d = from as DerivedTable;
            if (d != null) return string.Equals(d.Alias, target, StringComparison.OrdinalIgnoreCase) ? d : null;
            var j = from as JoinSource;
            return j == null ? null : Derived(j.Left, target) ?? Derived(j.Right, target);
        }

        private void Update(UpdateStmt upd, Scope scope)
        {
            bool derived = Derived(upd.From, upd.Target) != null;
            string name = TargetName(upd.Target, upd.From);
            Table table = derived ? null : WriteTarget(name, scope);
            if (table == null && !derived) { Wrote("UPDATE", name, new List<string>(), 0); return; }
            // SET 表没有的列：加上
            if (!derived && upd.Sets.Any(kv => !kv.Key.Column.StartsWith("@") && table.IndexOf(kv.Key.Column) < 0))
            {
                foreach (var kv in upd.Sets)
                    if (!kv.Key.Column.StartsWith("@")) AddColumn(table, kv.Key.Column);
                Store(name, table);
            }
            int ti = -1;
            Rows rows = derived ? Build(upd.From, Top(scope)) : WriteRows(upd.Target, name, upd.From, scope, out ti);
            if (derived) ti = rows.Sources.FindIndex(x => Matches(x, upd.Target));
            // 派生表：SET 的列写到它的行所来自的基表行（只来自一张表时）
            Table view = ti < 0 ? null : rows.Sources[ti].Table;
            Table target = view != null && derived ? (view.Base == null ? null : view.Base.Table) : view;
            if (derived && target != null) name = view.Base.Name;
            if (target == null) { Wrote("UPDATE", name, new List<string>(), 0); return; }
            var done = new HashSet<object[]>();
            var written = new List<string>();
            foreach (object[][] r in rows.List)
            {
                var ctx = new Ctx { Scope = scope, Sources = rows.Sources, Row = r, MissingAsNull = true };
                Truth t = upd.Where == null ? Truth.True : Test(upd.Where, ctx);
                if (t != Truth.True && t != Truth.Skip) continue;
                object[] row = r[ti];
                if (derived && row != null) row = view.Origins[view.Rows.IndexOf(row)];
                if (row == null || !done.Add(row)) continue;
                var values = upd.Sets.Select(kv => Eval(kv.Value, ctx)).ToList();
                var cols = new List<string>();
                var vals = new List<object>();
                for (int i = 0; i < upd.Sets.Count; i++)
                {
                    string col = upd.Sets[i].Key.Column;
                    if (col.StartsWith("@")) { Assign(scope, col, "=", values[i]); continue; }
                    int k = view.IndexOf(col);
                    if (derived) k = k < 0 ? -1 : view.BaseColumns[k];
                    if (k < 0) continue;
                    row[k] = Typed(target, k, values[i]);
                    cols.Add(target.Columns[k]);
                    vals.Add(row[k]);
                }
                written.Add(Written(cols, vals));
            }
            Store(name, target);
            Wrote("UPDATE", name, written, done.Count);
        }

        private void Delete(DeleteStmt del, Scope scope)
        {
            string name = TargetName(del.Target, del.From);
            int ti = -1;
            Rows rows = WriteTarget(name, scope) == null ? null : WriteRows(del.Target, name, del.From, scope, out ti);
            if (rows == null || ti < 0) { Wrote("DELETE", name, new List<string>(), 0); return; }
            Table target = rows.Sources[ti].Table;
            var gone = new HashSet<object[]>();
            foreach (object[][] r in rows.List)
            {
                Truth t = del.Where == null ? Truth.True : Test(del.Where, new Ctx { Scope = scope, Sources = rows.Sources, Row = r, MissingAsNull = true });
                if ((t == Truth.True || t == Truth.Skip) && r[ti] != null) gone.Add(r[ti]);
            }
            target.Rows.RemoveAll(gone.Contains);
            Store(name, target);
            Wrote("DELETE", name, new List<string>(), gone.Count);
        }

        // ---------- 查询 ----------
        public Table EvalQuery(QueryExpr q, Ctx outer)
        {
            var u = q as UnionQuery;
            if (u != null)
            {
                Table acc = null;
                for (int i = 0; i < u.Parts.Count; i++)
                {
                    acc = Append(acc, EvalQuery(u.Parts[i], outer));
                    if (i > 0 && !u.All[i - 1]) acc.Rows = Distinct(acc.Rows);
                }
                if (u.OrderBy.Count > 0)
                {
                    var src = new Source { Table = acc };
                    var units = acc.Rows.Select(r => new Ctx { Scope = outer.Scope, Outer = outer, Sources = new List<Source> { src }, Row = new[] { r }, OutNames = acc.Columns, OutValues = r }).ToList();
                    acc.Rows = Order(units, u.OrderBy).Select(c => c.OutValues).ToList();
                }
                if (u.Top != null) acc.Rows = acc.Rows.Take(TopCount(u.Top, outer)).ToList();
                return acc;
            }
            var s = (SelectSpec)q;
            List<Ctx> list = Units(s, outer, false);
            // 输出列
            var names = new List<string>();
            var getters = new List<Func<Ctx, object>>();
            var baseColumns = new List<int>();
            List<Source> sources = list.Count > 0 ? list[0].Sources : FromSources(s, outer);
            foreach (SelectItem item in s.Items)
            {
                var star = item.Expr as StarExpr;
                if (star != null)
                {
                    for (int k = 0; k < sources.Count; k++)
                    {
                        Source src = sources[k];
                        if (star.Qualifier != null && !Matches(src, star.Qualifier)) continue;
                        int sourceIndex = k;
                        for (int c = 0; c < src.Table.Columns.Count; c++)
                        {
                            int col = c;
                            baseColumns.Add(c);
                            names.Add(src.Table.Columns[c]);
                            getters.Add(ctx => ctx.Row == null || ctx.Row[sourceIndex] == null ? null : ctx.Row[sourceIndex][col]);
                        }
                    }
                    continue;
                }
                Expr e = item.Expr;
                var cr = e as ColumnRef;
                names.Add(item.Alias ?? (cr != null ? cr.Column : ""));
                getters.Add(ctx => Value(Eval(e, ctx)));
                baseColumns.Add(cr != null && sources.Count == 1 && (cr.Qualifier == null || Matches(sources[0], cr.Qualifier)) ? sources[0].Table.IndexOf(cr.Column) : -1);
            }
            foreach (Ctx c in list)
            {
                c.OutNames = names;
                c.OutValues = getters.Select(g => g(c)).ToArray();
            }
            if (s.OrderBy.Count > 0) list = Order(list, s.OrderBy);
            List<object[]> rows = list.Select(c => c.OutValues).ToList();
            if (s.Distinct) rows = Distinct(rows);
            int top = s.Top != null ? TopCount(s.Top, outer) : int.MaxValue;
            var result = new Table { Columns = names, Rows = rows.Take(top).ToList() };
            if (s.From is NamedTable && !s.Distinct && list.All(c => c.Group == null))
            {
                // 单表查询：留下各行来自的基表行
                result.Base = sources[0];
                result.Origins = list.Take(top).Select(c => c.Row[0]).ToList();
                result.BaseColumns = baseColumns;
            }
            result.SourceTypes = new List<Type>();
            foreach (SelectItem item in s.Items)
            {
                var star = item.Expr as StarExpr;
                if (star == null) { result.SourceTypes.Add(null); continue; }
                foreach (Source src in sources)
                    if (star.Qualifier == null || Matches(src, star.Qualifier))
                        for (int c = 0; c < src.Table.Columns.Count; c++)
                            result.SourceTypes.Add(src.Table.SourceTypes != null ? src.Table.SourceTypes[c] : null);
            }
            return result;
        }

        private int TopCount(Expr top, Ctx outer)
        {
            decimal d;
            return SqlValues.TryNumber(Value(Eval(top, outer)), out d) ? (int)Math.Max(0, Math.Min(int.MaxValue, d)) : int.MaxValue;
        }

        private static List<object[]> Distinct(List<object[]> rows)
        {
            var seen = new HashSet<string>();
            return rows.Where(r => seen.Add(SqlValues.RowKey(r))).ToList();
        }

        private List<Ctx> Order(List<Ctx> units, List<OrderItem> order)
        {
            var keyed = units.Select(u => new { U = u, Keys = order.Select(o => OrderKey(o.Expr, u)).ToArray() }).ToList();
            keyed.Sort((a, b) =>
            {
                for (int i = 0; i < order.Count; i++)
                {
                    object x = a.Keys[i], y = b.Keys[i];
                    int c = SqlValues.IsNull(x) ? (SqlValues.IsNull(y) ? 0 : -1) : SqlValues.IsNull(y) ? 1 : SqlValues.Compare(x, y);
                    if (c != 0) return order[i].Desc ? -c : c;
                }
                return units.IndexOf(a.U).CompareTo(units.IndexOf(b.U));
            });
            return keyed.Select(k => k.U).ToList();
        }

        private object OrderKey(Expr e, Ctx u)
        {
            var lit = e as Literal;
            if (lit != null && SqlValues.IsIntegral(lit.Value))
            {
                int n = Convert.ToInt32(lit.Value) - 1;
                return n >= 0 && n < u.OutValues.Length ? u.OutValues[n] : null;
            }
            var col = e as ColumnRef;
            if (col != null && u.OutNames != null)
            {
                int k = u.OutNames.FindIndex(n => string.Equals(n, col.Column, StringComparison.OrdinalIgnoreCase));
                if (k >= 0 && (col.Qualifier == null || Resolve(col, u) is Missing)) return u.OutValues[k];
            }
            return Value(Eval(e, u));
        }

        private List<Source> FromSources(SelectSpec s, Ctx outer)
        {
            if (s.From == null) return new List<Source>();
            return Build(s.From, outer).Sources;
        }

        /// <summary>FROM、WHERE、GROUP BY、HAVING 之后的行（或分组），每个一份上下文</summary>
        private List<Ctx> Units(SelectSpec s, Ctx outer, bool assignment)
        {
            Rows from = s.From == null ? new Rows { Sources = new List<Source>(), List = new List<object[][]> { new object[0][] } } : Build(s.From, outer);
            var kept = new List<object[][]>();
            foreach (object[][] r in from.List)
            {
                if (s.Where != null)
                {
                    Truth t = Test(s.Where, new Ctx { Sources = from.Sources, Row = r, Outer = outer, Scope = outer.Scope });
                    if (t != Truth.True && t != Truth.Skip) continue;
                }
                kept.Add(r);
            }
            bool grouped = s.GroupBy.Count > 0 || s.Items.Any(i => HasAggregate(i.Expr)) || HasAggregate(s.Having);
            if (!grouped)
                return kept.Select(r => new Ctx { Sources = from.Sources, Row = r, Outer = outer, Scope = outer.Scope }).ToList();
            var groups = new List<List<object[][]>>();
            if (s.GroupBy.Count == 0) groups.Add(kept);
            else
            {
                var index = new Dictionary<string, List<object[][]>>();
                foreach (object[][] r in kept)
                {
                    var ctx = new Ctx { Sources = from.Sources, Row = r, Outer = outer, Scope = outer.Scope };
                    string key = SqlValues.RowKey(s.GroupBy.Select(g => Value(Eval(g, ctx))).ToArray());
                    List<object[][]> g2;
                    if (!index.TryGetValue(key, out g2)) { index[key] = g2 = new List<object[][]>(); groups.Add(g2); }
                    g2.Add(r);
                }
            }
            var units = new List<Ctx>();
            foreach (var g in groups)
            {
                var ctx = new Ctx { Sources = from.Sources, Row = g.Count > 0 ? g[0] : null, Group = g, Outer = outer, Scope = outer.Scope };
                if (s.Having != null)
                {
                    Truth t = Test(s.Having, ctx);
                    if (t != Truth.True && t != Truth.Skip) continue;
                }
                units.Add(ctx);
            }
            return units;
        }

        private static readonly HashSet<string> aggregates = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "COUNT", "COUNT_BIG", "SUM", "AVG", "MIN", "MAX" };

        private static bool HasAggregate(Expr e)
        {
            if (e == null) return false;
            var f = e as FuncCall;
            if (f != null) return (!f.Window && aggregates.Contains(f.Name)) || f.Args.Any(HasAggregate);
            var b = e as Binary;
            if (b != null) return HasAggregate(b.Left) || HasAggregate(b.Right);
            var u = e as Unary;
            if (u != null) return HasAggregate(u.Operand);
            var c = e as CaseExpr;
            if (c != null) return HasAggregate(c.Operand) || HasAggregate(c.Else) || c.Whens.Any(w => HasAggregate(w.Key) || HasAggregate(w.Value));
            var i = e as InExpr;
            if (i != null) return HasAggregate(i.Value) || (i.List != null && i.List.Any(HasAggregate));
            var bt = e as BetweenExpr;
            if (bt != null) return HasAggregate(bt.Value) || HasAggregate(bt.Low) || HasAggregate(bt.High);
            var n = e as IsNullExpr;
            if (n != null) return HasAggregate(n.Value);
            var l = e as LikeExpr;
            if (l != null) return HasAggregate(l.Value) || HasAggregate(l.Pattern);
            return false;
        }

        private sealed class Rows
        {
            public List<Source> Sources;
            public List<object[][]> List;
        }

        /// <summary>FROM 的来源与连接：逐行嵌套比较</summary>
        private Rows Build(TableSource ts, Ctx outer)
        {
            var j = ts as JoinSource;
            if (j != null)
            {
                Rows left = Build(j.Left, outer);
                bool apply = j.Kind == "CROSSAPPLY" || j.Kind == "OUTERAPPLY";
                Rows right = apply ? null : Build(j.Right, outer);
                var result = new Rows { Sources = new List<Source>(left.Sources), List = new List<object[][]>() };
                if (right != null) result.Sources.AddRange(right.Sources);
                else result.Sources.AddRange(Build(j.Right, new Ctx { Sources = left.Sources, Row = left.List.Count > 0 ? left.List[0] : NullRow(left.Sources.Count), Outer = outer, Scope = outer.Scope }).Sources);
                int rightCount = result.Sources.Count - left.Sources.Count;
                var matchedRight = new HashSet<int>();
                foreach (object[][] l in left.List)
                {
                    Rows r = right ?? Build(j.Right, new Ctx { Sources = left.Sources, Row = l, Outer = outer, Scope = outer.Scope });
                    bool matched = false;
                    for (int k = 0; k < r.List.Count; k++)
                    {
                        object[][] combined = l.Concat(r.List[k]).ToArray();
                        if (j.On != null)
                        {
                            Truth t = Test(j.On, new Ctx { Sources = result.Sources, Row = combined, Outer = outer, Scope = outer.Scope, MissingAsNull = true });
                            if (t != Truth.True && t != Truth.Skip) continue;
                        }
                        matched = true;
                        matchedRight.Add(k);
                        if (j.Kind != "RIGHT") result.List.Add(combined);
                    }
                    if (!matched && (j.Kind == "LEFT" || j.Kind == "FULL" || j.Kind == "OUTERAPPLY"))
                        result.List.Add(l.Concat(NullRow(rightCount)).ToArray());
                }
                if (j.Kind == "RIGHT")
                {
                    // 右连接：以右边为序
                    result.List.Clear();
                    foreach (object[][] r in right.List)
                    {
                        bool matched = false;
                        foreach (object[][] l in left.List)
                        {
                            object[][] combined = l.Concat(r).ToArray();
                            Truth t = j.On == null ? Truth.True : Test(j.On, new Ctx { Sources = result.Sources, Row = combined, Outer = outer, Scope = outer.Scope, MissingAsNull = true });
                            if (t != Truth.True && t != Truth.Skip) continue;
                            matched = true;
                            result.List.Add(combined);
                        }
                        if (!matched) result.List.Add(NullRow(left.Sources.Count).Concat(r).ToArray());
                    }
                }
                if (j.Kind == "FULL")
                    for (int k = 0; k < right.List.Count; k++)
                        if (!matchedRight.Contains(k)) result.List.Add(NullRow(left.Sources.Count).Concat(right.List[k]).ToArray());
                return result;
            }
            Table table;
            string name;
            var named = ts as NamedTable;
            var derived = ts as DerivedTable;
            var func = ts as FunctionTable;
            if (named != null)
            {
                name = named.Name;
                table = ResolveTable(name, outer.Scope);
            }
            else if (derived != null)
            {
                name = derived.Alias;
                table = EvalQuery(derived.Query, outer);
                Rename(table, derived.Columns);
            }
            else
            {
                name = func.Name;
                table = TableFunction(func, outer);
            }
            var source = new Source { Alias = ts.Alias, Name = name, Table = table };
            return new Rows { Sources = new List<Source> { source }, List = table.Rows.Select(r => new[] { r }).ToList() };
        }

        private static object[][] NullRow(int n) { return new object[n][]; }

        private static bool Matches(Source s, string qualifier)
        {
            return string.Equals(s.Alias ?? s.Name, qualifier, StringComparison.OrdinalIgnoreCase)
                || (s.Alias != null && string.Equals(s.Name, qualifier, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>CTE、#临时表、@表变量、种子表（库名、架构名已去掉）；没有的表为空表（无列）</summary>
        private Table ResolveTable(string name, Scope scope)
        {
            Table t;
            if (scope != null && scope.Ctes.TryGetValue(name, out t)) return t;
            if (name.StartsWith("#"))
            {
                DataTable dt;
                return session.TempTables.TryGetValue(name, out dt) ? FromTemp(dt) : new Table { Name = name, Exists = false };
            }
            if (name.StartsWith("@"))
            {
                Variable v;
                return scope != null && scope.Vars.TryGetValue(name, out v) && v.Table != null ? v.Table : new Table { Name = name, Exists = false };
            }
            if (name.Equals("syscolumns", StringComparison.OrdinalIgnoreCase)) return Catalog();
            if (name.Equals("sysobjects", StringComparison.OrdinalIgnoreCase)) return Objects();
            if (db.Tables.Contains(name)) return Seed(db.Tables[name]);
            return new Table { Name = name, Exists = false };
        }

        private Table Seed(DataTable dt)
        {
            Table t;
            if (seedCache.TryGetValue(dt, out t)) return t;
            t = new Table { Name = dt.TableName, SourceTypes = new List<Type>(), Origin = dt };
            foreach (DataColumn c in dt.Columns)
            {
                t.Columns.Add(c.ColumnName);
                t.SourceTypes.Add(c.DataType);
            }
            foreach (DataRow r in dt.Rows)
                t.Rows.Add(r.ItemArray.Select(v => v is DBNull ? null : v).ToArray());
            int idc = IdentityColumn(dt);
            if (idc >= 0)
            {
                // 标识列：下一个号为现有最大的号 + 1
                t.Identity = t.Columns.Select((c, i) => i == idc).ToList();
                decimal d;
                t.NextIdentity = t.Rows.Select(r => SqlValues.TryNumber(r[idc], out d) ? (long)d : 0).DefaultIfEmpty(0).Max() + 1;
            }
            seedCache[dt] = t;
            return t;
        }

        /// <summary>数据中表的标识列：ID；没有 ID 时为表名最后一个词（去掉词尾的 s）加 ID 的列（如 BPMInstProcSteps 的 StepID）；都没有为 -1</summary>
        private static int IdentityColumn(DataTable dt)
        {
            string word = Regex.Match(dt.TableName, "[A-Z][a-z]*?(?=s?$)").Value;
            foreach (string name in new[] { "ID", word + "ID" })
                if (dt.Columns.Contains(name)) return dt.Columns[name].Ordinal;
            return -1;
        }

        /// <summary>IDENT_CURRENT：数据中的表最后给出（最大）的标识值，没有时 NULL</summary>
        public object IdentCurrent(string name)
        {
            string last = name == null ? "" : name.Split('.').Last().Trim('[', ']');
            Table t = db.Tables.Contains(last) ? Seed(db.Tables[last]) : null;
            return t == null || t.Identity == null || t.NextIdentity <= 1 ? null : (object)(decimal)(t.NextIdentity - 1);
        }

        /// <summary>临时表存于会话（DataTable，列的 SQL 类型在 ExtendedProperties 中）</summary>
        private static Table FromTemp(DataTable dt)
        {
            var t = new Table { Name = dt.TableName, Types = new List<SqlType>(), Identity = new List<bool>() };
            foreach (DataColumn c in dt.Columns)
            {
                t.Columns.Add(c.ColumnName);
                t.Types.Add(c.ExtendedProperties["SqlType"] as SqlType);
                t.Identity.Add(c.ExtendedProperties["Identity"] is bool && (bool)c.ExtendedProperties["Identity"]);
            }
            foreach (DataRow r in dt.Rows) t.Rows.Add(r.ItemArray.Select(v => v is DBNull ? null : v).ToArray());
            object next = dt.ExtendedProperties["NextIdentity"];
            if (next is long) t.NextIdentity = (long)next;
            return t;
        }

        /// <summary>结果集：同名列依次加 1、2 ...（同 DataAdapter），无名列为 Column1 ...</summary>
        public static DataTable ToDataTable(Table t)
        {
            var dt = new DataTable(t.Name ?? "Table");
            for (int i = 0; i < t.Columns.Count; i++)
            {
                string baseName = string.IsNullOrEmpty(t.Columns[i]) ? "Column" + (i + 1) : t.Columns[i];
                string name = baseName;
                for (int n = 1; dt.Columns.Contains(name); n++) name = baseName + n;
                int k = i;
                Type type = t.SourceTypes != null && k < t.SourceTypes.Count && t.SourceTypes[k] != null
                    && t.Rows.All(r => SqlValues.IsNull(r[k]) || r[k].GetType() == t.SourceTypes[k]) ? t.SourceTypes[k] : SqlValues.ColumnType(t.Rows.Select(r => r[k]));
                DataColumn col = dt.Columns.Add(name, type);
                if (t.Types != null && i < t.Types.Count) col.ExtendedProperties["SqlType"] = t.Types[i];
                if (t.Identity != null && i < t.Identity.Count) col.ExtendedProperties["Identity"] = t.Identity[i];
            }
            dt.ExtendedProperties["NextIdentity"] = t.NextIdentity;
            foreach (object[] r in t.Rows)
            {
                var values = new object[t.Columns.Count];
                for (int i = 0; i < values.Length; i++)
                {
                    object v = i < r.Length ? Value(r[i]) : null;
                    if (SqlValues.IsNull(v)) values[i] = DBNull.Value;
                    else if (v.GetType() == dt.Columns[i].DataType) values[i] = v;
                    else if (dt.Columns[i].DataType == typeof(string)) values[i] = SqlValues.Str(v);
                    else values[i] = Convert.ChangeType(v, dt.Columns[i].DataType, CultureInfo.InvariantCulture);
                }
                dt.Rows.Add(values);
            }
            return dt;
        }

        /// <summary>表值函数：f_splitstr(串, 分隔符) -> F1（同库中该函数：先去两端空格，末段非空才要）</summary>
        private Table TableFunction(FunctionTable f, Ctx outer)
        {
            if (f.Name.Equals("f_splitstr", StringComparison.OrdinalIgnoreCase) && f.Args.Count >= 2)
            {
                var t = new Table { Name = f.Name, Columns = { "F1" } };
                string s = SqlValues.Str(Value(Eval(f.Args[0], outer)));
                string sep = SqlValues.Str(Value(Eval(f.Args[1], outer)));
                if (s == null || string.IsNullOrEmpty(sep)) return t;
                s = s.Trim();
                int i;
                while ((i = s.IndexOf(sep, StringComparison.OrdinalIgnoreCase)) >= 0)
                {
                    t.Rows.Add(new object[] { s.Substring(0, i) });
                    s = s.Substring(i + sep.Length);
                }
                if (s != "") t.Rows.Add(new object[] { s });
                return t;
            }
            return new Table { Name = f.Name, Exists = false };
        }

        // ---------- 表达式 ----------
        private object Resolve(ColumnRef c, Ctx ctx)
        {
            for (Ctx x = ctx; x != null; x = x.Outer)
            {
                for (int i = 0; i < x.Sources.Count; i++)
                {
                    Source s = x.Sources[i];
                    if (c.Qualifier != null && !Matches(s, c.Qualifier)) continue;
                    int k = s.Table.IndexOf(c.Column);
                    if (k < 0)
                    {
                        // 种子中没有的表是空表，它的列为 NULL；有的表缺的列不明（条件略去）
                        if (c.Qualifier != null) return s.Table.Exists ? Missing.Value : null;
                        continue;
                    }
                    object[] values = x.Row == null || i >= x.Row.Length ? null : x.Row[i];
                    return values == null || k >= values.Length ? null : values[k];
                }
            }
            return Missing.Value;
        }

        public object Eval(Expr e, Ctx c)
        {
            var lit = e as Literal;
            if (lit != null) return lit.Value;
            var v = e as VarRef;
            if (v != null)
            {
                Variable var;
                if (c.Scope != null && c.Scope.Vars.TryGetValue(v.Name, out var)) return var.Value;
                if (v.Name.Equals("@@ROWCOUNT", StringComparison.OrdinalIgnoreCase)) return rowCount;
                if (v.Name.Equals("@@ERROR", StringComparison.OrdinalIgnoreCase) || v.Name.Equals("@@TRANCOUNT", StringComparison.OrdinalIgnoreCase)) return 0;
                if (v.Name.Equals("@@FETCH_STATUS", StringComparison.OrdinalIgnoreCase)) return fetchStatus;
                if (v.Name.Equals("@@IDENTITY", StringComparison.OrdinalIgnoreCase)) return LastIdentity;
                if (v.Name.StartsWith("@@")) return null;
                return Missing.Value;
            }
            var col = e as ColumnRef;
            if (col != null) return Resolve(col, c);
            var b = e as Binary;
            if (b != null)
            {
                if (b.Op == "AND" || b.Op == "OR" || IsComparison(b.Op)) return FromTruth(Test(b, c));
                return SqlValues.Arith(b.Op, Eval(b.Left, c), Eval(b.Right, c));
            }
            var u = e as Unary;
            if (u != null)
            {
                if (u.Op == "NOT") return FromTruth(Test(u, c));
                object x = Eval(u.Operand, c);
                if (x is Missing || SqlValues.IsNull(x) || u.Op == "+") return x;
                if (u.Op == "-") return SqlValues.Arith("*", x, -1);
                decimal d;
                return SqlValues.TryNumber(x, out d) ? (object)~(long)d : null;
            }
            var f = e as FuncCall;
            if (f != null) return SqlFunctions.Call(this, f, c);
            var cs = e as CaseExpr;
            if (cs != null)
            {
                object operand = cs.Operand == null ? null : Eval(cs.Operand, c);
                foreach (var w in cs.Whens)
                {
                    bool hit;
                    if (cs.Operand != null)
                    {
                        object x = Eval(w.Key, c);
                        hit = !(operand is Missing) && !(x is Missing) && !SqlValues.IsNull(operand) && !SqlValues.IsNull(x) && SqlValues.Compare(operand, x) == 0;
                    }
                    else hit = Test(w.Key, c) == Truth.True;
                    if (hit) return Eval(w.Value, c);
                }
                return cs.Else == null ? null : Eval(cs.Else, c);
            }
            var sub = e as SubqueryExpr;
            if (sub != null)
            {
                Table t = EvalQuery(sub.Query, c);
                return t.Rows.Count > 0 && t.Columns.Count > 0 ? t.Rows[0][0] : null;
            }
            if (e is InExpr || e is LikeExpr || e is BetweenExpr || e is IsNullExpr || e is ExistsExpr) return FromTruth(Test(e, c));
            if (e is StarExpr) return 1;
            throw new SqlEvalException("算不了的表达式 " + e.GetType().Name);
        }

        private static object FromTruth(Truth t)
        {
            return t == Truth.True || t == Truth.Skip ? (object)1 : t == Truth.False ? (object)0 : null;
        }

        private static bool IsComparison(string op)
        {
            return op == "=" || op == "<>" || op == "<" || op == ">" || op == "<=" || op == ">=";
        }

        /// <summary>条件的值；缺列的比较为 Skip</summary>
        public Truth Test(Expr e, Ctx c)
        {
            var b = e as Binary;
            if (b != null && b.Op == "AND")
            {
                Truth l = Test(b.Left, c);
                if (l == Truth.False) return Truth.False;
                Truth r = Test(b.Right, c);
                if (l == Truth.Skip) return r;
                if (r == Truth.Skip) return l;
                if (r == Truth.False) return Truth.False;
                return l == Truth.True && r == Truth.True ? Truth.True : Truth.Unknown;
            }
            if (b != null && b.Op == "OR")
            {
                Truth l = Test(b.Left, c);
                if (l == Truth.True) return Truth.True;
                Truth r = Test(b.Right, c);
                if (l == Truth.Skip) return r;
                if (r == Truth.Skip) return l;
                if (r == Truth.True) return Truth.True;
                return l == Truth.Unknown || r == Truth.Unknown ? Truth.Unknown : Truth.False;
            }
            if (b != null && IsComparison(b.Op))
            {
                object x = Eval(b.Left, c), y = Eval(b.Right, c);
                if (x is Missing || y is Missing) return c.MissingAsNull ? Truth.Unknown : Truth.Skip;
                if (SqlValues.IsNull(x) || SqlValues.IsNull(y)) return Truth.Unknown;
                int k = SqlValues.Compare(x, y);
                bool r;
                switch (b.Op)
                {
                    case "=": r = k == 0; break;
                    case "<>": r = k != 0; break;
                    case "<": r = k < 0; break;
                    case ">": r = k > 0; break;
                    case "<=": r = k <= 0; break;
                    default: r = k >= 0; break;
                }
                return r ? Truth.True : Truth.False;
            }
            var u = e as Unary;
            if (u != null && u.Op == "NOT")
            {
                return Not(Test(u.Operand, c));
            }
            var ex = e as ExistsExpr;
            if (ex != null) return EvalQuery(ex.Query, c).Rows.Count > 0 ? Truth.True : Truth.False;
            var n = e as IsNullExpr;
            if (n != null)
            {
                object x = Eval(n.Value, c);
                if (x is Missing && !c.MissingAsNull) return Truth.Skip;
                return (x is Missing || SqlValues.IsNull(x)) != n.Not ? Truth.True : Truth.False;
            }
            var i = e as InExpr;
            if (i != null)
            {
                object x = Eval(i.Value, c);
                if (x is Missing) return c.MissingAsNull ? Truth.Unknown : Truth.Skip;
                IEnumerable<object> candidates = i.Query != null
                    ? EvalQuery(i.Query, c).Rows.Select(r => r.Length > 0 ? r[0] : null)
                    : i.List.Select(item => Eval(item, c));
                Truth t = Truth.False;
                if (SqlValues.IsNull(x)) t = Truth.Unknown;
                else
                    foreach (object y in candidates)
                    {
                        if (y is Missing) continue;
                        if (SqlValues.IsNull(y)) { t = Truth.Unknown; continue; }
                        if (SqlValues.Compare(x, y) == 0) { t = Truth.True; break; }
                    }
                return i.Not ? Not(t) : t;
            }
            var l2 = e as LikeExpr;
            if (l2 != null)
            {
                object x = Eval(l2.Value, c), p = Eval(l2.Pattern, c);
                if (x is Missing || p is Missing) return c.MissingAsNull ? Truth.Unknown : Truth.Skip;
                if (SqlValues.IsNull(x) || SqlValues.IsNull(p)) return Truth.Unknown;
                return SqlValues.Like(SqlValues.Str(x), SqlValues.Str(p)) != l2.Not ? Truth.True : Truth.False;
            }
            var bt = e as BetweenExpr;
            if (bt != null)
            {
                Truth t = Test(new Binary
                {
                    Op = "AND",
                    Left = new Binary { Op = ">=", Left = bt.Value, Right = bt.Low },
                    Right = new Binary { Op = "<=", Left = bt.Value, Right = bt.High }
                }, c);
                return bt.Not ? Not(t) : t;
            }
            object v = Eval(e, c);
            if (v is Missing) return c.MissingAsNull ? Truth.Unknown : Truth.Skip;
            if (SqlValues.IsNull(v)) return Truth.Unknown;
            decimal d;
            return SqlValues.TryNumber(v, out d) && d == 0 ? Truth.False : Truth.True;
        }

        private static Truth Not(Truth t)
        {
            return t == Truth.True ? Truth.False : t == Truth.False ? Truth.True : t;
        }

        /// <summary>聚合：COUNT / SUM / AVG / MIN / MAX 在当前分组上</summary>
        public object Aggregate(FuncCall f, Ctx c)
        {
            List<object[][]> rows = c.Group ?? (c.Row == null ? new List<object[][]>() : new List<object[][]> { c.Row });
            Expr arg = f.Args.Count > 0 ? f.Args[0] : new StarExpr();
            var values = new List<object>();
            foreach (object[][] r in rows)
            {
                object v = arg is StarExpr ? 1 : Value(Eval(arg, new Ctx { Sources = c.Sources, Row = r, Outer = c.Outer, Scope = c.Scope }));
                if (!SqlValues.IsNull(v)) values.Add(v);
            }
            if (f.Distinct) values = values.GroupBy(SqlValues.Key).Select(g => g.First()).ToList();
            switch (f.Name)
            {
                case "COUNT": return values.Count;
                case "COUNT_BIG": return (long)values.Count;
                case "MIN":
                case "MAX":
                    if (values.Count == 0) return null;
                    object best = values[0];
                    foreach (object v in values.Skip(1))
                    {
                        int k = SqlValues.Compare(v, best);
                        if (f.Name == "MIN" ? k < 0 : k > 0) best = v;
                    }
                    return best;
                default:
                    if (values.Count == 0) return null;
                    object sum = 0;
                    foreach (object v in values)
                    {
                        decimal d;
                        sum = SqlValues.Arith("+", sum, SqlValues.TryNumber(v, out d) ? (object)(SqlValues.IsNumber(v) ? v : (object)d) : 0);
                    }
                    if (f.Name == "SUM") return sum;
                    decimal total;
                    SqlValues.TryNumber(sum, out total);
                    return SqlValues.IsIntegral(sum) ? (object)(long)decimal.Truncate(total / values.Count) : total / values.Count;
            }
        }

        /// <summary>OBJECT_ID：#临时表或数据中有的表答各自的编号（由表名算出，临时表为负），否则 NULL</summary>
        public object ObjectId(string name)
        {
            if (name == null) return null;
            string last = name.Split('.').Last().Trim('[', ']');
            if (last.StartsWith("#")) return session.TempTables.ContainsKey(last) ? (object)ObjectNumber(last) : null;
            return db.Tables.Contains(last) ? (object)ObjectNumber(last) : null;
        }

        private static int ObjectNumber(string name)
        {
            int h = 17;
            foreach (char ch in name.ToUpperInvariant()) h = unchecked(h * 31 + ch);
            h = (h & 0x3FFFFFFF) + 1;
            return name.StartsWith("#") ? -h : h;
        }

        /// <summary>syscolumns：数据中每张表及本连接的临时表的列：id（同 OBJECT_ID）、name、colid</summary>
        private Table Catalog()
        {
            var t = new Table { Name = "syscolumns", Columns = { "id", "name", "colid" } };
            var tables = db.Tables.Cast<DataTable>().Select(dt => new KeyValuePair<string, DataTable>(dt.TableName, dt)).Concat(session.TempTables);
            foreach (var kv in tables)
                foreach (DataColumn c in kv.Value.Columns) t.Rows.Add(new object[] { ObjectNumber(kv.Key), c.ColumnName, c.Ordinal + 1 });
            return t;
        }

        /// <summary>sysobjects：数据中每张表：id（同 OBJECT_ID）、name、xtype U</summary>
        private Table Objects()
        {
            var t = new Table { Name = "sysobjects", Columns = { "id", "name", "xtype" } };
            foreach (DataTable dt in db.Tables) t.Rows.Add(new object[] { ObjectNumber(dt.TableName), dt.TableName, "U" });
            return t;
        }

        // ---------- 读不懂的 SELECT：旧规则 ----------
        /// <summary>FROM 后第一张表中符合 WHERE 里简单条件（列 = @变量 | '文本' | 数字，以 AND 连接）的行</summary>
        private DataTable Legacy(string text, Scope scope)
        {
            return StubEngine.LegacySelect(text, name =>
            {
                Variable v;
                return scope.Vars.TryGetValue(name, out v) ? v.Value ?? (object)DBNull.Value : Missing.Value;
            }, db);
        }
    }
}
