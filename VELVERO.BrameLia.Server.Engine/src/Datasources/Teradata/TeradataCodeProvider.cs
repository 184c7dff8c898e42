/*
 * Builds Teradata SQL literal text: single-quoted strings, TIMESTAMP(6) and DATE casts from
 * fixed-layout text, and double-quoted dotted object names. The methods are independent and keep
 * no state.
 */
using VELVERO.BrameLia.Server.Engine.Scripting;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace VELVERO.BrameLia.Server.Engine.Datasources.Teradata
{
    public class TeradataCodeProvider : ICodeProvider
    {
        public string FormatString(string value)
        {
            // Each single quote inside the text is doubled, so it's becomes 'it''s'. A null value
            // concatenates as nothing and yields '', an empty literal.
            return "'" + value?.Replace("'", "''") + "'";
        }

        public string FormatDateTime(DateTime value)
        {
            const string teradataFormat = "yyyy-MM-dd HH:mm:ss.ffffff";
            const string teradataDateTimeFormat = "YYYY-MM-DDbHH:MI:SS.S(6)";

            // The .NET pattern and the Teradata FORMAT clause describe the same layout with six
            // fractional digits, so the text written here parses back under that clause.
            // InvariantCulture keeps the separators fixed whatever the server culture is.
            return "CAST('" + value.ToString(teradataFormat, CultureInfo.InvariantCulture) + "' as TIMESTAMP(6) FORMAT '" + teradataDateTimeFormat + "')";

        }

        public string FormatDate(DateTime value)
        {
            const string teradataFormat = "yyyy-MM-dd";
            const string teradataDateFormat = "YYYY-MM-DD";
            return "CAST('" + value.ToString(teradataFormat, CultureInfo.InvariantCulture) + "' as DATE FORMAT '" + teradataDateFormat + "')";
        }

        public string FormatObjectName(string value)
        {
            List<string> parts = new List<string>();
            // Splits on every dot. Each part loses at most one leading and one trailing double
            // quote and is then quoted again, so a."b" becomes "a"."b" and quoting is never
            // doubled.
            var rawParts = value.Split('.');
            foreach (var rawPart in rawParts)
            {
                string part = rawPart;

                //remove the enclosing quotes
                if (part.StartsWith("\""))
                    part = part.Substring(1);
                if (part.EndsWith("\""))
                    part = part.Substring(0, part.Length - 1);

                //enclose all parts in quotes
                part = "\"" + part + "\"";

                parts.Add(part);
            }
            return string.Join(".", parts);
        }
    }
}
