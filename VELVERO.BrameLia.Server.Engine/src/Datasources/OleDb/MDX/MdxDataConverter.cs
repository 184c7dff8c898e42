/*
 * Maps a database field type, or the runtime type of a single value, to a target type plus a
 * delegate that converts raw values into it. Signed integers widen to Int64, unsigned ones to
 * UInt64, floating and decimal types to Decimal, and GUIDs, plain objects and byte arrays to
 * strings. The type-based method compares Type objects directly, while the value-based one
 * compares the runtime type's full name and hands doubles back to the type-based path, so both
 * share the same overflow handling. Types not listed raise NotSupportedException.
 */
using System;
using System.Globalization;

namespace VELVERO.BrameLia.Server.Engine.Datasources.OleDb.MDX
{
    public class MdxDataConverter : IDataConverter
    {
        /// <summary>
        /// Only exact type matches count, so a nullable or enum field type falls through to
        /// NotSupportedException.
        /// </summary>
        public (Type conversionType, Func<object, object> conversionFunc) GetAbstractionFromType(Type fieldType)
        {
            if (fieldType == typeof(bool))
            {
                return (typeof(bool), input => Convert.ToBoolean(input));
            }

            if (fieldType == typeof(string))
            {
                return (typeof(string), input => input.ToString());
            }

            if (fieldType == typeof(short))
            {
                return (typeof(Int64), input => Convert.ToInt64(input));
            }

            if (fieldType == typeof(int))
            {
                return (typeof(Int64), input => Convert.ToInt64(input));
            }

            if (fieldType == typeof(long))
            {
                return (typeof(Int64), input => Convert.ToInt64(input));
            }

            if (fieldType == typeof(ushort))
            {
                return (typeof(UInt64), input => Convert.ToUInt64(input));
            }

            if (fieldType == typeof(uint))
            {
                return (typeof(UInt64), input => Convert.ToUInt64(input));
            }

            if (fieldType == typeof(ulong))
            {
                return (typeof(UInt64), input => Convert.ToUInt64(input));
            }

            if (fieldType == typeof(decimal))
            {
                return (typeof(Decimal), input => Convert.ToDecimal(input));
            }

            if (fieldType == typeof(double))
            {
                // Convert.ToDecimal throws OverflowException for doubles outside the decimal
                // range, such as 1e300; those cells become DBNull instead of failing the whole
                // conversion.
                return (typeof(Decimal), input =>
                {
                    try
                    {
                        return Convert.ToDecimal(input);
                    }
                    catch (OverflowException)
                    {
                        return DBNull.Value;
                    }
                });
            }

            if (fieldType == typeof(float))
            {
                return (typeof(Decimal), input => Convert.ToDecimal(input));
            }

            if (fieldType == typeof(DateTime))
            {
                return (typeof(DateTime), input => Convert.ToDateTime(input));
            }

            if (fieldType == typeof(Guid))
            {
                return (typeof(string), input => Convert.ToString(input));
            }

            if (fieldType == typeof(object))
            {
                return (typeof(string), input => Convert.ToString(input));
            }

            if (fieldType == typeof(byte[]))
            {
                // BitConverter yields dash-separated hex pairs; removing the dashes and adding the
                // prefix turns the bytes 0x0A and 0xFF into the text 0x0AFF.
                return (typeof(string), input => "0x" + BitConverter.ToString((byte[])input).Replace("-", ""));
            }

            throw new NotSupportedException($"The type '{fieldType.FullName}' is not supported by the MdxDataConverter!");
        }

        /// <summary>
        /// The value must be non-null because its runtime type is read first, and matching on the
        /// full name means only these exact runtime types qualify.
        /// </summary>
        public (Type conversionType, Func<object, object> conversionFunc) GetAbstractionFromValue(object value)
        {
            string type = value.GetType().FullName;

            if (type == "System.DBNull")
            {
                // DBNull reports object as its type, and the delegate ignores its input and always
                // produces DBNull.
                return (typeof(object), input => DBNull.Value);
            }

            if (type == "System.Object")
            {
                return (typeof(string), input => Convert.ToString(input));
            }

            if (type == "System.Boolean")
            {
                return (typeof(bool), input => Convert.ToBoolean(input));
            }

            if (type == "System.Single")
            {
                return (typeof(Decimal), input => Convert.ToDecimal(input));
            }

            // Reported as string, but the delegate infers a richer value for each input: it
            // returns a long, a decimal, a DateTime or the original text, whichever parse succeeds
            // first.
            if (type == "System.String")
            {
                return (typeof(string), input =>
                {
                    object returnValue = DBNull.Value;
                    string formatString = null;

                    var currentCulture = CultureInfo.CurrentCulture;

                    string val0 = input.ToString();
                    
                    // Integers are tried before decimals, so "42" stays the long 42, while "3.5"
                    // fails the long parse and becomes the decimal 3.5 under the current culture's
                    // separators.
                    if (long.TryParse(val0, out long parsedLong))
                    {
                        returnValue = parsedLong;
                    }
                    else if (decimal.TryParse(val0, out decimal parsedDecimal))
                    {
                        returnValue = parsedDecimal;
                    }
                    else if (!string.IsNullOrWhiteSpace(formatString) && DateTime.TryParseExact(val0, formatString, currentCulture, DateTimeStyles.None, out DateTime parsedDate0))
                    {
                        returnValue = parsedDate0;
                    }
                    else if (!string.IsNullOrWhiteSpace(formatString) && DateTime.TryParseExact(val0, formatString, new CultureInfo("en-US"), DateTimeStyles.None, out DateTime parsedDate1))
                    {
                        returnValue = parsedDate1;
                    }
                    else if (DateTime.TryParse(val0, currentCulture, DateTimeStyles.None, out DateTime parsedDate2))
                    {
                        returnValue = parsedDate2;
                    }
                    else if (DateTime.TryParse(val0, new CultureInfo("en-US"), DateTimeStyles.None, out DateTime parsedDate3))
                    {
                        returnValue = parsedDate3;
                    }
                    else
                    {
                        // Text that matches no numeric or date pattern is returned unchanged.
                        returnValue = val0;
                    }

                    return returnValue;
                });
            }

            // Every signed integer width converts to Int64, so integer cells share a single column
            // type whatever their source width.
            if (type == "System.Int16")
            {
                return (typeof(Int64), input => Convert.ToInt64(input));
            }

            if (type == "System.Int32")
            {
                return (typeof(Int64), input => Convert.ToInt64(input));
            }

            if (type == "System.Int64")
            {
                return (typeof(Int64), input => Convert.ToInt64(input));
            }

            if (type == "System.UInt16")
            {
                return (typeof(UInt64), input => Convert.ToUInt64(input));
            }

            if (type == "System.UInt32")
            {
                return (typeof(UInt64), input => Convert.ToUInt64(input));
            }

            if (type == "System.UInt64")
            {
                return (typeof(UInt64), input => Convert.ToUInt64(input));
            }

            if (type == "System.Decimal")
            {
                return (typeof(Decimal), input => Convert.ToDecimal(input));
            }

            if (type == "System.Double")
            {
                // Reuses the type-based double mapping, so out-of-range doubles also become DBNull
                // here.
                return GetAbstractionFromType(typeof(double));
            }

            if (type == "System.DateTime")
            {
                return (typeof(DateTime), input => Convert.ToDateTime(input));
            }

            if (type == "System.Guid")
            {
                return (typeof(string), input => Convert.ToString(input));
            }

            if (type == "System.Byte[]")
            {
                return (typeof(string), input => "0x" + BitConverter.ToString((byte[])input).Replace("-", ""));
            }

            throw new NotSupportedException($"The type '{type}' is not supported by the MdxDataConverter!");
        }
    }
}
