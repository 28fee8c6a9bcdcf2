// 替身：SQL Server 及 ERP 数据库的简单替身（数据来自 DataSet XML 文件），T-SQL 语法分析（手写，只含处理类所发语句用到的部分）
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SqlServerStub
{
    /// <summary>
    /// 把一批命令读成语句列表；读不懂的语句记为 FailedStmt，从下一条语句的开头接着读
    /// </summary>
    internal sealed class SqlParser
    {
        private static readonly HashSet<string> statementStarts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SELECT", "INSERT", "UPDATE", "DELETE", "DECLARE", "SET", "IF", "BEGIN", "END", "ELSE", "EXEC", "EXECUTE", "CREATE", "DROP",
            "WHILE", "RETURN", "PRINT", "TRUNCATE", "WITH", "MERGE", "RAISERROR", "THROW", "BREAK", "CONTINUE", "COMMIT", "ROLLBACK", "GOTO",
            "ALTER", "USE", "OPEN", "CLOSE", "FETCH", "DEALLOCATE", "WAITFOR"
        };

        /// <summary>不能作别名的词</summary>
        private static readonly HashSet<string> reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "FROM", "WHERE", "GROUP", "ORDER", "HAVING", "UNION", "EXCEPT", "INTERSECT", "INTO", "ON", "JOIN", "INNER", "LEFT", "RIGHT",
            "FULL", "CROSS", "OUTER", "WITH", "AND", "OR", "NOT", "AS", "SELECT", "INSERT", "UPDATE", "DELETE", "DECLARE", "SET", "IF",
            "ELSE", "BEGIN", "END", "EXEC", "EXECUTE", "CREATE", "DROP", "WHILE", "RETURN", "PRINT", "WHEN", "THEN", "CASE", "IS", "IN",
            "LIKE", "BETWEEN", "OPTION", "FOR", "TRUNCATE", "MERGE", "APPLY", "OUTPUT", "VALUES", "PIVOT", "UNPIVOT", "BREAK", "CONTINUE",
            "COMMIT", "ROLLBACK", "BY", "DISTINCT", "TOP", "NULL", "RAISERROR", "THROW", "GOTO", "USE", "ALTER"
        };

        private static readonly HashSet<string> tableHints = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "NOLOCK", "READUNCOMMITTED", "ROWLOCK", "UPDLOCK", "INDEX", "HOLDLOCK", "NOWAIT", "READPAST", "TABLOCK", "TABLOCKX",
            "PAGLOCK", "XLOCK", "NOEXPAND", "FORCESEEK", "READCOMMITTED", "REPEATABLEREAD", "SERIALIZABLE", "SNAPSHOT"
        };

        private static readonly string[] comparisons = { "=", "<>", "!=", "<", ">", "<=", ">=", "!<", "!>" };

        private readonly string text;
        private readonly List<Token> tokens;
        private int pos;

        private SqlParser(string text)
        {
            this.text = text;
            tokens = SqlLexer.Tokenize(text);
        }

        /// <summary>读一批命令</summary>
        public static List<Stmt> ParseBatch(string text)
        {
            var p = new SqlParser(text);
            var list = new List<Stmt>();
            while (p.Cur.Kind != TokenKind.End)
            {
                if (p.Cur.IsSymbol(";")) { p.pos++; continue; }
                if (p.Cur.Is("END") || p.Cur.Is("ELSE"))
                {
                    // 多余的 END / ELSE：跳过
                    list.Add(new FailedStmt { Start = p.Cur.Start, End = p.Cur.End, Error = "多余的 " + p.Cur.Text });
                    p.pos++;
                    continue;
                }
                list.Add(p.StatementOrFailed());
            }
            return list;
        }

        /// <summary>sp_executesql 的参数说明：'@a int, @b varchar(20) output' -> (名, 类型)</summary>
        public static List<VarDecl> ParseParamDeclarations(string text)
        {
            var p = new SqlParser(text ?? "");
            var list = new List<VarDecl>();
            while (p.Cur.Kind == TokenKind.Variable)
            {
                var d = new VarDecl { Name = p.Next().Text };
                p.Accept("AS");
                d.Type = p.DataType();
                if (p.Cur.IsSymbol("=")) { p.pos++; d.Init = p.Expression(); }
                if (p.Cur.Is("OUTPUT") || p.Cur.Is("OUT")) p.pos++;
                list.Add(d);
                if (!p.AcceptSymbol(",")) break;
            }
            return list;
        }

        // ---------- 词 ----------
        private Token Cur { get { return tokens[pos]; } }
        private Token Peek(int k) { return tokens[Math.Min(pos + k, tokens.Count - 1)]; }
        private Token Next() { return tokens[pos++]; }

        private bool Accept(string word)
        {
            if (!Cur.Is(word)) return false;
            pos++;
            return true;
        }

        private bool AcceptSymbol(string s)
        {
            if (!Cur.IsSymbol(s)) return false;
            pos++;
            return true;
        }

        private void Expect(string word)
        {
            if (!Accept(word)) throw Error("应为 " + word);
        }

        private void ExpectSymbol(string s)
        {
            if (!AcceptSymbol(s)) throw Error("应为 " + s);
        }

        private SqlSyntaxException Error(string what)
        {
            return new SqlSyntaxException(what + "，位置 " + Cur.Start + " 处为 '" + Cur.Text + "'");
        }

        private string Name()
        {
            if (Cur.Kind != TokenKind.Name) throw Error("应为名称");
            return Next().Text;
        }

        private bool AtStatementStart
        {
            get
            {
                if (Cur.Kind == TokenKind.End || Cur.IsSymbol(";")) return true;
                if (Cur.Kind != TokenKind.Name || Cur.Quoted || !statementStarts.Contains(Cur.Text)) return false;
                // WITH (NOLOCK) 是表提示，WITH 名称 AS ( 才是 CTE
                return !Cur.Is("WITH") || (Peek(1).Kind == TokenKind.Name && (Peek(2).Is("AS") || Peek(2).IsSymbol("(")));
            }
        }

        /// <summary>跳过成对的括号（当前为 "("）</summary>
        private void SkipParens()
        {
            int depth = 0;
            do
            {
                if (Cur.Kind == TokenKind.End) throw Error("括号不成对");
                if (Cur.IsSymbol("(")) depth++;
                else if (Cur.IsSymbol(")")) depth--;
                pos++;
            } while (depth > 0);
        }

        /// <summary>跳到下一条语句的开头（括号外）</summary>
        private void SkipToStatementStart()
        {
            int depth = 0;
            while (Cur.Kind != TokenKind.End)
            {
                if (Cur.IsSymbol("(")) depth++;
                else if (Cur.IsSymbol(")")) { if (depth == 0) return; depth--; }
                else if (depth == 0 && AtStatementStart) return;
                pos++;
            }
        }

        // ---------- 语句 ----------
        private Stmt StatementOrFailed()
        {
            int start = pos;
            try
            {
                Stmt s = Statement();
                s.Start = tokens[start].Start;
                s.End = tokens[Math.Max(start, pos - 1)].End;
                return s;
            }
            catch (SqlSyntaxException ex)
            {
                pos = start + 1;
                SkipToStatementStart();
                if (pos <= start) pos = start + 1;
                return new FailedStmt
                {
                    Start = tokens[start].Start,
                    End = tokens[pos - 1].End,
                    Error = ex.Message,
                    IsSelect = tokens[start].Is("SELECT") || tokens[start].IsSymbol("(") || tokens[start].Is("WITH")
                };
            }
        }

        private Stmt Statement()
        {
            Token t = Cur;
            if (t.IsSymbol("(") || t.Is("SELECT")) return new SelectStmt { Query = Query() };
            if (t.Kind != TokenKind.Name || t.Quoted) throw Error("应为语句");
            switch (t.Text.ToUpperInvariant())
            {
                case "WITH":
                    {
                        List<Cte> ctes = Ctes();
                        if (Cur.Is("INSERT")) { var ins = (InsertStmt)Statement(); ins.Ctes = ctes; return ins; }
                        return new SelectStmt { Ctes = ctes, Query = Query() };
                    }
                case "DECLARE": return Declare();
                case "SET": return Set();
                case "IF":
                    {
                        pos++;
                        var s = new IfStmt { Cond = Expression() };
                        s.Then = Body();
                        while (Cur.IsSymbol(";")) pos++;
                        if (Accept("ELSE")) s.Else = Body();
                        return s;
                    }
                case "WHILE":
                    {
                        pos++;
                        var s = new WhileStmt { Cond = Expression() };
                        s.Body = Body();
                        return s;
                    }
                case "BEGIN":
                    {
                        pos++;
                        if (Accept("TRAN") || Accept("TRANSACTION") || Accept("DISTRIBUTED"))
                        {
                            Accept("TRAN"); Accept("TRANSACTION");
                            if (Cur.Kind == TokenKind.Name && !AtStatementStart) pos++;
                            return new OtherStmt();
                        }
                        bool isTry = Accept("TRY");
                        var block = new BlockStmt();
                        while (!Cur.Is("END"))
                        {
                            if (Cur.Kind == TokenKind.End) throw Error("BEGIN 没有 END");
                            if (Cur.IsSymbol(";")) { pos++; continue; }
                            if (Cur.Is("ELSE")) throw Error("ELSE 前没有 IF");
                            block.Body.Add(StatementOrFailed());
                        }
                        pos++;
                        if (isTry)
                        {
                            Expect("TRY");
                            while (Cur.IsSymbol(";")) pos++;
                            if (Cur.Is("BEGIN") && Peek(1).Is("CATCH"))
                            {
                                // CATCH 块：替身中不出错，不执行
                                pos += 2;
                                int depth = 1;
                                while (depth > 0)
                                {
                                    if (Cur.Kind == TokenKind.End) throw Error("BEGIN CATCH 没有 END CATCH");
                                    if (Cur.Is("BEGIN")) depth++;
                                    else if (Cur.Is("END") && Peek(1).Is("CATCH")) { depth--; if (depth == 0) { pos += 2; break; } }
                                    pos++;
                                }
                            }
                        }
                        return block;
                    }
                case "EXEC":
                case "EXECUTE": return Exec();
                case "CREATE":
                    {
                        if (!Peek(1).Is("TABLE")) throw Error("只读 CREATE TABLE");
                        pos += 2;
                        var s = new CreateTableStmt { Name = ObjectName() };
                        s.Columns = ColumnDefs();
                        return s;
                    }
                case "DROP":
                    {
                        if (!Peek(1).Is("TABLE")) throw Error("只读 DROP TABLE");
                        pos += 2;
                        if (Cur.Is("IF") && Peek(1).Is("EXISTS")) pos += 2;
                        var s = new DropTableStmt();
                        do s.Names.Add(ObjectName()); while (AcceptSymbol(","));
                        return s;
                    }
                case "INSERT": return Insert();
                case "UPDATE": return Update();
                case "DELETE": return Delete();
                case "OPEN":
                case "CLOSE":
                case "DEALLOCATE":
                    pos++;
                    Accept("GLOBAL");
                    return new CursorStmt { Op = t.Text.ToUpperInvariant(), Name = Name() };
                case "FETCH":
                    {
                        pos++;
                        if (Cur.Is("PRIOR") || Cur.Is("FIRST") || Cur.Is("LAST") || Cur.Is("ABSOLUTE") || Cur.Is("RELATIVE")) throw Error("只读 FETCH NEXT");
                        Accept("NEXT");
                        Accept("FROM");
                        Accept("GLOBAL");
                        var s = new FetchStmt { Name = Name() };
                        if (Accept("INTO"))
                            do
                            {
                                if (Cur.Kind != TokenKind.Variable) throw Error("应为 @变量");
                                s.Into.Add(Next().Text);
                            } while (AcceptSymbol(","));
                        return s;
                    }
                case "RETURN":
                    pos++;
                    if (!AtStatementStart) Expression();
                    return new ReturnStmt();
                case "BREAK":
                case "CONTINUE":
                    pos++;
                    return new LoopControlStmt { Break = t.Is("BREAK") };
                case "PRINT":
                case "TRUNCATE":
                case "COMMIT":
                case "ROLLBACK":
                case "RAISERROR":
                case "THROW":
                case "USE":
                case "WAITFOR":
                    pos++;
                    SkipToStatementStart();
                    return new OtherStmt();
                default:
                    throw Error("不支持的语句");
            }
        }

        /// <summary>IF / WHILE 的体：一条语句（可为 BEGIN ... END）</summary>
        private Stmt Body()
        {
            while (Cur.IsSymbol(";")) pos++;
            if (Cur.Kind == TokenKind.End || Cur.Is("END") || Cur.Is("ELSE")) throw Error("缺少语句");
            return StatementOrFailed();
        }

        private List<Cte> Ctes()
        {
            Expect("WITH");
            var list = new List<Cte>();
            do
            {
                var c = new Cte { Name = Name() };
                if (Cur.IsSymbol("(")) c.Columns = NameList();
                Expect("AS");
                ExpectSymbol("(");
                c.Query = Query();
                ExpectSymbol(")");
                list.Add(c);
            } while (AcceptSymbol(","));
            return list;
        }

        private List<string> NameList()
        {
            ExpectSymbol("(");
            var list = new List<string>();
            do list.Add(Name()); while (AcceptSymbol(","));
            ExpectSymbol(")");
            return list;
        }

        private Stmt Declare()
        {
            Expect("DECLARE");
            if (Cur.Kind == TokenKind.Name && (Peek(1).Is("CURSOR") || Peek(1).Is("INSENSITIVE") || Peek(1).Is("SCROLL")))
            {
                // DECLARE 游标 CURSOR [选项] FOR 查询 [FOR UPDATE | READ ONLY]
                var c = new DeclareCursorStmt { Name = Next().Text };
                while (!Accept("FOR"))
                {
                    if (Cur.Kind == TokenKind.End) throw Error("游标没有 FOR");
                    pos++;
                }
                c.Query = Query();
                if (Accept("FOR")) SkipToStatementStart();
                return c;
            }
            var s = new DeclareStmt();
            do
            {
                if (Cur.Kind != TokenKind.Variable) throw Error("只读 DECLARE @变量");
                var d = new VarDecl { Name = Next().Text };
                Accept("AS");
                if (Accept("TABLE")) d.TableColumns = ColumnDefs();
                else
                {
                    if (Cur.Is("CURSOR")) throw Error("不支持游标");
                    d.Type = DataType();
                    if (AcceptSymbol("=")) d.Init = Expression();
                }
                s.Vars.Add(d);
            } while (AcceptSymbol(","));
            return s;
        }

        private Stmt Set()
        {
            Expect("SET");
            if (Cur.Kind == TokenKind.Variable)
            {
                var s = new SetStmt { Var = Next().Text };
                if (Cur.Kind != TokenKind.Symbol || !(Cur.Text == "=" || Cur.Text == "+=" || Cur.Text == "-=" || Cur.Text == "*=" || Cur.Text == "/="))
                    throw Error("应为 =");
                s.Op = Next().Text;
                s.Value = Expression();
                return s;
            }
            // SET NOCOUNT ON 之类
            SkipToStatementStart();
            return new OtherStmt();
        }

        private ExecStmt Exec()
        {
            pos++;
            var s = new ExecStmt();
            if (AcceptSymbol("("))
            {
                s.Dynamic = Expression();
                ExpectSymbol(")");
                return s;
            }
            if (Cur.Kind == TokenKind.Variable && Peek(1).IsSymbol("="))
            {
                s.ReturnVar = Next().Text;
                pos++;
            }
            if (Cur.Kind == TokenKind.Variable)
            {
                // exec @procName
                s.Dynamic = null;
                s.Proc = Next().Text;
            }
            else s.Proc = ObjectName();
            while (!AtStatementStart && !Cur.IsSymbol(")"))
            {
                var a = new ExecArg();
                if (Cur.Kind == TokenKind.Variable && Peek(1).IsSymbol("="))
                {
                    a.Name = Next().Text;
                    pos++;
                }
                if (Cur.Is("DEFAULT")) { pos++; a.Value = new Literal(); }
                else a.Value = Expression();
                if (Cur.Is("OUTPUT") || Cur.Is("OUT")) pos++;
                s.Args.Add(a);
                if (!AcceptSymbol(",")) break;
            }
            if (Accept("WITH")) { Accept("RECOMPILE"); Accept("RESULT"); }
            return s;
        }

        private List<ColumnDef> ColumnDefs()
        {
            ExpectSymbol("(");
            var list = new List<ColumnDef>();
            do
            {
                if (Cur.Is("PRIMARY") || Cur.Is("CONSTRAINT") || Cur.Is("UNIQUE") || Cur.Is("INDEX") || Cur.Is("CHECK") || Cur.Is("FOREIGN"))
                {
                    SkipColumnRest();
                    continue;
                }
                var c = new ColumnDef { Name = Name() };
                if (Cur.Is("AS")) { pos++; Expression(); c.Type = new SqlType { Name = "sql_variant" }; }
                else c.Type = DataType();
                // NULL / NOT NULL / IDENTITY(1,1) / PRIMARY KEY / DEFAULT x / COLLATE ...
                while (!Cur.IsSymbol(",") && !Cur.IsSymbol(")"))
                {
                    if (Cur.Kind == TokenKind.End) throw Error("列定义没有结束");
                    if (Cur.Is("IDENTITY")) c.Identity = true;
                    if (Cur.IsSymbol("(")) SkipParens(); else pos++;
                }
                list.Add(c);
            } while (AcceptSymbol(","));
            ExpectSymbol(")");
            return list;
        }

        private void SkipColumnRest()
        {
            while (!Cur.IsSymbol(",") && !Cur.IsSymbol(")"))
            {
                if (Cur.Kind == TokenKind.End) throw Error("约束没有结束");
                if (Cur.IsSymbol("(")) SkipParens(); else pos++;
            }
        }

        private SqlType DataType()
        {
            var t = new SqlType { Name = Name() };
            if (Cur.Kind == TokenKind.Name && (t.Name.Equals("double", StringComparison.OrdinalIgnoreCase) && Cur.Is("precision"))) pos++;
            if (Cur.IsSymbol("(") && !Peek(1).Is("SELECT"))
            {
                pos++;
                if (Accept("MAX")) t.Length = -1;
                else if (Cur.Kind == TokenKind.Number) t.Length = int.Parse(Next().Text, CultureInfo.InvariantCulture);
                while (AcceptSymbol(",")) Next();
                ExpectSymbol(")");
            }
            return t;
        }

        /// <summary>多段名（库..表、架构.表、[名]），只留最后一段；#临时表、@表变量原样</summary>
        private string ObjectName()
        {
            if (Cur.Kind == TokenKind.Variable) return Next().Text;
            List<string> parts = NameParts();
            return parts[parts.Count - 1];
        }

        private List<string> NameParts()
        {
            var parts = new List<string> { Name() };
            while (Cur.IsSymbol("."))
            {
                int save = pos;
                pos++;
                while (Cur.IsSymbol(".")) pos++;
                if (Cur.IsSymbol("*")) { pos = save; break; }
                parts.Add(Name());
            }
            return parts;
        }

        private Stmt Insert()
        {
            Expect("INSERT");
            Accept("INTO");
            var s = new InsertStmt { Target = ObjectName() };
            SkipTableHints();
            if (Cur.IsSymbol("(") && !Peek(1).Is("SELECT")) s.Columns = NameList();
            if (Cur.Is("OUTPUT")) throw Error("不支持 OUTPUT");
            if (Accept("VALUES"))
            {
                s.Values = new List<List<Expr>>();
                do
                {
                    ExpectSymbol("(");
                    var row = new List<Expr>();
                    do
                    {
                        if (Accept("DEFAULT")) row.Add(new Literal());
                        else row.Add(Expression());
                    } while (AcceptSymbol(","));
                    ExpectSymbol(")");
                    s.Values.Add(row);
                } while (AcceptSymbol(","));
            }
            else if (Cur.Is("EXEC") || Cur.Is("EXECUTE")) s.Exec = Exec();
            else if (Accept("DEFAULT")) { Expect("VALUES"); s.Values = new List<List<Expr>> { new List<Expr>() }; }
            else s.Query = Query();
            return s;
        }

        private Stmt Update()
        {
            Expect("UPDATE");
            if (Accept("TOP")) { ExpectSymbol("("); Expression(); ExpectSymbol(")"); }
            var s = new UpdateStmt { Target = ObjectName() };
            SkipTableHints();
            Expect("SET");
            do
            {
                ColumnRef target;
                if (Cur.Kind == TokenKind.Variable) target = new ColumnRef { Column = Next().Text };
                else
                {
                    List<string> parts = NameParts();
                    target = new ColumnRef { Column = parts[parts.Count - 1], Qualifier = parts.Count > 1 ? parts[parts.Count - 2] : null };
                }
                if (Cur.Kind != TokenKind.Symbol || !(Cur.Text == "=" || Cur.Text.Length == 2 && Cur.Text[1] == '=' && "+-*/".IndexOf(Cur.Text[0]) >= 0))
                    throw Error("应为 =");
                string op = Next().Text;
                Expr value = Expression();
                if (op != "=") value = new Binary { Op = op.Substring(0, 1), Left = target, Right = value };
                s.Sets.Add(new KeyValuePair<ColumnRef, Expr>(target, value));
            } while (AcceptSymbol(","));
            if (Cur.Is("OUTPUT")) throw Error("不支持 OUTPUT");
            if (Accept("FROM")) s.From = TableSources();
            if (Accept("WHERE")) s.Where = Expression();
            if (Cur.Is("OPTION")) { pos++; SkipParens(); }
            return s;
        }

        private Stmt Delete()
        {
            Expect("DELETE");
            if (Accept("TOP")) { ExpectSymbol("("); Expression(); ExpectSymbol(")"); }
            Accept("FROM");
            var s = new DeleteStmt { Target = ObjectName() };
            SkipTableHints();
            if (Cur.Is("OUTPUT")) throw Error("不支持 OUTPUT");
            if (Accept("FROM")) s.From = TableSources();
            if (Accept("WHERE")) s.Where = Expression();
            if (Cur.Is("OPTION")) { pos++; SkipParens(); }
            return s;
        }

        // ---------- 查询 ----------
        /// <summary>查询：SELECT ... [UNION [ALL] SELECT ...] [ORDER BY ...]</summary>
        private QueryExpr Query()
        {
            QueryExpr first = QueryTerm();
            QueryExpr q = first;
            if (Cur.Is("UNION") || Cur.Is("EXCEPT") || Cur.Is("INTERSECT"))
            {
                var u = new UnionQuery();
                u.Parts.Add(first);
                while (Cur.Is("UNION") || Cur.Is("EXCEPT") || Cur.Is("INTERSECT"))
                {
                    if (!Cur.Is("UNION")) throw Error("只读 UNION");
                    pos++;
                    u.All.Add(Accept("ALL"));
                    u.Parts.Add(QueryTerm());
                }
                q = u;
            }
            if (Cur.Is("ORDER") && Peek(1).Is("BY"))
            {
                pos += 2;
                do
                {
                    var o = new OrderItem { Expr = Expression() };
                    if (Accept("DESC")) o.Desc = true; else Accept("ASC");
                    q.OrderBy.Add(o);
                } while (AcceptSymbol(","));
                if (Accept("OFFSET")) throw Error("不支持 OFFSET");
            }
            if (Cur.Is("FOR") && (Peek(1).Is("XML") || Peek(1).Is("JSON"))) throw Error("不支持 FOR XML");
            if (Cur.Is("OPTION")) { pos++; SkipParens(); }
            return q;
        }

        private QueryExpr QueryTerm()
        {
            if (AcceptSymbol("("))
            {
                QueryExpr inner = Query();
                ExpectSymbol(")");
                return inner;
            }
            return Select();
        }

        private SelectSpec Select()
        {
            Expect("SELECT");
            var s = new SelectSpec();
            if (Accept("DISTINCT")) s.Distinct = true; else Accept("ALL");
            if (Accept("TOP"))
            {
                if (AcceptSymbol("(")) { s.Top = Expression(); ExpectSymbol(")"); }
                else s.Top = Primary();
                Accept("PERCENT");
                if (Cur.Is("WITH") && Peek(1).Is("TIES")) pos += 2;
            }
            do s.Items.Add(SelectItem()); while (AcceptSymbol(","));
            if (Accept("INTO")) s.Into = ObjectName();
            if (Accept("FROM")) s.From = TableSources();
            if (Accept("WHERE")) s.Where = Expression();
            if (Cur.Is("GROUP") && Peek(1).Is("BY"))
            {
                pos += 2;
                do s.GroupBy.Add(Expression()); while (AcceptSymbol(","));
            }
            if (Accept("HAVING")) s.Having = Expression();
            return s;
        }

        private SelectItem SelectItem()
        {
            var item = new SelectItem();
            if (Cur.Kind == TokenKind.Variable && Peek(1).Kind == TokenKind.Symbol && (Peek(1).Text == "=" || Peek(1).Text == "+=" || Peek(1).Text == "-="))
            {
                item.AssignVar = Next().Text;
                item.AssignOp = Next().Text;
                item.Expr = Expression();
                return item;
            }
            if ((Cur.Kind == TokenKind.Name || Cur.Kind == TokenKind.String) && Peek(1).IsSymbol("=") && !(Cur.Kind == TokenKind.Name && !Cur.Quoted && reserved.Contains(Cur.Text)))
            {
                item.Alias = Next().Text;
                pos++;
                item.Expr = Expression();
                return item;
            }
            if (Cur.IsSymbol("*")) { pos++; item.Expr = new StarExpr(); return item; }
            item.Expr = Expression();
            if (Accept("AS")) item.Alias = AliasName(true);
            else if (IsAlias()) item.Alias = AliasName(false);
            return item;
        }

        private bool IsAlias()
        {
            return Cur.Kind == TokenKind.String || (Cur.Kind == TokenKind.Name && (Cur.Quoted || !reserved.Contains(Cur.Text)));
        }

        private string AliasName(bool afterAs)
        {
            if (Cur.Kind == TokenKind.String || Cur.Kind == TokenKind.Name) return Next().Text;
            throw Error("应为别名");
        }

        /// <summary>FROM 之后：表、连接，以逗号分开的表为交叉连接</summary>
        private TableSource TableSources()
        {
            TableSource left = JoinedTable();
            while (AcceptSymbol(","))
                left = new JoinSource { Left = left, Right = JoinedTable(), Kind = "CROSS" };
            return left;
        }

        private TableSource JoinedTable()
        {
            TableSource left = TablePrimary();
            while (true)
            {
                string kind;
                if (Cur.Is("JOIN")) { pos++; kind = "INNER"; }
                else if (Cur.Is("INNER") && Peek(1).Is("JOIN")) { pos += 2; kind = "INNER"; }
                else if ((Cur.Is("LEFT") || Cur.Is("RIGHT") || Cur.Is("FULL")) && (Peek(1).Is("JOIN") || Peek(1).Is("OUTER") && Peek(2).Is("JOIN")))
                {
                    kind = Next().Text.ToUpperInvariant();
                    Accept("OUTER");
                    pos++;
                }
                else if (Cur.Is("CROSS") && Peek(1).Is("JOIN")) { pos += 2; kind = "CROSS"; }
                else if ((Cur.Is("CROSS") || Cur.Is("OUTER")) && Peek(1).Is("APPLY"))
                {
                    kind = Cur.Is("CROSS") ? "CROSSAPPLY" : "OUTERAPPLY";
                    pos += 2;
                }
                else return left;
                var j = new JoinSource { Left = left, Kind = kind, Right = TablePrimary() };
                if (kind != "CROSS" && kind != "CROSSAPPLY" && kind != "OUTERAPPLY")
                {
                    Expect("ON");
                    j.On = Expression();
                }
                left = j;
            }
        }

        private TableSource TablePrimary()
        {
            TableSource t;
            if (Cur.IsSymbol("("))
            {
                if (Peek(1).Is("SELECT") || Peek(1).Is("WITH") || Peek(1).IsSymbol("("))
                {
                    pos++;
                    var d = new DerivedTable { Query = Query() };
                    ExpectSymbol(")");
                    t = d;
                }
                else
                {
                    pos++;
                    t = TableSources();
                    ExpectSymbol(")");
                    return t;
                }
            }
            else if (Cur.Kind == TokenKind.Variable) t = new NamedTable { Name = Next().Text };
            else
            {
                List<string> parts = NameParts();
                string name = parts[parts.Count - 1];
                if (Cur.IsSymbol("(") && !(Peek(1).Kind == TokenKind.Name && tableHints.Contains(Peek(1).Text)))
                {
                    pos++;
                    var f = new FunctionTable { Name = name };
                    if (!Cur.IsSymbol(")"))
                        do f.Args.Add(Expression()); while (AcceptSymbol(","));
                    ExpectSymbol(")");
                    t = f;
                }
                else t = new NamedTable { Name = name };
            }
            SkipTableHints();
            if (Accept("AS")) t.Alias = Name();
            else if (Cur.Kind == TokenKind.Name && (Cur.Quoted || !reserved.Contains(Cur.Text))) t.Alias = Next().Text;
            if (t is DerivedTable && Cur.IsSymbol("(")) ((DerivedTable)t).Columns = NameList();
            SkipTableHints();
            return t;
        }

        /// <summary>WITH (NOLOCK, INDEX(...)) 或老式的 (NOLOCK)</summary>
        private void SkipTableHints()
        {
            if (Cur.Is("WITH") && Peek(1).IsSymbol("(")) { pos++; SkipParens(); }
            else if (Cur.IsSymbol("(") && Peek(1).Kind == TokenKind.Name && tableHints.Contains(Peek(1).Text)) SkipParens();
        }

        // ---------- 表达式 ----------
        public Expr Expression()
        {
            Expr left = AndExpr();
            while (Accept("OR")) left = new Binary { Op = "OR", Left = left, Right = AndExpr() };
            return left;
        }

        private Expr AndExpr()
        {
            Expr left = NotExpr();
            while (Accept("AND")) left = new Binary { Op = "AND", Left = left, Right = NotExpr() };
            return left;
        }

        private Expr NotExpr()
        {
            if (Accept("NOT")) return new Unary { Op = "NOT", Operand = NotExpr() };
            return Predicate();
        }

        private Expr Predicate()
        {
            if (Cur.Is("EXISTS"))
            {
                pos++;
                ExpectSymbol("(");
                var e = new ExistsExpr { Query = Query() };
                ExpectSymbol(")");
                return e;
            }
            Expr left = Additive();
            if (Cur.Kind == TokenKind.Symbol && comparisons.Contains(Cur.Text))
            {
                string op = Next().Text;
                if (op == "!=") op = "<>";
                if (op == "!<") op = ">=";
                if (op == "!>") op = "<=";
                if (Cur.Is("ALL") || Cur.Is("ANY") || Cur.Is("SOME")) throw Error("不支持 ALL/ANY");
                return new Binary { Op = op, Left = left, Right = Additive() };
            }
            bool not = false;
            if (Cur.Is("NOT") && (Peek(1).Is("IN") || Peek(1).Is("LIKE") || Peek(1).Is("BETWEEN"))) { pos++; not = true; }
            if (Accept("IN"))
            {
                var e = new InExpr { Value = left, Not = not };
                ExpectSymbol("(");
                if (Cur.Is("SELECT") || Cur.Is("WITH")) e.Query = Query();
                else
                {
                    e.List = new List<Expr>();
                    if (!Cur.IsSymbol(")"))
                        do e.List.Add(Expression()); while (AcceptSymbol(","));
                }
                ExpectSymbol(")");
                return e;
            }
            if (Accept("LIKE"))
            {
                var e = new LikeExpr { Value = left, Pattern = Additive(), Not = not };
                if (Accept("ESCAPE")) Additive();
                return e;
            }
            if (Accept("BETWEEN"))
            {
                var e = new BetweenExpr { Value = left, Not = not, Low = Additive() };
                Expect("AND");
                e.High = Additive();
                return e;
            }
            if (Cur.Is("IS"))
            {
                pos++;
                bool isNot = Accept("NOT");
                Expect("NULL");
                return new IsNullExpr { Value = left, Not = isNot };
            }
            return left;
        }

        private Expr Additive()
        {
            Expr left = Multiplicative();
            while (Cur.Kind == TokenKind.Symbol && (Cur.Text == "+" || Cur.Text == "-" || Cur.Text == "&" || Cur.Text == "|" || Cur.Text == "^"))
                left = new Binary { Op = Next().Text, Left = left, Right = Multiplicative() };
            return left;
        }

        private Expr Multiplicative()
        {
            Expr left = UnaryExpr();
            while (Cur.Kind == TokenKind.Symbol && (Cur.Text == "*" || Cur.Text == "/" || Cur.Text == "%"))
                left = new Binary { Op = Next().Text, Left = left, Right = UnaryExpr() };
            return left;
        }

        private Expr UnaryExpr()
        {
            if (Cur.Kind == TokenKind.Symbol && (Cur.Text == "-" || Cur.Text == "+" || Cur.Text == "~"))
            {
                string op = Next().Text;
                Expr operand = UnaryExpr();
                if (op == "-" && operand is Literal && ((Literal)operand).Value is int) return new Literal { Value = -(int)((Literal)operand).Value };
                if (op == "-" && operand is Literal && ((Literal)operand).Value is long) return new Literal { Value = -(long)((Literal)operand).Value };
                if (op == "-" && operand is Literal && ((Literal)operand).Value is decimal) return new Literal { Value = -(decimal)((Literal)operand).Value };
                return new Unary { Op = op, Operand = operand };
            }
            return Primary();
        }

        private Expr Primary()
        {
            Token t = Cur;
            switch (t.Kind)
            {
                case TokenKind.Number:
                    pos++;
                    return new Literal { Value = NumberValue(t.Text) };
                case TokenKind.String:
                    pos++;
                    return new Literal { Value = t.Text };
                case TokenKind.Variable:
                    pos++;
                    return new VarRef { Name = t.Text };
                case TokenKind.Symbol:
                    if (t.Text == "(")
                    {
                        pos++;
                        Expr e;
                        if (Cur.Is("SELECT") || Cur.Is("WITH")) e = new SubqueryExpr { Query = Query() };
                        else e = Expression();
                        ExpectSymbol(")");
                        return e;
                    }
                    if (t.Text == "*") { pos++; return new StarExpr(); }
                    throw Error("应为表达式");
            }
            if (t.Kind != TokenKind.Name) throw Error("应为表达式");
            if (!t.Quoted)
            {
                if (t.Is("NULL")) { pos++; return new Literal(); }
                if (t.Is("CASE")) return Case();
                if ((t.Is("CAST") || t.Is("TRY_CAST")) && Peek(1).IsSymbol("("))
                {
                    pos += 2;
                    var f = new FuncCall { Name = "CAST" };
                    f.Args.Add(Expression());
                    Expect("AS");
                    f.Type = DataType();
                    ExpectSymbol(")");
                    return f;
                }
                if ((t.Is("CONVERT") || t.Is("TRY_CONVERT")) && Peek(1).IsSymbol("("))
                {
                    pos += 2;
                    var f = new FuncCall { Name = "CONVERT", Type = DataType() };
                    ExpectSymbol(",");
                    f.Args.Add(Expression());
                    if (AcceptSymbol(",")) f.Args.Add(Expression());
                    ExpectSymbol(")");
                    return f;
                }
                if (reserved.Contains(t.Text) && !Peek(1).IsSymbol("(") && !t.Is("LEFT") && !t.Is("RIGHT")) throw Error("应为表达式");
            }
            List<string> parts = NameParts();
            if (Cur.IsSymbol("(") && !t.Quoted || Cur.IsSymbol("(") && parts.Count > 1)
            {
                pos++;
                var f = new FuncCall { Name = parts[parts.Count - 1].ToUpperInvariant() };
                bool datePart = f.Name == "DATEDIFF" || f.Name == "DATEADD" || f.Name == "DATEPART" || f.Name == "DATENAME" || f.Name == "DATEDIFF_BIG";
                if (!Cur.IsSymbol(")"))
                {
                    if (Accept("DISTINCT")) f.Distinct = true; else if (f.Name == "COUNT") Accept("ALL");
                    do
                    {
                        if (datePart && f.Args.Count == 0 && Cur.Kind == TokenKind.Name) f.Args.Add(new Literal { Value = Next().Text.ToUpperInvariant() });
                        else if (Cur.IsSymbol("*")) { pos++; f.Args.Add(new StarExpr()); }
                        else f.Args.Add(Expression());
                    } while (AcceptSymbol(","));
                }
                ExpectSymbol(")");
                if (Cur.Is("WITHIN")) { pos++; Expect("GROUP"); SkipParens(); f.Window = true; }
                if (Cur.Is("OVER")) { pos++; SkipParens(); f.Window = true; }
                return f;
            }
            if (Cur.IsSymbol(".") && Peek(1).IsSymbol("*"))
            {
                pos += 2;
                return new StarExpr { Qualifier = parts[parts.Count - 1] };
            }
            return new ColumnRef { Column = parts[parts.Count - 1], Qualifier = parts.Count > 1 ? parts[parts.Count - 2] : null };
        }

        private Expr Case()
        {
            Expect("CASE");
            var c = new CaseExpr();
            if (!Cur.Is("WHEN")) c.Operand = Expression();
            while (Accept("WHEN"))
            {
                Expr when = Expression();
                Expect("THEN");
                c.Whens.Add(new KeyValuePair<Expr, Expr>(when, Expression()));
            }
            if (Accept("ELSE")) c.Else = Expression();
            Expect("END");
            return c;
        }

        private static object NumberValue(string s)
        {
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                return long.Parse(s.Substring(2).Length == 0 ? "0" : s.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            if (s.IndexOfAny(new[] { 'e', 'E' }) >= 0) return double.Parse(s, CultureInfo.InvariantCulture);
            if (s.Contains(".")) return decimal.Parse(s, CultureInfo.InvariantCulture);
            int i;
            if (int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out i)) return i;
            long l;
            if (long.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out l)) return l;
            return decimal.Parse(s, CultureInfo.InvariantCulture);
        }
    }
}
