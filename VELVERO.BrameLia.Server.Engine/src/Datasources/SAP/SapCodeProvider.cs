/*
 * Formats values as plain text: strings pass through unquoted with null as empty, and dates become
 * compact yyyyMMdd strings, timestamps adding microsecond time.
 */
using System;
using System.Globalization;

namespace VELVERO.BrameLia.Server.Engine.Datasources.SAP
{
    public class SapCodeProvider : ICodeProvider
    {
        public string FormatString(string value)
        {
            return value ?? "";
        }

        public string FormatDateTime(DateTime value)
        {
            // Invariant culture keeps the separators fixed whatever the server locale.
            return value.ToString("yyyyMMdd HH:mm:ss.ffffff", CultureInfo.InvariantCulture);
        }

        public string FormatDate(DateTime value)
        {
            return value.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        }

        public string FormatObjectName(string value)
        {
            throw new NotImplementedException();
        }
    }
}
