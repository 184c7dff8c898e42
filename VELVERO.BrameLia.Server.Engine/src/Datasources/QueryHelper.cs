/*
 * Resolves `{{name}}` placeholders in query and connection-string templates, and reads typed
 * values out of stored instance parameters. ApplyQueryParameters resolves the dialect's
 * ICodeProvider from the Autofac scope. It then replaces each placeholder with a supplied
 * parameter or an inline default, formatted by that provider. ApplyConnectionstringParameters
 * inserts raw values instead. GetInstanceParameterValue decrypts a parameter if needed and parses
 * its JSON "value" field into the CLR type for its ParameterType.
 */
using Autofac;
using VELVERO.BrameLia.Common;
using VELVERO.BrameLia.Server.Domain;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace VELVERO.BrameLia.Server.Engine.Datasources
{
	public class QueryHelper
	{
		private readonly ILifetimeScope lifetimeScope;

		public QueryHelper(ILifetimeScope lifetimeScope)
		{
			this.lifetimeScope = lifetimeScope;
		}
		public string ApplyQueryParameters(string query, DialectType dialect, Dictionary<string, Object> parameters)
		{
			try
			{
				// The dialect key picks the provider that quotes strings, dates and object names
				// for the target datasource.
				ICodeProvider codeProvider = lifetimeScope.ResolveKeyed<ICodeProvider>(dialect);

				var templateExp = new Regex("{{\\s*([^}]+)\\s*}}", RegexOptions.Compiled);
				Match match = templateExp.Match(query);

				// Each pass replaces one placeholder and rescans the edited query from the start,
				// because the replacement shifts later indexes.
				while (match.Success)
				{
					// Splits the placeholder body into tokens. A token is either a colon-free run
					// holding a quoted string or a single word. So `{{Year:2009}}` gives
					// ["Year","2009"], and `{{Day:"01.02.2020" as date(de-DE)}}` gives ["Day",
					// "\"01.02.2020\" as date(de-DE)"].
					var pars = Regex.Matches(match.Groups[0].Value.Trim().Replace("{{", "").Replace("}}", ""), "([^:]*\"[^\"]+\"[^:]*)|\\w+").Cast<Match>().Select(m => m.Value).ToArray();
					string paramName = pars[0].Trim();
					string val = String.Empty;
					string format = String.Empty;
					string formatValue = String.Empty;
					// This early parse lowercases the text before splitting. Only the DateTime
					// branch below reads its format, where "DATE" selects FormatDate.
					if (pars.Length >= 2)
					{
						val = pars[1];
						if (val.ToLower().Contains(" as "))
						{
							var t = val.ToLower().Split(new String[] { " as " }, StringSplitOptions.None);
							val = t[0].Trim();
							format = t[1];
							if (format.Contains("("))
							{
								formatValue = format.Substring(format.IndexOf("(") + 1).Replace(")", "");
								format = format.Substring(0, format.IndexOf("(")).ToUpper();
							}
							else
							{
								format = format.ToUpper();
							}
						}
					}

					// Parameter names match case-insensitively, and a null dictionary counts as no
					// match.
					var foundKey = parameters != null ? parameters.Keys.FirstOrDefault(key => key.ToUpper().Equals(paramName.ToUpper())) : null;
					if (foundKey != null)
					{
						var parameter = parameters[foundKey];
						if (parameter is String)
						{
							// The format suffix is parsed again here. `as date(de-DE)` yields
							// format "DATE" and culture "de-de". Without parentheses the string is
							// parsed with en-US.
							if (pars.Length >= 2 && pars[1].ToLower().Contains(" as "))
							{
								string format1 = pars[1];
								format = format1.ToLower().Split(new String[] { " as " }, StringSplitOptions.None)[1];
								formatValue = String.Empty;
								if (format.Contains("("))
								{
									formatValue = format.Substring(format.IndexOf("(") + 1).Replace(")", "");
									format = format.Substring(0, format.IndexOf("(")).ToUpper();
								}
								else
								{
									format = format.ToUpper();
								}
								switch (format)
								{
									// PLAINTEXT inserts the string unquoted, exactly as passed.
									case "PLAINTEXT":
										val = parameter.ToString();
										break;
									case "DATE":
										val = codeProvider.FormatDate(DateTime.Parse(parameter.ToString(), CultureInfo.GetCultureInfo(String.IsNullOrEmpty(formatValue) ? "en-US" : formatValue)));
										break;
									case "DATETIME":
										val = codeProvider.FormatDateTime(DateTime.Parse(parameter.ToString(), CultureInfo.GetCultureInfo(String.IsNullOrEmpty(formatValue) ? "en-US" : formatValue)));
										break;
									case "STRING":
										val = codeProvider.FormatString(parameter.ToString());
										break;
									case "OBJECTNAME":
										val = codeProvider.FormatObjectName(parameter.ToString());
										break;
									default:
										throw new NotImplementedException("The datatype '" + format + "' is not implemented yet!");
								}
							}
							else
							{
								// A string with no `as` suffix is always quoted as a string
								// literal.
								val = codeProvider.FormatString(parameter.ToString());
							}
						}
						else if (parameter.IsNumber())
						{
							// IsNumber comes from the Common namespace. Numbers are inserted with
							// ToString, unquoted and in the current culture.
							val = parameter.ToString();
						}
						else if (parameter is DateTime)
						{
							switch (format)
							{
								case "DATE":
									val = codeProvider.FormatDate((DateTime)parameter);
									break;
								case "DATETIME":
								default:
									val = codeProvider.FormatDateTime((DateTime)parameter);
									break;
							}
						}
						else
						{
							// Any other parameter type is rejected.
							throw new NotImplementedException();
						}
					}
					else if (pars.Length >= 2)
					{
						// When no parameter is supplied, the inline default applies.
						// `{{Year:2009}}` inserts 2009 verbatim, since a default without `as` is
						// neither unquoted nor formatted.
						val = pars[1];
						if (val.ToLower().Contains(" as "))
						{
							var t = Regex.Split(val, " as ", RegexOptions.IgnoreCase);
							val = t[0].Trim();
							format = t[1];
							if (format.Contains("("))
							{
								formatValue = format.Substring(format.IndexOf("(") + 1).Replace(")", "");
								format = format.Substring(0, format.IndexOf("(")).ToUpper();
							}
							else
							{
								format = format.ToUpper();
							}

							// Strips one leading backslash or quote and one trailing quote or
							// backslash, so `"01.02.2020"` becomes 01.02.2020 before parsing.
							if (val.StartsWith(@"\"))
							{
								val = val.Substring(1);
							}
							if (val.StartsWith(@""""))
							{
								val = val.Substring(1);
							}
							if (val.EndsWith(@""""))
							{
								val = val.Substring(0, val.Length - 1);
							}
							if (val.EndsWith(@"\"))
							{
								val = val.Substring(0, val.Length - 1);
							}

							CultureInfo cultureInfo = null;

							switch (format)
							{
								// PLAINTEXT inserts the default with only its surrounding quotes
								// removed.
								case "PLAINTEXT"://not possible here because there is nothing to parse in plaintext
									break;
								case "DATE":
									cultureInfo = CultureInfo.GetCultureInfo(String.IsNullOrEmpty(formatValue) ? "en-US" : formatValue);
									DateTime dt = DateTime.Parse(val, cultureInfo);
									val = codeProvider.FormatDate(dt);
									break;
								case "DATETIME":
									cultureInfo = CultureInfo.GetCultureInfo(String.IsNullOrEmpty(formatValue) ? "en-US" : formatValue);
									DateTime dt2 = DateTime.Parse(val, cultureInfo);
									val = codeProvider.FormatDateTime(dt2);
									break;
								case "STRING":
									val = codeProvider.FormatString(val);
									break;
								case "OBJECTNAME":
									val = codeProvider.FormatObjectName(val);
									break;
								default:
									throw new NotImplementedException("The datatype '" + format + "' is not implemented yet!");
							}
						}
					}
					else
					{
						// A placeholder with neither a supplied value nor a default stops
						// processing.
						throw new Exception(String.Format("Parameter '{0}': You either need to pass a parameter-value from the control-script or to define a default parameter-value using the syntax 'WHERE MyColumn={{{{{0}:2009}}}}' within the query!", paramName));
					}

					query = query.Substring(0, match.Index) + val + query.Substring(match.Index + match.Length);

					match = templateExp.Match(query);
				}
				return query;
			}
			catch (Exception ex)
			{
				// Every failure, including culture or date parse errors, is rethrown wrapped, with
				// the original kept as the inner exception.
				throw new Exception("An error occured while applying query parameters!", ex);
			}
		}
		/// <summary>
		/// Inserts parameter values as raw ToString text. The name is the text between the braces
		/// with inner spaces kept, so `{{ Db }}` only matches a key " Db ".
		/// </summary>
		public string ApplyConnectionstringParameters(string connectionString, Dictionary<string, object> parameters)
		{
			var templateExp = new Regex("{{\\s*([^}]+)\\s*}}", RegexOptions.Compiled);
			Match match = templateExp.Match(connectionString);

			while (match.Success)
			{
				var paramName = match.Groups[0].Value.Trim().Replace("{{", "").Replace("}}", "");
				bool replaced = false;
				foreach (var key in parameters.Keys)
				{
					if (key.Equals(paramName, StringComparison.InvariantCultureIgnoreCase))
					{
						var value = parameters[key].ToString();
						connectionString = connectionString.Substring(0, match.Index) + value + connectionString.Substring(match.Index + match.Length);
						replaced = true;
						break;
					}
				}
				// An unmatched placeholder is left in place and the scan moves on. After a
				// replacement the scan restarts, because offsets have changed.
				match = replaced ? templateExp.Match(connectionString) : match.NextMatch();
			}
			return connectionString;
		}
		public Object GetInstanceParameterValue(InstanceParameter parameter)
		{
			var valueString = parameter.ValueJson;
			// Encrypted values hold Base64 text protected with DPAPI in machine scope and no extra
			// entropy. They are decrypted to UTF-8 JSON before parsing.
			if (parameter.IsEncrypted)
			{
				var encryptedString = valueString;
				if(encryptedString == null)
				{
					// Only an encrypted parameter with a null value returns null here.
					return null;
				}
				var decryptedBytes = ProtectedData.Unprotect(Convert.FromBase64String(encryptedString.ToString()), null, DataProtectionScope.LocalMachine);
				valueString = Encoding.UTF8.GetString(decryptedBytes);
			}
			// ValueJson must be a JSON object with a "value" property, for example {"value":42}
			// for Integer.
			var jObj = JObject.Parse(valueString);
			switch (parameter.Type)
			{
				case ParameterType.Boolean: return jObj["value"].Value<Boolean>();
				case ParameterType.DateTime: return jObj["value"].Value<DateTime>();
				case ParameterType.Integer: return jObj["value"].Value<Int32>();
				case ParameterType.Numeric: return jObj["value"].Value<Decimal>();
				// Date values are returned as strings, not DateTime.
				case ParameterType.Date:
				case ParameterType.String: return jObj["value"].Value<String>();
				default: throw new NotImplementedException(String.Format("The InstanceParameter-type '{0}' is not implemented!", parameter.Type));
			}
		}
	}
	/// <summary>
	/// Pairs a query's result with the time the query took.
	/// </summary>
	public class QueryResult<TResult>
	{
		public TResult Result { get; set; }
		public TimeSpan QueryDuration { get; set; }
	}
}
