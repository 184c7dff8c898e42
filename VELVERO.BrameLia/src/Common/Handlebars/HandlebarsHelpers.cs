/*
 * Registers two global Handlebars helpers. Format renders a value through a .NET format string
 * with an optional culture; UtcToServerTime converts a UTC DateTime to the server's local time
 * before rendering. Register installs both only once per process.
 */
using HandlebarsDotNet;
using System;
using System.Globalization;

namespace VELVERO.BrameLia.Common.Handlebars
{
	public static class HandlebarsHelpers
	{
		private static bool isRegistered;

		public static void Register()
		{
			// The flag is set only after both helpers are registered, so a later call is a no-op.
			if (!isRegistered)
			{
				register_Format();
				register_UtcToServerTime();

				isRegistered = true;
			}
		}

		private static void register_Format()
		{
			HandlebarsDotNet.Handlebars.RegisterHelper("Format", (writer, context, parameters) =>
			{
				if (parameters.Length < 2 || parameters.Length > 3)
				{
					throw new HandlebarsException("{{Format}} helper must have two or three arguments");
				}

				if (!(parameters[1] is string))
				{
					throw new HandlebarsException("{{Format}} helper must have a second argument of type String");
				}

				if (parameters.Length == 3 && !(parameters[2] is string))
				{
					throw new HandlebarsException("{{Format}} helper must have a third argument of type String");
				}

				var cultureInfo = CultureInfo.CurrentUICulture;
				if (parameters.Length == 3)
				{
					// An unknown culture name makes the CultureInfo constructor throw
					// CultureNotFoundException.
					cultureInfo = new CultureInfo(parameters[2].ToString());
				}

				// Example: {{Format Amount "N2" "de-DE"}} with Amount 1234.5 builds "{0:N2}" and
				// writes "1.234,50". Without the culture argument CurrentUICulture applies.
				string format = "{0:" + parameters[1].ToString() + "}";
				var parameter = parameters[0];
				string result = string.Format(cultureInfo, format, parameter);

				writer.Write(result);
			});
		}

		private static void register_UtcToServerTime()
		{
			HandlebarsDotNet.Handlebars.RegisterHelper("UtcToServerTime", (writer, context, parameters) =>
			{
				if (parameters.Length == 0 || parameters.Length >= 4)
				{
					throw new HandlebarsException("{{UtcToServerTime}} helper must have exactly one argument");
				}

				// A null first argument, or any value that is not a DateTime, makes the helper
				// write nothing.
				if (!(parameters[0] as DateTime?).HasValue)
				{
					return;
				}

				if (!(parameters[0] is DateTime))
				{
					throw new HandlebarsException("{{UtcToServerTime}} helper must have an argument of type DateTime");
				}

				var utcTime = parameters[0] as DateTime?;

				bool hasFormat = false;
				string format = "L";

				if (parameters.Length >= 2)
				{
					format = parameters[1].ToString();
					hasFormat = true;
				}

				var cultureInfo = CultureInfo.CurrentUICulture;
				if (parameters.Length >= 3)
				{
					cultureInfo = new CultureInfo(parameters[2].ToString());
				}

				// Rebuilding the value from Ticks with Kind Utc makes ToLocalTime convert even a
				// value whose Kind was Local or Unspecified. For example, 12:00 becomes 14:00 on a
				// server at UTC+2.
				var asKind = new DateTime(utcTime.Value.Ticks, DateTimeKind.Utc);
				var localTime = asKind.ToLocalTime();

				// A culture in the third argument is used only together with a format; without a
				// format the DateTime goes to the writer unchanged.
				if (hasFormat)
				{
					string result = string.Format(cultureInfo, "{0:" + format + "}", localTime);
					writer.Write(result);
				}
				else
				{
					writer.Write(localTime);
				}
			});
		}
	}
}
