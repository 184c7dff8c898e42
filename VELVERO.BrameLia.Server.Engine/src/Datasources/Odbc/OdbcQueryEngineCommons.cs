/*
 * Static helpers shared by the ODBC engine: one maps a reader column to a .NET value through the
 * typed getter for its reported field type, and one checks that every expected identity column
 * name was found in a result.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using VELVERO.BrameLia.Server.Engine.Results;

namespace VELVERO.BrameLia.Server.Engine.Datasources.Odbc
{
    public class OdbcQueryEngineCommons
    {
        /// <summary>
		/// Converts it to the right type.
		/// </summary>
		internal static object GetTypedValue(IDataReader reader, int columnIndex)
        {
            // DBNull becomes null, so callers get the same null for a NULL value as for a missing
            // PROBEVALUE column.
            if (reader.IsDBNull(columnIndex)) return null;

            // Dispatch uses the field type the provider reports; any type not listed below, such
            // as byte or TimeSpan, throws NotSupportedException.
            var type = reader.GetFieldType(columnIndex);

            if (type == typeof(bool))
            {
                return reader.GetBoolean(columnIndex);
            }
            else if (type == typeof(float))
                {
                    return reader.GetFloat(columnIndex);
                }
            else if (type == typeof(string))
                {
                    return reader.GetString(columnIndex);
                }
            else if (type == typeof(short))
                {
                    return reader.GetInt16(columnIndex);
                }
            else if (type == typeof(int))
                {
                    return reader.GetInt32(columnIndex);
                }
            else if (type == typeof(long))
                {
                    return reader.GetInt64(columnIndex);
                }
            else if (type == typeof(decimal))
                {
                    return reader.GetDecimal(columnIndex);
                }
            else if (type == typeof(double))
                {
                    return reader.GetDouble(columnIndex);
                }
            else if (type == typeof(DateTime))
                {
                    return reader.GetDateTime(columnIndex);
                }
            else if (type == typeof(byte[]))
                {
                    // GetBytes with a null buffer returns the field's total length, which sizes
                    // the array.
                    var length = (int)reader.GetBytes(columnIndex, 0, null, 0, 0);         //get length by using null-buffer
                    var result = new byte[length];
                    long count = 0;
                    var startIndex = 0;
                    var stepSize = length;
                    // Reads in chunks until every byte has arrived, each time asking for the
                    // remaining length at the current offset. For example, with length 10 and a
                    // first call that returns 6, startIndex becomes 6 and the next call requests 4
                    // bytes into offset 6.
                    while (count < length)                                       //get array
                    {
                        var read = reader.GetBytes(columnIndex, startIndex, result, startIndex, stepSize - startIndex);
                        count += read;
                        startIndex += (int)read;
                    }

                    return result;
                }
            else if (type == typeof(Guid))
                {
                    return reader.GetGuid(columnIndex);
                }
            else
            {
                throw new NotSupportedException($"The type '{type.FullName}' is not supported!");
            }
        }

        #region test-method for checking the availability of identity-columns

        /// <summary>
        /// Names are compared only when the counts differ. In that case each expected name with no
        /// case-insensitive match among the found names is listed and an exception is thrown; for
        /// example, expected [Id, Code] and found [ID] throws naming Code.
        /// </summary>
        internal static void CheckIdentityColumnsAvailability(List<string> identityColumns, List<string> identityColumnsFound)
        {
            if (identityColumnsFound.Count != identityColumns.Count)
            {
                var missingKeyColumns = new List<string>();
                foreach (var keyCol in identityColumns)
                {
                    // Matching uses the invariant culture and ignores case, so 'ID' matches 'Id'.
                    if (!identityColumnsFound.Where(kc => kc.Equals(keyCol, StringComparison.InvariantCultureIgnoreCase)).Any())
                    {
                        missingKeyColumns.Add(keyCol);
                    }
                }
                throw new Exception("Couldn't find the following identity-column(s) in the query-result: " + string.Join(", ", missingKeyColumns));
            }
        }

        #endregion test-method for checking the availability of identity-columns
    }
}
