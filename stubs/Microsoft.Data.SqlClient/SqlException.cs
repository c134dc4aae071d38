// Stand-in for Microsoft.Data.SqlClient.SqlException: an error reported by the SQL Server stand-in,
// carrying SQL Server's error number (THROW's number, 4060 for a missing database, 53 for an unreachable server).
using System;
using System.Data.Common;

namespace Microsoft.Data.SqlClient
{
    public sealed class SqlException : DbException
    {
        internal SqlException(string message, int number, Exception? inner = null)
            : base(message, inner)
        {
            Number = number;
        }

        public int Number { get; }
    }
}
