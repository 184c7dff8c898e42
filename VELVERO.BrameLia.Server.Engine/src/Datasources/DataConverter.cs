/*
 * Maps a field type reported by a data reader onto a smaller set of result types and returns a
 * delegate that converts a raw value into that type. Int16, Int32 and Int64 widen to Int64.
 * Single, Double and Decimal become Decimal. Guid, Object and byte arrays become strings. DBNull
 * maps to Object and keeps DBNull. Any other type raises NotSupportedException, so a reader column
 * of such a type makes every extraction that touches it fail.
 */
using System;

namespace VELVERO.BrameLia.Server.Engine.Datasources
{
    // 1. tupel: Zieldatentyp
    // 2. tupel: Konvertierungsdelegate in Zieldatentyp
    public class DataConverter : IDataConverter
    {
        public (Type, Func<Object, Object>) GetAbstractionFromType(Type fieldType)
        {
            if (fieldType == typeof(System.DBNull))
            {
                // The delegate ignores its input and always yields DBNull.Value.
                return (typeof(Object), (input) => { return System.DBNull.Value; });
            }
            else if (fieldType == typeof(Boolean))
            {
                return (typeof(Boolean), (input) => { return Convert.ToBoolean(input); });
            }
            else if (fieldType == typeof(Single))    //float
            {
                // Convert.ToDecimal throws OverflowException for NaN, infinity or magnitudes
                // beyond the Decimal range; the same holds for the Double branch below.
                return (typeof(Decimal), (input) => { return Convert.ToDecimal(input); });
            }
            else if (fieldType == typeof(String))
            {
                // Calling ToString on a null input throws; the extractor replaces null and DBNull
                // with DBNull.Value before it invokes any delegate.
                return (typeof(String), (input) => { return input.ToString(); });
            }
            else if (fieldType == typeof(Int16))
            {
                return (typeof(Int64), (input) => { return Convert.ToInt64(input); });
            }
            else if (fieldType == typeof(Int32))
            {
                return (typeof(Int64), (input) => { return Convert.ToInt64(input); });
            }
            else if (fieldType == typeof(Int64))
            {
                return (typeof(Int64), (input) => { return Convert.ToInt64(input); });
            }
            else if (fieldType == typeof(Decimal))
            {
                return (typeof(Decimal), (input) => { return Convert.ToDecimal(input); });
            }
            else if (fieldType == typeof(Double))   //double
            {
                return (typeof(Decimal), (input) => { return Convert.ToDecimal(input); });
            }
            else if (fieldType == typeof(DateTime))
            {
                return (typeof(DateTime), (input) => { return Convert.ToDateTime(input); });
            }
            else if (fieldType == typeof(Guid))
            {
                return (typeof(String), (input) => { return Convert.ToString(input); });
            }
            else if (fieldType == typeof(Object))
            {
                return (typeof(String), (input) => { return Convert.ToString(input); });
            }
            else if (fieldType == typeof(Byte[]))
            {
                // The bytes are rendered as "0x" plus uppercase hex with the separators removed,
                // e.g. {0x0A, 0xFF} gives "0A-FF" from BitConverter and then "0x0AFF".
                return (typeof(String), (input) => { return "0x" + BitConverter.ToString((Byte[])input).Replace("-", ""); });
            }
            else
            {
                throw new NotSupportedException(String.Format("The type '{0}' is not supported by the default DataConverter!", fieldType.FullName));
            }
        }

        /// <summary>
        /// Dispatches on the runtime type, so value must not be null; DBNull.Value has runtime type
        /// DBNull and takes the first branch.
        /// </summary>
        public (Type, Func<Object, Object>) GetAbstractionFromValue(Object value)
        {
            Type fieldType = value.GetType();
            return GetAbstractionFromType(fieldType);
        }
    }
}
