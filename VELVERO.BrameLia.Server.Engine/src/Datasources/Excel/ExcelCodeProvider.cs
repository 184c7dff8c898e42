/*
 * Turns values into literal text: strings are wrapped in single quotes, and dates and date-times
 * are printed with fixed patterns under the invariant culture, so the output does not depend on
 * the server's locale.
 */
using System;


namespace VELVERO.BrameLia.Server.Engine.Datasources.Excel
{
	public class ExcelCodeProvider : ICodeProvider
	{
		#region Commons

		public String FormatString(String value)
		{
			// Inner quotes are doubled and null becomes empty, so it's gives 'it''s' and null
			// gives ''.
			return "'" + (value ?? String.Empty).Replace("'", "''") + "'";
		}

		public String FormatDateTime(DateTime value)
		{
			return value.ToString("yyyyMMdd HH:mm:ss.ffffff", System.Globalization.CultureInfo.InvariantCulture);
		}

		public String FormatDate(DateTime value)
		{
            return value.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
        }

        public String FormatObjectName(String value)
		{
            throw new NotImplementedException();
        }
		#endregion Commons
	}
}
