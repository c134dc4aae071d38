// Stand-in for Microsoft.Data.SqlClient.SqlParameter and SqlParameterCollection: named, typed values that
// the SQL Server stand-in binds into SQLite in SQL Server's storage form (see ToStoredValue).
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;

namespace Microsoft.Data.SqlClient
{
    public sealed class SqlParameter
    {
        public SqlParameter(string parameterName, SqlDbType dbType)
            : this(parameterName, dbType, 0)
        {
        }

        public SqlParameter(string parameterName, SqlDbType dbType, int size)
        {
            ParameterName = parameterName;
            SqlDbType = dbType;
            Size = size;
        }

        public string ParameterName { get; }
        public SqlDbType SqlDbType { get; }
        public int Size { get; }
        public object? Value { get; set; }
        public byte Precision { get; set; }
        public byte Scale { get; set; }

        /// <summary>The value as the stand-in stores it: dates as sortable text, bits as 0/1, decimals as numbers.</summary>
        internal object ToStoredValue()
        {
            if (Value is null)
                throw new SqlException($"The parameterized query expects the parameter '{ParameterName}', which was not supplied.", 8178);
            if (Value is DBNull)
                return DBNull.Value;

            switch (SqlDbType)
            {
                case SqlDbType.Date:
                    return Convert.ToDateTime(Value, CultureInfo.InvariantCulture).Date.ToString(TSql.DateTimeFormat, CultureInfo.InvariantCulture);
                case SqlDbType.DateTime:
                case SqlDbType.DateTime2:
                case SqlDbType.SmallDateTime:
                    return Convert.ToDateTime(Value, CultureInfo.InvariantCulture).ToString(TSql.DateTimeFormat, CultureInfo.InvariantCulture);
                case SqlDbType.Bit:
                    return Convert.ToBoolean(Value, CultureInfo.InvariantCulture) ? 1L : 0L;
                case SqlDbType.Decimal:
                case SqlDbType.Money:
                case SqlDbType.Float:
                    // Decimal and Money values become doubles here, and Precision and Scale are
                    // not applied in this method, whereas SqlClient sends decimals exactly at the
                    // given precision and scale.
                    return Convert.ToDouble(Value, CultureInfo.InvariantCulture);
                case SqlDbType.NVarChar:
                case SqlDbType.VarChar:
                case SqlDbType.NChar:
                case SqlDbType.Char:
                    string text = Convert.ToString(Value, CultureInfo.InvariantCulture) ?? string.Empty;
                    return Size > 0 && text.Length > Size ? text.Substring(0, Size) : text;
                default:
                    return Value;
            }
        }
    }

    public sealed class SqlParameterCollection
    {
        private readonly List<SqlParameter> items = new List<SqlParameter>();

        public SqlParameter this[string parameterName] =>
            items.Find(p => string.Equals(p.ParameterName, parameterName, StringComparison.OrdinalIgnoreCase))
            ?? throw new IndexOutOfRangeException($"An SqlParameter with ParameterName '{parameterName}' is not contained by this SqlParameterCollection.");

        public SqlParameter Add(string parameterName, SqlDbType sqlDbType) => Add(new SqlParameter(parameterName, sqlDbType));

        public SqlParameter Add(string parameterName, SqlDbType sqlDbType, int size) => Add(new SqlParameter(parameterName, sqlDbType, size));

        public void AddRange(SqlParameter[] values)
        {
            foreach (SqlParameter value in values)
                Add(value);
        }

        internal IEnumerable<SqlParameter> Items => items;

        private SqlParameter Add(SqlParameter parameter)
        {
            items.Add(parameter);
            return parameter;
        }
    }
}
