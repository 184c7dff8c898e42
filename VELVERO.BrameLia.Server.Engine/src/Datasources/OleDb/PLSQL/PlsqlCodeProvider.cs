/*
 * Renders .NET values as PL/SQL literal text: quoted strings, TO_DATE and TO_TIMESTAMP calls with
 * matching masks, and double-quoted dotted identifiers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace VELVERO.BrameLia.Server.Engine.Datasources.OleDb.PLSQL
{
    public class PlsqlCodeProvider : ICodeProvider
    {
        public string FormatString(string value)
        {
            // Embedded quotes are doubled, so O'Brien gives 'O''Brien'; a null value gives ''
            // because the null-conditional Replace yields null.
            return $"'{value?.Replace("'", "''")}'";
        }

        public string FormatDateTime(DateTime value)
        {
            // The FF3 mask matches the .NET fff pattern, so milliseconds survive the round trip.
            return $"TO_TIMESTAMP('{value.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)}', 'YYYY-MM-DD HH24:MI:SS.FF3')";
        }

        public string FormatDate(DateTime value)
        {
            return $"TO_DATE('{value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}', 'YYYY-MM-DD')";
        }

        public string FormatObjectName(string value)
        {
            var formattedNames = new List<string>();
            // Each dot-separated part loses one surrounding quote pair, then is requoted with
            // inner quotes doubled: my."Tab" gives "my"."Tab".
            foreach (var name in value.Split('.'))
            {
                var newName = name;
                if (newName.StartsWith("\""))
                {
                    newName = newName.Substring(1);
                }

                if (newName.EndsWith("\""))
                {
                    newName = newName.Substring(0, newName.Length - 1);
                }

                newName = "\"" + newName.Replace("\"", "\"\"") + "\"";
                formattedNames.Add(newName);
            }

            return String.Join(".", formattedNames);
        }
    }
}
