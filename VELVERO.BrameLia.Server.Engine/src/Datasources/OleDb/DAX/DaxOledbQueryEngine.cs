using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using VELVERO.BrameLia.Common.Security;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Datasources.Odbc;
using VELVERO.BrameLia.Server.Engine.Exceptions;
using VELVERO.BrameLia.Server.Engine.Results;
using VELVERO.BrameLia.Server.Engine.Scripting;
using VELVERO.BrameLia.Server.Engine.Security;
using VELVERO.BrameLia.Server.Engine.Services;
using VELVERO.BrameLia.Server.Engine.Workspaces;

namespace VELVERO.BrameLia.Server.Engine.Datasources.OleDb.DAX
{
  /// <summary>
  /// Query-engine for DAX queries against OLEDB datasources.
  /// </summary>
  public class DaxOledbQueryEngine : IQueryEngine
  {

    private readonly ILifetimeScope lifetimeScope;

    private readonly IDataConverter dataConverter;

    /// <summary>
    /// Initializes a new instance of the <see cref="DaxOledbQueryEngine"/> class.
    /// </summary>
    /// <param name="lifetimeScope">The lifetimeScope.</param>
    public DaxOledbQueryEngine(ILifetimeScope lifetimeScope)
    {
      this.lifetimeScope = lifetimeScope;
      dataConverter = new DataConverter();
    }

    /// <summary>
    /// [Blocking] Tries to establish a connection to the datasource and returns if it succeeded.
    /// </summary>
    /// <param name="datasource">The datasource.</param>
    /// <returns></returns>
    /// <exception cref="Exception">An exception occured while establishing the connection!</exception>
    public Task<bool> TestConnectivityAsync(Datasource datasource, ExecutionOptions options)
    {
      Impersonation impersonationContext = null;
      OleDbConnection connection = null;

      var helper = lifetimeScope.Resolve<QueryHelper>();

      try
      {
        //Impersonate as user, if configured
        impersonationContext = ImpersonationHelper.Impersonate(datasource, options.Parameters);

        // prepare connection-string
        var connectionString = datasource.ConnectionStringProtected;
        connectionString = helper.ApplyConnectionstringParameters(connectionString, options.Parameters);

        // establish connection to the datasource...
        connection = new OleDbConnection(connectionString);
        connection.Open();

        // Connection established successfully if the connection-state is open.
        return Task.FromResult(connection.State == ConnectionState.Open);
      }
      catch (Exception e)
      {
        throw new Exception($"An exception occured while establishing the connection!", e);
      }
      finally
      {
        if (connection?.State == ConnectionState.Open) connection.Close();
        connection?.Dispose();
        impersonationContext?.Dispose();
      }
    }

    /// <summary>
    /// Indicates, if the query-engine can test the connectivity to the underlying datasource-type.
    /// </summary>
    /// <returns></returns>
    public bool CanTestConnectivity => true;

    /// <summary>
    /// Takes a probe against the datasource, that takes probe-information from the dynamicprobe
    /// and returns a value that serves as probevalue to the observation's rule.
    /// </summary>
    /// <param name="datasource">The datasource.</param>
    /// <param name="probe">The probe - basic information about the probe.</param>
    /// <param name="dynamicProbe">The parameter-substituted query-configuration.</param>
    /// <param name="workspace">The workspace.</param>
    /// <param name="mode">Mode determines if the probe-results shall be transient or permanent</param>
    /// <param name="maxRows">maximum number of rows of the probe result.</param>
    /// <param name="cancellationToken">see CancellationToken.</param>
    /// <returns>Probe-Result contains the probe-value and probe-stats</returns>
    /// <exception cref="Exception">
    /// An exception occured while taking the probe {ProbeId}!
    /// or
    /// An unhandled exception occured while taking the OLEDB-probe.
    /// </exception>
    public Task<TakeProbeResult> TakeProbeAsync(Datasource datasource, Probe probe, DynamicProbe dynamicProbe, ExecutionOptions options, IWorkspace workspace, TakeProbeMode mode = TakeProbeMode.Permanent, string permanentStorageUri = null, int? maxRows = null, CancellationToken cancellationToken = default(CancellationToken))
    {
      return Task.Factory.StartNew<TakeProbeResult>(() =>
      {
        var helper = lifetimeScope.Resolve<QueryHelper>();
        string queryText = null;
        try
        {
          var stopwatch = new System.Diagnostics.Stopwatch();
          int duration;
          object transientValue = null;
          Impersonation impersonationContext=null;
          OleDbConnection probeConnection = null;
          //prepare query
          queryText = helper.ApplyQueryParameters(dynamicProbe.Query, (DialectType)datasource.DialectId, options.Parameters);
          try
          {

            //Impersonate as user, if configured
            impersonationContext = ImpersonationHelper.Impersonate(datasource, options.Parameters);

            string connectionString = datasource.ConnectionStringProtected;
            connectionString = helper.ApplyConnectionstringParameters(connectionString, options.Parameters);

            //create and open the connection
            probeConnection = new OleDbConnection(connectionString);

            // create the command
            OleDbCommand command = new OleDbCommand(queryText, probeConnection);
            command.CommandTimeout = dynamicProbe.QueryTimeout;

            stopwatch.Start();
            probeConnection.Open();

            // execute query
            OleDbDataReader reader = command.ExecuteReader();
            stopwatch.Stop();

            if (reader != null)
            {
              //Check conditions
              switch (dynamicProbe.Extraction)
              {
                case ProbeExtraction.FirstCell:
                  transientValue = extractFirstCell(reader, dynamicProbe);
                  break;
                case ProbeExtraction.SpecificCell:
                  transientValue = extractSpecificCell(reader, dynamicProbe);
                  break;
                case ProbeExtraction.SpecificCellsPivoted:
                  transientValue = extractSpecificCells(reader, dynamicProbe);
                  break;
                case ProbeExtraction.FirstRow:
                  transientValue = extractFirstRow(reader, dynamicProbe);
                  break;
                case ProbeExtraction.AllRows:
                  transientValue = extractAllRows(reader, dynamicProbe);
                  break;
                default:
                  throw new Exception(string.Format("The extraction-method '{0}' is not available yet for OLEDB/DAX datasources!", dynamicProbe.Extraction));
              }
            }
          }
          catch (Exception e)
          {
            if (stopwatch.IsRunning) stopwatch.Stop();
            duration = (int)stopwatch.ElapsedMilliseconds;

            throw new TakeProbeException(string.Format("An exception occured while taking the probe {0}!", dynamicProbe.ProbeId), e)
            {
              TotalDuration = duration,
              Query = queryText
            };
          }
          finally
          {
            if (stopwatch.IsRunning) stopwatch.Stop();
            duration = (int)stopwatch.ElapsedMilliseconds;

            if (probeConnection?.State == ConnectionState.Open) probeConnection.Close();
            probeConnection?.Dispose();

            if (impersonationContext != null)
            {
              impersonationContext.Dispose();
              impersonationContext = null;
            }
          }

          return new TakeProbeTransientResult
          {
            TotalDuration = duration,
            TransientProbeValue = transientValue,
            Query = queryText
          };
        }
        catch (TakeProbeException)
        {
          throw;
        }
        catch (Exception e)
        {
          throw new TakeProbeException( "An unhandled exception occured while taking the OLEDB-probe.", e) {Query = queryText};
        }
      });
    }

    /// <summary>
    /// Queries a datasource that returns a single row single cell -structure, where the result-cell
    /// is casted to the specified type parameter <typeparamref nameref="TResult" /> before its returned
    /// from the method.
    /// </summary>
    /// <typeparam name="TResult"></typeparam>
    /// <param name="datasource">The datasource.</param>
    /// <param name="query">The query.</param>
    /// <param name="timeout">The timeout.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>System.Threading.Tasks.Task&lt;TResult&gt;.</returns>
    public async Task<QueryResult<TResult>> QueryValueAsync<TResult>(Datasource datasource, string query, int timeout = 3600, CancellationToken cancellationToken = default(CancellationToken))
    {
      var duration = 0;
      try
      {
        object valueObject = null;
        var stopwatch = new System.Diagnostics.Stopwatch();

        //Resolve helpers from the IOC-container for the lifetime of the query-execution...
        using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
        {
          var testService = innerLifetimeScope.Resolve<ITestService>();
          var instanceService = innerLifetimeScope.Resolve<IInstanceService>();
          var helper = innerLifetimeScope.Resolve<QueryHelper>();

          Impersonation impersonationContext = null;
          OleDbConnection probeConnection = null;

          try
          {

            var parameters = new Dictionary<string, object>();

            //Get the the currently-selected instance id:
            var instanceParameters = await instanceService.GetInstanceParametersAsync((int)InstanceParameterScope.Global);

            //Iterate parameters
            foreach (var p in instanceParameters)
            {
              //Get typed parameter value
              object pValue = instanceService.GetInstanceParameterValue(p);
              parameters.Add(p.Name, pValue);
            }


            //Impersonate as user, if configured
            impersonationContext = ImpersonationHelper.Impersonate(datasource, parameters);

            string connectionString = datasource.ConnectionStringProtected;
            connectionString = helper.ApplyConnectionstringParameters(connectionString, parameters);

            //create and open the connection
            probeConnection = new OleDbConnection(connectionString);

            // create the command
            OleDbCommand command = new OleDbCommand(query, probeConnection);
            command.CommandTimeout = timeout;

            stopwatch.Start();
            probeConnection.Open();

            // execute query
            var reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow, cancellationToken);
            stopwatch.Stop();

            if (reader != null)
            {
              if (reader.Read())
              {
                valueObject = getValueFromDAXresult(reader);
              }
            }
          }
          catch (Exception e)
          {
            if (stopwatch.IsRunning) stopwatch.Stop();
            duration = (int)stopwatch.ElapsedMilliseconds;

            throw new QueryException(string.Format("An exception occured while executing the query '{0}' on the datasource {1}!", query, datasource.DatasourceId), e)
            {
              Duration = duration,
              Query = query
            };
          }
          finally
          {
            if (stopwatch.IsRunning) stopwatch.Stop();
            duration = (int)stopwatch.ElapsedMilliseconds;

            if (probeConnection?.State == ConnectionState.Open) probeConnection.Close();
            probeConnection?.Dispose();

            if (impersonationContext != null)
            {
              impersonationContext.Dispose();
              impersonationContext = null;
            }
          }
        }

        var castedObject = (TResult)valueObject;
        return new QueryResult<TResult>
        {
          Result = castedObject,
          QueryDuration = TimeSpan.FromMilliseconds(duration),
        };
      }
      catch (Exception e)
      {
        throw new Exception($"An exception occured while querying an OLEDB datasource.", e);
      }
    }

    /// <summary>
    /// Queries a datasource that returns a single column-structure, where the single result-column
    /// is made up for a list of casted instances of type parameter <typeparamref nameref="TResult" />
    /// before its returned from the method. <br /> Each row, represents a single result of the data-type
    /// <typeparamref nameref="TResult" />
    /// </summary>
    /// <typeparam name="TResult"></typeparam>
    /// <param name="datasource">The datasource.</param>
    /// <param name="query">The query.</param>
    /// <param name="timeout">The query timeout.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns><code>Task(IList(TResult))</code> a list of casted values with datatype TResult.</returns>
    /// <exception cref="Exception">An exception occured while querying an OLEDB datasource.</exception>
    public async Task<QueryResult<IList<TResult>>> QueryListAsync<TResult>(Datasource datasource, string query, int timeout = 3600, CancellationToken cancellationToken = default(CancellationToken))
    {
      var duration = 0;
      try
      {
        IList<object> valueObject = null;
        var stopwatch = new System.Diagnostics.Stopwatch();


        //Resolve helpers from the IOC-container for the lifetime of the query-execution...
        using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
        {
          var testService = innerLifetimeScope.Resolve<ITestService>();
          var instanceService = innerLifetimeScope.Resolve<IInstanceService>();
          var helper = innerLifetimeScope.Resolve<QueryHelper>();

          Impersonation impersonationContext = null;
          OleDbConnection probeConnection = null;

          try
          {

            var parameters = new Dictionary<string, object>();

            //Get the the currently-selected instance id:
            var instanceParameters = await instanceService.GetInstanceParametersAsync((int)InstanceParameterScope.Global);

            //Iterate parameters
            foreach (var p in instanceParameters)
            {
              //Get typed parameter value
              object pValue = instanceService.GetInstanceParameterValue(p);
              parameters.Add(p.Name, pValue);
            }


            //Impersonate as user, if configured
            impersonationContext = ImpersonationHelper.Impersonate(datasource, parameters);

            string connectionString = datasource.ConnectionStringProtected;
            connectionString = helper.ApplyConnectionstringParameters(connectionString, parameters);

            //create and open the connection
            probeConnection = new OleDbConnection(connectionString);

            // create the command
            OleDbCommand command = new OleDbCommand(query, probeConnection);
            command.CommandTimeout = timeout;

            stopwatch.Start();
            probeConnection.Open();

            // execute query
            var reader = await command.ExecuteReaderAsync(CommandBehavior.Default, cancellationToken);
            stopwatch.Stop();

            if (reader != null)
            {
              if (reader.Read())
              {
                valueObject = getListFromDAXresult(reader);
              }
            }
          }
          catch (Exception e)
          {
            if (stopwatch.IsRunning) stopwatch.Stop();
            duration = (int)stopwatch.ElapsedMilliseconds;

            throw new QueryException(string.Format("An exception occured while executing the query '{0}' on the datasource {1}!", query, datasource.DatasourceId), e)
            {
              Duration = duration,
              Query = query
            };
          }
          finally
          {
            if (stopwatch.IsRunning) stopwatch.Stop();
            duration = (int)stopwatch.ElapsedMilliseconds;

            if (probeConnection?.State == ConnectionState.Open) probeConnection.Close();
            probeConnection?.Dispose();

            if (impersonationContext != null)
            {
              impersonationContext.Dispose();
              impersonationContext = null;
            }
          }
        }

        var castedObject = (IList<TResult>)valueObject?.Cast<TResult>().ToList();
        return new QueryResult<IList<TResult>>
        {
          Result = castedObject,
          QueryDuration = TimeSpan.FromMilliseconds(duration),
        };
      }
      catch (Exception e)
      {
        throw new Exception($"An exception occured while querying an OLEDB datasource.", e);
      }
    }

    /// <summary>
    /// Queries a datasource that returns a result-table (a result-structure with rows and columns).
    /// </summary>
    /// <param name="datasource">The datasource.</param>
    /// <param name="query">The query.</param>
    /// <param name="timeout">The query timeout.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>Task(DataTable) a datatable containing the query result.</returns>
    /// <exception cref="Exception">An exception occured while querying a OLEDB datasource.</exception>
    public async Task<QueryResult<DataTable>> QueryTableAsync(Datasource datasource, string query, int timeout = 3600, CancellationToken cancellationToken = default(CancellationToken))
    {
      var duration = 0;
      try
      {
        DataTable result = new DataTable();
        var stopwatch = new System.Diagnostics.Stopwatch();

        //Resolve helpers from the IOC-container for the lifetime of the query-execution...
        using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
        {
          var testService = innerLifetimeScope.Resolve<ITestService>();
          var instanceService = innerLifetimeScope.Resolve<IInstanceService>();
          var helper = innerLifetimeScope.Resolve<QueryHelper>();

          Impersonation impersonationContext = null;
          OleDbConnection probeConnection = null;

          try
          {

            var parameters = new Dictionary<string, object>();

            //Get the the currently-selected instance id:
            var instanceParameters = await instanceService.GetInstanceParametersAsync((int)InstanceParameterScope.Global);

            //Iterate parameters
            foreach (var p in instanceParameters)
            {
              //Get typed parameter value
              object pValue = instanceService.GetInstanceParameterValue(p);
              parameters.Add(p.Name, pValue);
            }


            //Impersonate as user, if configured
            impersonationContext = ImpersonationHelper.Impersonate(datasource, parameters);

            string connectionString = datasource.ConnectionStringProtected;
            connectionString = helper.ApplyConnectionstringParameters(connectionString, parameters);

            //create and open the connection
            probeConnection = new OleDbConnection(connectionString);

            // create the command
            OleDbCommand probeCommand = new OleDbCommand(query, probeConnection);
            probeCommand.CommandTimeout = timeout;

            stopwatch.Start();
            await probeConnection.OpenAsync();

            // create a data table from its adapter with the response from the server.
            OleDbDataAdapter adapter = new OleDbDataAdapter(probeCommand);
            adapter.Fill(result);
            stopwatch.Stop();
          }
          catch (Exception e)
          {
            if (stopwatch.IsRunning) stopwatch.Stop();
            duration = (int)stopwatch.ElapsedMilliseconds;

            throw new QueryException(string.Format("An exception occured while executing the query '{0}' on the datasource {1}!", query, datasource.DatasourceId), e)
            {
              Duration = duration,
              Query = query
            };
          }
          finally
          {
            if (stopwatch.IsRunning) stopwatch.Stop();
            duration = (int)stopwatch.ElapsedMilliseconds;

            if (probeConnection?.State == ConnectionState.Open) probeConnection.Close();
            probeConnection?.Dispose();

            if (impersonationContext != null)
            {
              impersonationContext.Dispose();
              impersonationContext = null;
            }
          }
        }


        return new QueryResult<DataTable>
        {
          Result = result,
          QueryDuration = TimeSpan.FromMilliseconds(duration),
        };
      }
      catch (Exception e)
      {
        throw new Exception($"An exception occured while querying a OLEDB datasource.", e);
      }
    }

    /// <summary>
    /// Executes a non-query command without returning a result.
    /// </summary>
    /// <param name="datasource">The datasource.</param>
    /// <param name="command">The command.</param>
    /// <param name="timeout">The query timeout.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>ExecutionResult.</returns>
    /// <exception cref="Exception">An exception occured while executing a command on an OLEDB datasource.</exception>
    public async Task<CommandResult> ExecuteCommandAsync(Datasource datasource, string command, int timeout = 3600, CancellationToken cancellationToken = default(CancellationToken))
    {
      var duration = 0;
      try
      {
        var stopwatch = new System.Diagnostics.Stopwatch();

        //Resolve helpers from the IOC-container for the lifetime of the query-execution...
        using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
        {
          var testService = innerLifetimeScope.Resolve<ITestService>();
          var instanceService = innerLifetimeScope.Resolve<IInstanceService>();
          var helper = innerLifetimeScope.Resolve<QueryHelper>();

          Impersonation impersonationContext = null;
          OleDbConnection probeConnection = null;

          try
          {

            var parameters = new Dictionary<string, object>();

            //Get the the currently-selected instance id:
            var instanceParameters = await instanceService.GetInstanceParametersAsync((int)InstanceParameterScope.Global);

            //Iterate parameters
            foreach (var p in instanceParameters)
            {
              //Get typed parameter value
              object pValue = instanceService.GetInstanceParameterValue(p);
              parameters.Add(p.Name, pValue);
            }


            //Impersonate as user, if configured
            impersonationContext = ImpersonationHelper.Impersonate(datasource, parameters);

            string connectionString = datasource.ConnectionStringProtected;
            connectionString = helper.ApplyConnectionstringParameters(connectionString, parameters);

            //create and open the connection
            probeConnection = new OleDbConnection(connectionString);

            // create the command
            OleDbCommand probeCommand = new OleDbCommand(command, probeConnection);
            probeCommand.CommandTimeout = timeout;

            stopwatch.Start();
            await probeConnection.OpenAsync();

            await probeCommand.ExecuteNonQueryAsync(cancellationToken);
            stopwatch.Stop();
          }
          catch (Exception e)
          {
            if (stopwatch.IsRunning) stopwatch.Stop();
            duration = (int)stopwatch.ElapsedMilliseconds;

            throw new QueryException(string.Format("An exception occured while executing the command '{0}' on the datasource {1}!", command, datasource.DatasourceId), e)
            {
              Duration = duration,
              Query = command
            };
          }
          finally
          {
            if (stopwatch.IsRunning) stopwatch.Stop();
            duration = (int)stopwatch.ElapsedMilliseconds;

            if (probeConnection?.State == ConnectionState.Open) probeConnection.Close();
            probeConnection?.Dispose();

            if (impersonationContext != null)
            {
              impersonationContext.Dispose();
              impersonationContext = null;
            }
          }
        }

        return new CommandResult
        {
          Duration = TimeSpan.FromMilliseconds(duration),
        };
      }
      catch (Exception e)
      {
        throw new Exception($"An exception occured while executing a command on an OLEDB datasource.", e);
      }
    }

    /// <summary>
    /// Extracts the first cell only.
    /// </summary>
    /// <param name="reader">The reader.</param>
    /// <param name="dynamicProbe">The dynamic probe.</param>
    /// <returns>The extracted probe.</returns>
    private object extractFirstCell(IDataReader reader, DynamicProbe dynamicProbe)
    {
      if (!reader.Read())
        return DBNull.Value;

      object extractedValue = null;
      if (reader.FieldCount >= 1)
      {
        //Infer value-type
        var type = reader.GetFieldType(0); //(!)
        var (dataType, convertFn) = this.dataConverter.GetAbstractionFromType(type);

        extractedValue = reader.GetValue(0); //(!)
        if (extractedValue == null)
        {
          extractedValue = DBNull.Value;
        }
        else
        {
          //coerce to infered type
          extractedValue = convertFn(extractedValue);
        }
      }

      return extractedValue;
    }

    /// <summary>
    /// Extracts the specified cell only.
    /// </summary>
    /// <param name="reader">The reader.</param>
    /// <param name="dynamicProbe">The dynamic probe.</param>
    /// <returns>The extracted probe.</returns>
    /// <exception cref="Exception"></exception>
    private object extractSpecificCell(IDataReader reader, DynamicProbe dynamicProbe)
    {
      var dataRowExists = false;
      if (reader.Read())
        dataRowExists = true;

      var requestedColumnName = dynamicProbe.Column.Trim();

      //interpret column-name as column-index
      var colIdx = -1;
      var selectedByIndex = int.TryParse(requestedColumnName, out colIdx);

      if (selectedByIndex && colIdx >= 0)
      {
        if (colIdx >= reader.FieldCount)
          throw new Exception(string.Format("The column index {0} is out of the boundary. The query result only contains {1} column(s). Therefore specify a column index between 0 and {2}!", colIdx, reader.FieldCount, reader.FieldCount - 1));

        object extractedValue = null;

        //Infer value-type
        var type = reader.GetFieldType(colIdx);
        var (dataType, convertFn) = this.dataConverter.GetAbstractionFromType(type);

        if (dataRowExists)
          extractedValue = reader.GetValue(colIdx);

        if (extractedValue == null)
        {
          extractedValue = DBNull.Value;
        }
        else
        {
          //coerce to infered type
          extractedValue = convertFn(extractedValue);
        }

        return extractedValue;
      }

      //interpret column name as column-name
      else
      {
        var (requestedDatasourcePrefix, requestedColumnShortName) = this.convertColumnName(dynamicProbe.Column.Trim());
        //iterate columns
        for (var i = 0; i < reader.FieldCount; ++i)
        {
          var currentColName = reader.GetName(i); //(!)
          var (currentDatasourcePrefix, currentColumnShortName) = convertColumnName(currentColName);

          if (currentDatasourcePrefix.Equals(requestedDatasourcePrefix, StringComparison.InvariantCultureIgnoreCase) &&
              currentColumnShortName.Equals(requestedColumnShortName, StringComparison.InvariantCultureIgnoreCase))
          {
            object extractedValue = null;

            //Infer value-type
            var type = reader.GetFieldType(i);
            var (dataType, convertFn) = this.dataConverter.GetAbstractionFromType(type);

            if (dataRowExists)
              extractedValue = reader.GetValue(i); //(!)

            if (extractedValue == null)
            {
              extractedValue = DBNull.Value;
            }
            else
            {
              //coerce to infered type
              extractedValue = convertFn(extractedValue);
            }

            return extractedValue;
          }
        }
        throw new Exception("The query result doesn't contain a column with the name '" + dynamicProbe.Column + "'!");
      }
    }

    /// <summary>
    /// Extracts the specified cells only.
    /// </summary>
    /// <param name="reader">The reader.</param>
    /// <param name="dynamicProbe">The dynamic probe.</param>
    /// <returns>The extracted probe.</returns>
    /// <exception cref="Exception"></exception>
    private object extractSpecificCells(IDataReader reader, DynamicProbe dynamicProbe)
    {
      var dataTable = new DataTable();
      var dataColumns = new List<(string datasource, string columnName)>();
      var dataColumnTypes = new List<(Type dataType, Func<object, object> convertFn)>();

      //iterate requested columns
      foreach (var requestedColumnString in dynamicProbe.Column.Split(';'))
      {
        string requestedColumnName = requestedColumnString?.Trim();
        if (string.IsNullOrWhiteSpace(requestedColumnName)) continue;

        //interpret column-name as column-index
        (string requestedDatasourcePrefix, string requestedColumnShortName) requestedColumn;
        var colIdx = -1;
        var selectedByIndex = int.TryParse(requestedColumnName, out colIdx);
        if (selectedByIndex && colIdx >= 0)
        {
          if (colIdx >= reader.FieldCount)
            throw new Exception(string.Format("The column index {0} is out of the boundary. The query result only contains {1} column(s). Therefore specify a column index between 0 and {2}!", colIdx, reader.FieldCount, reader.FieldCount - 1));

          requestedColumnName = reader.GetName(colIdx);
          requestedColumn = convertColumnName(requestedColumnName);
        }
        else
        {
          requestedColumn = convertColumnName(requestedColumnName);
        }


        dataColumns.Add(requestedColumn);

        //Iterate resulting columns columns and find type-info for each column
        Type dataType = null;
        for (int i = 0; i < reader.FieldCount; i++)
        {
          var currentColName = reader.GetName(i); //(!)
          var (currentDatasourcePrefix, currentColumnShortName) = convertColumnName(currentColName);

          if (currentDatasourcePrefix.Equals(requestedColumn.requestedDatasourcePrefix, StringComparison.InvariantCultureIgnoreCase) &&
              currentColumnShortName.Equals(requestedColumn.requestedColumnShortName, StringComparison.InvariantCultureIgnoreCase))
          {
            dataType = reader.GetFieldType(i); //(!)
            break;
          }
        }


        if (dataType == null)
          throw new Exception("The query result doesn't contain a column with the name '" + requestedColumnName + "'!");


        var dataTypeDesc = this.dataConverter.GetAbstractionFromType(dataType);
        dataColumnTypes.Add(dataTypeDesc);

        dataTable.Columns.Add(new DataColumn
        {
          ColumnName = requestedColumnName,
          Caption = requestedColumnName,
          AllowDBNull = true,
          DataType = dataTypeDesc.conversionType
        });
      }

      if (reader.Read())
      {
        var row = dataTable.NewRow();
        for (var i = 0; i < reader.FieldCount; ++i)
        {
          var currentColName = reader.GetName(i); //(!)
          var currentColumn = convertColumnName(currentColName);

          var foundIdx = dataColumns.FindIndex(colName => currentColumn.Item1.Equals(colName.Item1, StringComparison.InvariantCultureIgnoreCase) && currentColumn.Item2.Equals(colName.Item2, StringComparison.InvariantCultureIgnoreCase));

          if (foundIdx <= -1) continue;

          var value = reader.GetValue(i);
          if (value == null)
          {
            value = DBNull.Value;
          }
          else
          {
            value = dataColumnTypes[foundIdx].convertFn(value);
          }

          row[foundIdx] = value; //(!)
        }
        dataTable.Rows.Add(row);
      }

      return dataTable;
    }

    /// <summary>
    /// Extracts the first row only.
    /// </summary>
    /// <param name="reader">The reader.</param>
    /// <param name="dynamicProbe">The dynamic probe.</param>
    /// <returns>The extracted probe.</returns>
    private object extractFirstRow(IDataReader reader, DynamicProbe dynamicProbe)
    {
      var dataTable = new DataTable();
      var rowValues = new List<object>();
      var dataRowExists = reader.Read();

      for (int i = 0; i < reader.FieldCount; i++)
      {
        //Infer native data type
        var columnName = reader.GetName(i); //(!)
        var columnType = reader.GetFieldType(i); //(!)
        var (dataType, convertFn) = this.dataConverter.GetAbstractionFromType(columnType);
        dataTable.Columns.Add(new DataColumn
        {
          ColumnName = columnName,
          Caption = columnName,
          AllowDBNull = true,
          DataType = dataType
        });

        //extract and coerce cell into inferred type

        object value = null;
        if (dataRowExists)
          value = reader.GetValue(i); //(!)

        if (value == null)
        {
          value = DBNull.Value;
        }
        else
        {
          value = convertFn(value);
        }

        rowValues.Add(value);
      }

      dataTable.Rows.Add(rowValues.ToArray());
      return dataTable;
    }

    /// <summary>
    /// Extract all rows from the result.
    /// </summary>
    /// <param name="reader">The reader.</param>
    /// <param name="dynamicProbe">The dynamic probe.</param>
    /// <returns></returns>
    private object extractAllRows(IDataReader reader, DynamicProbe dynamicProbe)
    {
      var dataTable = new DataTable();
      var keyColumns = getIdentityColumns(reader, dynamicProbe);

      var dataColumnTypes = new List<(Type dataType, Func<object, object> convertFn)>();
      var foundKeyColumns = new List<(string datasource, string columnName)>();

      //Create a column for each result-column
      for (int i = 0; i < reader.FieldCount; i++)
      {
        //Infer native data-type
        var fieldName = reader.GetName(i); //(!)
        var convertedFieldName = convertColumnName(fieldName);
        var fieldType = reader.GetFieldType(i); //(!)
        var dataTypeDesc = dataConverter.GetAbstractionFromType(fieldType);
        dataColumnTypes.Add(dataTypeDesc);

        //Make a dataColumn from field-type
        var column = new DataColumn
        {
          ColumnName = fieldName,
          Caption = fieldName,
          AllowDBNull = true,
          DataType = dataTypeDesc.conversionType
        };

        //Is the column part of identity-columns...
        //(yes) store index of key-column
        //(no) use the fieldname, defined in the query

        var foundIdx = keyColumns.FindIndex(colName => convertedFieldName.Item1.Equals(colName.Item1, StringComparison.InvariantCultureIgnoreCase) && convertedFieldName.Item2.Equals(colName.Item2, StringComparison.InvariantCultureIgnoreCase));
        if (foundIdx > -1)
        {
          column.ExtendedProperties.Add("KeyOrdinal", foundIdx);
          foundKeyColumns.Add(convertedFieldName);
        }

        dataTable.Columns.Add(column);
      }

      if (foundKeyColumns.Count != keyColumns.Count)
      {
        //Compute missing key-columns and throw exception
        var missingKeys = new List<(string datasource, string columnName)>();
        foreach (var keyCol in keyColumns)
        {
          if (foundKeyColumns.FindIndex(colName => keyCol.Item1.Equals(colName.Item1, StringComparison.InvariantCultureIgnoreCase) && keyCol.Item2.Equals(colName.Item2, StringComparison.InvariantCultureIgnoreCase)) == -1)
            missingKeys.Add(keyCol);
        }
        throw new Exception("Couldn't find the following identity-column(s) in the query-result: " + string.Join(", ", missingKeys.Select(k => columnNameToString(k))));
      }

      //Convert Rows to native .net data types
      while (reader.Read())
      {
        //append rows to datatable
        var values = new List<object>();
        for (int i = 0; i < reader.FieldCount; i++)
        {
          //extract value-cell into native dotnet first...
          var value = reader.GetValue(i); //(!)
          if (value == null)
          {
            value = DBNull.Value;
          }
          else
          {
            //...and convert from external-type to native type
            value = dataColumnTypes[i].convertFn(value);
          }
          values.Add(value);
        }
        dataTable.Rows.Add(values.ToArray());
      }

      return dataTable;
    }

    /// <summary>
    /// Gets the identity columns.
    /// </summary>
    /// <param name="reader">The reader.</param>
    /// <param name="dynamicProbe">The dynamic probe.</param>
    /// <returns></returns>
    private List<(string datasource, string columnName)> getIdentityColumns(IDataReader reader, DynamicProbe dynamicProbe)
    {
      var keyColumns = new List<(string datasource, string columnName)>();

      if (!string.IsNullOrEmpty(dynamicProbe.IdentityColumn))
      {
        //Extract column-names from identity-column declaration
        keyColumns = dynamicProbe.IdentityColumn.Trim().Split(';')
          .Select(tkn => tkn.Trim())
          .Where(tkn => !string.IsNullOrEmpty(tkn))
          .Select(tkn =>
          {
            //interpret column-name as column-index
            var keyColIdx = -1;
            var selectedByIndex = int.TryParse(tkn, out keyColIdx);
            if (selectedByIndex && keyColIdx >= 0)
            {
              if (keyColIdx >= reader.FieldCount)
                throw new Exception(string.Format("The identity-column index {0} is out of the boundary. The query result only contains {1} column(s). Therefore specify an identity-column index between 0 and {2}!", keyColIdx, reader.FieldCount, reader.FieldCount - 1));

              tkn = reader.GetName(keyColIdx);
            }

            return this.convertColumnName(tkn);
          })
          .ToList();
      }

      return keyColumns;
    }

    /// <summary>
    /// Converts the column name from reader.
    /// </summary>
    /// <param name="name">The name.</param>
    /// <returns></returns>
    /// <exception cref="Exception">The following column-name is invalid: " + name</exception>
    private (string datasource, string columnName) convertColumnName(string name)
    {
      //Result of pivot-table contains a name like this:
      //'Table_1'[Value];

      if (!name.Contains("["))
      {
        //Simple column in result: just the column-name
        return (string.Empty, name ?? "");
      }
      else if (name.StartsWith("["))
      {
        //strip enquotation-signs
        return (string.Empty, name.Substring(1, name.Length - 2));
      }
      else if (!name.StartsWith("["))
      {
        //[optional]("enquoted table-name")[enquoted column name]

        //Split '"tablename"[columnname]'-template at the first occurence of the character '['
        var datasourceName = name.Substring(0, name.IndexOf("["));

        //Strip enquotation from table-name
        if (datasourceName.StartsWith("'"))
          datasourceName = datasourceName.Substring(1, datasourceName.Length - 2);

        //Extract contents between the first '[' and the last character
        var columnName = name.Substring(name.IndexOf("[") + 1);
        columnName = columnName.Substring(0, columnName.Length - 1);

        return (datasourceName, columnName);
      }

      throw new Exception("The following column-name is invalid: " + name);
    }

    /// <summary>
    /// Columns the name to string.
    /// </summary>
    /// <param name="columnName">Name of the column.</param>
    /// <returns></returns>
    private string columnNameToString((string, string) columnName)
    {
      var formattedName = $"'{columnName.Item1}'[{columnName.Item2}]";
      if (formattedName.StartsWith("''"))
        formattedName = formattedName.Substring(2);
      return formattedName;
    }

    /// <summary>
    /// Gets a specified cell in the dax later datasource's 'List'-shaped result.
    /// </summary>
    /// <param name="reader">The reader.</param>
    /// <returns></returns>
    private static IList<object> getListFromDAXresult(IDataReader reader)
    {
      List<object> rowContent = new List<object>();
      do
      {
        object rvalue = null;
        //iterate columns
        for (var i = 0; i < reader.FieldCount; ++i)
        {
          var colName = reader.GetName(i).Split('.');
          var currentColName = colName[colName.Length - 1];
          if (currentColName.StartsWith("["))
            currentColName = currentColName.Substring(1);
          if (currentColName.EndsWith("]"))
            currentColName = currentColName.Substring(0, currentColName.Length - 1);

          if (reader.FieldCount == 1)
            currentColName = "PROBEVALUE";

          //conditionally select probevalue column (returned by current query-template)
          if (currentColName.ToUpper() == "PROBEVALUE")
          {
            rvalue = OdbcQueryEngineCommons.GetTypedValue(reader, i);
          }
        }
        rowContent.Add(rvalue);
      } while (reader.Read());

      return rowContent;
    }

    /// <summary>
    /// Gets a specified cell in the dax later datasource's 'Value'-shaped result.
    /// </summary>
    /// <param name="reader">The reader.</param>
    /// <returns></returns>
    private static object getValueFromDAXresult(IDataReader reader)
    {
      object rowContent = null;
      //iterate columns
      for (var i = 0; i < reader.FieldCount; ++i)
      {
        var colName = reader.GetName(i).Split('.');
        var currentColName = colName[colName.Length - 1];
        if (currentColName.StartsWith("["))
          currentColName = currentColName.Substring(1);
        if (currentColName.EndsWith("]"))
          currentColName = currentColName.Substring(0, currentColName.Length - 1);

        if (reader.FieldCount == 1)
          currentColName = "PROBEVALUE";

        //conditionally select probevalue column (returned by current query-template)
        if (currentColName.ToUpper() == "PROBEVALUE")
        {
          rowContent = OdbcQueryEngineCommons.GetTypedValue(reader, i);
        }
      }
      return rowContent;

    }
  }
}
