/*
 * Turns an open IDataReader over an MDX query result into the shape a DynamicProbe asks for: a
 * single cell, one row of all or chosen columns, all rows of chosen or all columns, or an
 * aggregate over the whole result. Each public method calls Read itself, so it must get a reader
 * that has not yet been advanced; the single-cell and first-row methods consume only one row,
 * while the all-rows methods drain the reader. Every non-null value goes through a conversion
 * function taken from the shared dataConverter field, and null values become DBNull.Value. Columns
 * named in the probe can be zero-based indices, full names or the last dot-separated token with
 * brackets removed, all compared case-insensitively. ExtractFunction builds on the table from
 * ExtractAllRows and applies DataTable.Select or DataTable.Compute to it.
 */
using VELVERO.BrameLia.Common;
using VELVERO.BrameLia.Server.Domain;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace VELVERO.BrameLia.Server.Engine.Datasources.OleDb.MDX
{
    /// <summary>
    /// Apart from the converter field the class keeps no state between calls; everything a method
    /// needs comes from the reader and probe it is given.
    /// </summary>
    public class MdxDataReaderExtractor
    {
        /// <summary>
        /// Extracts the first cell value of the result.
        /// </summary>
        /// <param name="reader">The result of the executed query.</param>
        /// <param name="dynamicProbe">Dynamic probe with specific configurations.</param>
        /// <returns>System.Object.</returns>
        public object ExtractFirstCell(IDataReader reader, DynamicProbe dynamicProbe)
        {
            // Read and verification row
            if (!reader.Read())
            {
                // An empty result gives DBNull.Value rather than null, the same marker a null
                // first cell produces.
                return DBNull.Value;
            }

            // If the result has no columns at all the method returns null, not DBNull.Value.
            object value = null;
            if (reader.FieldCount >= 1)
            {
                value = reader.GetValue(0);
                if (value == null || value == DBNull.Value)
                {
                    value = DBNull.Value;
                }
                else
                {
                    // The converter picks the conversion from the runtime value; only the function
                    // part of the returned pair is used here and the target type is discarded.
                    var abstraction = dataConverter.GetAbstractionFromValue(value);
                    var conversionFunc = abstraction.conversionFunc;
                    value = conversionFunc(value);
                }
            }

            return value;
        }

        /// <summary>
        /// Extracts the value of the specified column of the result.
        /// </summary>
        /// <param name="reader">The result of the executed query.</param>
        /// <param name="dynamicProbe">Dynamic probe with specific configurations.</param>
        /// <returns>System.Object.</returns>
        /// <exception cref="System.Exception"></exception>
        public object ExtractSpecificCell(IDataReader reader, DynamicProbe dynamicProbe)
        {
            // Must at leat one column be specified
            if (string.IsNullOrWhiteSpace(dynamicProbe.Column))
            {
                // This check runs before Read, so a probe without a column leaves the reader
                // unadvanced.
                throw new Exception($"The column to extract must be set when using the function {dynamicProbe.Function}!");
            }

            // Read and verification row value
            var hasRows = false;
            // The column lookup below still runs when there is no row, so a wrong column name or
            // index is reported even for an empty result.
            if (reader.Read())
            {
                hasRows = true;
            }

            object singleValue = null;

            // Trimming lets " 2 " act as index 2; simpleColumnName reduces a spec such as
            // "[Measures].[Sales]" to "Sales" for the fallback match.
            var columnName = dynamicProbe.Column.Trim();
            var simpleColumnName = getLastTokenOfName(columnName);

            var columnIndex = -1;
            // A negative number such as "-1" parses but fails the ">= 0" test below, so it is
            // looked up as a column name instead of an index.
            var validColumnIndex = int.TryParse(columnName, out columnIndex);

            var containsColumn = false;

            if (validColumnIndex && columnIndex >= 0)
            {
                // Search a specified column by its index ...
                if (columnIndex >= reader.FieldCount)
                {
                    // Indices equal to FieldCount are rejected as well: with three columns, "3"
                    // throws and the message suggests 0 to 2.
                    throw new Exception($"The column index {columnIndex} is out of the boundary. The query result only contains {reader.FieldCount} column(s). Therefore specify a column index between 0 and {reader.FieldCount - 1}!");
                }

                containsColumn = true;
                if (hasRows)
                {
                    singleValue = reader.GetValue(columnIndex);
                }

                // Without a row singleValue is still null here and becomes DBNull.Value, so a
                // valid column on an empty result yields DBNull.Value.
                if (singleValue == null || singleValue == DBNull.Value)
                {
                    singleValue = DBNull.Value;
                }
                else
                {
                    var abstraction = dataConverter.GetAbstractionFromValue(singleValue);
                    var conversionFunc = abstraction.conversionFunc;
                    singleValue = conversionFunc(singleValue);
                }
            }
            else
            {
                // Search a specified column by its name ... (exact match)
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    // The exact full-name pass runs first, so a column whose whole name equals the
                    // spec wins over one that only shares its last token.
                    if (reader.GetName(i).Equals(columnName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        containsColumn = true;
                        if (!hasRows)
                        {
                            break;
                        }

                        singleValue = reader.GetValue(i);
                        break;
                    }
                }

                // Search a specified column by its name ... (simple match)
                if (!containsColumn)
                {
                    // The fallback compares last tokens on both sides, so "Sales" or
                    // "[Cube].[Sales]" both match "[Measures].[Sales]"; when several columns share
                    // that token the lowest ordinal wins.
                    for (var i = 0; i < reader.FieldCount; i++)
                    {
                        var currentColumnName = reader.GetName(i);
                        var currentSimpleColumnName = getLastTokenOfName(currentColumnName);
                        if (currentSimpleColumnName.Equals(simpleColumnName, StringComparison.InvariantCultureIgnoreCase))
                        {
                            containsColumn = true;
                            if (!hasRows)
                            {
                                break;
                            }

                            singleValue = reader.GetValue(i);
                            break;
                        }
                    }
                }

                // Conversion happens only after a column was found; with no row the found value is
                // null and is normalized to DBNull.Value.
                if (containsColumn)
                {
                    if (singleValue == null || singleValue == DBNull.Value)
                    {
                        singleValue = DBNull.Value;
                    }
                    else
                    {
                        var abstraction = dataConverter.GetAbstractionFromValue(singleValue);
                        var conversionFunc = abstraction.conversionFunc;
                        singleValue = conversionFunc(singleValue);
                    }
                }
            }

            if (!containsColumn)
            {
                // The message shows the probe's column text as given, before trimming.
                throw new Exception($"The query result doesn't contain a column with the name '{dynamicProbe.Column}'!");
            }

            return singleValue;
        }

        /// <summary>
        /// Extract value(s) (first result row) of the specified column(s).
        /// </summary>
        /// <param name="reader">The result of the executed query.</param>
        /// <param name="dynamicProbe">Dynamic probe with specific configurations.</param>
        /// <returns>System.Object.</returns>
        /// <exception cref="System.Exception"></exception>
        public object ExtractSpecificCells(IDataReader reader, DynamicProbe dynamicProbe)
        {
            // Must at leat one column be specified
            if (string.IsNullOrWhiteSpace(dynamicProbe.Column))
            {
                throw new Exception($"The column(s) to extract must be set when using the function {dynamicProbe.Function}!");
            }

            // The returned table has one column per accepted column token and either zero rows
            // (empty result) or exactly one row.
            var dtFirstResultRow = new DataTable();
            var hasRow = reader.Read();
            var columnIndizes = new List<int>();
            // Tokens are split on ';' with blank ones dropped, and their order sets the table's
            // column order: "0; [Measures].[Sales] ;" yields "0" and " [Measures].[Sales] ", the
            // latter trimmed below.
            var columnNames = dynamicProbe.Column.Split(';').Where(tkn => !string.IsNullOrWhiteSpace(tkn)).ToList();
            var conversionFuncList = new List<(Type conversionType, Func<object, object> conversionFunc)>();
            foreach (var columnName in columnNames)
            {
                var colName = columnName?.Trim();
                if (string.IsNullOrWhiteSpace(colName))
                {
                    continue;
                }

                // Find the column index of the current provided column
                var columnIndex = -1;
                // A non-negative integer token is an index and is swapped for the reader's name at
                // that position, so the search below finds it by exact name and the table column
                // carries the field's name.
                if (int.TryParse(colName, out columnIndex) && columnIndex >= 0)
                {
                    if (columnIndex >= reader.FieldCount)
                    {
                        // Thrown while building columns, before any value is read, so a bad index
                        // anywhere in the list aborts the whole extraction.
                        throw new Exception($"The column index {columnIndex} is out of the boundary. The query result only contains {reader.FieldCount} column(s). Therefore specify a column index between 0 and {reader.FieldCount - 1}!");
                    }

                    colName = reader.GetName(columnIndex);
                }

                // Validate the existence of the current provided column name
                var found = false;
                Type fieldType = null;
                object fieldValue = null;
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    var currentColName = reader.GetName(i);
                    var currentlastTokenOfColName = getLastTokenOfName(currentColName);
                    // A reader column matches when its full name or its last token equals the
                    // requested text; the requested text itself is not reduced, so "[Sales]" does
                    // not match a column named "[Measures].[Sales]" while "Sales" does.
                    if (currentColName.Equals(colName, StringComparison.InvariantCultureIgnoreCase)
                        || currentlastTokenOfColName.Equals(colName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        columnIndizes.Add(i);
                        fieldType = reader.GetFieldType(i);
                        // The first-row value is fetched here only to pick a conversion; the
                        // stored row value is read again below.
                        fieldValue = hasRow ? reader.GetValue(i) : null;
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    throw new Exception($"The query result doesn't contain a column with the name '{colName}'!");
                }

                // Find appropriate conversion function
                (Type conversionType, Func<object, object> conversionFunc) abstraction;
                // A real first-row value decides the conversion; for an empty result or a null
                // cell the reader's declared field type is used, so the table columns are typed
                // even when no row exists.
                if (fieldValue != DBNull.Value && fieldValue != null)
                {
                    abstraction = dataConverter.GetAbstractionFromValue(fieldValue);
                }
                else
                {
                    abstraction = dataConverter.GetAbstractionFromType(fieldType);
                }

                conversionFuncList.Add(abstraction);
                // The table column is named with the requested text (or the field name for an
                // index), so "sales" stays "sales"; naming the same column twice makes Columns.Add
                // throw because DataTable column names must be unique.
                dtFirstResultRow.Columns.Add(new DataColumn { ColumnName = colName, Caption = colName, AllowDBNull = true, DataType = abstraction.conversionType });
            }

            // Does the query have at least one result row?
            if (hasRow)
            {
                // Iterate over each found column (specified column)
                var firstRowValues = dtFirstResultRow.NewRow();
                // columnIndizes, conversionFuncList and the table columns are appended together
                // once per accepted token, so position i refers to the same column in all three.
                for (var i = 0; i < columnIndizes.Count; i++)
                {
                    var columnIndex = columnIndizes[i];
                    object v = reader.GetValue(columnIndex);
                    if (v == null || v == DBNull.Value)
                    {
                        v = DBNull.Value;
                    }
                    else
                    {
                        // The conversion chosen from the first row is applied to that row's value
                        // here.
                        v = conversionFuncList[i].conversionFunc(v);
                    }

                    firstRowValues[i] = v;
                }

                dtFirstResultRow.Rows.Add(firstRowValues);
            }

            return dtFirstResultRow;
        }

        /// <summary>
        /// Extracts the first row of the result set.
        /// </summary>
        /// <param name="reader">The result of the executed query.</param>
        /// <param name="dynamicProbe">Dynamic probe with specific configurations.</param>
        /// <returns>System.Object.</returns>
        /// <exception cref="System.Exception"></exception>
        public object ExtractFirstRow(IDataReader reader, DynamicProbe dynamicProbe)
        {
            // Every reader column becomes a table column, and exactly one row is always added; for
            // an empty result that row holds only DBNull.Value.
            var firstRowTable = new DataTable();
            var firstRowValues = new List<object>();
            var hasRow = reader.Read();
            for (var i = 0; i < reader.FieldCount; i++)
            {
                // Defaults
                var columnName = reader.GetName(i);

                object value = null;
                if (hasRow)
                {
                    value = reader.GetValue(i);
                }

                // Unlike the other methods there is no fallback to GetFieldType here, so each
                // column's type comes only from the first row's value, which is null for an empty
                // result.
                var conversion = dataConverter.GetAbstractionFromValue(value);
                var dataType = conversion.conversionType;
                var conversionFunc = conversion.conversionFunc;
                if (value == null || value == DBNull.Value)
                {
                    value = DBNull.Value;
                }
                else
                {
                    value = conversionFunc(value);
                }

                // The column takes the reader's full name, so two reader columns with the same
                // name cannot both be added.
                firstRowTable.Columns.Add(new DataColumn { ColumnName = columnName, Caption = columnName, AllowDBNull = true, DataType = dataType });
                firstRowValues.Add(value);
            }

            firstRowTable.Rows.Add(firstRowValues.ToArray());
            return firstRowTable;
        }

        /// <summary>
        /// Extract all rows of specified column(s).
        /// </summary>
        /// <param name="reader">The result of the executed query.</param>
        /// <param name="dynamicProbe">Dynamic probe with specific configurations.</param>
        /// <returns>System.Object.</returns>
        /// <exception cref="System.Exception"></exception>
        public object ExtractSpecificColumns(IDataReader reader, DynamicProbe dynamicProbe)
        {
            // Must at leat one column be specified
            if (string.IsNullOrWhiteSpace(dynamicProbe.Column))
            {
                throw new Exception($"The column(s) to extract must be set when using the function {dynamicProbe.Function}!");
            }

            var dtColumns = new DataTable();
            var hasRow = reader.Read();
            // Identity columns are resolved against the reader's schema, with numeric tokens
            // turned into field names; an out-of-range identity index throws before any column is
            // built.
            var identityColumns = getIdentityColumns(reader, dynamicProbe);
            var identityColumnsFound = new List<string>();

            var columnIndizes = new List<int>();
            var columnNames = dynamicProbe.Column.Split(';').Where(tkn => !string.IsNullOrWhiteSpace(tkn)).ToList();
            var conversionFuncList = new List<(Type conversionType, Func<object, object> conversionFunc)>();
            foreach (var columnName in columnNames)
            {
                var colName = columnName?.Trim();
                if (string.IsNullOrWhiteSpace(colName))
                {
                    continue;
                }

                // Find the column index of the current provided column
                var columnIndex = -1;
                if (int.TryParse(colName, out columnIndex) && columnIndex >= 0)
                {
                    if (columnIndex >= reader.FieldCount)
                    {
                        throw new Exception($"The column index {columnIndex} is out of the boundary. The query result only contains {reader.FieldCount} column(s). Therefore specify a column index between 0 and {reader.FieldCount - 1}!");
                    }

                    colName = reader.GetName(columnIndex);
                }

                // Validate the existence of the current provided column name
                Type fieldType = null;
                var found = false;
                object fieldValue = null;

                // Try to find the specified field by its exact name (full-name match)
                var fieldName = default(string);
                var lastTokenOfFieldName = default(string);
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    fieldName = reader.GetName(i);
                    lastTokenOfFieldName = getLastTokenOfName(fieldName);
                    // Same matching rule as in ExtractSpecificCells: the reader's full name or
                    // last token against the requested text, first match by ordinal wins.
                    if (fieldName.Equals(colName, StringComparison.InvariantCultureIgnoreCase)
                        || lastTokenOfFieldName.Equals(colName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        columnIndizes.Add(i);
                        fieldType = reader.GetFieldType(i);
                        fieldValue = hasRow ? reader.GetValue(i) : null;
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    throw new Exception($"The query result doesn't contain a column with the name '{colName}'!");
                }

                // Find appropriate conversion function
                (Type conversionType, Func<object, object> conversionFunc) abstraction;
                // As in ExtractSpecificCells, the first row's value picks the conversion when
                // present, otherwise the declared field type does.
                if (fieldValue != DBNull.Value && fieldValue != null)
                {
                    abstraction = dataConverter.GetAbstractionFromValue(fieldValue);
                }
                else
                {
                    abstraction = dataConverter.GetAbstractionFromType(fieldType);
                }

                conversionFuncList.Add(abstraction);
                var dataCol = new DataColumn { ColumnName = colName, Caption = colName, AllowDBNull = true, DataType = abstraction.conversionType };
                // A column is marked as a key when any identity entry equals its full field name
                // or last token; KeyOrdinal is that entry's position, so with IdentityColumn
                // "Region;Year" a matched field "[Date].[Year]" gets KeyOrdinal 1.
                if (identityColumns.Where(kc => kc.Equals(fieldName, StringComparison.InvariantCultureIgnoreCase) || kc.Equals(lastTokenOfFieldName, StringComparison.InvariantCultureIgnoreCase)).Any())
                {
                    var ordinal = identityColumns.FindIndex(kc => kc.Equals(fieldName, StringComparison.InvariantCultureIgnoreCase) || kc.Equals(lastTokenOfFieldName, StringComparison.InvariantCultureIgnoreCase));
                    dataCol.ExtendedProperties.Add("KeyOrdinal", ordinal);
                    identityColumnsFound.Add(fieldName);
                }

                dtColumns.Columns.Add(dataCol);
            }

            // The first row was already read at the top, so it is processed first; each pass reads
            // the next row, and the loop ends with the reader exhausted.
            while (hasRow)
            {
                // Iterate over each found column (specified column)
                var rowValues = dtColumns.NewRow();
                for (var i = 0; i < columnIndizes.Count; i++)
                {
                    var columnIndex = columnIndizes[i];
                    object v = reader.GetValue(columnIndex);
                    if (v == null || v == DBNull.Value)
                    {
                        v = DBNull.Value;
                    }
                    else
                    {
                        // Conversions are fixed from the first row, so later rows are converted
                        // with the function chosen for that first value.
                        v = conversionFuncList[i].conversionFunc(v);
                    }

                    rowValues[i] = v;
                }

                dtColumns.Rows.Add(rowValues);
                hasRow = reader.Read();
            }

            return dtColumns;
        }

        /// <summary>
        /// Extract all elements of the result set.
        /// </summary>
        /// <param name="reader">The result of the executed query.</param>
        /// <param name="dynamicProbe">Dynamic probe with specific configurations.</param>
        /// <returns>System.Object.</returns>
        /// <exception cref="System.Exception"></exception>
        public object ExtractAllRows(IDataReader reader, DynamicProbe dynamicProbe)
        {
            // Builds a table with every reader column and every row, typed from the first row
            // where possible; ExtractFunction relies on this table.
            var dtRows = new DataTable();
            var hasRow = reader.Read();
            // Called after the first Read so the schema is available for resolving index tokens to
            // names.
            var identityColumns = getIdentityColumns(reader, dynamicProbe);

            // First, generate the appropriate data-table columns
            var valueConversionFunctions = new List<(Type conversionType, Func<object, object> conversionFunc)>();
            var identityColumnsFound = new List<string>();

            // Columns are named with the reader's full names, so later lookups by name, for
            // example in ExtractFunction, must use those full names.
            for (var i = 0; i < reader.FieldCount; i++)
            {
                var fieldName = reader.GetName(i);
                var lastTokenOfFieldName = getLastTokenOfName(fieldName);
                // The first-row value only chooses the conversion and column type; values are read
                // again in the row loop.
                var fieldValue = hasRow ? reader.GetValue(i) : null;
                var fieldType = reader.GetFieldType(i);
                (Type conversionType, Func<object, object> conversionFunc) conversion;
                if (fieldValue != DBNull.Value && fieldValue != null)
                {
                    conversion = dataConverter.GetAbstractionFromValue(fieldValue);
                }
                else
                {
                    conversion = dataConverter.GetAbstractionFromType(fieldType);
                }

                valueConversionFunctions.Add(conversion);

                var dataCol = new DataColumn { ColumnName = fieldName, Caption = fieldName, AllowDBNull = true, DataType = conversion.conversionType };
                // The identity match and KeyOrdinal work as in ExtractSpecificColumns, and the
                // full field name is recorded as found.
                if (identityColumns.Where(kc => kc.Equals(fieldName, StringComparison.InvariantCultureIgnoreCase) || kc.Equals(lastTokenOfFieldName, StringComparison.InvariantCultureIgnoreCase)).Any())
                {
                    var ordinal = identityColumns.FindIndex(kc => kc.Equals(fieldName, StringComparison.InvariantCultureIgnoreCase) || kc.Equals(lastTokenOfFieldName, StringComparison.InvariantCultureIgnoreCase));
                    dataCol.ExtendedProperties.Add("KeyOrdinal", ordinal);
                    identityColumnsFound.Add(fieldName);
                }

                dtRows.Columns.Add(dataCol);
            }

            // Validate the availability of all specified identity columns
            checkIdentityColumnsAvailability(identityColumns, identityColumnsFound);

            while (hasRow)
            {
                // Iterate over each found column (specified column)
                var rowValues = new List<object>();
                // Values are gathered in reader order, which matches both the table's column order
                // and valueConversionFunctions.
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    object v = reader.GetValue(i);
                    if (v == null || v == DBNull.Value)
                    {
                        v = DBNull.Value;
                    }
                    else
                    {
                        v = valueConversionFunctions[i].conversionFunc(v);
                    }

                    rowValues.Add(v);
                }

                dtRows.Rows.Add(rowValues.ToArray());
                hasRow = reader.Read();
            }

            return dtRows;
        }

        /// <summary>
        /// Extract the result of the 'compute'-function.
        /// </summary>
        /// <param name="reader">The result of the executed query.</param>
        /// <param name="dynamicProbe">Dynamic probe with specific configurations.</param>
        /// <returns>System.Object.</returns>
        /// <exception cref="System.Exception"></exception>
        public object ExtractFunction(IDataReader reader, DynamicProbe dynamicProbe)
        {
            // Must at leat one function be specified
            if (string.IsNullOrWhiteSpace(dynamicProbe.Function))
            {
                throw new Exception($"The function-property must be set when using the function {dynamicProbe.Function}!");
            }

            // Get whole result (table)
            var dt = (DataTable)ExtractAllRows(reader, dynamicProbe);

            // Apply function if specified
            object result = null;
            // "count" in any case and with surrounding spaces selects counting; with a Filter,
            // such as "Amount > 0", only rows matching that DataTable.Select expression are
            // counted and no column is needed.
            if (dynamicProbe.Function.ToUpper().Trim() == "COUNT")
            {
                result = string.IsNullOrWhiteSpace(dynamicProbe.Filter) ? dt.Rows.Count : dt.Select(dynamicProbe.Filter).Length;
            }
            else
            {
                // Must at leat one column be specified
                if (string.IsNullOrWhiteSpace(dynamicProbe.Column))
                {
                    throw new Exception($"The column-property must be set when using the function {dynamicProbe.Function}!");
                }

                // The lookup is against the full reader names used by ExtractAllRows, so a short
                // last-token name does not resolve here unless it equals a full name.
                var dataColumn = dt.Columns[dynamicProbe.Column];
                if (dataColumn == null)
                {
                    throw new Exception($"The result doesn't contain a column with the name '{dynamicProbe.Column}!");
                }

                // Only columns whose type passes the IsNumber check are aggregated, so string or
                // date columns are rejected before Compute runs.
                if (!dataColumn.DataType.IsNumber())
                {
                    throw new Exception($"The column '{dynamicProbe.Column}' must be numeric to apply the function!");
                }

                // Builds an expression such as "Sum([Sales])"; backslashes and closing brackets in
                // the name are escaped as DataColumn expressions require, so a column "a]b"
                // becomes "[a\]b]". The function text is inserted as given and must be an
                // aggregate that DataTable.Compute accepts.
                var applyFunc = dynamicProbe.Function + "([" + dataColumn.ColumnName.Replace("\\", "\\\\").Replace("]", "\\]") + "])";
                // A null or empty Filter makes Compute aggregate over all rows.
                result = dt.Compute(applyFunc, dynamicProbe.Filter);
            }

            return result;
        }

        /// <summary>
        /// Reduces a qualified name to its last part: "[Measures].[Sales Amount]" gives "Sales
        /// Amount", "[Sales]" gives "Sales", "Sales" stays "Sales". Only one bracket is stripped
        /// from each end, and a dot inside brackets still splits, so "[M].[a.b]" gives "b".
        /// </summary>
        private string getLastTokenOfName(string fullname)
        {
            var simpleName = fullname.Trim();
            if (simpleName.Contains("."))
            {
                // Blank tokens are dropped first, so a trailing dot as in "Sales." still gives
                // "Sales".
                simpleName = simpleName.Split('.').Where(tkn => !string.IsNullOrWhiteSpace(tkn)).ToList().LastOrDefault();
            }

            if (simpleName.StartsWith("["))
            {
                simpleName = simpleName.Substring(1);
            }

            if (simpleName.EndsWith("]"))
            {
                simpleName = simpleName.Substring(0, simpleName.Length - 1);
            }

            return simpleName;
        }

        /// <summary>
        /// Splits IdentityColumn on ';', trims each entry and drops empty ones; non-negative
        /// integer entries are replaced by the reader's name at that index. A null or empty
        /// IdentityColumn gives an empty list, so no column gets a KeyOrdinal.
        /// </summary>
        private List<string> getIdentityColumns(IDataReader reader, DynamicProbe dynamicProbe)
        {
            var identityColumns = new List<string>();
            if (!string.IsNullOrEmpty(dynamicProbe.IdentityColumn))
            {
                // The projection runs inside ToList, so an out-of-range index throws here rather
                // than on later use of the list.
                identityColumns = dynamicProbe.IdentityColumn.Trim().Split(';').Select(tkn => tkn.Trim()).Where(tkn => !string.IsNullOrEmpty(tkn)).Select(tkn =>
                {
                    var columnIndex = -1;
                    if (int.TryParse(tkn, out columnIndex) && columnIndex >= 0)
                    {
                        if (columnIndex >= reader.FieldCount)
                        {
                            throw new Exception($"The identity-column index {columnIndex} is out of the boundary. The query result only contains {reader.FieldCount} column(s). Therefore specify an identity-column index between 0 and {reader.FieldCount - 1}!");
                        }

                        tkn = reader.GetName(columnIndex);
                    }

                    return tkn;
                }).ToList();
            }

            return identityColumns;
        }

        /// <summary>
        /// Convert the value at the specified column index of the specified data set to their appropriate native
        /// data type.
        /// </summary>
        /// <param name="reader">The data row of the data set."/></param>
        /// <param name="columnIndex">The index of the column to convert.</param>
        /// <returns>A known native value.</returns>
        private static object getTypedValue(IDataReader reader, int columnIndex)
        {
            // A database null yields null here, not DBNull.Value as in the public methods.
            if (reader.IsDBNull(columnIndex))
            {
                return null;
            }

            ////Convert value first to a helper value
            object value = null;
            string sValue = null;

            ////Find given date-timeformat and use it for well formated datetime conversion
            string dateTimeFormat = null;

            ////Use the current thread's culture info for conversions. This can also be changed to a specific culture info...
            CultureInfo currentCultureInfo = CultureInfo.CurrentCulture;

            // Get field type of specific column
            Type fieldType = reader.GetFieldType(columnIndex);

            if (fieldType == typeof(string))
            {
                sValue = reader.GetString(columnIndex);
            }

            if (fieldType == typeof(object))
            {
                value = reader.GetValue(columnIndex);
            }

            // String fields are tried as long first, then decimal, then as a date in the current
            // culture and then in en-US; if nothing parses the original string is kept. Numeric
            // parsing uses the current culture, so "42" becomes a long and "42.5" a decimal where
            // '.' is the decimal separator.
            if (fieldType == typeof(string))
            {
                // Find numeric values
                if (long.TryParse(sValue, out long val))
                {
                    value = val;
                }
                else
                {
                    if (decimal.TryParse(sValue, out decimal val2))
                    {
                        value = val2;
                    }
                    else
                    {
                        // Find date-times
                        if (!string.IsNullOrWhiteSpace(dateTimeFormat)
                            && DateTime.TryParseExact(sValue, dateTimeFormat, currentCultureInfo, DateTimeStyles.None, out System.DateTime val3))
                        {
                            value = val3;
                        }
                        else
                        {
                            if (!string.IsNullOrWhiteSpace(dateTimeFormat)
                                && DateTime.TryParseExact(sValue, dateTimeFormat, new CultureInfo("en-US"), DateTimeStyles.None, out System.DateTime val4))
                            {
                                value = val4;
                            }
                            else
                            {
                                if (DateTime.TryParse(sValue, currentCultureInfo, DateTimeStyles.None, out System.DateTime val5))
                                {
                                    value = val5;
                                }
                                else
                                {
                                    if (DateTime.TryParse(sValue, new CultureInfo("en-US"), DateTimeStyles.None, out System.DateTime val6))
                                    {
                                        value = val6;
                                    }
                                    else
                                    {
                                        value = sValue;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return value;
        }

        /// <summary>
        /// Compares only the counts first; when they differ, each identity entry with no
        /// case-insensitive equal in the found list is reported, so for identity columns
        /// "Region;Year" with only Region found the message lists "Year".
        /// </summary>
        private void checkIdentityColumnsAvailability(List<string> identityColumns, List<string> identityColumnsFound)
        {
            if (identityColumnsFound.Count != identityColumns.Count)
            {
                var missingIdentityCols = new List<string>();
                foreach (var keyCol in identityColumns)
                {
                    if (!identityColumnsFound.Where(kc => kc.Equals(keyCol, StringComparison.InvariantCultureIgnoreCase)).Any())
                    {
                        missingIdentityCols.Add(keyCol);
                    }
                }

                throw new Exception($"Couldn't find the following identity-column(s) in the query-result: {string.Join(", ", missingIdentityCols)}");
            }
        }


        /// <summary>
        /// Shared by every extraction method; it supplies, from either a sample value or a field
        /// type, the target column type and the function that converts raw reader values to it.
        /// </summary>
        private IDataConverter dataConverter = new MdxDataConverter();
    }
}
