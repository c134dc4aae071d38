// Stand-in part of the SQL Server stand-in: runs a T-SQL batch statement by statement on the connection's
// SQLite database: IF [NOT] ... / ELSE, BEGIN ... END, DECLARE @v TYPE = expr (seen by the statements after it),
// THROW, CREATE DATABASE and BACKUP DATABASE here; every other statement is rewritten by TSql and run with
// the parameters and variables it names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Data.Sqlite;

namespace Microsoft.Data.SqlClient
{
    internal sealed class TSqlResultSet
    {
        private TSqlResultSet(string[] names, Type[] types, List<object[]> rows)
        {
            Names = names;
            Types = types;
            Rows = rows;
        }

        public string[] Names { get; }
        public Type[] Types { get; }
        public List<object[]> Rows { get; }

        public static TSqlResultSet Read(SqliteDataReader reader)
        {
            int count = reader.FieldCount;
            var names = new string[count];
            var declared = new Type[count];
            for (int i = 0; i < count; i++)
            {
                names[i] = reader.GetName(i);
                declared[i] = reader.GetFieldType(i) ?? typeof(object);
            }
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var values = new object[count];
                reader.GetValues(values);
                rows.Add(values);
            }

            // A computed column has no declared type: take the type its values have.
            var types = new Type[count];
            for (int i = 0; i < count; i++)
            {
                List<Type> seen = rows.Select(r => r[i]).Where(v => v is not DBNull).Select(v => v.GetType()).Distinct().ToList();
                // SQL Server gives each result column one declared type, but here a column's type
                // comes from the values it holds: longs and doubles together become decimal, and
                // other mixes become object.
                types[i] = seen.Count == 0 ? declared[i]
                    : seen.Count == 1 ? seen[0]
                    : seen.All(t => t == typeof(long) || t == typeof(int) || t == typeof(double) || t == typeof(decimal)) ? typeof(decimal)
                    : typeof(object);
            }
            return new TSqlResultSet(names, types, rows);
        }
    }

    internal sealed class TSqlBatch
    {
        private static readonly HashSet<string> StatementStarts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "IF", "BEGIN", "DECLARE", "THROW", "INSERT", "UPDATE", "DELETE", "CREATE", "ALTER", "BACKUP", "SELECT" };

        private readonly SqlConnection connection;
        private readonly SqlTransaction? transaction;
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private List<Token> tokens = new List<Token>();
        private int position;

        public TSqlBatch(SqlConnection connection, SqlTransaction? transaction, IEnumerable<SqlParameter> parameters)
        {
            this.connection = connection;
            this.transaction = transaction;
            connection.RequireOpen();
            foreach (SqlParameter parameter in parameters)
                values[parameter.ParameterName] = parameter.ToStoredValue();
        }

        public int RowsAffected { get; private set; } = -1;
        public List<TSqlResultSet> Results { get; } = new List<TSqlResultSet>();

        public void Execute(string sql)
        {
            tokens = TSql.Parse(sql);
            position = 0;
            try
            {
                while (Peek() != null)
                    StepOrFail(run: true);
            }
            catch (SqliteException ex)
            {
                string message = ex.Message.Replace("\r", string.Empty).Split('\n').Last();
                // Only these four SQLite failures map to their SQL Server error numbers; every
                // other SQLite error is reported as 102, which SQL Server uses for a syntax error.
                int number = message.Contains("UNIQUE constraint") ? 2627
                    : message.Contains("FOREIGN KEY constraint") ? 547
                    : message.Contains("NOT NULL constraint") ? 515
                    : message.Contains("no such table") ? 208
                    : 102;
                throw new SqlException(message, number, ex);
            }
        }

        private Token? Peek() => position < tokens.Count ? tokens[position] : null;

        private void StepOrFail(bool run)
        {
            int before = position;
            Step(run);
            if (position == before)
                throw new SqlException($"Incorrect syntax near '{tokens[position].Value}'.", 156);
        }

        private void Step(bool run)
        {
            while (Peek()?.IsSymbol(";") == true) position++;
            Token? first = Peek();
            if (first is null || first.Is("ELSE") || first.Is("END")) return;

            if (first.Is("IF"))
            {
                position++;
                List<Token> condition = Read(condition: true);
                bool holds = run && Scalar(new[] { Token.Word("CASE"), Token.Word("WHEN") }.Concat(condition)
                    .Concat(TSql.Parse("THEN 1 ELSE 0 END")).ToList()) is long result && result == 1;
                Step(run && holds);
                while (Peek()?.IsSymbol(";") == true) position++;
                if (Peek()?.Is("ELSE") == true)
                {
                    position++;
                    Step(run && !holds);
                }
            }
            else if (first.Is("BEGIN"))
            {
                position++;
                while (true)
                {
                    while (Peek()?.IsSymbol(";") == true) position++;
                    if (Peek() is null) throw new SqlException("Incorrect syntax near the end of the batch: BEGIN has no END.", 102);
                    if (Peek()!.Is("END")) break;
                    StepOrFail(run);
                }
                position++;
            }
            else
            {
                List<Token> statement = Read(condition: false);
                if (run && statement.Count > 0) Run(statement);
            }
        }

        // A statement ends at ';', at ELSE or END outside CASE, or where the next statement starts.
        private List<Token> Read(bool condition)
        {
            var read = new List<Token>();
            int cases = 0;
            while (Peek() is { } token)
            {
                if (token.IsSymbol(";") && !condition) break;
                if (cases == 0 && (token.Is("ELSE") || token.Is("END"))) break;
                if ((condition || read.Count > 0) && token.Kind == TokenKind.Word && StatementStarts.Contains(token.Value)
                    && !(token.Is("SELECT") && read.Count > 0 && read[0].Is("INSERT")))
                    break;
                if (token.Is("CASE")) cases++;
                else if (token.Is("END")) cases--;
                read.Add(token);
                position++;
            }
            return read;
        }

        private void Run(List<Token> statement)
        {
            Token first = statement[0];
            if (first.Is("DECLARE"))
            {
                int equals = statement.FindIndex(t => t.IsSymbol("="));
                // Only the first variable of a DECLARE is set, and declaring a name again (even a
                // parameter's name) overwrites it, where SQL Server rejects a second declaration.
                values[statement[1].Value] = equals < 0 ? DBNull.Value : Scalar(statement.Skip(equals + 1).ToList()) ?? DBNull.Value;
            }
            else if (first.Is("THROW"))
            {
                List<List<Token>> args = TSql.Split(statement.Skip(1).ToList(), ",");
                // The state argument of THROW is ignored here, and the number is not checked
                // against the range SQL Server requires.
                throw new SqlException(TSql.Unquote(args[1][0]), int.Parse(args[0][0].Value));
            }
            else if (first.Is("CREATE") && statement.Count == 3 && statement[1].Is("DATABASE"))
            {
                string database = TSql.NameOf(statement[2]);
                if (connection.DatabaseExists(database))
                    throw new SqlException($"Database '{database}' already exists. Choose a different database name.", 1801);
                // The new database is an empty SQLite file, unlike SQL Server, which builds it
                // from the model database with data and log files.
                File.Create(connection.DatabaseFile(database)).Dispose();
            }
            else if (first.Is("BACKUP"))
            {
                Backup(TSql.NameOf(statement[2]), TSql.Unquote(statement[statement.FindIndex(t => t.Is("DISK")) + 2]));
            }
            else
            {
                using SqliteDataReader reader = Command(statement).ExecuteReader();
                if (reader.FieldCount > 0)
                    Results.Add(TSqlResultSet.Read(reader));
                else if (first.Is("INSERT") || first.Is("UPDATE") || first.Is("DELETE"))
                    RowsAffected = Math.Max(RowsAffected, 0) + reader.RecordsAffected;
            }
        }

        private object? Scalar(List<Token> expression)
        {
            var select = new List<Token> { Token.Word("SELECT") };
            select.AddRange(expression);
            using SqliteCommand command = Command(select);
            object? value = command.ExecuteScalar();
            return value is DBNull ? null : value;
        }

        private SqliteCommand Command(List<Token> statement)
        {
            List<Token> translated = TSql.Translate(statement, connection.DatabaseExists);
            var command = new SqliteCommand(TSql.Render(translated), connection.RequireOpen());
            if (transaction != null) command.Transaction = transaction.Inner;
            foreach (string name in TSql.Variables(translated))
            {
                if (!values.TryGetValue(name, out object? value))
                    throw new SqlException($"Must declare the scalar variable \"{name}\".", 137);
                command.Parameters.AddWithValue(name, value);
            }
            return command;
        }

        // BACKUP DATABASE writes a whole, openable copy of the database file to the path on this machine,
        // replacing an older file there (one backup set a file).
        private void Backup(string database, string path)
        {
            if (!connection.DatabaseExists(database))
                throw new SqlException($"Database '{database}' does not exist. Make sure that the name is entered correctly.", 911);
            if (File.Exists(path)) File.Delete(path);
            using var source = new SqliteConnection("Data Source=" + connection.DatabaseFile(database));
            source.Open();
            // The copy is a plain SQLite file made by VACUUM INTO, not a SQL Server backup set,
            // and an existing file is replaced where SQL Server by default appends a new set.
            using var vacuum = new SqliteCommand("VACUUM INTO @path", source);
            vacuum.Parameters.AddWithValue("@path", path);
            vacuum.ExecuteNonQuery();
        }
    }
}
