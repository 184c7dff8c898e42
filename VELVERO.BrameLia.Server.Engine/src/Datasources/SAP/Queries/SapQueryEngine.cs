/*
 * Runs SAP queries described by a JSON document through an ERPConnect R3Connection, and browses
 * SAP query metadata such as user groups, queries, variants, selection parameters and fields. The
 * probe, list and browsing operations each begin a child Autofac scope, load the global instance
 * parameters into a dictionary, substitute them into the datasource's protected connection string,
 * open a fresh connection and close it in a finally block. For probes and lists the JSON is
 * parsed, buildQuery creates the query and applies variant, row limit and selection ranges through
 * getPropertyValue, and the query is executed. List results take the first column of each row;
 * probe results go through extractResult, which picks the first cell, a named cell or a
 * DataTable.Compute aggregate.
 */
using Autofac;
using VELVERO.BrameLia.Common;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Exceptions;
using VELVERO.BrameLia.Server.Engine.Scripting;
using VELVERO.BrameLia.Server.Engine.Services;
using VELVERO.BrameLia.Server.Engine.Workspaces;
using ERPConnect;
using ERPConnect.Queries;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine.Datasources.SAP.Queries
{
	/// <summary>
	/// No connection is kept between calls: every method that talks to SAP creates, opens and
	/// closes its own R3Connection.
	/// </summary>
	public class SapQueryEngine : IQueryEngine
	{
		/// <summary>
		/// Root scope. Most methods begin a child scope from it, so the services they resolve are
		/// disposed when the call ends; TakeProbeAsync also resolves QueryHelper from this root
		/// scope directly.
		/// </summary>
		private readonly ILifetimeScope lifetimeScope;

		public SapQueryEngine(ILifetimeScope lifetimeScope)
		{
			this.lifetimeScope = lifetimeScope;
		}

		/// <summary>
		/// Always throws; CanTestConnectivity returns false to match.
		/// </summary>
		public Task<bool> TestConnectivityAsync(Datasource datasource, ExecutionOptions options)
		{
			// NOTE: For SAP we cannot test the connection only
			throw new NotImplementedException();
		}
		public bool CanTestConnectivity => false;

		/// <summary>
		/// Uses the protected connection string as stored, without instance-parameter substitution,
		/// and builds a query from fixed workspace, user group and query names rather than from the
		/// query argument. After executing it, the method throws NotImplementedException, which the
		/// catch wraps like any other failure.
		/// </summary>
		public async Task<QueryResult<TResult>> QueryValueAsync<TResult>(Datasource datasource, string query, int timeout = 3600, CancellationToken cancellationToken = default(CancellationToken))
		{
			Stopwatch stopwatch = new Stopwatch();
			// Declared outside the try so the finally can see it; it stays null if the constructor
			// throws.
			R3Connection connection = null;
			try
			{
				connection = new R3Connection(datasource.ConnectionStringProtected);

				connection.Open(false);
				Query q = connection.CreateQuery(default(WorkSpace), "MM", "MM001");
				q.MaxRows = 10;

				q.Execute();
				DataTable result = q.Result;
				throw new NotImplementedException();
			}
			catch (Exception ex)
			{
				// The original exception is kept as the inner exception.
				throw new Exception("An exception occured while querying an SAP datasource.", ex);
			}
			finally
			{
				// The null check covers a failed constructor, and the IsOpen check covers a failed
				// Open.
				if (connection != null && connection.IsOpen)
					connection.Close();
			}
		}

		/// <summary>
		/// Reads the reader's current row only, so the caller must already have positioned it. With
		/// a single column, that column is the value. Otherwise every column is scanned for the
		/// name PROBEVALUE, compared after ToUpper: if several match, the last one wins, and if
		/// none matches, null is returned.
		/// </summary>
		static object getValueFromTERADATAresult(IDataReader reader)
		{
			object value = null;
			if (reader.FieldCount == 1)
			{
				value = getTypedValue(reader, 0);
			}
			else
			{
				for (var i = 0; i < reader.FieldCount; i++)
				{
					if (reader.GetName(i).ToUpper() == "PROBEVALUE")
					{
						value = getTypedValue(reader, i);
					}
				}
			}

			return value;
		}

		/// <summary>
		/// Returns null for a database null, and otherwise reads the value with the typed getter
		/// that matches the column's exact field type. Any other type, for example a Guid column,
		/// throws NotSupportedException.
		/// </summary>
		static object getTypedValue(IDataReader reader, int columnIndex)
		{
			if (reader.IsDBNull(columnIndex))
				return null;

			Type type = reader.GetFieldType(columnIndex);
			if (type == typeof(bool))
				return reader.GetBoolean(columnIndex);

			if (type == typeof(float))
				return reader.GetFloat(columnIndex);

			if (type == typeof(string))
				return reader.GetString(columnIndex);

			if (type == typeof(short))
				return reader.GetInt16(columnIndex);

			if (type == typeof(int))
				return reader.GetInt32(columnIndex);

			if (type == typeof(long))
				return reader.GetInt64(columnIndex);

			if (type == typeof(decimal))
				return reader.GetDecimal(columnIndex);

			if (type == typeof(double))
				return reader.GetDouble(columnIndex);

			if (type == typeof(DateTime))
				return reader.GetDateTime(columnIndex);

			if (type == typeof(Byte[]))
			{
				// Calling GetBytes with a null buffer returns the field's total length, which
				// sizes the array.
				long size = reader.GetBytes(columnIndex, 0, null, 0, 0);
				byte[] values = new byte[size];

				long bufferSize = 0;
				int offset = 0;
				int length = (int)size;
				// Reads until the running total reaches the field length. For a 5-byte field, size
				// is 5, the first call asks for 5 bytes from offset 0, bufferSize becomes 5 and
				// the loop ends.
				while (bufferSize < size)
				{
					bufferSize += reader.GetBytes(columnIndex, offset, values, offset, length);
					offset += length;
				}
				return values;
			}
			throw new NotSupportedException(string.Format("The type '{0}' is not supported!", type.FullName));
		}

		/// <summary>
		/// The query string must be the JSON query document that buildQuery reads. The result holds
		/// the first column of every returned row, and QueryDuration holds the time from connection
		/// open to the end of execution.
		/// </summary>
		public async Task<QueryResult<IList<TResult>>> QueryListAsync<TResult>(Datasource datasource, string query, int timeout = 3600, CancellationToken cancellationToken = default(CancellationToken))
		{
			QueryResult<IList<TResult>> queryResult = new QueryResult<IList<TResult>>();
			Stopwatch stopwatch = new Stopwatch();
			// Services resolved here are disposed together with this scope when the using block
			// ends.
			using (var innerLifetimeScope = this.lifetimeScope.BeginLifetimeScope())
			{
				var _testService = innerLifetimeScope.Resolve<ITestService>();
				var _instanceService = innerLifetimeScope.Resolve<IInstanceService>();
				var queryHelper = innerLifetimeScope.Resolve<QueryHelper>();

				Dictionary<string, object> parameters = new Dictionary<string, object>();

				// add public static parameters (Defined in Instance)
				foreach (InstanceParameter parameter in await _instanceService.GetInstanceParametersAsync((int)InstanceParameterScope.Global))
				{
					var value = _instanceService.GetInstanceParameterValue(parameter);
					parameters.Add(parameter.Name, value);
				}

				string connectionstring = datasource.ConnectionStringProtected;
				// Substitution must happen before the connection is constructed, because
				// R3Connection receives the final string.
				connectionstring = queryHelper.ApplyConnectionstringParameters(connectionstring, parameters);

				R3Connection connection = new R3Connection(connectionstring);
				try
				{
					// Started before Open, so the measured duration includes the time taken to
					// connect.
					stopwatch.Start();
					connection.Open();

					// Invalid JSON throws here inside the try, so it is wrapped like any SAP
					// error.
					JObject jQuery = JObject.Parse(query);
					Query sapQuery = buildQuery(jQuery, connection);
					sapQuery.Execute();

					// dr[0] is an object, so the cast to a value type unboxes it and must match
					// the column type exactly: an int column read with TResult long throws
					// InvalidCastException, and so does a DBNull cell.
					queryResult.Result = sapQuery.Result.Rows.OfType<DataRow>()
						.Select(dr => ((TResult)dr[0])).ToList();

					stopwatch.Stop();
				}
				catch (Exception ex)
				{
					if (stopwatch.IsRunning)
						stopwatch.Stop();

					int durationInMS = (int)stopwatch.ElapsedMilliseconds;

					// Rethrown wrapped, with the original exception kept as the inner exception.
					throw new Exception("An exception occured while querying an SAP datasource.", ex);
				}
				finally
				{
					if (stopwatch.IsRunning)
						stopwatch.Stop();

					// Set on both the success and the failure path, but only the success path
					// returns queryResult.
					queryResult.QueryDuration = stopwatch.Elapsed;

					// If Open failed, the connection is not open and Close is skipped.
					if (connection.IsOpen)
						connection.Close();
				}


				return queryResult;
			}

		}

		/// <summary>
		/// The do-while handles the current row before calling Read, so the reader must already sit
		/// on its first row. Each row adds exactly one entry, which is null when no column matches,
		/// so the list length equals the number of rows from that position on.
		/// </summary>
		static IList<object> getListFromTERADATAresult(IDataReader reader)
		{
			List<object> results = new List<object>();
			do
			{
				object value = null;

				if (reader.FieldCount == 1)
				{
					value = getTypedValue(reader, 0);
				}
				else
				{
					for (var i = 0; i < reader.FieldCount; i++)
					{
						if (reader.GetName(i).ToUpper() == "PROBEVALUE")
						{
							value = getTypedValue(reader, i);
						}
					}
				}

				results.Add(value);
			}
			while (reader.Read());
			return results;
		}

		/// <summary>
		/// Always throws.
		/// </summary>
		public async Task<QueryResult<System.Data.DataTable>> QueryTableAsync(Datasource datasource, string query, int timeout = 3600, CancellationToken cancellationToken = default(CancellationToken))
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Always throws; this engine supports no commands.
		/// </summary>
		public Task<CommandResult> ExecuteCommandAsync(Datasource datasource, string command, int timeout = 3600, CancellationToken cancellationToken = default(CancellationToken))
		{
			throw new NotImplementedException("Executing a command on an SAP query is not possible!");
		}

		/// <summary>
		/// The probe query is parameter text that becomes the JSON query document once
		/// options.Parameters are applied. Its value is extracted according to
		/// dynamicProbe.Extraction, and TotalDuration covers connecting, executing and extracting.
		/// </summary>
		public async Task<Server.Engine.Results.TakeProbeResult> TakeProbeAsync(Datasource datasource, Probe probe,
			DynamicProbe dynamicProbe, ExecutionOptions options, IWorkspace workspace,
			TakeProbeMode mode = TakeProbeMode.Permanent, string permanentStorageUri = null, int? maxRows = null, CancellationToken cancellationToken = default(CancellationToken))
		{
			var queryHelper = this.lifetimeScope.Resolve<QueryHelper>();
			// Parameters are substituted into the raw text before JSON parsing, so substituted
			// values become part of the JSON itself.
			var query = queryHelper.ApplyQueryParameters(dynamicProbe.Query, (DialectType)datasource.DialectId, options.Parameters);

			// Created up front so the finally block always has an object to stamp, even when
			// extraction throws.
			Results.TakeProbeTransientResult takeProbeResult = new Results.TakeProbeTransientResult();
			Stopwatch stopwatch = new Stopwatch();

			using (var innerLifetimeScope = this.lifetimeScope.BeginLifetimeScope())
			{
				ITestService testService = innerLifetimeScope.Resolve<ITestService>();
				IInstanceService _instanceService = innerLifetimeScope.Resolve<IInstanceService>();

				Dictionary<string, object> parameters = new Dictionary<string, object>();

				// add public static parameters (Defined in Instance)
				foreach (InstanceParameter parameter in await _instanceService.GetInstanceParametersAsync((int)InstanceParameterScope.Global))
				{
					var value = _instanceService.GetInstanceParameterValue(parameter);
					parameters.Add(parameter.Name, value);
				}

				string connectionstring = datasource.ConnectionStringProtected;
				connectionstring = queryHelper.ApplyConnectionstringParameters(connectionstring, parameters);
				R3Connection connection = new R3Connection(connectionstring);

				try
				{
					stopwatch.Start();
					connection.Open();

					JObject jQuery = JObject.Parse(query);
					Query sapQuery = buildQuery(jQuery, connection);
					sapQuery.Execute();
					// Replaces the initial result object; it is included in the timed section.
					takeProbeResult = this.extractResult(jQuery, dynamicProbe, sapQuery.Result);
					stopwatch.Stop();

				}
				catch (Exception ex)
				{
					if (stopwatch.IsRunning)
						stopwatch.Stop();

					int durationInMS = (int)stopwatch.ElapsedMilliseconds;
					// The exception carries the elapsed milliseconds and the unsubstituted probe
					// query, while the success path records the substituted query in the finally
					// block.
					throw new TakeProbeException(string.Format("An exception occured while taking the probe {0}!", dynamicProbe.ProbeId), ex)
					{
						TotalDuration = durationInMS,
						Query = dynamicProbe.Query
					};
				}
				finally
				{
					if (stopwatch.IsRunning)
						stopwatch.Stop();

					// Elapsed milliseconds are truncated to int.
					takeProbeResult.TotalDuration = (int)stopwatch.ElapsedMilliseconds;
					takeProbeResult.Query = query;

					if (connection.IsOpen)
						connection.Close();
				}


				return takeProbeResult;
			}

		}

		/// <summary>
		/// Expects a JSON object with workSpace, userGroup and queryName, and optionally variant,
		/// maxRows and queryParameters. queryParameters is an array of {name, ranges}, and each
		/// range has sign, option, value, lowValue and highValue. Property names match
		/// case-insensitively.
		/// </summary>
		private Query buildQuery(JObject jQuery, R3Connection connection)
		{
			// The query is created on this connection, so the caller must call Open first.
			if (!connection.IsOpen)
				throw new Exception("The connection must be opened before building an SAP query!");

			// get query-properties
			WorkSpace workSpace = getPropertyValue<WorkSpace>(jQuery, "workSpace", default(WorkSpace));
			// A missing userGroup or queryName reaches CreateQuery as null.
			string userGroup = getPropertyValue<string>(jQuery, "userGroup", null);
			string queryName = getPropertyValue<string>(jQuery, "queryName", null);

			// create query
			var q = connection.CreateQuery(workSpace, userGroup, queryName);

			// set variant (Optional)
			string variant = getPropertyValue<string>(jQuery, "variant", null);
			// An empty or whitespace variant counts as absent.
			if (!string.IsNullOrWhiteSpace(variant))
				q.Variant = variant;

			// set max-rows (Optional)
			var maxRows = getPropertyValue<JToken>(jQuery, "maxRows");
			// A missing maxRows or a JSON null leaves the query's own limit unchanged; a value
			// such as 100 becomes q.MaxRows = 100.
			if (maxRows != null && maxRows.Type != JTokenType.Null)
				q.MaxRows = (int)System.Convert.ChangeType(maxRows, typeof(int));

			// set query-parameters /parameter ranges (Optional)
			JArray parameters = getPropertyValue<JArray>(jQuery, "queryParameters", null);
			if (parameters != null && parameters.Count > 0)
			{
				foreach (JToken param in parameters)
				{
					string paramName = getPropertyValue<string>(param, "name", null);
					// An unknown parameter name yields null here and is reported by name below.
					QuerySelectionParameter qSelectionParameter = q.SelectionParameters[paramName];
					if (qSelectionParameter == null)
						throw new Exception($"A selection parameter with the name '{paramName}' isn't available in this SAP Query!");

					// Every listed parameter must carry a ranges array; a missing one yields null,
					// and the loop then throws.
					JArray ranges = getPropertyValue<JArray>(param, "ranges", null);
					foreach (JToken range in ranges)
					{
						// Enum names parse case-insensitively, so "including" works. When sign is
						// omitted it defaults to Including, and when option is omitted it defaults
						// to EqualTo.
						Sign sign = getPropertyValue<Sign>(range, "sign", Sign.Including);
						RangeOption rangeOption = getPropertyValue<RangeOption>(range, "option", RangeOption.EqualTo);
						string singleValue = getPropertyValue<string>(range, "value", null);
						string lowValue = getPropertyValue<string>(range, "lowValue", null);
						string highValue = getPropertyValue<string>(range, "highValue", null);

						// Between and NotBetween use lowValue and highValue, for example
						// {"option":"Between","lowValue":"1000","highValue":"2000"}; every other
						// option uses value alone.
						if (rangeOption == RangeOption.Between || rangeOption == RangeOption.NotBetween)
							qSelectionParameter.Ranges.Add(sign, rangeOption, lowValue, highValue);
						else
							qSelectionParameter.Ranges.Add(sign, rangeOption, singleValue);
					}
				}
			}

			return q;
		}

		/// <summary>
		/// Scans the node's direct child tokens for the first JProperty whose name matches
		/// case-insensitively, and returns defaultValue when there is none. Enums parse by name,
		/// ignoring case. JToken, JArray and JObject return the raw value, so a non-array value
		/// requested as a JArray throws InvalidCastException. Every other type goes through
		/// Convert.ChangeType and must implement IConvertible.
		/// </summary>
		private T getPropertyValue<T>(JToken jsonNode, string propertyName, T defaultValue = default(T))
		{
			JProperty property = jsonNode.OfType<JProperty>()
				.Where(prop => prop.Name.Equals(propertyName, StringComparison.InvariantCultureIgnoreCase))
				.FirstOrDefault();

			if (property == null)
				return defaultValue;

			if (typeof(T).IsEnum)
			{
				try
				{
					return (T)Enum.Parse(typeof(T), property.Value.ToString(), true);
				}
				catch
				{
					// The parse error replaces the original exception, which is not kept as an
					// inner exception.
					throw new Exception($"Invalid value '{property.Value}' for property '{propertyName}'!");
				}
			}
			else if (typeof(T) == typeof(JToken))
			{
				return (T)(object)property.Value;
			}
			else if (typeof(T) == typeof(JArray))
			{
				return (T)(object)property.Value;
			}
			else if (typeof(T) == typeof(JObject))
			{
				return (T)(object)property.Value;
			}
			else
			{
				if (!typeof(T).GetInterfaces().Contains(typeof(IConvertible)))
					throw new Exception("The return-type " + typeof(T).Name + " doesn't implement IConvertible!");

				return (T)Convert.ChangeType(property.Value, typeof(T));
			}
		}

		/// <summary>
		/// NotSet and SpecificCell read the first row, Function aggregates over the whole table,
		/// and any other extraction mode throws.
		/// </summary>
		private Results.TakeProbeTransientResult extractResult(JObject jQuery, DynamicProbe dynamicProbe, DataTable table)
		{
			switch (dynamicProbe.Extraction)
			{
				case ProbeExtraction.NotSet:
					return this.extractFirstCell(table);
				case ProbeExtraction.SpecificCell:
					return this.extractSpecificCell(dynamicProbe, table);
				case ProbeExtraction.Function:
					return this.extractFunction(dynamicProbe, table);
				default:
					throw new NotImplementedException();

			}
		}

		/// <summary>
		/// A null cell comes back as DBNull.Value rather than null.
		/// </summary>
		private Results.TakeProbeTransientResult extractFirstCell(DataTable table)
		{
			if (table.Rows.Count == 0)
				throw new Exception("There query to the datasource didn't return any rows!");

			object value = table.Rows[0][0];

			return new Results.TakeProbeTransientResult() { TransientProbeValue = value };
		}

		private Results.TakeProbeTransientResult extractSpecificCell(DynamicProbe dynamicProbe, DataTable table)
		{
			// The column is checked before the row count, so a missing column is reported even
			// when the result is empty.
			var column = table.Columns[dynamicProbe.Column];
			if (column == null)
				throw new Exception($"The result doesn't contain a column with the name '{dynamicProbe.Column}!");

			if (table.Rows.Count == 0)
				throw new Exception("There query to the datasource didn't return any rows!");

			// Indexes by the column's own ColumnName, so the name in the probe only has to locate
			// the column.
			object value = table.Rows[0][column.ColumnName];

			return new Results.TakeProbeTransientResult() { TransientProbeValue = value };
		}

		private Results.TakeProbeTransientResult extractFunction(DynamicProbe dynamicProbe, DataTable table)
		{
			object value = null;

			// COUNT, matched after ToUpper and Trim, returns the row count as an int; it needs no
			// column and ignores Filter.
			if (dynamicProbe.Function.ToUpper().Trim() == "COUNT")
			{
				value = table.Rows.Count;
			}
			else
			{
				if (string.IsNullOrWhiteSpace(dynamicProbe.Column))
					throw new Exception("The column-property must be set when using the function " + dynamicProbe.Function + "!");

				var column = table.Columns[dynamicProbe.Column];
				if (column == null)
					throw new Exception($"The result doesn't contain a column with the name '{dynamicProbe.Column}!");

				// Non-numeric columns are rejected before Compute runs.
				if (!column.DataType.IsNumber())
					throw new Exception($"The column '{dynamicProbe.Column}' must be numeric to apply the function!");


				// Builds an expression such as "Sum(Amount)" from the untrimmed function text.
				// With Filter "Amount > 0", Compute aggregates only the matching rows.
				string expression = dynamicProbe.Function + "(" + column.ColumnName + ")";
				value = table.Compute(expression, dynamicProbe.Filter);
			}

			return new Results.TakeProbeTransientResult() { TransientProbeValue = value };
		}

		/// <summary>
		/// A null searchPattern becomes an empty string before the search; each result row becomes
		/// a SapUserGroup holding a name and a description.
		/// </summary>
		public async Task<List<SapUserGroup>> ListUserGroupsAsync(Datasource datasource, WorkSpace workspace, string searchPattern)
		{
			if (searchPattern == null)
				searchPattern = "";

			using (var innerLifetimeScope = this.lifetimeScope.BeginLifetimeScope())
			{
				var _testService = innerLifetimeScope.Resolve<ITestService>();
				var _instanceService = innerLifetimeScope.Resolve<IInstanceService>();
				var queryHelper = innerLifetimeScope.Resolve<QueryHelper>();

				Dictionary<string, object> parameters = new Dictionary<string, object>();

				// add public static parameters (Defined in Instance)
				foreach (InstanceParameter parameter in await _instanceService.GetInstanceParametersAsync((int)InstanceParameterScope.Global))
				{
					var value = _instanceService.GetInstanceParameterValue(parameter);
					parameters.Add(parameter.Name, value);
				}

				string connectionstring = datasource.ConnectionStringProtected;
				connectionstring = queryHelper.ApplyConnectionstringParameters(connectionstring, parameters);


				R3Connection connection = new R3Connection(connectionstring);

				try
				{
					connection.Open();
					// This is ERPConnect's own QueryHelper, which is unrelated to the QueryHelper
					// resolved from the scope.
					var helper = new ERPConnect.Queries.QueryHelper.QueryHelper(connection);

					// ToList completes the enumeration before the finally block closes the
					// connection.
					return helper.SearchForUserGroups(workspace, searchPattern)
						.OfType<ERPConnect.Queries.QueryHelper.SearchResultUserGroupsRow>()
						.Select(ug => new SapUserGroup { Name = ug.UserGroup, Description = ug.DescriptionText }).ToList();

				}
				catch (Exception ex)
				{
					throw new Exception($"An exception occured while listing SAP user groups from datasource {datasource.DatasourceId} within the workspace '{workspace}' using the searchpattern '{searchPattern}'!", ex);
				}
				finally
				{
					if (connection.IsOpen)
						connection.Close();
				}
			}

		}

		/// <summary>
		/// A blank user group becomes "*", and a null searchPattern becomes an empty string.
		/// </summary>
		public async Task<List<SapQuery>> ListQueriesAsync(Datasource datasource, WorkSpace workspace, string usergroup, string searchPattern)
		{
			if (string.IsNullOrWhiteSpace(usergroup))
				usergroup = "*";

			if (searchPattern == null)
				searchPattern = "";

			using (var innerLifetimeScope = this.lifetimeScope.BeginLifetimeScope())
			{
				var _testService = innerLifetimeScope.Resolve<ITestService>();
				var _instanceService = innerLifetimeScope.Resolve<IInstanceService>();
				var queryHelper = innerLifetimeScope.Resolve<QueryHelper>();

				Dictionary<string, object> parameters = new Dictionary<string, object>();

				// add public static parameters (Defined in Instance)
				foreach (InstanceParameter parameter in await _instanceService.GetInstanceParametersAsync((int)InstanceParameterScope.Global))
				{
					var value = _instanceService.GetInstanceParameterValue(parameter);
					parameters.Add(parameter.Name, value);
				}

				string connectionstring = datasource.ConnectionStringProtected;
				connectionstring = queryHelper.ApplyConnectionstringParameters(connectionstring, parameters);

				R3Connection connection = new R3Connection(connectionstring);
				try
				{
					connection.Open();
					var helper = new ERPConnect.Queries.QueryHelper.QueryHelper(connection);

					// OfType keeps only the rows of the expected row type and maps them to
					// SapQuery.
					return helper.SearchForQueries(workspace, usergroup, searchPattern, "")
						.OfType<ERPConnect.Queries.QueryHelper.SearchResultQueryRow>()
						.Select(ug => new SapQuery { Name = ug.QueryName, Description = ug.DescriptionText, Usergroup = ug.UserGroup }).ToList();

				}
				catch (Exception ex)
				{
					throw new Exception($"An exception occured while listing SAP queries from datasource {datasource.DatasourceId} within the workspace '{workspace}' and usergroup '{usergroup}' using the searchpattern '{searchPattern}'!", ex);
				}
				finally
				{
					if (connection.IsOpen)
						connection.Close();
				}
			}

		}

		/// <summary>
		/// No defaults are applied: usergroup and query reach SearchForVariants exactly as given.
		/// </summary>
		public async Task<List<SapQueryVariant>> ListQueryVariantsAsync(Datasource datasource, WorkSpace workspace, string usergroup, string query)
		{
			using (var innerLifetimeScope = this.lifetimeScope.BeginLifetimeScope())
			{
				var _testService = innerLifetimeScope.Resolve<ITestService>();
				var _instanceService = innerLifetimeScope.Resolve<IInstanceService>();
				var queryHelper = innerLifetimeScope.Resolve<QueryHelper>();

				Dictionary<string, object> parameters = new Dictionary<string, object>();

				// add public static parameters (Defined in Instance)
				foreach (InstanceParameter parameter in await _instanceService.GetInstanceParametersAsync((int)InstanceParameterScope.Global))
				{
					var value = _instanceService.GetInstanceParameterValue(parameter);
					parameters.Add(parameter.Name, value);
				}

				string connectionstring = datasource.ConnectionStringProtected;
				connectionstring = queryHelper.ApplyConnectionstringParameters(connectionstring, parameters);

				R3Connection connection = new R3Connection(connectionstring);
				try
				{
					connection.Open();
					var helper = new ERPConnect.Queries.QueryHelper.QueryHelper(connection);

					return helper.SearchForVariants(workspace, usergroup, query)
						.OfType<ERPConnect.Queries.QueryHelper.SearchResultVariantsRow>()
						.Select(variant => new SapQueryVariant { Name = variant.VariantName, Description = variant.DescriptionText }).ToList();

				}
				catch (Exception ex)
				{
					throw new Exception($"An exception occured while listing SAP query variants from datasource {datasource.DatasourceId} within the workspace '{workspace}' and usergroup '{usergroup}' and query '{query}'!", ex);
				}
				finally
				{
					if (connection.IsOpen)
						connection.Close();
				}
			}

		}

		/// <summary>
		/// Creates the query but never executes it, reading only its selection parameters and
		/// output fields; Required comes from each parameter's Obligatory flag.
		/// </summary>
		public async Task<SapQueryInfo> GetQueryInfoAsync(Datasource datasource, WorkSpace workspace, string usergroup, string query)
		{
			using (var innerLifetimeScope = this.lifetimeScope.BeginLifetimeScope())
			{
				var _testService = innerLifetimeScope.Resolve<ITestService>();
				var _instanceService = innerLifetimeScope.Resolve<IInstanceService>();
				var queryHelper = innerLifetimeScope.Resolve<QueryHelper>();

				Dictionary<string, object> parameters = new Dictionary<string, object>();

				// add public static parameters (Defined in Instance)
				foreach (InstanceParameter parameter in await _instanceService.GetInstanceParametersAsync((int)InstanceParameterScope.Global))
				{
					var value = _instanceService.GetInstanceParameterValue(parameter);
					parameters.Add(parameter.Name, value);
				}

				string connectionstring = datasource.ConnectionStringProtected;
				connectionstring = queryHelper.ApplyConnectionstringParameters(connectionstring, parameters);

				R3Connection connection = new R3Connection(connectionstring);

				try
				{
					connection.Open();
					var info = connection.CreateQuery(workspace, usergroup, query);

					var parametersResult = info.SelectionParameters.OfType<QuerySelectionParameter>()
						.Select(p => new SapQueryParameterInfo { Name = p.Name, FieldName = p.FieldName, Description = p.DescriptionText, Required = p.Obligatory }).ToList();

					var fields = info.Fields.OfType<QueryField>()
						.Select(f => new SapQueryFieldInfo { Name = f.Name, Description = f.Description }).ToList();

					return new SapQueryInfo()
					{
						Name = info.Name,
						Usergroup = info.UserGroup,
						Fields = fields,
						Parameters = parametersResult
					};

				}
				catch (Exception ex)
				{
					throw new Exception($"An exception occured while listing SAP query variants from datasource {datasource.DatasourceId} within the workspace '{workspace}' and usergroup '{usergroup}' and query '{query}'!", ex);
				}
				finally
				{
					if (connection.IsOpen)
						connection.Close();
				}
			}

		}
	}

}
