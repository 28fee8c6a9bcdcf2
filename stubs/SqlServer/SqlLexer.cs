// 替身：SQL Server 及 ERP 数据库的简单替身（数据来自 DataSet XML 文件），T-SQL 词法分析
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SqlServerStub
{
    internal enum TokenKind { Name, Variable, String, Number, Symbol, End }

    /// <summary>
    /// 词：名称（含 [方括号]、"引号"、#临时表）、@变量、'文本'/N'文本'、数字、符号；Start/End 为在原文中的位置
    /// </summary>
    internal sealed class Token
    {
        public TokenKind Kind;
        public string Text;
        public bool Quoted;
        public int Start, End;

        /// <summary>未加引号的名称，且不分大小写等于 word</summary>
        public bool Is(string word)
        {
            return Kind == TokenKind.Name && !Quoted && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);
        }

        public bool IsSymbol(string s)
        {
            return Kind == TokenKind.Symbol && Text == s;
        }

        public override string ToString() { return Kind + " " + Text; }
    }

    internal sealed class SqlSyntaxException : Exception
    {
        public SqlSyntaxException(string message) : base(message) { }
    }

    /// <summary>把命令文本切成词，注释（-- 与 /* */）略去</summary>
    internal static class SqlLexer
    {
        private static readonly string[] symbols = { "<>", "!=", "<=", ">=", "!<", "!>", "+=", "-=", "*=", "/=", "::" };

        public static List<Token> Tokenize(string text)
        {
            var list = new List<Token>();
            int i = 0, n = text.Length;
            while (i < n)
            {
                char c = text[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '-' && i + 1 < n && text[i + 1] == '-')
                {
                    while (i < n && text[i] != '\n') i++;
                    continue;
                }
                if (c == '/' && i + 1 < n && text[i + 1] == '*')
                {
                    int depth = 0;
                    do
                    {
                        if (i + 1 < n && text[i] == '/' && text[i + 1] == '*') { depth++; i += 2; }
                        else if (i + 1 < n && text[i] == '*' && text[i + 1] == '/') { depth--; i += 2; }
                        else i++;
                    } while (depth > 0 && i < n);
                    continue;
                }
                int start = i;
                var t = new Token { Start = start };
                if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < n && text[i + 1] == '\''))
                {
                    if (c != '\'') i++;
                    t.Text = Quoted(text, ref i, '\'', "字符串");
                    t.Kind = TokenKind.String;
                }
                else if (c == '[')
                {
                    t.Text = Quoted(text, ref i, ']', "[名称]");
                    t.Kind = TokenKind.Name;
                    t.Quoted = true;
                }
                else if (c == '"')
                {
                    t.Text = Quoted(text, ref i, '"', "\"名称\"");
                    t.Kind = TokenKind.Name;
                    t.Quoted = true;
                }
                else if (c == '@')
                {
                    i++;
                    while (i < n && (IsNameChar(text[i]) || text[i] == '@')) i++;
                    t.Kind = TokenKind.Variable;
                    t.Text = text.Substring(start, i - start);
                }
                else if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(text[i + 1])))
                {
                    if (c == '0' && i + 1 < n && (text[i + 1] == 'x' || text[i + 1] == 'X'))
                    {
                        i += 2;
                        while (i < n && Uri.IsHexDigit(text[i])) i++;
                    }
                    else
                    {
                        while (i < n && char.IsDigit(text[i])) i++;
                        if (i < n && text[i] == '.') { i++; while (i < n && char.IsDigit(text[i])) i++; }
                        if (i + 1 < n && (text[i] == 'e' || text[i] == 'E') && (char.IsDigit(text[i + 1]) || ((text[i + 1] == '-' || text[i + 1] == '+') && i + 2 < n && char.IsDigit(text[i + 2]))))
                        {
                            i += 2;
                            while (i < n && char.IsDigit(text[i])) i++;
                        }
                    }
                    t.Kind = TokenKind.Number;
                    t.Text = text.Substring(start, i - start);
                }
                else if (IsNameChar(c) || c == '#')
                {
                    i++;
                    while (i < n && (IsNameChar(text[i]) || text[i] == '#' || text[i] == '$')) i++;
                    t.Kind = TokenKind.Name;
                    t.Text = text.Substring(start, i - start);
                }
                else
                {
                    t.Kind = TokenKind.Symbol;
                    t.Text = c.ToString();
                    foreach (string s in symbols)
                        if (string.CompareOrdinal(text, i, s, 0, s.Length) == 0) { t.Text = s; break; }
                    i += t.Text.Length;
                }
                t.End = i;
                list.Add(t);
            }
            list.Add(new Token { Kind = TokenKind.End, Text = "", Start = n, End = n });
            return list;
        }

        /// <summary>从开头的引号（text[i]）读到收尾的 close，成对的 close 为其本身；i 移到收尾之后</summary>
        private static string Quoted(string text, ref int i, char close, string what)
        {
            var sb = new StringBuilder();
            for (i++; ; i++)
            {
                if (i >= text.Length) throw new SqlSyntaxException("未结束的" + what);
                if (text[i] != close) { sb.Append(text[i]); continue; }
                if (i + 1 < text.Length && text[i + 1] == close) { sb.Append(close); i++; continue; }
                i++;
                return sb.ToString();
            }
        }

        private static bool IsNameChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_' || char.GetUnicodeCategory(c) == UnicodeCategory.OtherLetter;
        }
    }
}
