// Stand-in for Microsoft.Data.SqlClient.SqlConnectionStringBuilder: reads and rewrites
// "Server=...;Database=..." connection strings, with SQL Server's synonyms for the two keys.
using System.Data.Common;

namespace Microsoft.Data.SqlClient
{
    public sealed class SqlConnectionStringBuilder : DbConnectionStringBuilder
    {
        public SqlConnectionStringBuilder(string connectionString)
        {
            // Unknown keywords are kept here, whereas SqlClient's builder rejects them with
            // ArgumentException.
            ConnectionString = connectionString;
            UseKey("Data Source", "Server", "Address", "Addr");
            UseKey("Initial Catalog", "Database");
        }

        public string InitialCatalog
        {
            get => TryGetValue("Initial Catalog", out object? value) ? value?.ToString() ?? string.Empty : string.Empty;
            set => this["Initial Catalog"] = value;
        }

        internal string DataSource => TryGetValue("Data Source", out object? value) ? value?.ToString() ?? string.Empty : string.Empty;

        private void UseKey(string key, params string[] synonyms)
        {
            foreach (string synonym in synonyms)
            {
                if (TryGetValue(synonym, out object? value))
                {
                    Remove(synonym);
                    this[key] = value;
                }
            }
        }
    }
}
