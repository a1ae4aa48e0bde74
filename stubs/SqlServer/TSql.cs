// Stand-in for SQL Server: splits T-SQL batches into statements and rewrites what SQLite doesn't
// take, by the fewest rules (TOP, CONVERT, N'' literals, dbo. prefixes, scope_identity(),
// @@ROWCOUNT, @@TRANCOUNT, @@SERVERNAME, INSERT without INTO, DELETE without FROM, (max), IDENTITY,
// OBJECT_ID).
// See TdsServer.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    static class TSql
    {
        enum Kind { Space, Word, Quoted, String, Number, Symbol }

        class Token
        {
            public Kind Kind;
            public string Text;

            public Token(Kind kind, string text)
            {
                Kind = kind;
                Text = text;
            }

            public bool Is(string word)
            {
                return Kind == Kind.Word && Text.Equals(word, StringComparison.OrdinalIgnoreCase);
            }

            public bool IsSymbol(string symbol)
            {
                return Kind == Kind.Symbol && Text == symbol;
            }
        }

        static List<Token> Tokenize(string sql)
        {
            var tokens = new List<Token>();
            int i = 0;
            while (i < sql.Length)
            {
                char c = sql[i];
                int start = i;
                if (char.IsWhiteSpace(c) || (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-') || (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*'))
                {
                    while (i < sql.Length)
                    {
                        if (char.IsWhiteSpace(sql[i]))
                        {
                            i++;
                        }
                        else if (sql[i] == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
                        {
                            int end = sql.IndexOf('\n', i);
                            i = end < 0 ? sql.Length : end;
                        }
                        else if (sql[i] == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
                        {
                            int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                            i = end < 0 ? sql.Length : end + 2;
                        }
                        else
                        {
                            break;
                        }
                    }
                    tokens.Add(new Token(Kind.Space, sql.Substring(start, i - start)));
                }
                else if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < sql.Length && sql[i + 1] == '\''))
                {
                    // N'...' is a plain string literal to SQLite.
                    i = Closing(sql, c == '\'' ? i : i + 1, '\'');
                    string text = sql.Substring(start, i - start);
                    tokens.Add(new Token(Kind.String, text[0] == '\'' ? text : text.Substring(1)));
                }
                else if (c == '[' || c == '"')
                {
                    i = Closing(sql, i, c == '[' ? ']' : '"');
                    tokens.Add(new Token(Kind.Quoted, sql.Substring(start, i - start)));
                }
                else if (char.IsLetter(c) || c == '_' || c == '@' || c == '#')
                {
                    while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '@' || sql[i] == '#' || sql[i] == '$'))
                    {
                        i++;
                    }
                    tokens.Add(new Token(Kind.Word, sql.Substring(start, i - start)));
                }
                else if (char.IsDigit(c))
                {
                    while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '.'))
                    {
                        i++;
                    }
                    tokens.Add(new Token(Kind.Number, sql.Substring(start, i - start)));
                }
                else
                {
                    i++;
                    tokens.Add(new Token(Kind.Symbol, c.ToString()));
                }
            }
            return tokens;
        }

        /// <summary>
        /// The position after the quote that closes the one at start (a doubled quote escapes).
        /// </summary>
        static int Closing(string sql, int start, char close)
        {
            int i = start + 1;
            while (i < sql.Length)
            {
                if (sql[i] == close)
                {
                    if (i + 1 < sql.Length && sql[i + 1] == close)
                    {
                        i += 2;
                        continue;
                    }
                    return i + 1;
                }
                i++;
            }
            return i;
        }

        static string Join(IEnumerable<Token> tokens)
        {
            var text = new StringBuilder();
            foreach (Token token in tokens)
            {
                text.Append(token.Text);
            }
            return text.ToString().Trim();
        }

        static readonly HashSet<string> StatementStarts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SELECT", "INSERT", "UPDATE", "DELETE", "SET", "EXEC", "EXECUTE", "DECLARE", "CREATE", "DROP", "ALTER",
            "BEGIN", "COMMIT", "ROLLBACK", "TRUNCATE"
        };

        /// <summary>
        /// Splits a batch into statements: at ';' and where a statement keyword begins a new
        /// statement, as T-SQL allows without a separator.
        /// </summary>
        public static List<string> Split(string sql)
        {
            var statements = new List<string>();
            var current = new List<Token>();
            int depth = 0;
            foreach (Token token in Tokenize(sql))
            {
                if (token.IsSymbol("("))
                {
                    depth++;
                }
                else if (token.IsSymbol(")"))
                {
                    depth--;
                }
                if (depth == 0 && token.IsSymbol(";"))
                {
                    Flush(statements, current);
                    continue;
                }
                if (depth == 0 && token.Kind == Kind.Word && StatementStarts.Contains(token.Text) && StartsNew(current, token))
                {
                    Flush(statements, current);
                }
                current.Add(token);
            }
            Flush(statements, current);
            return statements;
        }

        static bool StartsNew(List<Token> current, Token keyword)
        {
            List<Token> words = current.Where(t => t.Kind != Kind.Space).ToList();
            if (words.Count == 0)
            {
                return false;
            }
            Token first = words[0];
            Token previous = words[words.Count - 1];
            if (previous.Is("UNION") || previous.Is("ALL") || previous.Is("EXCEPT") || previous.Is("INTERSECT") || previous.Is("AS")
                || previous.IsSymbol("(") || (previous.Is("ON") && !first.Is("SET")))
            {
                return false;
            }
            if (keyword.Is("SET"))
            {
                return !first.Is("UPDATE");
            }
            if (keyword.Is("SELECT") && first.Is("INSERT"))
            {
                // INSERT ... VALUES (...) followed by SELECT is two statements; INSERT ... SELECT is one.
                return words.Any(t => t.Is("VALUES") || t.Is("DEFAULT"));
            }
            return true;
        }

        static void Flush(List<string> statements, List<Token> current)
        {
            string statement = Join(current);
            if (statement.Length > 0)
            {
                statements.Add(statement);
            }
            current.Clear();
        }

        /// <summary>
        /// The first count words of a statement, brackets and quotes kept.
        /// </summary>
        public static string[] Words(string statement, int count)
        {
            return Tokenize(statement).Where(t => t.Kind != Kind.Space).Take(count).Select(t => t.Text).ToArray();
        }

        static string Unquote(string name)
        {
            return (name.StartsWith("[") || name.StartsWith("\"")) ? name.Substring(1, name.Length - 2) : name;
        }

        /// <summary>
        /// EXEC [db.][schema.]name arg, ...: the procedure name and its arguments, each a
        /// @parameter name or a literal's value.
        /// </summary>
        public static string ProcedureCall(string statement, out List<string> arguments)
        {
            List<Token> tokens = Tokenize(statement).Where(t => t.Kind != Kind.Space).Skip(1).ToList();
            int i = 0;
            string name = "";
            while (i < tokens.Count && (tokens[i].IsSymbol(".") || (tokens[i].Kind == Kind.Word && !tokens[i].Text.StartsWith("@")) || tokens[i].Kind == Kind.Quoted))
            {
                if (!tokens[i].IsSymbol("."))
                {
                    name = Unquote(tokens[i].Text);
                }
                i++;
            }
            arguments = new List<string>();
            for (; i < tokens.Count; i++)
            {
                if (tokens[i].Kind == Kind.String)
                {
                    arguments.Add(tokens[i].Text.Substring(1, tokens[i].Text.Length - 2).Replace("''", "'"));
                }
                else if (!tokens[i].IsSymbol(","))
                {
                    arguments.Add(tokens[i].Text);
                }
            }
            return name;
        }

        /// <summary>
        /// Splits a name such as [dbo].[Table] into its unquoted parts.
        /// </summary>
        public static List<string> NameParts(string name)
        {
            return Tokenize(name).Where(t => t.Kind == Kind.Word || t.Kind == Kind.Quoted).Select(t => Unquote(t.Text)).ToList();
        }

        /// <summary>
        /// The statement as SQLite takes it. @@SERVERNAME becomes a parameter appended to
        /// parameters, for the caller to fill.
        /// </summary>
        public static string Translate(string statement, int tranCount, List<SqliteParameter> parameters)
        {
            List<Token> tokens = Tokenize(statement);
            var output = new List<Token>();
            // Depths at which a TOP's LIMIT is still to be placed.
            var limits = new Stack<KeyValuePair<int, string>>();
            int depth = 0;
            bool identity = false;
            for (int i = 0; i < tokens.Count; i++)
            {
                Token token = tokens[i];
                int next = NextWord(tokens, i);
                if (token.IsSymbol("("))
                {
                    depth++;
                }
                else if (token.IsSymbol(")"))
                {
                    while (limits.Count > 0 && limits.Peek().Key == depth)
                    {
                        output.Add(new Token(Kind.Space, " LIMIT " + limits.Pop().Value + " "));
                    }
                    depth--;
                }

                if ((token.Is("dbo") || token.Text.Equals("[dbo]", StringComparison.OrdinalIgnoreCase)) && next >= 0 && tokens[next].IsSymbol("."))
                {
                    i = next;
                }
                else if (token.Is("TOP"))
                {
                    // TOP (n) or TOP n: LIMIT n at the end of this SELECT's scope.
                    int j = next;
                    bool parenthesized = j >= 0 && tokens[j].IsSymbol("(");
                    if (parenthesized)
                    {
                        j = NextWord(tokens, j);
                    }
                    limits.Push(new KeyValuePair<int, string>(depth, tokens[j].Text));
                    i = parenthesized ? NextWord(tokens, j) : j;
                }
                else if (token.Is("CONVERT") && next >= 0 && tokens[next].IsSymbol("("))
                {
                    // CONVERT(type, expression[, style]) becomes CAST(expression AS type).
                    List<List<Token>> arguments = Arguments(tokens, next, out i);
                    // A third style argument is dropped, so CONVERT(varchar, d, 103) gives plain
                    // CAST text here, not SQL Server's style-formatted string.
                    output.Add(new Token(Kind.Word, "CAST(" + Translate(Join(arguments[1]), tranCount, parameters) + " AS " + Join(arguments[0]) + ")"));
                }
                else if (token.Is("OBJECT_ID") && next >= 0 && tokens[next].IsSymbol("("))
                {
                    List<List<Token>> arguments = Arguments(tokens, next, out i);
                    // Only tables in sqlite_master match, the value is SQLite's rowid, and the
                    // whole argument is compared as the name, so OBJECT_ID('dbo.T') gives NULL
                    // here; SQL Server's OBJECT_ID also finds views, procedures and other objects
                    // and resolves schema-qualified names.
                    output.Add(new Token(Kind.Word, "(SELECT rowid FROM sqlite_master WHERE type = 'table' AND name = " + Translate(Join(arguments[0]), tranCount, parameters) + ")"));
                }
                else if (token.Is("scope_identity") || token.Is("@@IDENTITY"))
                {
                    // last_insert_rowid() is the connection's latest inserted rowid from any table
                    // and scope; SQL Server's SCOPE_IDENTITY gives only an identity value inserted
                    // in the current scope, and NULL when there was none.
                    output.Add(new Token(Kind.Word, "last_insert_rowid"));
                    if (token.Is("@@IDENTITY"))
                    {
                        output.Add(new Token(Kind.Word, "()"));
                    }
                }
                else if (token.Is("@@ROWCOUNT"))
                {
                    // changes() counts only the rows of the last INSERT, UPDATE or DELETE; SQL
                    // Server's @@ROWCOUNT also counts the rows a SELECT returned and is reset by
                    // other statements.
                    output.Add(new Token(Kind.Word, "changes()"));
                }
                else if (token.Is("@@TRANCOUNT"))
                {
                    output.Add(new Token(Kind.Number, tranCount.ToString()));
                }
                else if (token.Is("@@SERVERNAME"))
                {
                    if (!parameters.Any(p => p.ParameterName == "@__servername"))
                    {
                        parameters.Add(new SqliteParameter("@__servername", null));
                    }
                    output.Add(new Token(Kind.Word, "@__servername"));
                }
                else if ((token.Is("INSERT") && next >= 0 && !tokens[next].Is("INTO")) || (token.Is("DELETE") && next >= 0 && !tokens[next].Is("FROM")))
                {
                    output.Add(token);
                    output.Add(new Token(Kind.Space, token.Is("INSERT") ? " INTO" : " FROM"));
                }
                else if (token.Is("max") && i > 0 && tokens[i - 1].IsSymbol("("))
                {
                    output.Add(new Token(Kind.Number, "-1"));
                }
                else if ((token.Is("int") || token.Is("bigint")) && next >= 0 && tokens[next].Is("IDENTITY"))
                {
                    // An identity column is SQLite's rowid with AUTOINCREMENT, which numbers new rows
                    // past every value used before, as SQL Server does; the table's PRIMARY KEY
                    // then becomes UNIQUE.
                    output.Add(new Token(Kind.Word, "INTEGER PRIMARY KEY AUTOINCREMENT"));
                    identity = true;
                    i = next;
                    int after = NextWord(tokens, i);
                    if (after >= 0 && tokens[after].IsSymbol("("))
                    {
                        // The IDENTITY(seed, increment) arguments are skipped, so numbering starts
                        // at 1 and steps by 1; SQL Server starts at the seed and steps by the
                        // increment.
                        Arguments(tokens, after, out i);
                    }
                }
                else if (identity && token.Is("PRIMARY") && next >= 0 && tokens[next].Is("KEY"))
                {
                    output.Add(new Token(Kind.Word, "UNIQUE"));
                    i = next;
                }
                else if (token.Is("CLUSTERED") || token.Is("NONCLUSTERED"))
                {
                }
                else
                {
                    output.Add(token);
                }
            }
            while (limits.Count > 0)
            {
                output.Add(new Token(Kind.Space, " LIMIT " + limits.Pop().Value));
            }
            return Join(output);
        }

        static int NextWord(List<Token> tokens, int i)
        {
            for (int j = i + 1; j < tokens.Count; j++)
            {
                if (tokens[j].Kind != Kind.Space)
                {
                    return j;
                }
            }
            return -1;
        }

        /// <summary>
        /// The comma-separated arguments of the parenthesis at open; end is its closing one.
        /// </summary>
        static List<List<Token>> Arguments(List<Token> tokens, int open, out int end)
        {
            var arguments = new List<List<Token>> { new List<Token>() };
            int depth = 0;
            for (end = open + 1; end < tokens.Count; end++)
            {
                Token token = tokens[end];
                if (token.IsSymbol("("))
                {
                    depth++;
                }
                else if (token.IsSymbol(")"))
                {
                    if (depth-- == 0)
                    {
                        break;
                    }
                }
                else if (depth == 0 && token.IsSymbol(","))
                {
                    arguments.Add(new List<Token>());
                    continue;
                }
                arguments[arguments.Count - 1].Add(token);
            }
            return arguments;
        }
    }
}
