// Stand-in part of the SQL Server stand-in: T-SQL functions SQLite lacks, registered as SQLite functions:
// FORMAT with .NET format strings (as SQL Server's FORMAT uses them, en-US), TRY_CONVERT to an integer type, NEWID.
using System;
using System.Globalization;
using Mono.Data.Sqlite;

namespace Microsoft.Data.SqlClient
{
    internal static class TSqlFunctions
    {
        public static void Register()
        {
            SqliteFunction.RegisterFunction(typeof(FormatFunction));
            SqliteFunction.RegisterFunction(typeof(TryConvertIntegerFunction));
            SqliteFunction.RegisterFunction(typeof(NewIdFunction));
        }
    }

    [SqliteFunction(Name = "NET_FORMAT", Arguments = 2, FuncType = FunctionType.Scalar)]
    internal sealed class FormatFunction : SqliteFunction
    {
        public override object? Invoke(object[] args)
        {
            if (args[1] is not string format) return null;
            // The culture is fixed to en-US; SQL Server's optional third culture argument is not
            // taken.
            CultureInfo culture = CultureInfo.GetCultureInfo("en-US");
            switch (args[0])
            {
                case string text:
                    return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date)
                        ? date.ToString(format, culture)
                        : null;
                case long or double:
                    return Convert.ToDecimal(args[0], CultureInfo.InvariantCulture).ToString(format, culture);
                default:
                    return null;
            }
        }
    }

    [SqliteFunction(Name = "TRY_CONVERT_INTEGER", Arguments = 1, FuncType = FunctionType.Scalar)]
    internal sealed class TryConvertIntegerFunction : SqliteFunction
    {
        /// <summary>
        /// Values beyond int range still convert here, where SQL Server's TRY_CONVERT to int gives
        /// NULL.
        /// </summary>
        public override object? Invoke(object[] args) => args[0] switch
        {
            long number => number,
            double real when real >= long.MinValue && real <= long.MaxValue => (long)real,
            string text when long.TryParse(text.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long number) => number,
            _ => null,
        };
    }

    [SqliteFunction(Name = "NEWID", Arguments = 0, FuncType = FunctionType.Scalar)]
    internal sealed class NewIdFunction : SqliteFunction
    {
        public override object Invoke(object[] args) => Guid.NewGuid().ToString("D").ToUpperInvariant();
    }
}
