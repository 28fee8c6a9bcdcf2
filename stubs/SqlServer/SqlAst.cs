// 替身：SQL Server 及 ERP 数据库的简单替身（数据来自 DataSet XML 文件），T-SQL 语法树（只含处理类所发语句用到的部分）
using System.Collections.Generic;

namespace SqlServerStub
{
    // ---------- 表达式 ----------
    internal abstract class Expr { }

    internal sealed class Literal : Expr { public object Value; }

    internal sealed class VarRef : Expr { public string Name; }

    /// <summary>列：Qualifier 为别名或表名（可空）</summary>
    internal sealed class ColumnRef : Expr { public string Qualifier; public string Column; }

    /// <summary>* 或 别名.*</summary>
    internal sealed class StarExpr : Expr { public string Qualifier; }

    internal sealed class Unary : Expr { public string Op; public Expr Operand; }

    /// <summary>算术（+ - * / % &amp; | ^）、比较（= &lt;&gt; &lt; ...）、AND、OR</summary>
    internal sealed class Binary : Expr { public string Op; public Expr Left, Right; }

    internal sealed class FuncCall : Expr
    {
        public string Name;
        public List<Expr> Args = new List<Expr>();
        public bool Distinct;
        /// <summary>CAST / CONVERT 的目标类型</summary>
        public SqlType Type;
        /// <summary>带 OVER(...) 的窗口函数（替身不计算，得 NULL）</summary>
        public bool Window;
    }

    internal sealed class CaseExpr : Expr
    {
        public Expr Operand;
        public List<KeyValuePair<Expr, Expr>> Whens = new List<KeyValuePair<Expr, Expr>>();
        public Expr Else;
    }

    internal sealed class InExpr : Expr { public Expr Value; public List<Expr> List; public QueryExpr Query; public bool Not; }

    internal sealed class LikeExpr : Expr { public Expr Value, Pattern; public bool Not; }

    internal sealed class BetweenExpr : Expr { public Expr Value, Low, High; public bool Not; }

    internal sealed class IsNullExpr : Expr { public Expr Value; public bool Not; }

    internal sealed class ExistsExpr : Expr { public QueryExpr Query; }

    internal sealed class SubqueryExpr : Expr { public QueryExpr Query; }

    internal sealed class SqlType
    {
        public string Name;
        /// <summary>长度，-1 为未给出或 max</summary>
        public int Length = -1;
    }

    // ---------- 查询 ----------
    internal abstract class QueryExpr
    {
        public List<OrderItem> OrderBy = new List<OrderItem>();
        public Expr Top;
    }

    internal sealed class SelectSpec : QueryExpr
    {
        public bool Distinct;
        public List<SelectItem> Items = new List<SelectItem>();
        public string Into;
        public TableSource From;
        public Expr Where;
        public List<Expr> GroupBy = new List<Expr>();
        public Expr Having;
    }

    internal sealed class UnionQuery : QueryExpr
    {
        public List<QueryExpr> Parts = new List<QueryExpr>();
        /// <summary>第 i 个与第 i+1 个之间是否 UNION ALL</summary>
        public List<bool> All = new List<bool>();
    }

    internal sealed class SelectItem
    {
        public Expr Expr;
        public string Alias;
        /// <summary>SELECT @v = 表达式：变量名与运算（= += ...）</summary>
        public string AssignVar, AssignOp;
    }

    internal sealed class OrderItem { public Expr Expr; public bool Desc; }

    internal sealed class Cte { public string Name; public List<string> Columns; public QueryExpr Query; }

    internal abstract class TableSource { public string Alias; }

    /// <summary>表（库名、架构名已去掉）、#临时表或 @表变量</summary>
    internal sealed class NamedTable : TableSource { public string Name; }

    internal sealed class DerivedTable : TableSource { public QueryExpr Query; public List<string> Columns; }

    internal sealed class FunctionTable : TableSource { public string Name; public List<Expr> Args = new List<Expr>(); }

    /// <summary>INNER / LEFT / RIGHT / FULL / CROSS 连接，CROSS / OUTER APPLY</summary>
    internal sealed class JoinSource : TableSource { public TableSource Left, Right; public string Kind; public Expr On; }

    // ---------- 语句 ----------
    internal abstract class Stmt
    {
        /// <summary>在所属批中的文本位置</summary>
        public int Start, End;
    }

    internal sealed class SelectStmt : Stmt { public List<Cte> Ctes; public QueryExpr Query; }

    internal sealed class ColumnDef { public string Name; public SqlType Type; public bool Identity; }

    internal sealed class VarDecl { public string Name; public SqlType Type; public Expr Init; public List<ColumnDef> TableColumns; }

    internal sealed class DeclareStmt : Stmt { public List<VarDecl> Vars = new List<VarDecl>(); }

    internal sealed class SetStmt : Stmt { public string Var, Op; public Expr Value; }

    internal sealed class IfStmt : Stmt { public Expr Cond; public Stmt Then, Else; }

    internal sealed class WhileStmt : Stmt { public Expr Cond; public Stmt Body; }

    internal sealed class BlockStmt : Stmt { public List<Stmt> Body = new List<Stmt>(); }

    internal sealed class ExecArg { public string Name; public Expr Value; }

    /// <summary>exec(@SQL) / exec sp_executesql ... / exec 过程 参数</summary>
    internal sealed class ExecStmt : Stmt
    {
        public Expr Dynamic;
        public string Proc;
        public List<ExecArg> Args = new List<ExecArg>();
        public string ReturnVar;
    }

    internal sealed class CreateTableStmt : Stmt { public string Name; public List<ColumnDef> Columns = new List<ColumnDef>(); }

    internal sealed class DropTableStmt : Stmt { public List<string> Names = new List<string>(); }

    internal sealed class InsertStmt : Stmt
    {
        public List<Cte> Ctes;
        public string Target;
        public List<string> Columns;
        public List<List<Expr>> Values;
        public QueryExpr Query;
        public ExecStmt Exec;
    }

    internal sealed class UpdateStmt : Stmt
    {
        public string Target;
        public List<KeyValuePair<ColumnRef, Expr>> Sets = new List<KeyValuePair<ColumnRef, Expr>>();
        public TableSource From;
        public Expr Where;
    }

    internal sealed class DeleteStmt : Stmt { public string Target; public TableSource From; public Expr Where; }

    /// <summary>DECLARE 游标 CURSOR ... FOR 查询</summary>
    internal sealed class DeclareCursorStmt : Stmt { public string Name; public QueryExpr Query; }

    /// <summary>OPEN / CLOSE / DEALLOCATE 游标</summary>
    internal sealed class CursorStmt : Stmt { public string Op, Name; }

    /// <summary>FETCH [NEXT] [FROM] 游标 [INTO @变量, ...]</summary>
    internal sealed class FetchStmt : Stmt { public string Name; public List<string> Into = new List<string>(); }

    internal sealed class ReturnStmt : Stmt { }

    internal sealed class LoopControlStmt : Stmt { public bool Break; }

    /// <summary>其余语句（SET NOCOUNT、PRINT、事务 ...）：只记入日志，不执行</summary>
    internal sealed class OtherStmt : Stmt { }

    /// <summary>读不懂的语句：跳过（SELECT 按旧规则答）</summary>
    internal sealed class FailedStmt : Stmt { public string Error; public bool IsSelect; }
}
