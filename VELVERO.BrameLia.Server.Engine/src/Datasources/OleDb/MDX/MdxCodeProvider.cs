/*
 * Builds MDX literal text: strings become double-quoted literals, date values become CDate calls
 * over invariant-culture text, and dotted object names get each part wrapped in square brackets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace VELVERO.BrameLia.Server.Engine.Datasources.OleDb.MDX
{
    public partial class MdxCodeProvider : ICodeProvider
    {
        public string FormatString(string value)
        {
            // Embedded quotes are doubled, so a"b becomes "a""b"; a null value yields just the two
            // quote characters.
            return "\"" + value?.Replace("\"", "\"\"") + "\"";
        }

        public string FormatDateTime(DateTime value)
        {
            return "CDate(\"" + value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "\")";
        }

        public string FormatDate(DateTime value)
        {
            return "CDate(\"" + value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "\")";
        }

        public string FormatObjectName(string value)
        {
            var tokens = new List<string>();

            // One leading '[' and one trailing ']' are stripped before rewrapping, so
            // "[Measures].Sales" and "Measures.Sales" both give "[Measures].[Sales]".
            foreach (var token0 in value.Split('.'))
            {
                var token = token0;
                if (token.StartsWith("["))
                    token = token.Substring(1);
                if (token.EndsWith("]"))
                    token = token.Substring(0, token.Length - 1);
                token = "[" + token + "]";

                tokens.Add(token);
            }

            return string.Join(".", tokens);
        }
    }
}
