// Stand-in for Microsoft.Data.SqlClient.SqlCommand, SqlDataReader and SqlDataAdapter: a T-SQL batch is run
// by TSqlBatch on the connection's SQLite database; result sets come back whole, as SqlClient reads them.
using System;
using System.Data;
using System.Linq;

namespace Microsoft.Data.SqlClient
{
    public sealed class SqlCommand : IDisposable
    {
        private readonly string commandText;
        private readonly SqlTransaction? transaction;

        public SqlCommand(string commandText, SqlConnection connection, SqlTransaction? transaction = null)
        {
            this.commandText = commandText;
            Connection = connection;
            this.transaction = transaction;
        }

        public SqlParameterCollection Parameters { get; } = new SqlParameterCollection();

        internal SqlConnection Connection { get; }

        public int ExecuteNonQuery() => Run().RowsAffected;

        public object? ExecuteScalar()
        {
            TSqlResultSet? first = Run().Results.FirstOrDefault();
            return first is { Rows.Count: > 0 } && first.Names.Length > 0 ? first.Rows[0][0] : null;
        }

        /// <summary>
        /// Only the first result set reaches the reader, and this reader has no NextResult, whereas
        /// SqlClient's reader can step through each result set of the batch.
        /// </summary>
        public SqlDataReader ExecuteReader() => new SqlDataReader(Run().Results.FirstOrDefault());

        public void Dispose()
        {
        }

        internal TSqlBatch Run()
        {
            var batch = new TSqlBatch(Connection, transaction, Parameters.Items);
            batch.Execute(commandText);
            return batch;
        }
    }

    public sealed class SqlDataReader : IDisposable
    {
        private readonly TSqlResultSet? results;
        private int row = -1;

        internal SqlDataReader(TSqlResultSet? results) => this.results = results;

        public object this[string name]
        {
            get
            {
                if (results is null || row < 0 || row >= results.Rows.Count)
                    throw new InvalidOperationException("Invalid attempt to read when no data is present.");
                int ordinal = Array.FindIndex(results.Names, n => n.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (ordinal < 0)
                    throw new IndexOutOfRangeException(name);
                return results.Rows[row][ordinal];
            }
        }

        public bool Read() => results is not null && ++row < results.Rows.Count;

        public void Dispose()
        {
        }
    }

    public sealed class SqlDataAdapter : IDisposable
    {
        private readonly SqlCommand selectCommand;

        public SqlDataAdapter(SqlCommand selectCommand) => this.selectCommand = selectCommand;

        /// <summary>Adds the first result set's columns and rows (no keys or constraints), opening the connection if closed.</summary>
        public int Fill(DataTable dataTable)
        {
            SqlConnection connection = selectCommand.Connection;
            bool opened = connection.Inner is null;
            if (opened)
                connection.Open();
            try
            {
                TSqlResultSet? results = selectCommand.Run().Results.FirstOrDefault();
                if (results is null)
                    return 0;
                for (int i = 0; i < results.Names.Length; i++)
                {
                    if (!dataTable.Columns.Contains(results.Names[i]))
                        dataTable.Columns.Add(results.Names[i], results.Types[i]);
                }
                foreach (object[] values in results.Rows)
                {
                    DataRow dataRow = dataTable.NewRow();
                    for (int i = 0; i < values.Length; i++)
                        dataRow[results.Names[i]] = values[i];
                    dataTable.Rows.Add(dataRow);
                }
                return results.Rows.Count;
            }
            finally
            {
                if (opened)
                    connection.Dispose();
            }
        }

        public void Dispose()
        {
        }
    }
}
