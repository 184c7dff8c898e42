/*
 * Serializes a DataTable to JSON with its column names, .NET type names, extended properties and
 * row values.
 */
using System.Data;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace VELVERO.BrameLia.Common
{
    public static class DataTableExtensions
    {
        /// <summary>
        /// Writes the table as {"columns": [{"name", "type", "extendedProperties"}], "rows": [[values]]}; <see cref="StringExtensions.FromJson"/> reads it back.
        /// </summary>
        public static JObject ToJson(this DataTable table)
        {
            // Null and DBNull cells both become JSON null and each row is an array in column
            // order; types are written by full name, e.g. an int column as "System.Int32", and
            // extended property keys become strings through ToString.
            return new JObject
            {
                ["columns"] = new JArray(table.Columns.Cast<DataColumn>()
                    .Select(c => new JObject
                    {
                        ["name"] = c.ColumnName,
                        ["type"] = c.DataType.FullName,
                        ["extendedProperties"] = new JObject(c.ExtendedProperties.Keys.Cast<object>()
                            .Select(k => new JProperty(k.ToString(), JToken.FromObject(c.ExtendedProperties[k]))))
                    })),
                ["rows"] = new JArray(table.Rows.Cast<DataRow>()
                    .Select(r => new JArray(r.ItemArray.Select(v => v == null || v is System.DBNull ? JValue.CreateNull() : JToken.FromObject(v)))))
            };
        }
    }
}
