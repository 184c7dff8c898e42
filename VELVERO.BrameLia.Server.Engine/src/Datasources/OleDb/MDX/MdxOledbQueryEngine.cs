/*
 * Runs MDX queries and commands against OLE DB datasources and turns their results into probe
 * values, scalars, lists or tables. Every public operation follows the same path: it impersonates
 * using the datasource and a parameter set, fills placeholders into the protected connection
 * string through QueryHelper, opens an OleDbConnection, and times the open and execute steps with
 * a Stopwatch. It then closes the connection and ends impersonation in a finally block. Scalar,
 * list and cell values go through the same parse chain, which tries Int64, then Decimal, then
 * DateTime, and otherwise keeps the string. Column headers such as [Measures].[Sales] are reduced
 * to their last bracketed segment so that plain names or numeric indexes can match them, and
 * failures leave the class wrapped together with the elapsed time and query text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Diagnostics;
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

namespace VELVERO.BrameLia.Server.Engine.Datasources.OleDb.MDX
{
    /// <summary>
    /// Implements IQueryEngine for MDX over OLE DB and keeps no per-query state in fields. Each
    /// query method builds, uses and disposes its own connection and impersonation context, so
    /// calls do not share connections.
    /// </summary>
    public class MdxOledbQueryEngine : IQueryEngine
    {
        /// <summary>
        /// Scope that helpers are resolved from. TakeProbeAsync and TestConnectivityAsync resolve
        /// straight from it, while the query and command methods open a child scope per call and
        /// dispose it when the call ends.
        /// </summary>
        private readonly ILifetimeScope lifetimeScope;

        public MdxOledbQueryEngine(ILifetimeScope lifetimeScope)
        {
            this.lifetimeScope = lifetimeScope;
        }

        #region Implementation of IQueryEngine

        /// <summary>
        /// Opens a connection synchronously and returns an already completed task, which is true
        /// when the connection reports Open after Open(). Any failure, including impersonation or
        /// parameter substitution, surfaces as a wrapping exception rather than false, so an
        /// exception has to be treated as a failed test.
        /// </summary>
        public Task<bool> TestConnectivityAsync(Datasource datasource, ExecutionOptions  options)
        {
            Impersonation           impersonationContext = null;
            OleDbConnection testConnection       = null;
            QueryHelper queryHelper = lifetimeScope.Resolve<QueryHelper>();

            try
            {
                // Impersonation begins before the connection is opened and ends only after the
                // connection is disposed, so opening and closing both happen inside the
                // impersonation context.
                impersonationContext = ImpersonationHelper.Impersonate(datasource, options.Parameters);

                var connectionString = datasource.ConnectionStringProtected;
                // Placeholders in the protected connection string are filled from the caller's
                // parameters, the same substitution every method in this class applies before
                // connecting.
                connectionString = queryHelper.ApplyConnectionstringParameters(connectionString, options.Parameters);

                testConnection       = new OleDbConnection(connectionString);
                testConnection.Open();

                return Task.FromResult(testConnection.State == ConnectionState.Open);
            }
            catch (Exception ex)
            {
                // Every failure is wrapped, whatever its source, so the provider's own error is
                // only found in InnerException.
                throw new Exception("An exception occured while establishing the connection!", ex);
            }
            finally
            {
                // testConnection stays null when impersonation or substitution failed, hence the
                // null check. Close is only called on an open connection, and Dispose follows in
                // both cases.
                if (testConnection != null)
                {
                    if (testConnection.State == ConnectionState.Open)
                    {
                        testConnection.Close();
                    }
                    testConnection.Dispose();
                }

                impersonationContext?.Dispose();
            }
        }

        /// <summary>
        /// Constant, telling callers that TestConnectivityAsync can be invoked for this engine.
        /// </summary>
        public bool CanTestConnectivity => true;

        /// <summary>
        /// Runs the whole probe in a task started with Task.Factory.StartNew, so the synchronous
        /// OLE DB calls do not run on the caller's thread. Parameters are applied to the probe's
        /// query for the datasource's dialect, and the reader is handed to MdxDataReaderExtractor
        /// according to dynamicProbe.Extraction. The result is a TakeProbeTransientResult that
        /// carries the extracted value, the measured duration and the final query text.
        /// </summary>
        public Task<TakeProbeResult> TakeProbeAsync(Datasource datasource, Probe probe, DynamicProbe dynamicProbe, ExecutionOptions options, IWorkspace workspace, TakeProbeMode mode = TakeProbeMode.Permanent, string permanentStorageUri = null, int? maxRows = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Factory.StartNew<TakeProbeResult>(
                () =>
                {
                    // Both helpers are resolved inside the task but before the try block, so a
                    // resolution failure faults the task with the original exception, unwrapped.
                    QueryHelper helper = lifetimeScope.Resolve<QueryHelper>();
                    MdxDataReaderExtractor extractor = lifetimeScope.Resolve<MdxDataReaderExtractor>();
                    // Declared outside the try so both catch blocks can attach the query text; it
                    // stays null if parameter substitution itself fails.
                    string dialectQuery = null;

                    try
                    {
                        // Left unassigned here. The finally block below assigns it on every path,
                        // which is what allows the return statement to read it.
                        int duration;
                        object transientProbeValue = null;
                        Impersonation impersonationContext = null;
                        OleDbConnection probeConnection = null;

                        // DialectId is cast to DialectType to tell QueryHelper which dialect's
                        // substitution rules apply. A failure here happens before the inner try,
                        // so the outer catch turns it into a TakeProbeException without a
                        // duration.
                        dialectQuery = helper.ApplyQueryParameters(dynamicProbe.Query, (DialectType)datasource.DialectId, options.Parameters);

                        Stopwatch stopwatch = new Stopwatch();

                        try
                        {
                            impersonationContext = ImpersonationHelper.Impersonate(datasource, options.Parameters);

                            var connectionString = datasource.ConnectionStringProtected;
                            connectionString = helper.ApplyConnectionstringParameters(connectionString, options.Parameters);

                            probeConnection = new OleDbConnection(connectionString);

                            var probeCommand = new OleDbCommand(dialectQuery, probeConnection);
                            // The probe's own timeout applies to executing the command, not to
                            // opening the connection.
                            probeCommand.CommandTimeout = dynamicProbe.QueryTimeout;

                            // Timing starts before Open and stops right after ExecuteReader
                            // returns, so TotalDuration covers connecting and executing but not
                            // the extraction step.
                            stopwatch.Start();

                            probeConnection.Open();

                            OleDbDataReader reader = probeCommand.ExecuteReader();

                            stopwatch.Stop();

                            // With a null reader, no extraction runs and the probe value stays
                            // null.
                            if (reader != null)
                            {
                                // Each extraction mode maps to one extractor method. No Read is
                                // called on the reader here before the extractor receives it.
                                switch (dynamicProbe.Extraction)
                                {
                                    case ProbeExtraction.FirstCell:
                                        transientProbeValue = extractor.ExtractFirstCell(reader, dynamicProbe);
                                        break;

                                    case ProbeExtraction.SpecificCell:
                                        transientProbeValue = extractor.ExtractSpecificCell(reader, dynamicProbe);
                                        break;

                                    case ProbeExtraction.SpecificCells:
                                        transientProbeValue = extractor.ExtractSpecificCells(reader, dynamicProbe);
                                        break;

                                    case ProbeExtraction.FirstRow:
                                        transientProbeValue = extractor.ExtractFirstRow(reader, dynamicProbe);
                                        break;

                                    case ProbeExtraction.AllRows:
                                        transientProbeValue = extractor.ExtractAllRows(reader, dynamicProbe);
                                        break;

                                    case ProbeExtraction.SpecificColumns:
                                        transientProbeValue = extractor.ExtractSpecificColumns(reader, dynamicProbe);
                                        break;

                                    case ProbeExtraction.Function:
                                        transientProbeValue = extractor.ExtractFunction(reader, dynamicProbe);
                                        break;
                                    default:
                                        // Unlisted modes throw inside the inner try, so they reach
                                        // the caller as a TakeProbeException that carries the
                                        // duration and query.
                                        throw new Exception($"The extraction-method '{dynamicProbe.Extraction}' is not available yet for MDX datasources!");
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // Stops the clock if the failure happened between Start and Stop, so
                            // the reported duration ends at the point of failure.
                            if (stopwatch.IsRunning)
                                stopwatch.Stop();

                            duration = (int)stopwatch.ElapsedMilliseconds;

                            // Rethrown as a TakeProbeException with the time spent and the
                            // substituted query; the outer catch further down lets this type pass
                            // through unchanged.
                            throw new TakeProbeException($"An exception occured while taking the probe {dynamicProbe.ProbeId}!", e)
                            {
                                TotalDuration = duration,
                                Query = dialectQuery
                            };
                        }
                        finally
                        {
                            // Runs on success and on failure. After success the stopwatch is
                            // already stopped, and duration is read again so the return below has
                            // a value.
                            if (stopwatch.IsRunning)
                                stopwatch.Stop();

                            duration = (int)stopwatch.ElapsedMilliseconds;

                            // The connection is cleaned up before impersonation ends, the reverse
                            // of the order in which they were set up.
                            if (probeConnection != null)
                            {
                                if (probeConnection.State == ConnectionState.Open)
                                    probeConnection.Close();

                                probeConnection.Dispose();
                            }

                            if (impersonationContext != null)
                            {
                                impersonationContext.Dispose();
                                impersonationContext = null;
                            }
                        }

                        // Reached only when extraction finished without error; TotalDuration is
                        // the open-and-execute time measured above.
                        return new TakeProbeTransientResult
                        {
                            TotalDuration = duration,
                            TransientProbeValue = transientProbeValue,
                            Query = dialectQuery
                        };
                    }
                    catch (TakeProbeException)
                    {
                        // Rethrown as is, so the duration and query set by the inner catch are
                        // kept instead of being wrapped a second time.
                        throw;
                    }
                    catch (Exception e)
                    {
                        // Any other failure, such as one from query substitution, is wrapped with
                        // whatever query text had been built so far.
                        throw new TakeProbeException("An unhandled exception occured while taking the OLEDB-probe.", e)
                        {
                            Query = dialectQuery
                        };
                    }
                });
        }
        
        /// <summary>
        /// Maps an extraction mode to one of the private MDX extractors below. Only FirstCell,
        /// SpecificCell, SpecificCells, FirstRow and AllRows are handled, and any other mode
        /// throws. Every extractor reads the reader's current row, so the reader must already be
        /// positioned on the first row.
        /// </summary>
        private object getProbeValueFromMDXresult(IDataReader reader, DynamicProbe dynamicProbe)
        {
            object transientProbeValue = null;

            switch (dynamicProbe.Extraction)
            {
                case ProbeExtraction.FirstCell:
                    transientProbeValue = extractFirstCellFromMDXresult(reader, dynamicProbe);
                    break;

                case ProbeExtraction.SpecificCell:
                    transientProbeValue = extractSpecificCellFromMDXresult(reader, dynamicProbe);
                    break;

                case ProbeExtraction.SpecificCells:
                    transientProbeValue = extractSpecificCellsFromMDXresult(reader, dynamicProbe);
                    break;

                case ProbeExtraction.FirstRow:
                    transientProbeValue = extractFirstRowFromMDXresult(reader, dynamicProbe);
                    break;

                case ProbeExtraction.AllRows:
                    transientProbeValue = extractAllRowsFromMDXresult(reader, dynamicProbe);
                    break;

                default:
                    throw new Exception($"The extraction-method '{dynamicProbe.Extraction}' is not available yet for MDX datasources!");
            }

            return transientProbeValue;
        }

        /// <summary>
        /// Returns the converted value of column 0 in the current row.
        /// </summary>
        private object extractFirstCellFromMDXresult(IDataReader reader, DynamicProbe dynamicProbe)
        {
            return getTypedMDXProbeValue(reader, 0);
        }

        private object extractSpecificCellFromMDXresult(IDataReader reader, DynamicProbe dynamicProbe)
        {
            // Normalises the probe's column setting. For a dotted name only the second segment is
            // kept, then one leading [ and one trailing ] are removed, so '[Measures].[Sales]'
            // becomes '[Sales]' and then 'Sales'.
            string columnIdentifier = dynamicProbe.Column.Trim();

            if (columnIdentifier.Contains("."))
                columnIdentifier = columnIdentifier.Split('.')[1]?.Trim();

            if (columnIdentifier.StartsWith("["))
                columnIdentifier = columnIdentifier.Substring(1);

            if (columnIdentifier.EndsWith("]"))
                columnIdentifier = columnIdentifier.Substring(0, columnIdentifier.Length - 1);

            int columnIndex = -1;
            // A setting that parses as an integer is a column index, so '2' selects the third
            // column. A negative number fails the >= 0 test below and is looked up as a name
            // instead.
            bool isColumnIndexDefinition = int.TryParse(columnIdentifier, out columnIndex);

            object transientProbeValue = null;
            bool found = false;

            if (isColumnIndexDefinition && columnIndex >= 0)
            {
                // The index must lie in 0..FieldCount-1. With 3 columns, an index of 3 throws with
                // a message naming the valid range 0 to 2.
                if (columnIndex >= reader.FieldCount)
                    throw new Exception($"The column index {columnIndex} is out of the boundary. The query result only contains {reader.FieldCount} column(s). Therefore specify a column index between 0 and {reader.FieldCount - 1}!");

                found                = true;
                transientProbeValue = getTypedMDXProbeValue(reader, columnIndex);
            }
            else
            {
                // The name lookup compares against each header as reduced by getMdxMemberName,
                // ignoring case, and the first matching column wins.
                for (int fieldIndex = 0; fieldIndex < reader.FieldCount; fieldIndex++)
                {
                    var fieldName = getMdxMemberName(reader.GetName(fieldIndex));

                    if (fieldName.Equals(columnIdentifier, StringComparison.InvariantCultureIgnoreCase))
                    {
                        found               = true;
                        transientProbeValue = getTypedMDXProbeValue(reader, fieldIndex);
                        break;
                    }
                }
            }

            // Success is decided by found and not by a non-null value, because a matched column
            // that holds DBNull legitimately yields null.
            if (!found)
                throw new Exception("The query result doesn't contain a column with the name '" + dynamicProbe.Column + "'!");

            return transientProbeValue;
        }

        /// <summary>
        /// Builds a one-row DataTable that holds only the columns listed in dynamicProbe.Column,
        /// separated by semicolons. Each entry is normalised the same way as for a single cell, and
        /// a numeric entry becomes the reduced header at that index. Each DataTable column takes
        /// its type from the current row's value.
        /// </summary>
        private object extractSpecificCellsFromMDXresult(IDataReader reader, DynamicProbe dynamicProbe)
        {
            DataTable resultTable = new DataTable();
            List<string> internalFieldNames = new List<string>();

            string[] columnIdentifiers = dynamicProbe.Column.Split(';');

            foreach (var item in columnIdentifiers)
            {
                var fieldName = item?.Trim();

                // Blank entries, such as the one after the trailing semicolon in 'Sales;Cost;',
                // are skipped.
                if (string.IsNullOrWhiteSpace(fieldName))
                    continue;

                if (fieldName.Contains("."))
                    fieldName = fieldName.Split('.')[1]?.Trim();

                if (fieldName.StartsWith("["))
                    fieldName = fieldName.Substring(1);

                if (fieldName.EndsWith("]"))
                    fieldName = fieldName.Substring(0, fieldName.Length - 1);

                int columnIndex = -1;
                bool isColumnIndexDefinition = int.TryParse(fieldName, out columnIndex);

                // A numeric entry is replaced by the reduced header at that index, so the type
                // scan and the row fill below both work with names only.
                if (isColumnIndexDefinition && columnIndex >= 0)
                {
                    if (columnIndex >= reader.FieldCount)
                        throw new Exception($"The column index {columnIndex} is out of the boundary. The query result only contains {reader.FieldCount} column(s). Therefore specify a column index between 0 and {reader.FieldCount - 1}!");

                    fieldName = reader.GetName(columnIndex);
                    fieldName = getMdxMemberName(fieldName);
                }

                // Upper-cased names are kept in DataTable column order. The row fill below uses
                // their positions as column indexes, so this list and resultTable.Columns must
                // grow together.
                internalFieldNames.Add(fieldName.ToUpper());

                Type fieldType = null;

                // Scans all columns without stopping, so when several headers reduce to the same
                // name, the type comes from the last one.
                for (var fieldIndex = 0; fieldIndex < reader.FieldCount; fieldIndex++)
                {
                    var iterationFieldName = getMdxMemberName(reader.GetName(fieldIndex));

                    if (!iterationFieldName.Equals(fieldName, StringComparison.InvariantCultureIgnoreCase))
                        continue;

                    var fieldValue = getTypedMDXProbeValue(reader, fieldIndex);
                    fieldType = fieldValue.GetType();
                }

                // If no header matched, fieldType is still null and the method aborts, reporting
                // the entry's normalised name.
                if (fieldType == null)
                    throw new Exception($"The query result doesn't contain a column with the name '{fieldName}'!");

                resultTable.Columns.Add(new DataColumn
                {
                    ColumnName = fieldName,
                    Caption = fieldName,
                    AllowDBNull = true,
                    DataType = fieldType
                });
            }

            DataRow row = resultTable.NewRow();

            // Walks the reader's columns and writes each requested one into the slot at its list
            // position. When several reader columns reduce to the same name, they all target the
            // first matching slot and the last write wins.
            for (var fieldIndex = 0; fieldIndex < reader.FieldCount; fieldIndex++)
            {
                var fieldName = getMdxMemberName(reader.GetName(fieldIndex));

                if (!internalFieldNames.Contains(fieldName.ToUpper()))
                    continue;

                var rowColumnIndex = internalFieldNames.IndexOf(fieldName.ToUpper());
                var fieldValue = getTypedMDXProbeValue(reader, fieldIndex);
                row[rowColumnIndex] = fieldValue;

            }

            resultTable.Rows.Add(row);

            return resultTable;
        }

        /// <summary>
        /// Copies the current row into a one-row DataTable with one column per reader field, named
        /// by the reduced header and typed from the value just read.
        /// </summary>
        private object extractFirstRowFromMDXresult(IDataReader reader, DynamicProbe dynamicProbe)
        {
            DataTable resultTable = new DataTable();
            List<object> values = new List<object>();

            for (var columnIndex = 0; columnIndex < reader.FieldCount; columnIndex++)
            {
                var fieldName = reader.GetName(columnIndex);
                fieldName = getMdxMemberName(fieldName);
                var fieldValue = getTypedMDXProbeValue(reader, columnIndex);
                var fieldType = fieldValue.GetType();

                resultTable.Columns.Add(new DataColumn
                {
                    ColumnName = fieldName,
                    Caption = fieldName,
                    AllowDBNull = true,
                    DataType = fieldType
                });

                values.Add(fieldValue);
            }

            // Values were collected in column order, so the array lines up with the columns added
            // above.
            resultTable.Rows.Add(values.ToArray());

            return resultTable;
        }

        /// <summary>
        /// Copies the current row and every following row into a DataTable. Column types come from
        /// the first row's values, with object used when that value is null, and identity columns
        /// get a KeyOrdinal extended property. The reader must already be on the first row, because
        /// the loop processes the current row before calling Read.
        /// </summary>
        private object extractAllRowsFromMDXresult(IDataReader reader, DynamicProbe dynamicProbe)
        {
            DataTable resultTable = new DataTable();
            // The key list is resolved before the columns are built, so each column can be checked
            // against it as it is added.
            var primaryKeys = getIdentityColumnsFromMDX(reader, dynamicProbe);

            var identityColumnsFound = new List<string>();

            for (var fieldIndex = 0; fieldIndex < reader.FieldCount; fieldIndex++)
            {
                string originalFieldName = reader.GetName(fieldIndex);
                var fieldName = getMdxMemberName(originalFieldName);

                var fieldValue = getTypedMDXProbeValue(reader, fieldIndex);

                Type fieldType = fieldValue?.GetType();
                if (fieldType == null)
                    fieldType = typeof(object);

                var column = new DataColumn
                {
                    ColumnName = fieldName,
                    Caption = fieldName,
                    AllowDBNull = true,
                    DataType = fieldType
                };

                // Matching ignores case. With the identity setting 'Year;Month', a column named
                // Month gets KeyOrdinal 1, its position in the key list.
                if (primaryKeys.Where(kc => kc.Equals(fieldName, StringComparison.InvariantCultureIgnoreCase)).Any())
                {
                    var hashKeyIndex = primaryKeys.FindIndex(kc => kc.Equals(fieldName, StringComparison.InvariantCultureIgnoreCase));
                    column.ExtendedProperties.Add("KeyOrdinal", hashKeyIndex);
                    // The raw header, not the reduced name, is recorded for the availability check
                    // below.
                    identityColumnsFound.Add(originalFieldName);
                }

                resultTable.Columns.Add(column);
            }

            // Receives the configured keys and the headers that actually matched, before any row
            // is copied into the table.
            OdbcQueryEngineCommons.CheckIdentityColumnsAvailability(primaryKeys, identityColumnsFound);

            // The do-while copies the row the reader is already on, then advances, so stopping
            // when Read returns false means no row is skipped or copied twice.
            do
            {
                List<object> rowValues = new List<object>();
                for (var fieldIndex = 0; fieldIndex < reader.FieldCount; fieldIndex++)
                {
                    var fieldValue = getTypedMDXProbeValue(reader, fieldIndex);
                    rowValues.Add(fieldValue);
                }

                resultTable.Rows.Add(rowValues.ToArray());
            } while (reader.Read());

            return resultTable;
        }

        /// <summary>
        /// Reduces an MDX header to its last dot-separated segment without brackets, so
        /// '[Measures].[Sales]' gives 'Sales'. Headers that end in [MEMBER_CAPTION] are returned
        /// whole; otherwise every such column would reduce to the same name, MEMBER_CAPTION.
        /// </summary>
        private static string getMdxMemberName(string fieldName)
        {
            if (fieldName.EndsWith("[MEMBER_CAPTION]"))
                return fieldName;

            var iterationFieldNameParts = fieldName.Split('.');
            var iterationFieldName = iterationFieldNameParts[iterationFieldNameParts.Length - 1];

            // Only one bracket is removed at each end, and a segment without brackets, such as a
            // plain 'Sales', passes through unchanged.
            if (iterationFieldName.StartsWith("["))
                iterationFieldName = iterationFieldName.Substring(1);

            if (iterationFieldName.EndsWith("]"))
                iterationFieldName = iterationFieldName.Substring(0, iterationFieldName.Length - 1);

            return iterationFieldName;
        }

        /// <summary>
        /// Converts one cell of the current row: DBNull becomes null, and a column typed object is
        /// returned as read. A string column is parsed as Int64, then Decimal, then DateTime, and
        /// otherwise kept as the string itself, so '42' gives long 42 and 'n/a' stays the string
        /// 'n/a'.
        /// </summary>
        private static object getTypedMDXProbeValue(IDataReader reader, int columnIndex)
        {
            if (reader.IsDBNull(columnIndex))
                return null;

            object transientProbeValue = null;

            string fieldValueString = null;
            string probeFormat = null;
            // Int64 and Decimal parsing use the current culture implicitly; each pair of date
            // attempts tries this culture first and then en-US.
            var probeCulture = System.Globalization.CultureInfo.CurrentCulture;

            var fieldType = reader.GetFieldType(columnIndex);
            if (fieldType == typeof(string))
                fieldValueString = reader.GetString(columnIndex);

            if (fieldType == typeof(object))
                transientProbeValue = reader.GetValue(columnIndex);

            if (fieldType == typeof(string))
            {
                // Integer parsing comes first so that whole numbers stay long; a value such as
                // '42' would also parse as a decimal.
                if (Int64.TryParse(fieldValueString, out long longValue))
                    transientProbeValue = longValue;
                else
                {
                    if (Decimal.TryParse(fieldValueString, out decimal decimalValue))
                        transientProbeValue = decimalValue;
                    else
                    {
                        // Format-based attempts run only when a format is set, and they come
                        // before the general date parse so that an explicit pattern takes
                        // precedence.
                        if (!string.IsNullOrWhiteSpace(probeFormat) && DateTime.TryParseExact(fieldValueString, probeFormat, probeCulture, System.Globalization.DateTimeStyles.None, out DateTime dateTimeValue))
                            transientProbeValue = dateTimeValue;
                        else if (!string.IsNullOrWhiteSpace(probeFormat) && DateTime.TryParseExact(fieldValueString, probeFormat, new System.Globalization.CultureInfo("en-US"), System.Globalization.DateTimeStyles.None, out DateTime dateTimeValue1))
                            transientProbeValue = dateTimeValue1;
                        else if (DateTime.TryParse(fieldValueString, probeCulture, System.Globalization.DateTimeStyles.None, out DateTime dateTimeValue2))
                            transientProbeValue = dateTimeValue2;
                        else if (DateTime.TryParse(fieldValueString, new System.Globalization.CultureInfo("en-US"), System.Globalization.DateTimeStyles.None, out DateTime dateTimeValue3))
                            transientProbeValue = dateTimeValue3;
                        else
                            transientProbeValue = fieldValueString;
                    }
                }
            }

            return transientProbeValue;
        }

        /// <summary>
        /// Turns the semicolon-separated IdentityColumn setting into a list of column names. Each
        /// token is trimmed and reduced with getMdxMemberName, and a non-negative integer token is
        /// replaced by the header the reader reports at that index. An empty setting gives an empty
        /// list.
        /// </summary>
        private List<string> getIdentityColumnsFromMDX(IDataReader reader, DynamicProbe probe)
        {
            List<string> identityColumns = new List<string>();

            if (!string.IsNullOrEmpty(probe.IdentityColumn))
            {
                var definitions = probe.IdentityColumn.Trim().Split(';').Select(tkn => tkn.Trim()).Where(tkn => !string.IsNullOrEmpty(tkn));
                // ToList forces the lazy Select here, so an out-of-range index throws while the
                // table columns are being set up, before any row is copied.
                identityColumns = definitions.Select(tkn =>
                {
                    tkn = getMdxMemberName(tkn);

                    int index = -1;
                    if (int.TryParse(tkn, out index) && index >= 0)
                    {
                        if (index >= reader.FieldCount)
                            throw new Exception($"The identity-column index {index} is out of the boundary. The query result only contains {reader.FieldCount} column(s). Therefore specify an identity-column index between 0 and {reader.FieldCount - 1}!");

                        tkn = reader.GetName(index);
                    }

                    return tkn;
                }).ToList();
            }

            return identityColumns;
        }

        #endregion

        /// <summary>
        /// Runs a query and returns one scalar from the first row, together with the time spent
        /// opening and executing. Parameters are the global instance parameters, not
        /// caller-supplied ones. With no rows the result is null, so TResult must be a reference or
        /// nullable type for that case.
        /// </summary>
        public async Task<QueryResult<TResult>> QueryValueAsync<TResult>(Datasource datasource, string query, int timeout = 3600, CancellationToken cancellationToken = default(CancellationToken))
        {
            int duration = 0;

            try
            {
                object valueObject = null;
                Stopwatch stopwatch = new Stopwatch();

                // A child scope per call; services resolved from it are disposed when the call
                // ends.
                using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
                {
                    innerLifetimeScope.Resolve<ITestService>(); //** Using these services to ensure that their initialization method has been called, which imports user instances and instance parameters **//
                    var instanceService = innerLifetimeScope.Resolve<IInstanceService>();
                    QueryHelper queryHelper = innerLifetimeScope.Resolve<QueryHelper>();

                    Impersonation impersonationContext = null;
                    OleDbConnection probeConnection = null;

                    try
                    {
                        // Each global parameter is added by name. Two parameters with the same
                        // name make Dictionary.Add throw, which ends the call as a QueryException.
                        var parameters = new Dictionary<string, object>();
                        var instanceParameters = await instanceService.GetInstanceParametersAsync((int)InstanceParameterScope.Global);
                        foreach (var instanceParameter in instanceParameters)
                        {
                            var parameterValue = instanceService.GetInstanceParameterValue(instanceParameter);
                            parameters.Add(instanceParameter.Name, parameterValue);
                        }

                        // Impersonation and the connection-string placeholders both use these
                        // global parameters.
                        impersonationContext = ImpersonationHelper.Impersonate(datasource, parameters);

                        var connectionString = datasource.ConnectionStringProtected;
                        connectionString = queryHelper.ApplyConnectionstringParameters(connectionString, parameters);

                        probeConnection = new OleDbConnection(connectionString);

                        var probeCommand = new OleDbCommand(query, probeConnection);
                        probeCommand.CommandTimeout = timeout;

                        stopwatch.Start();

                        probeConnection.Open();

                        // SingleRow tells the provider that only the first row is needed, which
                        // matches the single Read below.
                        DbDataReader reader = await probeCommand.ExecuteReaderAsync(CommandBehavior.SingleRow, cancellationToken);

                        stopwatch.Stop();

                        // Read is called once, so getValueFromMDXresult receives the reader
                        // already on the first row; an empty result leaves valueObject null.
                        if (reader != null && reader.Read())
                        {
                            valueObject = getValueFromMDXresult(reader);
                        }
                    }
                    catch (Exception e)
                    {
                        if (stopwatch.IsRunning)
                            stopwatch.Stop();

                        duration = (int)stopwatch.ElapsedMilliseconds;

                        // The error carries the query text and the datasource id. The outer catch
                        // wraps this QueryException again, so callers find it as an
                        // InnerException.
                        throw new QueryException($"An exception occured while executing the query '{query}' on the datasource {datasource.DatasourceId}!", e)
                        {
                            Duration = duration,
                            Query = query
                        };
                    }
                    finally
                    {
                        if (stopwatch.IsRunning)
                            stopwatch.Stop();

                        duration = (int)stopwatch.ElapsedMilliseconds;

                        if (probeConnection != null && probeConnection.State == ConnectionState.Open)
                            probeConnection.Close();

                        probeConnection?.Dispose();

                        if (impersonationContext != null)
                        {
                            impersonationContext.Dispose();
                            impersonationContext = null;
                        }
                    }

                    // This is an unboxing cast, so the runtime type must match TResult exactly: a
                    // parsed long 42 does not become an int. A mismatch throws
                    // InvalidCastException, which the outer catch wraps like any other failure.
                    var value = (TResult)valueObject;

                    return new QueryResult<TResult>
                    {
                        Result = value,
                        QueryDuration = TimeSpan.FromMilliseconds(duration)
                    };
                }
            }
            catch (Exception e)
            {
                throw new Exception("An exception occured while querying an OLEDB datasource.", e);
            }
        }

        /// <summary>
        /// Reads the current row and recognises columns by their reduced header. PROBEVALUE holds
        /// the value, PROBEFORMAT an optional exact date format and PROBECULTURE an optional
        /// culture name. String values are parsed only after all columns are read, so format and
        /// culture apply even when their columns come after the value.
        /// </summary>
        private static object getValueFromMDXresult(IDataReader reader)
        {
            object valueObject = null;
            Type valueType = null;
            string valueString = null;
            string valueFormat = null;
            var valueCulture = System.Globalization.CultureInfo.CurrentCulture;

            for (var columnIndex = 0; columnIndex < reader.FieldCount; columnIndex++)
            {
                // This header reduction mirrors getMdxMemberName but has no [MEMBER_CAPTION]
                // exception. '[Measures].[ProbeValue]' becomes 'ProbeValue', which matches through
                // ToUpper.
                var columnNameParts = reader.GetName(columnIndex).Split('.');
                var columnName = columnNameParts[columnNameParts.Length - 1];

                if (columnName.StartsWith("["))
                    columnName = columnName.Substring(1);

                if (columnName.EndsWith("]"))
                    columnName = columnName.Substring(0, columnName.Length - 1);

                // A lone column is always taken as the value, so a single-measure query needs no
                // alias.
                if (reader.FieldCount == 1)
                    columnName = "PROBEVALUE";

                switch (columnName.ToUpper())
                {
                    case "PROBEVALUE":
                        // A DBNull value gives null and leaves valueType null, so the parse step
                        // after the loop is skipped.
                        if (reader.IsDBNull(columnIndex))
                        {
                            valueObject = null;
                            break;
                        }

                        valueType = reader.GetFieldType(columnIndex);
                        if (valueType == typeof(string))
                            valueString = reader.GetString(columnIndex);

                        // Non-string values are taken as the provider returned them; only strings
                        // go through the parse chain below.
                        if (valueType != typeof(string))
                            valueObject = reader.GetValue(columnIndex);

                        break;

                    case "PROBEFORMAT":
                        valueFormat = reader.GetString(columnIndex);
                        break;

                    case "PROBECULTURE":
                        string cultureIdentifier = reader.GetString(columnIndex);
                        try
                        {
                            // An unknown culture name is reported with its identifier, replacing
                            // the exception thrown by CultureInfo.
                            valueCulture = new System.Globalization.CultureInfo(cultureIdentifier);
                        }
                        catch (Exception)
                        {
                            throw new Exception($"The identifier '{cultureIdentifier}' is not a valid culture-identifier!");
                        }
                        break;
                }
            }

            // Parse order: Int64, then Decimal, then an exact date with PROBEFORMAT in
            // PROBECULTURE and then in en-US, then a general date in PROBECULTURE and then in
            // en-US, and otherwise the string. PROBEVALUE '17' gives long 17 whatever the format
            // column says.
            if (valueType == typeof(string))
            {
                if (Int64.TryParse(valueString, out long longValue))
                    valueObject = longValue;
                else
                {
                    if (Decimal.TryParse(valueString, out decimal decimalValue))
                        valueObject = decimalValue;
                    else
                    {
                        if (!string.IsNullOrWhiteSpace(valueFormat) && DateTime.TryParseExact(valueString, valueFormat, valueCulture, System.Globalization.DateTimeStyles.None, out DateTime dateTimeValue))
                            valueObject = dateTimeValue;
                        else if (!string.IsNullOrWhiteSpace(valueFormat) && DateTime.TryParseExact(valueString, valueFormat, new System.Globalization.CultureInfo("en-US"), System.Globalization.DateTimeStyles.None, out DateTime dateTimeValue1))
                            valueObject = dateTimeValue1;
                        else if (DateTime.TryParse(valueString, valueCulture, System.Globalization.DateTimeStyles.None, out DateTime dateTimeValue2))
                            valueObject = dateTimeValue2;
                        else if (DateTime.TryParse(valueString, new System.Globalization.CultureInfo("en-US"), System.Globalization.DateTimeStyles.None, out DateTime dateTimeValue3))
                            valueObject = dateTimeValue3;
                        else
                            valueObject = valueString;
                    }
                }
            }

            return valueObject;
        }


        /// <summary>
        /// Runs a query and returns one value per row, each converted by the same rules as
        /// QueryValueAsync and cast element by element to TResult. An empty result gives a null
        /// list rather than an empty one.
        /// </summary>
        public async Task<QueryResult<IList<TResult>>> QueryListAsync<TResult>(Datasource datasource, string query, int timeout = 3600, CancellationToken cancellationToken = default(CancellationToken))
        {
            int duration = 0;

            try
            {
                IList<object> valueObject = null;
                Stopwatch stopwatch = new Stopwatch();

                using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
                {
                    innerLifetimeScope.Resolve<ITestService>(); //** Using these services to ensure that their initialization method has been called, which imports user instances and instance parameters **//
                    var instanceService = innerLifetimeScope.Resolve<IInstanceService>();
                    QueryHelper queryHelper = innerLifetimeScope.Resolve<QueryHelper>();

                    Impersonation impersonationContext = null;
                    OleDbConnection probeConnection = null;

                    try
                    {
                        var parameters = new Dictionary<string, object>();
                        var instanceParameters = await instanceService.GetInstanceParametersAsync((int)InstanceParameterScope.Global);
                        foreach (var instanceParameter in instanceParameters)
                        {
                            var parameterValue = instanceService.GetInstanceParameterValue(instanceParameter);
                            parameters.Add(instanceParameter.Name, parameterValue);
                        }

                        impersonationContext = ImpersonationHelper.Impersonate(datasource, parameters);

                        var connectionString = datasource.ConnectionStringProtected;
                        connectionString = queryHelper.ApplyConnectionstringParameters(connectionString, parameters);

                        probeConnection = new OleDbConnection(connectionString);

                        var probeCommand = new OleDbCommand(query, probeConnection);
                        probeCommand.CommandTimeout = timeout;

                        stopwatch.Start();

                        probeConnection.Open();

                        // Default behaviour is used because every row is read, unlike the
                        // SingleRow scalar query.
                        DbDataReader reader = await probeCommand.ExecuteReaderAsync(CommandBehavior.Default, cancellationToken);

                        stopwatch.Stop();

                        // The first Read positions the reader, and getListFromMDXresult processes
                        // that row before advancing.
                        if (reader != null && reader.Read())
                        {
                            valueObject = getListFromMDXresult(reader);
                        }
                    }
                    catch (Exception e)
                    {
                        if (stopwatch.IsRunning)
                            stopwatch.Stop();

                        duration = (int)stopwatch.ElapsedMilliseconds;

                        throw new QueryException($"An exception occured while executing the query '{query}' on the datasource {datasource.DatasourceId}!", e)
                        {
                            Duration = duration,
                            Query = query
                        };
                    }
                    finally
                    {
                        if (stopwatch.IsRunning)
                            stopwatch.Stop();

                        duration = (int)stopwatch.ElapsedMilliseconds;

                        if (probeConnection != null && probeConnection.State == ConnectionState.Open)
                            probeConnection.Close();

                        probeConnection?.Dispose();

                        if (impersonationContext != null)
                        {
                            impersonationContext.Dispose();
                            impersonationContext = null;
                        }
                    }

                    // Cast is lazy and ToList forces it here, so an element of the wrong type
                    // throws inside the outer try and is wrapped. A null element is only accepted
                    // when TResult can hold null.
                    var value = valueObject?.Cast<TResult>().ToList();

                    return new QueryResult<IList<TResult>>
                    {
                        Result = value,
                        QueryDuration = TimeSpan.FromMilliseconds(duration)
                    };
                }
            }
            catch (Exception e)
            {
                throw new Exception("An exception occured while querying an OLEDB datasource.", e);
            }
        }

        /// <summary>
        /// Applies the rules of getValueFromMDXresult to every row, starting with the current one.
        /// Value, format and culture are reset for each row, so each row may carry its own
        /// PROBEFORMAT and PROBECULTURE.
        /// </summary>
        private static IList<object> getListFromMDXresult(IDataReader reader)
        {
            List<object> list = new List<object>();

            do
            {
                object valueObject = null;
                Type valueType = null;
                string valueString = null;
                string valueFormat = null;
                var valueCulture = System.Globalization.CultureInfo.CurrentCulture;

                for (var columnIndex = 0; columnIndex < reader.FieldCount; columnIndex++)
                {
                    var columnNameParts = reader.GetName(columnIndex).Split('.');
                    var columnName = columnNameParts[columnNameParts.Length - 1];

                    if (columnName.StartsWith("["))
                        columnName = columnName.Substring(1);

                    if (columnName.EndsWith("]"))
                        columnName = columnName.Substring(0, columnName.Length - 1);

                    if (reader.FieldCount == 1)
                        columnName = "PROBEVALUE";

                    switch (columnName.ToUpper())
                    {
                        case "PROBEVALUE":
                            // A null cell adds a null entry, which keeps the list aligned with the
                            // rows.
                            if (reader.IsDBNull(columnIndex))
                            {
                                valueObject = null;
                                break;
                            }

                            valueType = reader.GetFieldType(columnIndex);
                            if (valueType == typeof(string))
                                valueString = reader.GetString(columnIndex);

                            if (valueType != typeof(string))
                                valueObject = reader.GetValue(columnIndex);

                            break;

                        case "PROBEFORMAT":
                            valueFormat = reader.GetString(columnIndex);
                            break;

                        case "PROBECULTURE":
                            string cultureIdentifier = reader.GetString(columnIndex);
                            try
                            {
                                valueCulture = new System.Globalization.CultureInfo(cultureIdentifier);
                            }
                            catch (Exception)
                            {
                                throw new Exception($"The identifier '{cultureIdentifier}' is not a valid culture-identifier!");
                            }
                            break;
                    }
                }

                if (valueType == typeof(string))
                {
                    if (Int64.TryParse(valueString, out long longValue))
                        valueObject = longValue;
                    else
                    {
                        if (Decimal.TryParse(valueString, out decimal decimalValue))
                            valueObject = decimalValue;
                        else
                        {
                            if (!string.IsNullOrWhiteSpace(valueFormat) && DateTime.TryParseExact(valueString, valueFormat, valueCulture, System.Globalization.DateTimeStyles.None, out DateTime dateTimeValue))
                                valueObject = dateTimeValue;
                            else if (!string.IsNullOrWhiteSpace(valueFormat) && DateTime.TryParseExact(valueString, valueFormat, new System.Globalization.CultureInfo("en-US"), System.Globalization.DateTimeStyles.None, out DateTime dateTimeValue1))
                                valueObject = dateTimeValue1;
                            else if (DateTime.TryParse(valueString, valueCulture, System.Globalization.DateTimeStyles.None, out DateTime dateTimeValue2))
                                valueObject = dateTimeValue2;
                            else if (DateTime.TryParse(valueString, new System.Globalization.CultureInfo("en-US"), System.Globalization.DateTimeStyles.None, out DateTime dateTimeValue3))
                                valueObject = dateTimeValue3;
                            else
                                valueObject = valueString;
                        }
                    }
                }

                // Added after parsing, so the list holds the converted value; the do-while then
                // advances until Read returns false.
                list.Add(valueObject);
            } while (reader.Read());

            return list;
        }

        /// <summary>
        /// Fills a DataTable with the full result through OleDbDataAdapter, which builds the
        /// columns from the result schema. The reported duration covers opening the connection and
        /// the whole fill.
        /// </summary>
        public async Task<QueryResult<DataTable>> QueryTableAsync(Datasource datasource, string query, int timeout = 3600, CancellationToken cancellationToken = default(CancellationToken))
        {
            int duration = 0;

            try
            {
                DataTable dataTable = new DataTable();
                Stopwatch stopwatch = new Stopwatch();

                using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
                {
                    innerLifetimeScope.Resolve<ITestService>(); //** Using these services to ensure that their initialization method has been called, which imports user instances and instance parameters **//
                    var instanceService = innerLifetimeScope.Resolve<IInstanceService>();
                    QueryHelper queryHelper = innerLifetimeScope.Resolve<QueryHelper>();

                    Impersonation impersonationContext = null;
                    OleDbConnection probeConnection = null;

                    try
                    {
                        var parameters = new Dictionary<string, object>();
                        var instanceParameters = await instanceService.GetInstanceParametersAsync((int)InstanceParameterScope.Global);
                        foreach (var instanceParameter in instanceParameters)
                        {
                            var parameterValue = instanceService.GetInstanceParameterValue(instanceParameter);
                            parameters.Add(instanceParameter.Name, parameterValue);
                        }

                        impersonationContext = ImpersonationHelper.Impersonate(datasource, parameters);

                        var connectionString = datasource.ConnectionStringProtected;
                        connectionString = queryHelper.ApplyConnectionstringParameters(connectionString, parameters);

                        probeConnection = new OleDbConnection(connectionString);

                        var probeCommand = new OleDbCommand(query, probeConnection);
                        probeCommand.CommandTimeout = timeout;

                        stopwatch.Start();

                        await probeConnection.OpenAsync();

                        // The connection is already open, so Fill leaves it open and the finally
                        // block closes it; Fill itself runs synchronously after the asynchronous
                        // open.
                        var adapter = new OleDbDataAdapter(probeCommand);
                        adapter.Fill(dataTable);

                        stopwatch.Stop();

                    }
                    catch (Exception e)
                    {
                        if (stopwatch.IsRunning)
                            stopwatch.Stop();

                        duration = (int)stopwatch.ElapsedMilliseconds;

                        throw new QueryException($"An exception occured while executing the query '{query}' on the datasource {datasource.DatasourceId}!", e)
                        {
                            Duration = duration,
                            Query = query
                        };
                    }
                    finally
                    {
                        if (stopwatch.IsRunning)
                            stopwatch.Stop();

                        duration = (int)stopwatch.ElapsedMilliseconds;

                        if (probeConnection != null && probeConnection.State == ConnectionState.Open)
                            probeConnection.Close();

                        probeConnection?.Dispose();

                        if (impersonationContext != null)
                        {
                            impersonationContext.Dispose();
                            impersonationContext = null;
                        }
                    }

                    return new QueryResult<DataTable>
                    {
                        Result = dataTable,
                        QueryDuration = TimeSpan.FromMilliseconds(duration)
                    };
                }
            }
            catch (Exception e)
            {
                // Like the other query methods, this wraps the QueryException from the inner catch
                // once more.
                throw new Exception("An exception occured while querying a OLEDB datasource.", e);
            }
        }

        /// <summary>
        /// Runs a non-query command with the same impersonation and parameter setup as the query
        /// methods, and reports only the elapsed time.
        /// </summary>
        public async Task<CommandResult> ExecuteCommandAsync(Datasource datasource, string command, int timeout = 3600, CancellationToken cancellationToken = default(CancellationToken))
        {
            int duration = 0;

            try
            {
                Stopwatch stopwatch = new Stopwatch();

                using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
                {
                    innerLifetimeScope.Resolve<ITestService>(); //** Using these services to ensure that their initialization method has been called, which imports user instances and instance parameters **//
                    var instanceService = innerLifetimeScope.Resolve<IInstanceService>();
                    QueryHelper queryHelper = innerLifetimeScope.Resolve<QueryHelper>();

                    Impersonation impersonationContext = null;
                    OleDbConnection probeConnection = null;

                    try
                    {
                        var parameters = new Dictionary<string, object>();
                        var instanceParameters = await instanceService.GetInstanceParametersAsync((int)InstanceParameterScope.Global);
                        foreach (var instanceParameter in instanceParameters)
                        {
                            var parameterValue = instanceService.GetInstanceParameterValue(instanceParameter);
                            parameters.Add(instanceParameter.Name, parameterValue);
                        }

                        impersonationContext = ImpersonationHelper.Impersonate(datasource, parameters);

                        var connectionString = datasource.ConnectionStringProtected;
                        connectionString = queryHelper.ApplyConnectionstringParameters(connectionString, parameters);

                        probeConnection = new OleDbConnection(connectionString);

                        // The command text is sent unchanged; only the connection string receives
                        // parameter substitution.
                        var probeCommand = new OleDbCommand(command, probeConnection);
                        probeCommand.CommandTimeout = timeout;

                        stopwatch.Start();

                        await probeConnection.OpenAsync();

                        await probeCommand.ExecuteNonQueryAsync(cancellationToken);

                        stopwatch.Stop();

                    }
                    catch (Exception e)
                    {
                        if (stopwatch.IsRunning)
                            stopwatch.Stop();

                        duration = (int)stopwatch.ElapsedMilliseconds;

                        // The command text is stored in the Query property, as in the query
                        // methods, so callers handle both failures alike.
                        throw new QueryException($"An exception occured while executing the command '{command}' on the datasource {datasource.DatasourceId}!", e)
                        {
                            Duration = duration,
                            Query = command
                        };
                    }
                    finally
                    {
                        if (stopwatch.IsRunning)
                            stopwatch.Stop();

                        duration = (int)stopwatch.ElapsedMilliseconds;

                        if (probeConnection != null && probeConnection.State == ConnectionState.Open)
                            probeConnection.Close();

                        probeConnection?.Dispose();

                        if (impersonationContext != null)
                        {
                            impersonationContext.Dispose();
                            impersonationContext = null;
                        }
                    }

                    // Duration was set in the finally block after the stopwatch stopped, so it
                    // covers opening the connection and executing the command.
                    return new CommandResult()
                    {
                        Duration = TimeSpan.FromMilliseconds(duration)
                    };
                }
            }
            catch (Exception e)
            {
                // Wraps every failure, including the QueryException above, under one message for
                // command execution.
                throw new Exception("An exception occured while executing a command on an OLEDB datasource.", e);
            }
        }
    }
}
