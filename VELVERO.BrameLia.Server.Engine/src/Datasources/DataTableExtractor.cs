/*
 * Turns a query-result DataTable into the value or table a probe asks for: one cell, a set of
 * first-row cells, the first row, chosen columns, all rows, or an aggregate. Every extractor
 * except the aggregate passes each non-null value through the conversion function the
 * IDataConverter returns for that source column's type. Null cells become DBNull.Value, and new
 * result columns take the converter's target type. Columns are named in the probe by name or by
 * zero-based index, optionally in square brackets, with several names separated by semicolons.
 * UseDataConverter replaces the shared converter only for extraction calls made after it.
 * ExtractSpecificColumns and ExtractAllRows tag identity columns with a KeyOrdinal extended
 * property.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Common;

namespace VELVERO.BrameLia.Server.Engine.Datasources
{
    public class DataTableExtractor
    {
        /// <summary>
        /// Shared by every extractor; it holds a DataConverter until UseDataConverter swaps it.
        /// </summary>
        private IDataConverter dataConverter = new DataConverter();

        /// <summary>
        /// Replaces the converter with a new instance of the given type, which
        /// Activator.CreateInstance can only build through a public parameterless constructor;
        /// returns this instance so the call can be chained onto construction.
        /// </summary>
        public DataTableExtractor UseDataConverter(Type dataConverterType)
        {
            // GetInterfaces also reports interfaces inherited through base types, so a subclass of
            // an implementing class is accepted; any other type is rejected before an instance is
            // created.
            if (!dataConverterType.GetInterfaces().Any(i => i == typeof(IDataConverter)))
            {
                throw new Exception("The dataConverterType must implement the IDataConverter-interface!");
            }

            this.dataConverter = (IDataConverter)Activator.CreateInstance(dataConverterType);

            return this;
        }

        /// <summary>
        /// Returns the converted value at row 0, column 0. A table with no rows or no columns
        /// yields null, whereas a null cell yields DBNull.Value, so callers can tell an empty
        /// result from an empty cell.
        /// </summary>
        public object ExtractFirstCell(DataTable dataTable, DynamicProbe dynamicProbe)
        {
            object retVal = null;
            if (dataTable.Rows.Count >= 1 && dataTable.Columns.Count >= 1)
            {

                // --- TRANSLATE TO REGULAR .NET TYPES ---
                var evalConversionInfo = dataConverter.GetAbstractionFromType(dataTable.Columns[0].DataType);
                // Item1 of the converter tuple is the target type and Item2 the conversion; a
                // single value needs only the conversion.
                var evalConverterFunc = evalConversionInfo.Item2;

                // --- RETRIEVE FIRST CELL ---
                retVal = dataTable.Rows[0][0];
                // DBNull is returned as is and never handed to the converter, which therefore only
                // sees real values.
                if (retVal == null || retVal == DBNull.Value)
                {
                    retVal = DBNull.Value;
                }
                else
                {
                    retVal = evalConverterFunc(retVal);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Returns one converted value from the first row, in the single column named by the probe.
        /// A token that parses as a non-negative integer is always treated as an index, so a column
        /// literally named "2" cannot be reached by name, while a negative number such as "-1"
        /// falls through to the name search.
        /// </summary>
        public object ExtractSpecificCell(DataTable dataTable, DynamicProbe dynamicProbe)
        {
            if (string.IsNullOrWhiteSpace(dynamicProbe.Column))
            {
                throw new Exception("The column to extract must be set when using the function " + dynamicProbe.Function + "!");
            }

            // Trim the passed column-name.
            // If it is enclosed in squared brackets like [Column1] remove them.
            var columnData = dynamicProbe.Column.Trim();
            // The two brackets are stripped independently, so "[Amount" and "Amount]" both become
            // "Amount".
            if (columnData.StartsWith("["))
            {
                columnData = columnData.Substring(1);
            }
            if (columnData.EndsWith("]"))
            {
                columnData = columnData.Substring(0, columnData.Length - 1);
            }

            // If the passed project is a Stirng which can be converted to an Int (a column-index), retrieve the column-index
            int columnIndex = -1;
            bool isIntIndex = int.TryParse(columnData, out columnIndex);

            object retVal = null;

            // If the column-data is a valid columnIndex find the column-value by this column-index
            bool columnFound = false;
            // The index path either sets columnFound or throws, so the not-found check below can
            // only fire after the name search.
            if (isIntIndex && columnIndex >= 0)
            {
                // Verify that the provided index is within the boundaries
                if (columnIndex >= dataTable.Columns.Count)
                {
                    // Example: index 3 on a three-column result throws and reports the allowed
                    // range as 0 to 2.
                    throw new Exception($"The column index {columnIndex} is out of the boundary. The query result only contains {dataTable.Columns.Count} column(s). Therefore specify a column index between 0 and {dataTable.Columns.Count - 1}!");
                }

                // --- TRANSLATE TO REGULAR .NET TYPES ---
                columnFound = true;
                var evalConversionInfo = dataConverter.GetAbstractionFromType(dataTable.Columns[columnIndex].DataType);
                var evalConverterFunc = evalConversionInfo.Item2;

                // With no rows retVal stays null and is turned into DBNull.Value below, so a valid
                // column on an empty result gives DBNull rather than an error.
                if (dataTable.Rows.Count > 0)
                {
                    retVal = dataTable.Rows[0][columnIndex];
                }

                if (retVal == null || retVal == DBNull.Value)
                {
                    retVal = DBNull.Value;
                }
                else
                {
                    retVal = evalConverterFunc(retVal);
                }
            }
            else // Find the column-value by evaluating the column-name
            {
                for (int i = 0; i < dataTable.Columns.Count; i++)
                {
                    // Names are compared case-insensitively with invariant culture, and the break
                    // makes the first matching column win.
                    if (dataTable.Columns[i].ColumnName.Equals(columnData, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // --- TRANSLATE TO REGULAR .NET TYPES ---
                        columnFound = true;
                        var evalConversionInfo = dataConverter.GetAbstractionFromType(dataTable.Columns[i].DataType);
                        var evalConverterFunc = evalConversionInfo.Item2;

                        if (dataTable.Rows.Count > 0)
                        {
                            retVal = dataTable.Rows[0][i];
                        }

                        if (retVal == null || retVal == DBNull.Value)
                        {
                            retVal = DBNull.Value;
                            break;
                        }

                        retVal = evalConverterFunc(retVal);
                        break;
                    }
                }

            }

            if (!columnFound)
            {
                // The message quotes the probe's original text, brackets included, not the
                // stripped name.
                throw new Exception($"The query result doesn't contain a column with the name '{dynamicProbe.Column}'!");
            }

            return retVal;
        }

        /// <summary>
        /// Builds a one-row DataTable with the first-row values of the listed columns, in the order
        /// they were listed. colNameLookup holds the upper-cased resolved names and colEvalInfos
        /// the converter tuple at the same position. That shared position is also the ordinal of
        /// the matching result column, and the row loop depends on all three staying aligned.
        /// </summary>
        public object ExtractSpecificCells(DataTable dataTable, DynamicProbe dynamicProbe)
        {
            if (string.IsNullOrWhiteSpace(dynamicProbe.Column))
            {
                throw new Exception("The column(s) to extract must be set when using the function " + dynamicProbe.Function + "!");
            }

            var resultData = new DataTable();

            // This table is used to quickly access the columns of the DataTable-Result
            List<string> colNameLookup = new List<string>();
            // This table stores additional evaluation-info calculated by a 'DataConverter' that is able to convert .NET-specific types
            List<(Type Type, Func<object, object> ConversionFunc)> colEvalInfos = new List<(Type Type, Func<object, object> ConversionFunc)>();

            // Example: "A; ;[2]" splits into "A", " " and "[2]", and the blank token is dropped
            // before any lookup.
            var columns = dynamicProbe.Column.Split(';').Where(tkn => !string.IsNullOrWhiteSpace(tkn)).ToList();
            foreach (var columnData in columns)
            {

                string columnName = columnData?.Trim();

                // Trim the passed column-name.
                // If it is enclosed in squared brackets like [Column1] remove them.
                if (!string.IsNullOrWhiteSpace(columnName))
                {
                    if (columnName.StartsWith("["))
                    {
                        columnName = columnName.Substring(1);
                    }
                    if (columnName.EndsWith("]"))
                    {
                        columnName = columnName.Substring(0, columnName.Length - 1);
                    }

                    // If the passed project is a Stirng which can be converted to an Int (a column-index), 
                    // retrieve the column-index
                    int columnIndex = -1;
                    bool isIntIndex = int.TryParse(columnName, out columnIndex);
                    // An index is turned into the source column's name here, so everything below
                    // works with names only.
                    if (isIntIndex && columnIndex >= 0)
                    {
                        // Verify that the provided index is within the boundaries
                        if (columnIndex >= dataTable.Columns.Count)
                        {
                            throw new Exception($"The column index {columnIndex} is out of the boundary. The query result only contains {dataTable.Columns.Count} column(s). Therefore specify a column index between 0 and {dataTable.Columns.Count - 1}!");
                        }

                        // Convert column-index to column-name
                        columnName = dataTable.Columns[columnIndex].ColumnName;
                    }

                    // Upper-casing lets the row loop match source columns to requests without
                    // regard to case.
                    colNameLookup.Add(columnName.ToUpper());

                    // Find the column by the column name and determine the column-type (for further work)
                    Type evalColumnType = null;
                    // There is no break here: if several source columns match ignoring case, the
                    // last one supplies the type.
                    for (int i = 0; i < dataTable.Columns.Count; i++)
                    {
                        if (dataTable.Columns[i].ColumnName.Equals(columnName, StringComparison.InvariantCultureIgnoreCase))
                        {
                            evalColumnType = dataTable.Columns[i].DataType;
                        }
                    }

                    // A name that matches no source column stops the whole extraction before any
                    // data is copied.
                    if (evalColumnType == null)
                    {
                        throw new Exception($"The query result doesn't contain a column with the name '{columnName}'!");
                    }

                    // --- TRANSLATE TO REGULAR .NET TYPES ---
                    var evalInfo = dataConverter.GetAbstractionFromType(evalColumnType);
                    colEvalInfos.Add(evalInfo);

                    // The result column keeps the spelling the probe used, or the source name when
                    // an index was given. Requesting the same column twice makes Columns.Add
                    // throw, because names within a DataTable must be unique.
                    resultData.Columns.Add(new DataColumn()
                    {
                        ColumnName = columnName,
                        Caption = columnName,
                        AllowDBNull = true,
                        DataType = evalInfo.Item1
                    });
                }
            }

            // Adding one row for the columns containing a single cell for EVERY column
            if (dataTable.Rows.Count > 0)
            {
                var row = resultData.NewRow();

                // Walks the source columns and places each requested one at its lookup position.
                // Example: for source columns A, B, C and probe "B;A" the lookup is [B, A], so
                // source A lands in result column 1 and B in result column 0.
                for (int i = 0; i < dataTable.Columns.Count; i++)
                {
                    var evalColumnName = dataTable.Columns[i].ColumnName;

                    // Only columns wich are searched should be procesed
                    if (colNameLookup.Contains(evalColumnName.ToUpper()))
                    {
                        var evalColumnIndex = colNameLookup.IndexOf(evalColumnName.ToUpper());
                        var retVal = dataTable.Rows[0][i];

                        if (retVal == null || retVal == DBNull.Value)
                        {
                            retVal = DBNull.Value;
                        }
                        else
                        {
                            // The converter tuple is taken at the lookup position, which matches
                            // the result column, not the source index i.
                            retVal = colEvalInfos[evalColumnIndex].ConversionFunc(retVal);
                        }

                        row[evalColumnIndex] = retVal;
                    }
                }

                resultData.Rows.Add(row);
            }
            return resultData;
        }

        /// <summary>
        /// Copies every column definition with its converted type and always adds exactly one row.
        /// When the source has no rows that row is all DBNull.Value, so the result is never empty.
        /// </summary>
        public object ExtractFirstRow(DataTable dataTable, DynamicProbe dynamicProbe)
        {
            var resultData = new DataTable();

            var row = new List<object>();
            for (int i = 0; i < dataTable.Columns.Count; i++)
            {

                // --- TRANSLATE TO REGULAR .NET TYPES ---
                var columnName = dataTable.Columns[i].ColumnName;
                var evalColumnType = dataTable.Columns[i].DataType;
                var evalConversionInfo = dataConverter.GetAbstractionFromType(evalColumnType);
                Type columnType = evalConversionInfo.Item1;
                Func<object, object> converterFunc = evalConversionInfo.Item2;

                // --- EXTRACT COLUMN INFORMATION ---
                resultData.Columns.Add(new DataColumn()
                {
                    ColumnName = columnName,
                    Caption = columnName,
                    AllowDBNull = true,
                    DataType = columnType
                });

                object val = null;
                if (dataTable.Rows.Count > 0)
                {
                    val = dataTable.Rows[0][i];
                }

                if (val == null || val == DBNull.Value)
                {
                    val = DBNull.Value;
                }
                else
                {
                    val = converterFunc(val);
                }

                row.Add(val);
            }

            // The value list was filled in column order, so the array lines up with the result
            // columns.
            resultData.Rows.Add(row.ToArray());

            return resultData;
        }

        /// <summary>
        /// Works like ExtractSpecificCells, but copies every source row and marks each requested
        /// column that is also an identity column with its KeyOrdinal.
        /// </summary>
        public object ExtractSpecificColumns(DataTable dataTable, DynamicProbe dynamicProbe)
        {
            if (string.IsNullOrWhiteSpace(dynamicProbe.Column))
            {
                throw new Exception("The column(s) to extract must be set when using the function " + dynamicProbe.Function + "!");
            }

            var resultData = new DataTable();

            // This table is used to quickly access the columns of the DataTable-Result
            List<string> colNameLookup = new List<string>();
            // This table stores additional evaluation-info calculated by a 'DataConverter' that is able to convert .NET-specific types
            List<(Type Type, Func<object, object> ConversionFunc)> colEvalInfos = new List<(Type Type, Func<object, object> ConversionFunc)>();

            // Identity columns are resolved before the requested ones, so an out-of-range identity
            // index throws even when every requested column is valid.
            var identityColumns = getIdentityColumns(dataTable, dynamicProbe);
            var identityColumnsFound = new List<string>();

            var columns = dynamicProbe.Column.Split(';').Where(tkn => !string.IsNullOrWhiteSpace(tkn)).ToList();
            foreach (var columnData in columns)
            {

                string fieldName = columnData?.Trim();

                // Trim the passed column-name.
                // If it is enclosed in squared brackets like [Column1] remove them.
                if (!string.IsNullOrWhiteSpace(fieldName))
                {
                    if (fieldName.StartsWith("["))
                    {
                        fieldName = fieldName.Substring(1);
                    }
                    if (fieldName.EndsWith("]"))
                    {
                        fieldName = fieldName.Substring(0, fieldName.Length - 1);
                    }

                    // --- Resolve INT-Value to Column-Name ---
                    // If the passed project is a Stirng which can be converted to an Int (a column-index), 
                    // retrieve the column-index
                    int columnIndex = -1;
                    bool isIntIndex = int.TryParse(fieldName, out columnIndex);
                    if (isIntIndex && columnIndex >= 0)
                    {
                        // Verify that the provided index is within the boundaries
                        if (columnIndex >= dataTable.Columns.Count)
                        {
                            throw new Exception($"The column index {columnIndex} is out of the boundary. The query result only contains {dataTable.Columns.Count} column(s). Therefore specify a column index between 0 and {dataTable.Columns.Count - 1}!");
                        }

                        // Convert column-index to column-name
                        fieldName = dataTable.Columns[columnIndex].ColumnName;
                    }

                    colNameLookup.Add(fieldName.ToUpper());

                    // Find the column by the column name and determine the column-type (for further work)
                    Type columnType = null;
                    string dcName = null;
                    for (int i = 0; i < dataTable.Columns.Count; i++)
                    {
                        dcName = dataTable.Columns[i].ColumnName;

                        if (dcName.Equals(fieldName, StringComparison.InvariantCultureIgnoreCase))
                        {
                            columnType = dataTable.Columns[i].DataType;
                            // The break leaves dcName holding the matched source name, which the
                            // identity comparison below relies on; otherwise it would hold the
                            // last column's name.
                            break;
                        }
                    }

                    if (columnType == null)
                    {
                        throw new Exception($"The query result doesn't contain a column with the name '{fieldName}'!");
                    }

                    // --- TRANSLATE TO REGULAR .NET TYPES ---
                    var evalColumnTypeInfo = dataConverter.GetAbstractionFromType(columnType);
                    colEvalInfos.Add(evalColumnTypeInfo);

                    // --- EXTRACT COLUMN INFORMATION ---
                    var newColumn = new DataColumn()
                    {
                        ColumnName = fieldName,
                        Caption = fieldName,
                        AllowDBNull = true,
                        DataType = evalColumnTypeInfo.Item1
                    };

                    // KeyOrdinal is the position in the identity list, not in the result. Example:
                    // identity "Id;Code" with probe "Code;Name" gives Code KeyOrdinal 1, even
                    // though it is result column 0.
                    if (identityColumns.Where(kc => kc.Equals(dcName, StringComparison.InvariantCultureIgnoreCase)).Any())
                    {
                        var keyOrdinal = identityColumns.FindIndex(kc => kc.Equals(dcName, StringComparison.InvariantCultureIgnoreCase));
                        newColumn.ExtendedProperties.Add("KeyOrdinal", keyOrdinal);
                        identityColumnsFound.Add(dcName);
                    }

                    resultData.Columns.Add(newColumn);
                }
            }

            // --- EXTRACT DATA ---
            for (int i = 0; i < dataTable.Rows.Count; i++)
            {
                // Each source row yields one result row; values are placed by lookup position, as
                // in ExtractSpecificCells.
                var row = resultData.NewRow();

                for (int j = 0; j < dataTable.Columns.Count; j++)
                {
                    var columnName = dataTable.Columns[j].ColumnName;

                    // Only columns wich are searched should be procesed
                    if (colNameLookup.Contains(columnName.ToUpper()))
                    {
                        var columnIndex = colNameLookup.IndexOf(columnName.ToUpper());
                        var retVal = dataTable.Rows[i][j];

                        if (retVal == null || retVal == DBNull.Value)
                        {
                            retVal = DBNull.Value;
                        }
                        else
                        {
                            retVal = colEvalInfos[columnIndex].ConversionFunc(retVal);
                        }

                        row[columnIndex] = retVal;
                    }
                }

                resultData.Rows.Add(row);
            }

            return resultData;
        }

        /// <summary>
        /// Copies every column and row with converted types and values, marks identity columns with
        /// KeyOrdinal, and throws if any configured identity column is missing from the result.
        /// </summary>
        public object ExtractAllRows(DataTable dataTable, DynamicProbe dynamicProbe)
        {
            var resultData = new DataTable();

            var identityColumns = getIdentityColumns(dataTable, dynamicProbe);
            var identityColumnsFound = new List<string>();

            // This table stores additional evaluation-info calculated by a 'DataConverter' that is able to convert .NET-specific types
            var colEvalInfos = new List<(Type Type, Func<object, object> ConversionFunc)>();

            for (int i = 0; i < dataTable.Columns.Count; i++)
            {
                // --- TRANSLATE TO REGULAR .NET TYPES ---
                var columnName = dataTable.Columns[i].ColumnName;
                var evalColumnType = dataTable.Columns[i].DataType;
                var evalConversionInfo = dataConverter.GetAbstractionFromType(evalColumnType);
                // colEvalInfos is indexed like the source columns, so the row loop can use the
                // column index j directly.
                colEvalInfos.Add(evalConversionInfo);

                // --- EXTRACT COLUMN INFORMATION ---
                var newColumn = new DataColumn()
                {
                    ColumnName = columnName,
                    Caption = columnName,
                    AllowDBNull = true,
                    DataType = evalConversionInfo.Item1
                };

                if (identityColumns.Where(kc => kc.Equals(columnName, StringComparison.InvariantCultureIgnoreCase)).Any())
                {
                    // Example: identity "Id;[2]" over columns Id, Name, Code resolves to [Id,
                    // Code], so Id gets KeyOrdinal 0 and Code gets 1.
                    var keyOrdinal = identityColumns.FindIndex(kc => kc.Equals(columnName, StringComparison.InvariantCultureIgnoreCase));
                    newColumn.ExtendedProperties.Add("KeyOrdinal", keyOrdinal);
                    identityColumnsFound.Add(columnName);
                }

                resultData.Columns.Add(newColumn);
            }

            // --- VALIDATE AVAILABILTY OF IDENTITY COLUMNS ---
            this.checkIdentityColumnsAvailability(identityColumns, identityColumnsFound);

            // --- EXTRACT DATA ---		
            for (int i = 0; i < dataTable.Rows.Count; i++)
            {
                var row = new List<object>();

                for (int j = 0; j < dataTable.Columns.Count; j++)
                {
                    // --- TRANSLATE TO REGULAR .NET TYPES ---
                    var retVal = dataTable.Rows[i][j];
                    if (retVal == null || retVal == DBNull.Value)
                    {
                        retVal = DBNull.Value;
                    }
                    else
                    {
                        retVal = colEvalInfos[j].ConversionFunc(retVal);
                    }

                    row.Add(retVal);
                }

                resultData.Rows.Add(row.ToArray());
            }

            return resultData;
        }

        /// <summary>
        /// Returns a scalar. For COUNT it is the row count; for any other function name it is the
        /// result of DataTable.Compute over one numeric column. In both cases the probe's Filter
        /// limits the rows when it is set. The value comes straight from DataTable and is not
        /// passed through the data converter.
        /// </summary>
        public object ExtractFunction(DataTable dataTable, DynamicProbe dynamicProbe)
        {
            if (string.IsNullOrWhiteSpace(dynamicProbe.Function))
            {
                throw new Exception("The function-property must be set when using the function " + dynamicProbe.Function + "!");
            }

            object retVal = null;

            // COUNT is matched after trimming and upper-casing, so " count " also counts rows. It
            // needs no column, and a Filter uses DataTable.Select expression syntax.
            if (dynamicProbe.Function.ToUpper().Trim() == "COUNT")
            {
                retVal = string.IsNullOrWhiteSpace(dynamicProbe.Filter) ? dataTable.Rows.Count : dataTable.Select(dynamicProbe.Filter).Length;
            }
            else
            {
                // Every function other than COUNT works on a column, so one must be named.
                if (string.IsNullOrWhiteSpace(dynamicProbe.Column))
                {
                    throw new Exception("The column-property must be set when using the function " + dynamicProbe.Function + "!");
                }

                var columnName = dynamicProbe.Column.Trim();
                if (columnName.StartsWith("["))
                {
                    columnName = columnName.Substring(1);
                }

                if (columnName.EndsWith("]"))
                {
                    columnName = columnName.Substring(0, columnName.Length - 1);
                }

                // Unlike the other extractors, a negative or out-of-range number is not an error
                // here. It is looked up as a column name, and the DataColumnCollection name
                // indexer returns null when nothing matches, which the next check catches.
                var dataColumn = int.TryParse(columnName, out var columnIndex) && columnIndex >= 0 && columnIndex < dataTable.Columns.Count
                    ? dataTable.Columns[columnIndex]
                    : dataTable.Columns[columnName];
                if (dataColumn == null)
                {
                    throw new Exception($"The result doesn't contain a column with the name '{ dynamicProbe.Column }!");
                }

                // IsNumber decides which column types are accepted; any other type is rejected
                // before Compute runs.
                if (!dataColumn.DataType.IsNumber())
                {
                    throw new Exception($"The column '{dynamicProbe.Column}' must be numeric to apply the function!");
                }

                // Inside brackets of a DataColumn expression, backslash and closing bracket must
                // be escaped with a backslash. Backslashes are doubled first so the escapes added
                // for ] are not doubled again. Example: function Sum on column Net]Price gives
                // Sum([Net\]Price]).
                var functionExpression = dynamicProbe.Function + "([" + dataColumn.ColumnName.Replace("\\", "\\\\").Replace("]", "\\]") + "])";

                // Function is used untrimmed, so it must be an aggregate name DataTable.Compute
                // understands; a null or empty Filter applies the aggregate to all rows.
                retVal = dataTable.Compute(functionExpression, dynamicProbe.Filter);
            }

            return retVal;
        }

        /// <summary>
        /// Just returns the identity-columns passed via the configuration as a streamlined version of list of strings
        /// </summary>
        private List<string> getIdentityColumns(DataTable dataTable, DynamicProbe dynamicProbe)
        {
            List<string> result = new List<string>();
            if (!string.IsNullOrEmpty(dynamicProbe.IdentityColumn))
            {
                // Each token is trimmed, blanks are dropped, brackets stripped, and a non-negative
                // integer replaced by the name of the source column at that index. Example: "Id;
                // [2]" over columns Id, Name, Code gives [Id, Code]. ToList runs this at once, so
                // a bad index throws inside this call.
                result = dynamicProbe.IdentityColumn.Trim().Split(';')
                   .Select(tkn => tkn.Trim())
                   .Where(tkn => !string.IsNullOrEmpty(tkn))
                   .Select(tkn =>
                   {
                       if (tkn.StartsWith("["))
                       {
                           tkn = tkn.Substring(1);
                       }
                       if (tkn.EndsWith("]"))
                       {
                           tkn = tkn.Substring(0, tkn.Length - 1);
                       }

                       // ENHANCEMENT: By providing a column index as IdentityColumn-Configuration the column name, at the position of the column index, will returned
                       int columnIndex = -1;
                       if (int.TryParse(tkn, out columnIndex) && columnIndex >= 0)
                       {
                           if (columnIndex >= dataTable.Columns.Count)
                           {
                               throw new Exception($"The identity-column index {columnIndex} is out of the boundary. The query result only contains {dataTable.Columns.Count} column(s). Therefore specify an identity-column index between 0 and {dataTable.Columns.Count - 1}!");
                           }

                           tkn = dataTable.Columns[columnIndex].ColumnName;
                       }

                       return tkn;
                   })
                   .ToList<string>();
            }

            return result;
        }

        /// <summary>
        /// Only the counts are compared first. When they differ, every configured identity column
        /// absent from the found list is collected case-insensitively, and the method throws naming
        /// them.
        /// </summary>
        private void checkIdentityColumnsAvailability(List<string> identityColumns, List<string> identityColumnsFound)
        {
            if (identityColumnsFound.Count != identityColumns.Count)
            {
                List<string> unavailableColumns = new List<string>();
                foreach (var keyCol in identityColumns)
                {
                    if (!identityColumnsFound.Where(kc => kc.Equals(keyCol, StringComparison.InvariantCultureIgnoreCase)).Any())
                    {
                        unavailableColumns.Add(keyCol);
                    }
                }

                throw new Exception($"Couldn't find the following identity-column(s) in the query-result: " + string.Join(", ", unavailableColumns));
            }
        }
    }
}
