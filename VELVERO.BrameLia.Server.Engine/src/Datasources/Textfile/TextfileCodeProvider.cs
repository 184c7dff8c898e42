/*
 * Supplies text-file query formatting: SQL-style quoted strings and unquoted compact date stamps,
 * with no support for object names.
 */
using System;
using System.Data.Odbc;
using System.Data.SQLite;
using System.Globalization;

namespace VELVERO.BrameLia.Server.Engine.Datasources.Textfile
{
	public class ColumnDefinition
	{
		public string Name { get; set; }
		public string DataType { get; set; }
		public string Format { get; set; }
		public int? FixedLength { get; set; }
		public bool IsEnabled { get; set; }
	}

	public class TextfileCodeProvider : ICodeProvider
	{
		public string FormatString(string value)
		{
			// Null becomes an empty literal, and embedded quotes are doubled: O'Neil becomes
			// 'O''Neil'.
			return "'" + (value ?? String.Empty).Replace("'", "''") + "'";
		}

		public string FormatDateTime(DateTime value)
		{
			// Uses invariant culture and six fractional digits. For example, 5 March 2009 14:07:09
			// gives 20090305 14:07:09.000000, unquoted.
			return value.ToString("yyyyMMdd HH:mm:ss.ffffff", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Only formats the correct date. Also, time will be ignored for a date-value!
		/// </summary>
		public string FormatDate(DateTime value)
		{
			return value.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
		}

		public string FormatObjectName(string value)
		{
			// OBJECTNAME formatting in QueryHelper therefore fails for this dialect.
			throw new NotImplementedException();
		}

	}
}
