// Stand-in for Microsoft.Data.SqlClient.SqlConnection and a local SQL Server: a server this machine hosts
// (".", "(local)", "localhost", "127.0.0.1" or this machine's name, each with or without "\INSTANCE") is a
// folder per instance, each database one SQLite file in it. Any other server fails as SQL Server's network
// error does; nothing is sent on the network. The folder comes from VELRARO_SQLSERVER_DATA, by default
// VelraRo/SqlServer under the user's local application data.
using System;
using System.Data;
using System.IO;
using Mono.Data.Sqlite;

namespace Microsoft.Data.SqlClient
{
    public sealed class SqlConnection : IDisposable
    {
        private const string DataFolderVariable = "VELRARO_SQLSERVER_DATA";
        private const string MasterDatabase = "master";
        private readonly SqlConnectionStringBuilder settings;

        static SqlConnection() => TSqlFunctions.Register();

        public SqlConnection(string connectionString)
        {
            settings = new SqlConnectionStringBuilder(connectionString);
        }

        internal SqliteConnection? Inner { get; private set; }
        internal string InstanceFolder { get; private set; } = string.Empty;

        /// <summary>
        /// Calling Open again here opens a second SQLite connection in place of the first, where
        /// SqlClient throws InvalidOperationException because the connection is already open.
        /// </summary>
        public void Open()
        {
            InstanceFolder = FindInstanceFolder(settings.DataSource);
            string database = settings.InitialCatalog.Length == 0 ? MasterDatabase : settings.InitialCatalog;
            Directory.CreateDirectory(InstanceFolder);
            string file = DatabaseFile(database);
            if (!IsMaster(database) && !File.Exists(file))
                throw new SqlException($"Cannot open database \"{database}\" requested by the login. The login failed.", 4060);

            var inner = new SqliteConnection("Data Source=" + file);
            inner.Open();
            using (var pragma = new SqliteCommand("PRAGMA foreign_keys = ON; PRAGMA busy_timeout = 30000;", inner))
                pragma.ExecuteNonQuery();
            Inner = inner;
        }

        /// <summary>
        /// The requested isolation level is ignored and every transaction is opened as
        /// Serializable, whereas SqlClient uses the level asked for.
        /// </summary>
        public SqlTransaction BeginTransaction(IsolationLevel iso)
        {
            // SQLite's IMMEDIATE transaction takes the write lock at once, as Serializable's range locks would.
            return new SqlTransaction(RequireOpen().BeginTransaction(IsolationLevel.Serializable));
        }

        public void Dispose()
        {
            Inner?.Dispose();
            Inner = null;
        }

        internal SqliteConnection RequireOpen() =>
            Inner ?? throw new InvalidOperationException("The connection's current state is closed.");

        internal string DatabaseFile(string database) =>
            Path.Combine(InstanceFolder, (IsMaster(database) ? MasterDatabase : database.ToLowerInvariant()) + ".db");

        internal bool DatabaseExists(string database) => IsMaster(database) || File.Exists(DatabaseFile(database));

        private static bool IsMaster(string database) => database.Equals(MasterDatabase, StringComparison.OrdinalIgnoreCase);

        private static string FindInstanceFolder(string dataSource)
        {
            string host = dataSource.Trim();
            string instance = "MSSQLSERVER";
            int slash = host.IndexOf('\\');
            if (slash >= 0)
            {
                instance = host.Substring(slash + 1).Trim();
                host = host.Substring(0, slash).Trim();
            }

            bool local = host == "." || host == "127.0.0.1"
                || host.Equals("(local)", StringComparison.OrdinalIgnoreCase)
                || host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                || host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
            if (!local || instance.Length == 0 || instance.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                throw new SqlException(
                    "A network-related or instance-specific error occurred while establishing a connection to SQL Server. " +
                    "The server was not found or was not accessible. Verify that the instance name is correct and that SQL Server " +
                    "is configured to allow remote connections. (provider: Named Pipes Provider, error: 40 - Could not open a connection to SQL Server)", 53);
            }

            string root = Environment.GetEnvironmentVariable(DataFolderVariable) is { Length: > 0 } configured
                ? configured
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelraRo", "SqlServer");
            return Path.Combine(root, instance.ToUpperInvariant());
        }
    }

    public sealed class SqlTransaction : IDisposable
    {
        internal SqlTransaction(SqliteTransaction inner) => Inner = inner;

        internal SqliteTransaction Inner { get; }

        public void Commit() => Inner.Commit();

        public void Rollback() => Inner.Rollback();

        public void Dispose() => Inner.Dispose();
    }
}
