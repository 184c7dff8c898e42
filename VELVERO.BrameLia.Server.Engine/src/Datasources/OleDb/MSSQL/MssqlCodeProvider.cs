/*
 * Turns values into SQL Server literal text: quoted strings, CONVERT expressions for dates, and
 * bracket-quoted object names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace VELVERO.BrameLia.Server.Engine.Datasources.OleDb.MSSQL
{
    public class MssqlCodeProvider : ICodeProvider
    {
        public string FormatString(string value)
        {
            // Single quotes are doubled, so O'Brien becomes 'O''Brien'; a null value gives the
            // empty literal ''.
            return $"'{value?.Replace("'", "''")}'";
        }

        public string FormatDateTime(DateTime value)
        {
            // Invariant culture keeps the separators fixed, matching style 121 (yyyy-mm-dd
            // hh:mi:ss.mmm).
            return $"CONVERT(datetime, '{value.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)}', 121)";
        }

        public string FormatDate(DateTime value)
        {
            return
                $"CONVERT(date, '{value.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture)}', 111)";
        }

        public string FormatObjectName(string value)
        {
            var formattedNames = new List<string>();
            foreach (var name in value.Split('.'))
            {
                var newName = name;
                if (newName.StartsWith(@"["))
                {
                    // Brackets already present are removed first, so "[dbo].Order" becomes
                    // "[dbo].[Order]" rather than gaining a second pair.
                    newName = newName.Substring(1);
                }

                if (newName.EndsWith(@"]"))
                {
                    newName = newName.Substring(0, newName.Length - 1);
                }

                // Any inner ] is doubled, so a]b becomes [a]]b].
                newName = @"[" + newName.Replace("]", "]]") + "]";
                formattedNames.Add(newName);
            }


            return String.Join(".", formattedNames);
        }
    }
}
