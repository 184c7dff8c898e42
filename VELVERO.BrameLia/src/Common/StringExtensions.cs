/*
 * String helpers for numeric and JSON checks, and a reader that rebuilds a DataTable from JSON.
 * That JSON is an object with a "columns" array, each entry having a name, a type name and
 * optional extendedProperties, and a "rows" array of value arrays in column order. Column types
 * are looked up by name through TypeExtensions.FindType, and any failure while reading surfaces as
 * a ConversionException.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VELVERO.BrameLia.Server.Engine.Exceptions;

namespace VELVERO.BrameLia.Common
{
    public static class StringExtensions
    {
        /// <summary>
        /// True when the string holds a number in the invariant culture.
        /// </summary>
        public static bool IsNumericString(this string value)
        {
            // Decimal is tried first. Double also accepts values beyond decimal's range, such as
            // "1e300", as well as "NaN" and "Infinity". A null string gives false.
            return decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _)
                   || double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
        }

        /// <summary>
        /// True when the string is a JSON object or array.
        /// </summary>
        public static bool IsJson(this string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            value = value.Trim();
            // This cheap bracket check comes first, so scalars such as "42" or "true" give false
            // without parsing, although they are valid JSON tokens.
            if (!(value.StartsWith("{") && value.EndsWith("}")) && !(value.StartsWith("[") && value.EndsWith("]")))
            {
                return false;
            }

            try
            {
                // Only a JsonReaderException counts as "not JSON"; any other exception propagates.
                JToken.Parse(value);
                return true;
            }
            catch (JsonReaderException)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads a table written by <see cref="DataTableExtensions.ToJson"/>.
        /// </summary>
        /// <exception cref="ConversionException">The string is no such table.</exception>
        public static DataTable FromJson(this string json)
        {
            try
            {
                var jTable = JObject.Parse(json);
                var table = new DataTable();
                foreach (var jColumn in jTable["columns"])
                {
                    // A type name that no loaded assembly knows becomes a string column; for
                    // example, "My.Missing.Type" gives typeof(string).
                    var type = TypeExtensions.FindType(jColumn["type"].ToString()) ?? typeof(string);
                    var column = table.Columns.Add(jColumn["name"].ToString(), type);
                    foreach (var property in (jColumn["extendedProperties"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                    {
                        // Only scalar property values fit here: the JValue cast throws for a
                        // nested object or array, which ends as a ConversionException.
                        column.ExtendedProperties[property.Name] = ((JValue)property.Value).Value;
                    }
                }

                // Each row array needs at least as many items as there are columns. A shorter row
                // throws on jRow[i]; extra items are ignored.
                foreach (JArray jRow in jTable["rows"])
                {
                    var row = table.NewRow();
                    for (var i = 0; i < table.Columns.Count; i++)
                    {
                        var type = table.Columns[i].DataType;
                        // A JSON null becomes DBNull. An object column is read as string, so a
                        // value 5 in such a column is stored as "5".
                        row[i] = jRow[i].Type == JTokenType.Null ? DBNull.Value : jRow[i].ToObject(type == typeof(object) ? typeof(string) : type);
                    }

                    table.Rows.Add(row);
                }

                return table;
            }
            catch (Exception e)
            {
                // A null or malformed string, or a missing "columns" or "rows" entry, also ends up
                // here.
                throw new ConversionException("The JSON value cannot be converted into a table!", e);
            }
        }
    }
}
