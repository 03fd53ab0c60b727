// Stand-in for the analytics host SDK: ODBC SQL type codes and their mapping to SqlDbType.
using System.Data;

namespace Fenbeno.Connectors.Base
{
    public enum OdbcSqlType : short
    {
        Char = 1,
        Numeric = 2,
        Decimal = 3,
        Integer = 4,
        SmallInt = 5,
        Float = 6,
        Real = 7,
        Double = 8,
        DateTime = 9,
        VarChar = 12,
        TypeDate = 91,
        TypeTime = 92,
        TypeTimestamp = 93,
        LongVarChar = -1,
        Binary = -2,
        VarBinary = -3,
        LongVarBinary = -4,
        BigInt = -5,
        TinyInt = -6,
        Bit = -7,
        WChar = -8,
        WVarChar = -9,
        WLongVarChar = -10,
        Guid = -11
    }

    public static class DbTypeConvertions
    {
        public static SqlDbType ObdcToSqlDbType(OdbcSqlType type)
        {
            switch (type)
            {
                case OdbcSqlType.Bit: return SqlDbType.Bit;
                case OdbcSqlType.TinyInt: return SqlDbType.TinyInt;
                case OdbcSqlType.SmallInt: return SqlDbType.SmallInt;
                case OdbcSqlType.Integer: return SqlDbType.Int;
                case OdbcSqlType.BigInt: return SqlDbType.BigInt;
                case OdbcSqlType.Numeric:
                case OdbcSqlType.Decimal: return SqlDbType.Decimal;
                case OdbcSqlType.Float:
                case OdbcSqlType.Double: return SqlDbType.Float;
                case OdbcSqlType.Real: return SqlDbType.Real;
                case OdbcSqlType.Char: return SqlDbType.Char;
                case OdbcSqlType.VarChar: return SqlDbType.VarChar;
                case OdbcSqlType.LongVarChar: return SqlDbType.Text;
                case OdbcSqlType.WChar: return SqlDbType.NChar;
                case OdbcSqlType.WVarChar: return SqlDbType.NVarChar;
                case OdbcSqlType.WLongVarChar: return SqlDbType.NText;
                case OdbcSqlType.TypeDate: return SqlDbType.Date;
                case OdbcSqlType.TypeTime: return SqlDbType.Time;
                case OdbcSqlType.DateTime:
                case OdbcSqlType.TypeTimestamp: return SqlDbType.DateTime;
                case OdbcSqlType.Guid: return SqlDbType.UniqueIdentifier;
                case OdbcSqlType.Binary: return SqlDbType.Binary;
                case OdbcSqlType.VarBinary:
                case OdbcSqlType.LongVarBinary: return SqlDbType.VarBinary;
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
                case SqlDbType.Real:
                case SqlDbType.Money:
                case SqlDbType.SmallMoney:
                    return SqlDbType.Decimal;
                case SqlDbType.Char:
                case SqlDbType.VarChar:
                case SqlDbType.NChar:
                case SqlDbType.NVarChar:
                case SqlDbType.NText:
                case SqlDbType.UniqueIdentifier:
                    return SqlDbType.Text;
                case SqlDbType.Date:
                case SqlDbType.DateTime:
                case SqlDbType.DateTime2:
                case SqlDbType.SmallDateTime:
                case SqlDbType.DateTimeOffset:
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
