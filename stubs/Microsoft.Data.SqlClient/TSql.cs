// Stand-in part of the SQL Server stand-in: reads T-SQL into tokens (parentheses as nested groups) and
// rewrites one statement at a time into SQLite's dialect, rule by rule: dbo. names, N'' strings, table hints,
// SELECT TOP n (also in subqueries), OUTER APPLY (SELECT TOP 1 ...), '+' joining strings, IDENTITY and
// NVARCHAR(MAX) columns, text columns that ignore case as SQL Server's default collation does, and the
// functions ISNULL, LEFT, RIGHT, GETDATE, SCOPE_IDENTITY, YEAR, CAST, CONVERT, TRY_CONVERT, FORMAT, DB_ID,
// OBJECT_ID and COL_LENGTH. Dates are kept as "yyyy-MM-dd HH:mm:ss.fff" text, a DATE at midnight, so that
// they sort and compare as SQL Server's dates do.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Microsoft.Data.SqlClient
{
    internal enum TokenKind { Word, Text, Name, Number, Variable, Symbol, Group }

    internal sealed class Token
    {
        public Token(TokenKind kind, string value, List<Token>? items = null)
        {
            Kind = kind;
            Value = value;
            Items = items ?? new List<Token>();
        }

        public TokenKind Kind { get; }
        public string Value { get; }
        public List<Token> Items { get; set; }

        public bool Is(string word) => Kind == TokenKind.Word && Value.Equals(word, StringComparison.OrdinalIgnoreCase);

        public bool IsSymbol(string symbol) => Kind == TokenKind.Symbol && Value == symbol;

        public static Token Word(string word) => new Token(TokenKind.Word, word);

        public static Token Symbol(string symbol) => new Token(TokenKind.Symbol, symbol);

        public static Token Group(List<Token> items) => new Token(TokenKind.Group, "()", items);
    }

    internal static class TSql
    {
        public const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss.fff";
        private const string Now = "strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime')";
        private static readonly HashSet<string> TableHints = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "UPDLOCK", "HOLDLOCK", "ROWLOCK", "NOLOCK", "XLOCK", "TABLOCK", "READPAST" };
        private static readonly HashSet<string> Clauses = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "WHERE", "ORDER", "GROUP", "JOIN", "INNER", "LEFT", "ON", "LIMIT" };
        private static readonly HashSet<string> Comparisons = new HashSet<string> { "=", "<", ">", "<=", ">=", "<>", "!=" };

        public static List<Token> Parse(string sql)
        {
            var open = new Stack<List<Token>>();
            var current = new List<Token>();
            int i = 0;
            while (i < sql.Length)
            {
                char c = sql[i];
                char next = i + 1 < sql.Length ? sql[i + 1] : '\0';
                int start = i;
                if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (c == '-' && next == '-')
                {
                    while (i < sql.Length && sql[i] != '\n') i++;
                }
                else if (c == '/' && next == '*')
                {
                    int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? sql.Length : end + 2;
                }
                else if ((c == 'N' || c == 'n') && next == '\'')
                {
                    i++; // N'...' is a plain string in SQLite
                }
                else if (c == '\'' || c == '[' || c == '"')
                {
                    char close = c == '[' ? ']' : c;
                    do
                    {
                        i = sql.IndexOf(close, i + 1);
                        if (i < 0) throw new SqlException("Unclosed quotation mark after the character string '" + sql.Substring(start) + "'.", 105);
                        i++;
                    } while (i < sql.Length && sql[i] == close);
                    current.Add(new Token(c == '\'' ? TokenKind.Text : TokenKind.Name, sql.Substring(start, i - start)));
                }
                else if (c == '(')
                {
                    open.Push(current);
                    current = new List<Token>();
                    i++;
                }
                else if (c == ')')
                {
                    if (open.Count == 0) throw new SqlException("Incorrect syntax near ')'.", 102);
                    Token group = Token.Group(current);
                    current = open.Pop();
                    current.Add(group);
                    i++;
                }
                else if (char.IsLetter(c) || c == '_' || c == '#' || c == '@')
                {
                    i++;
                    while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '#' || sql[i] == '$' || sql[i] == '@')) i++;
                    current.Add(new Token(c == '@' ? TokenKind.Variable : TokenKind.Word, sql.Substring(start, i - start)));
                }
                else if (char.IsDigit(c) || (c == '.' && char.IsDigit(next)))
                {
                    while (i < sql.Length && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                    current.Add(new Token(TokenKind.Number, sql.Substring(start, i - start)));
                }
                else
                {
                    string pair = sql.Substring(i, Math.Min(2, sql.Length - i));
                    string symbol = pair is "<=" or ">=" or "<>" or "!=" or "||" ? pair : c.ToString();
                    current.Add(Token.Symbol(symbol));
                    i += symbol.Length;
                }
            }
            if (open.Count > 0) throw new SqlException("Incorrect syntax near the end of the batch: a parenthesis is not closed.", 102);
            return current;
        }

        public static string Render(List<Token> tokens)
        {
            var sql = new StringBuilder();
            Token? previous = null;
            foreach (Token token in tokens)
            {
                bool tight = previous is null || previous.IsSymbol(".") || token.IsSymbol(".") || token.IsSymbol(",")
                    || (token.Kind == TokenKind.Group && previous.Kind == TokenKind.Word);
                if (!tight) sql.Append(' ');
                sql.Append(token.Kind == TokenKind.Group ? "(" + Render(token.Items) + ")" : token.Value);
                previous = token;
            }
            return sql.ToString();
        }

        /// <summary>Rewrites one T-SQL statement (no control flow) into SQLite tokens.</summary>
        public static List<Token> Translate(List<Token> statement, Func<string, bool> databaseExists)
        {
            if (statement.Count > 2 && statement[0].Is("CREATE") && statement[1].Is("TABLE"))
            {
                Token? columns = statement.Find(t => t.Kind == TokenKind.Group);
                if (columns != null) columns.Items = ColumnDefinitions(columns.Items);
            }
            int add = statement.FindIndex(t => t.Is("ADD"));
            if (statement.Count > 3 && statement[0].Is("ALTER") && add > 0)
                statement = statement.Take(add + 1).Concat(ColumnDefinitions(statement.Skip(add + 1).ToList())).ToList();
            return Rewrite(statement, databaseExists);
        }

        public static IEnumerable<string> Variables(List<Token> tokens) =>
            tokens.SelectMany(t => t.Kind == TokenKind.Group ? Variables(t.Items) : t.Kind == TokenKind.Variable ? new[] { t.Value } : Enumerable.Empty<string>())
                  .Distinct(StringComparer.OrdinalIgnoreCase);

        public static List<List<Token>> Split(List<Token> items, string symbol)
        {
            var parts = new List<List<Token>> { new List<Token>() };
            foreach (Token token in items)
            {
                if (token.IsSymbol(symbol)) parts.Add(new List<Token>());
                else parts[parts.Count - 1].Add(token);
            }
            return parts;
        }

        /// <summary>The text of a string literal, or the bare object name in 'dbo.Name', [Name] or Name.</summary>
        public static string NameOf(Token token)
        {
            string value = Unquote(token);
            return value.Substring(value.LastIndexOf('.') + 1).Trim('[', ']', '"');
        }

        /// <summary>The text of a string literal.</summary>
        public static string Unquote(Token token) =>
            token.Kind == TokenKind.Text ? token.Value.Substring(1, token.Value.Length - 2).Replace("''", "'") : token.Value;

        private static string Quote(string text) => "'" + text.Replace("'", "''") + "'";

        private static List<Token> ColumnDefinitions(List<Token> items)
        {
            var result = new List<Token>();
            foreach (List<Token> definition in Split(items, ","))
            {
                if (result.Count > 0) result.Add(Token.Symbol(","));
                bool column = definition.Count > 1 && !new[] { "CONSTRAINT", "PRIMARY", "UNIQUE", "FOREIGN", "CHECK" }.Any(definition[0].Is);
                if (column)
                {
                    int identity = definition.FindIndex(t => t.Is("IDENTITY"));
                    if (identity > 0)
                    {
                        // SQLite's counterpart of IDENTITY(1,1) is INTEGER PRIMARY KEY AUTOINCREMENT.
                        definition.RemoveRange(identity, identity + 1 < definition.Count && definition[identity + 1].Kind == TokenKind.Group ? 2 : 1);
                        // IDENTITY's seed and increment are dropped, so numbering starts at 1 and
                        // steps by 1 whatever IDENTITY(seed, increment) asked for.
                        definition[1] = Token.Word("INTEGER");
                        int key = definition.FindIndex(t => t.Is("KEY"));
                        if (key > 0) definition.Insert(key + 1, Token.Word("AUTOINCREMENT"));
                    }
                    string type = definition[1].Value.ToUpperInvariant();
                    // A length such as NVARCHAR(50) stays in the column type, but SQLite does not
                    // enforce it, so a longer value is stored whole where SQL Server raises a
                    // truncation error.
                    if (type.EndsWith("CHAR", StringComparison.Ordinal) || type.EndsWith("TEXT", StringComparison.Ordinal))
                    {
                        int after = definition.Count > 2 && definition[2].Kind == TokenKind.Group ? 3 : 2;
                        // NOCASE folds only the ASCII letters A to Z, so non-ASCII text still
                        // compares case-sensitively, unlike SQL Server's default collation.
                        definition.InsertRange(after, new[] { Token.Word("COLLATE"), Token.Word("NOCASE") });
                    }
                }
                result.AddRange(definition);
            }
            return result;
        }

        private static List<Token> Rewrite(List<Token> items, Func<string, bool> databaseExists)
        {
            foreach (Token group in items.Where(t => t.Kind == TokenKind.Group))
                group.Items = Rewrite(group.Items, databaseExists);
            JoinStrings(items);

            var output = new List<Token>();
            Token? limit = null;
            for (int i = 0; i < items.Count; i++)
            {
                Token token = items[i];
                Token? next = i + 1 < items.Count ? items[i + 1] : null;
                if ((token.Is("dbo") || token.Value.Equals("[dbo]", StringComparison.OrdinalIgnoreCase)) && next?.IsSymbol(".") == true)
                {
                    i++;
                }
                else if (token.Is("WITH") && next?.Kind == TokenKind.Group && next.Items.All(h => h.IsSymbol(",") || TableHints.Contains(h.Value)))
                {
                    // Locking hints are dropped, so UPDLOCK or HOLDLOCK take no row or range
                    // locks; SQLite locks the whole database file instead.
                    i++;
                }
                else if (token.Is("SELECT") && next?.Is("TOP") == true && i + 2 < items.Count)
                {
                    limit = items[i + 2];
                    output.Add(token);
                    i += 2;
                }
                else if (token.Is("OUTER") && next?.Is("APPLY") == true && i + 3 < items.Count && items[i + 2].Kind == TokenKind.Group)
                {
                    int alias = items[i + 3].Is("AS") ? i + 4 : i + 3;
                    // The subquery's select list is dropped and the alias names a whole row of the
                    // table, so computed columns in that list cannot be read through the alias,
                    // and at most one row joins.
                    output.AddRange(OuterApply(items[i + 2], items[alias]));
                    i = alias;
                }
                else if (token.Kind == TokenKind.Word && next?.Kind == TokenKind.Group
                    && Function(token.Value.ToUpperInvariant(), next, databaseExists) is { } call)
                {
                    output.AddRange(call);
                    i++;
                }
                else
                {
                    output.Add(token);
                }
            }
            CompareAsNumbers(output);
            if (limit != null)
            {
                output.Add(Token.Word("LIMIT"));
                output.Add(limit);
            }
            return output;
        }

        private static List<Token>? Function(string name, Token group, Func<string, bool> databaseExists)
        {
            List<List<Token>> args = Split(group.Items, ",");
            switch (name)
            {
                case "NVARCHAR":
                case "VARCHAR":
                case "VARBINARY":
                    return group.Items.Count == 1 && group.Items[0].Is("MAX") ? new List<Token> { Token.Word(name) } : null;
                case "ISNULL":
                    return new List<Token> { Token.Word("IFNULL"), group };
                case "LEFT":
                    return Call("substr", args[0], Parse("1"), args[1]);
                case "RIGHT":
                    return Call("substr", args[0], new List<Token> { Token.Symbol("-"), Token.Group(args[1]) });
                case "GETDATE":
                    return Parse(Now);
                case "SCOPE_IDENTITY":
                    // With no earlier insert on the connection this gives 0, where SCOPE_IDENTITY
                    // gives NULL.
                    return Parse("last_insert_rowid()");
                case "YEAR":
                    return ConvertTo(Parse("INTEGER"), Call("strftime", Parse("'%Y'"), args[0]));
                case "CAST":
                    int at = group.Items.FindLastIndex(t => t.Is("AS"));
                    return ConvertTo(group.Items.Skip(at + 1).ToList(), group.Items.Take(at).ToList());
                case "CONVERT":
                    // Only style 105 is honoured; any other style is dropped and the value is
                    // converted as CAST would, whereas SQL Server applies each style it defines.
                    return args.Count > 2 && Render(args[2]) == "105"
                        ? Call("strftime", Parse("'%d-%m-%Y'"), args[1])
                        : ConvertTo(args[0], args[1]);
                case "TRY_CONVERT":
                    // Non-INT numeric targets become a plain CAST, which in SQLite turns
                    // unconvertible text into 0 rather than the NULL TRY_CONVERT gives.
                    return args[0][0].Value.ToUpperInvariant().EndsWith("INT", StringComparison.Ordinal)
                        ? Call("TRY_CONVERT_INTEGER", args[1])
                        : ConvertTo(args[0], args[1]);
                case "FORMAT":
                    return new List<Token> { Token.Word("NET_FORMAT"), group };
                case "DB_ID":
                    // Any existing database gives 1 rather than its own database id.
                    return Parse(databaseExists(NameOf(args[0][0])) ? "1" : "NULL");
                case "OBJECT_ID":
                    // This gives the table's SQLite root page rather than a SQL Server object id,
                    // and it finds only tables, not views or procedures.
                    return Parse($"(SELECT rootpage FROM sqlite_master WHERE type = 'table' AND name = {Quote(NameOf(args[0][0]))} COLLATE NOCASE)");
                case "COL_LENGTH":
                    // An existing column gives 1 rather than its defined length in bytes.
                    return Parse($"(SELECT 1 FROM pragma_table_info({Quote(NameOf(args[0][0]))}) WHERE name = {Quote(NameOf(args[1][0]))} COLLATE NOCASE)");
                default:
                    return null;
            }
        }

        private static List<Token> Call(string name, params List<Token>[] args)
        {
            var items = new List<Token>();
            foreach (List<Token> arg in args)
            {
                if (items.Count > 0) items.Add(Token.Symbol(","));
                items.AddRange(arg);
            }
            return new List<Token> { Token.Word(name), Token.Group(items) };
        }

        private static List<Token> ConvertTo(List<Token> type, List<Token> value)
        {
            string typeName = type.Count > 0 ? type[0].Value.ToUpperInvariant() : string.Empty;
            if (typeName == "DATE")
                return Call("strftime", Parse("'%Y-%m-%d 00:00:00.000'"), value);
            if (typeName == "DATETIME" || typeName == "DATETIME2" || typeName == "SMALLDATETIME")
                return Call("strftime", Parse("'%Y-%m-%d %H:%M:%f'"), value);
            var items = new List<Token>(value) { Token.Word("AS") };
            items.AddRange(type);
            return new List<Token> { Token.Word("CAST"), Token.Group(items) };
        }

        // OUTER APPLY (SELECT TOP 1 ... FROM Table t WHERE ... ORDER BY ...) alias  becomes
        // LEFT JOIN Table alias ON alias.rowid = (SELECT t.rowid FROM Table t WHERE ... ORDER BY ... LIMIT 1)
        private static List<Token> OuterApply(Token query, Token alias)
        {
            List<Token> items = query.Items;
            int from = items.FindIndex(t => t.Is("FROM"));
            if (from < 1 || !items[0].Is("SELECT") || from + 1 >= items.Count)
                throw new SqlException("OUTER APPLY is only supported over (SELECT TOP 1 ... FROM table ...).", 102);
            Token table = items[from + 1];
            int aliasAt = from + 2 < items.Count && items[from + 2].Is("AS") ? from + 3 : from + 2;
            Token inner = aliasAt < items.Count && items[aliasAt].Kind == TokenKind.Word && !Clauses.Contains(items[aliasAt].Value) ? items[aliasAt] : table;
            var key = new List<Token> { Token.Word("SELECT"), inner, Token.Symbol("."), Token.Word("rowid") };
            key.AddRange(items.Skip(from));
            return new List<Token>
            {
                Token.Word("LEFT"), Token.Word("JOIN"), table, alias, Token.Word("ON"),
                alias, Token.Symbol("."), Token.Word("rowid"), Token.Symbol("="), Token.Group(key)
            };
        }

        // As SQL Server decides by operand types: '+' joins strings when the left side so far, or the right operand, is a string.
        private static void JoinStrings(List<Token> items)
        {
            for (int i = 1; i < items.Count - 1; i++)
            {
                if (!items[i].IsSymbol("+")) continue;
                int leftStart = OperandStart(items, i - 1);
                bool chained = leftStart > 0 && items[leftStart - 1].IsSymbol("||");
                // A '+' between two plain columns or parameters that hold text is not recognised
                // here, so it stays addition and SQLite turns both sides into numbers.
                if (chained || IsString(items.GetRange(leftStart, i - leftStart)) || IsString(items.GetRange(i + 1, OperandEnd(items, i + 1) - i)))
                    items[i] = Token.Symbol("||");
            }
        }

        // A number compared with a parameter compares as numbers, as SQL Server converts the parameter by type precedence.
        private static void CompareAsNumbers(List<Token> items)
        {
            for (int i = 2; i + 1 < items.Count; i++)
            {
                if (items[i].Kind == TokenKind.Symbol && Comparisons.Contains(items[i].Value)
                    && items[i + 1].Kind == TokenKind.Variable && items[i - 2].Is("TRY_CONVERT_INTEGER"))
                {
                    items[i + 1] = Token.Group(new List<Token> { Token.Word("CAST"), Token.Group(new List<Token> { items[i + 1], Token.Word("AS"), Token.Word("INTEGER") }) });
                }
            }
        }

        private static int OperandStart(List<Token> items, int end)
        {
            int start = end;
            if (items[start].Kind == TokenKind.Group && start > 0 && items[start - 1].Kind == TokenKind.Word) start--;
            while (start > 1 && items[start - 1].IsSymbol(".")) start -= 2;
            return start;
        }

        private static int OperandEnd(List<Token> items, int start)
        {
            int end = start;
            while (end + 2 < items.Count && items[end + 1].IsSymbol(".")) end += 2;
            if (end + 1 < items.Count && items[end].Kind == TokenKind.Word && items[end + 1].Kind == TokenKind.Group) end++;
            return end;
        }

        private static bool IsString(List<Token> operand)
        {
            if (operand.Count == 1)
            {
                Token only = operand[0];
                return only.Kind == TokenKind.Text
                    || (only.Kind == TokenKind.Group && (only.Items.Any(t => t.IsSymbol("||")) || IsString(only.Items)));
            }
            if (operand.Count != 2 || operand[0].Kind != TokenKind.Word || operand[1].Kind != TokenKind.Group)
                return false;

            List<Token> inside = operand[1].Items;
            switch (operand[0].Value.ToUpperInvariant())
            {
                case "LEFT": case "RIGHT": case "SUBSTRING": case "REPLACE": case "UPPER": case "LOWER":
                case "LTRIM": case "RTRIM": case "TRIM": case "CONCAT": case "FORMAT":
                    return true;
                case "CAST":
                    int at = inside.FindLastIndex(t => t.Is("AS"));
                    return at >= 0 && at + 1 < inside.Count && IsTextType(inside[at + 1]);
                case "CONVERT":
                case "TRY_CONVERT":
                    return inside.Count > 0 && IsTextType(inside[0]);
                case "ISNULL": case "COALESCE": case "NULLIF":
                    return Split(inside, ",").Any(IsString);
                default:
                    return false;
            }
        }

        private static bool IsTextType(Token type) =>
            type.Value.ToUpperInvariant().Contains("CHAR") || type.Value.ToUpperInvariant().Contains("TEXT");
    }
}
