// Stand-in for the analytics host SDK: ODBC SQL type codes and their mapping to SqlDbType.
using System.Data;

namespace Fenbeno.Connectors.Base
{
    public enum OdbcSqlType : short
    {
        Decimal = 3,
        Integer = 4,
        SmallInt = 5,
        Double = 8,
        VarChar = 12,
        TypeTimestamp = 93,
        BigInt = -5,
        Bit = -7
    }

    public static class DbTypeConvertions
    {
        public static SqlDbType ObdcToSqlDbType(OdbcSqlType type)
        {
            switch (type)
            {
                case OdbcSqlType.Bit: return SqlDbType.Bit;
                case OdbcSqlType.SmallInt: return SqlDbType.SmallInt;
                case OdbcSqlType.Integer: return SqlDbType.Int;
                case OdbcSqlType.BigInt: return SqlDbType.BigInt;
                case OdbcSqlType.Decimal: return SqlDbType.Decimal;
                case OdbcSqlType.Double: return SqlDbType.Float;
                case OdbcSqlType.VarChar: return SqlDbType.VarChar;
                case OdbcSqlType.TypeTimestamp: return SqlDbType.DateTime;
                default: return SqlDbType.Variant;
            }
        }

        /// <summary>
        /// Folds each type into its family: whole numbers stay, other numbers become Decimal, text
        /// becomes Text and dates become Timestamp.
        /// </summary>
        public static SqlDbType Normalize(SqlDbType type)
        {
            switch (type)
            {
                case SqlDbType.Float:
                    return SqlDbType.Decimal;
                case SqlDbType.VarChar:
                    return SqlDbType.Text;
                case SqlDbType.DateTime:
                    return SqlDbType.Timestamp;
                default:
                    return type;
            }
        }

        public static bool IsSupported(SqlDbType type)
        {
            switch (Normalize(type))
            {
                case SqlDbType.Bit:
                case SqlDbType.TinyInt:
                case SqlDbType.SmallInt:
                case SqlDbType.Int:
                case SqlDbType.BigInt:
                case SqlDbType.Decimal:
                case SqlDbType.Text:
                case SqlDbType.Timestamp:
                    return true;
                default:
                    return false;
            }
        }
    }
}
