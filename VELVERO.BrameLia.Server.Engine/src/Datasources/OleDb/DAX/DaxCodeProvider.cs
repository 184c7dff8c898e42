/*
 * Turns values and object names into DAX literals for ICodeProvider: strings in doubled-quote
 * form, dates and times as DATE and TIME function calls, and names as a quoted table with an
 * optional bracketed column.
 */
using System;
using System.Globalization;

namespace VELVERO.BrameLia.Server.Engine.Datasources.OleDb.DAX
{
    public class DaxCodeProvider : ICodeProvider
    {
        public string FormatString(string value)
        {
            return $"\"{value?.Replace("\"", "\"\"")}\"";
        }

        public string FormatDateTime(DateTime value)
        {
            // Only hour, minute and second reach TIME, so any fraction of a second is dropped.
            return FormatDate(value) + string.Format(CultureInfo.InvariantCulture, " + TIME({0}, {1}, {2})", value.Hour, value.Minute, value.Second);
        }

        public string FormatDate(DateTime value)
        {
            return string.Format(CultureInfo.InvariantCulture, "DATE({0}, {1}, {2})", value.Year, value.Month, value.Day);
        }

        public string FormatObjectName(string value)
        {
            // a table is written 'Table', a column of it 'Table'[Column]
            var tokens = value.Split(new[] { '.' }, 2);

            // Splitting at the first dot only keeps later dots in the column, so "a.b.c" gives
            // 'a'[b.c]; existing quotes and brackets are stripped first, so "'Sales'.[Amount]" and
            // "Sales.Amount" both give 'Sales'[Amount].
            var table = tokens[0];
            if (table.StartsWith("'"))
                table = table.Substring(1);
            if (table.EndsWith("'"))
                table = table.Substring(0, table.Length - 1);
            table = "'" + table.Replace("'", "''") + "'";

            if (tokens.Length == 1)
                return table;

            var column = tokens[1];
            if (column.StartsWith("["))
                column = column.Substring(1);
            if (column.EndsWith("]"))
                column = column.Substring(0, column.Length - 1);

            return table + "[" + column.Replace("]", "]]") + "]";
        }
    }
}
