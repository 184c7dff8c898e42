/*
 * Reads a data-reader result into a single value or a DataTable, driven by a DynamicProbe's
 * Column, IdentityColumn, Function and Filter settings. For each column it asks the current
 * IDataConverter for a target type and a conversion delegate, turns null or DBNull into
 * DBNull.Value and converts every other value. A column may be given as a name, optionally in
 * square brackets, or as a non-negative zero-based index, and names match case-insensitively. The
 * table-producing methods tag identity columns with a "KeyOrdinal" extended property and throw
 * when a listed identity column is missing. Each Extract method calls Read itself, so the reader
 * is consumed by the call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using VELVERO.BrameLia.Common;
using VELVERO.BrameLia.Server.Domain;

namespace VELVERO.BrameLia.Server.Engine.Datasources
{
    public class DataReaderExtractor
    {
        /// <summary>
        /// Used by every Extract call on this instance until UseDataConverter replaces it.
        /// </summary>
        private IDataConverter dataConverter = new DataConverter();

        /// <summary>
        /// Only checks that the type implements IDataConverter; Activator.CreateInstance then needs
        /// a public parameterless constructor and throws otherwise. Returns this so the call can be
        /// chained before an Extract call.
        /// </summary>
        public DataReaderExtractor UseDataConverter(Type dataConverterType)
        {
            if (!dataConverterType.GetInterfaces().Any(i => i == typeof(IDataConverter)))
            {
                throw new Exception("The dataConverterType must implement the IDataConverter-interface!");
            }

            dataConverter = (IDataConverter) Activator.CreateInstance(dataConverterType);
            return this;
        }

        /// <summary>
        /// Returns the converted value of column 0 in the first row. It yields DBNull.Value when
        /// there is no row, when the result has no columns or when the cell is null.
        /// </summary>
        public Object ExtractFirstCell(IDataReader reader, DynamicProbe dynamicProbe)
        {
            if (!reader.Read())  // first row doesn't exist
            {
                return DBNull.Value;
            }

            Object value = DBNull.Value;
            if (reader.FieldCount >= 1)
            {
                var csharpType = reader.GetFieldType(0);
                // The converter lookup runs before the null check, so a column of an unsupported
                // type throws even if its cell is null.
                var convertDelegate = dataConverter.GetAbstractionFromType(csharpType).Item2;
                value = reader.GetValue(0);

                if (value == null || value == DBNull.Value)
                {
                    value = DBNull.Value;
                }
                else
                {
                    value = convertDelegate.Invoke(value);
                }
            }

            return value;
        }

        /// <summary>
        /// Returns one converted cell of the first row, picked by index or by name. With no rows
        /// the column is still validated and the result is DBNull.Value; e.g. Column "[2]" is
        /// stripped to "2" and reads index 2, and "[Amount]" reads the column named Amount in any
        /// casing.
        /// </summary>
        public Object ExtractSpecificCell(IDataReader reader, DynamicProbe dynamicProbe)
        {
            if (String.IsNullOrWhiteSpace(dynamicProbe.Column))
            {
                throw new Exception("The column to extract must be set when using the function " + dynamicProbe.Function + "!");
            }

            Boolean firstRowExist = false;
            // The row is read before the column is resolved; the column lookup itself needs only
            // the schema, so an empty result still gets its column checked.
            if (reader.Read())
            {
                firstRowExist = true;
            }

            String columnName = dynamicProbe.Column.Trim();
            // At most one leading and one trailing bracket are stripped, each independently, so
            // "[Name" and "Name]" both become "Name".
            if (columnName.StartsWith("["))
            {
                columnName = columnName.Substring(1);
            }

            if (columnName.EndsWith("]"))
            {
                columnName = columnName.Substring(0, columnName.Length - 1);
            }

            var columnIndex = -1;
            // A negative number such as "-1" parses but fails the >= 0 test and is looked up as a
            // column name instead.
            var parsed = int.TryParse(columnName, out columnIndex);

            Object value = null;
            Boolean found = false;
            if (parsed && columnIndex >= 0)
            {
                // E.g. with 3 columns index 3 is rejected, and the message names the range 0 to 2.
                if (columnIndex >= reader.FieldCount)
                {
                    throw new Exception($"The column index {columnIndex} is out of the boundary. The query result only contains {reader.FieldCount} column(s). Therefore specify a column index between 0 and {reader.FieldCount - 1}!");
                }

                found = true;

                var csharpType = reader.GetFieldType(columnIndex);
                var convertDelegate = dataConverter.GetAbstractionFromType(csharpType).Item2;

                // Without a row, value stays null and becomes DBNull.Value just below.
                if (firstRowExist)
                {
                    value = reader.GetValue(columnIndex);
                }

                if (value == null || value == DBNull.Value)
                {
                    value = DBNull.Value;
                }
                else
                {
                    value = convertDelegate.Invoke(value);
                }
            }
            else
            {
                // The first column whose name matches wins; the break stops later duplicates from
                // overwriting it.
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    if (reader.GetName(i).Equals(columnName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        found = true;

                        var csharpType = reader.GetFieldType(i);
                        var convertDelegate = dataConverter.GetAbstractionFromType(csharpType).Item2;

                        if (firstRowExist)
                        {
                            value = reader.GetValue(i);
                        }

                        if (value == null || value == DBNull.Value)
                        {
                            value = DBNull.Value;
                            break;
                        }
                        else
                        {
                            value = convertDelegate.Invoke(value);
                            break;
                        }
                    }
                }
            }

            // found is set only when an index or name resolved, so an unknown column throws even
            // when the result has no rows.
            if (!found)
            {
                throw new Exception("The query result doesn't contain a column with the name '" + dynamicProbe.Column + "'!");
            }

            return value;
        }

        /// <summary>
        /// Builds a one-row DataTable holding only the columns listed in Column, separated by ';',
        /// in the listed order. Only the first reader row is copied, and the table has no rows when
        /// the reader returns none.
        /// </summary>
        public Object ExtractSpecificCells(IDataReader reader, DynamicProbe dynamicProbe)
        {
            if (String.IsNullOrWhiteSpace(dynamicProbe.Column))
            {
                throw new Exception("The column(s) to extract must be set when using the function " + dynamicProbe.Function + "!");
            }

            DataTable result = new DataTable();
            List<String> neededColumns = new List<String>();
            List<(Type, Func<Object, Object>)> convertDelegates = new List<(Type, Func<object, object>)>();
            // Empty or whitespace tokens are dropped, e.g. "Id; [Name];;2" yields Id, Name and the
            // column at index 2.
            foreach (var col in dynamicProbe.Column.Split(';').Where(tkn => !String.IsNullOrWhiteSpace(tkn)).ToList())
            {
                var columnName = col?.Trim();

                if (String.IsNullOrWhiteSpace(columnName))
                    continue;

                if (columnName.StartsWith("["))
                {
                    columnName = columnName.Substring(1);
                }

                if (columnName.EndsWith("]"))
                {
                    columnName = columnName.Substring(0, columnName.Length - 1);
                }

                var columnIndex = -1;
                var parsed = int.TryParse(columnName, out columnIndex);

                if (parsed && columnIndex >= 0)
                {
                    if (columnIndex >= reader.FieldCount)
                    {
                        throw new Exception($"The column index {columnIndex} is out of the boundary. The query result only contains {reader.FieldCount} column(s). Therefore specify a column index between 0 and {reader.FieldCount - 1}!");
                    }

                    // An index is turned into the reader's column name so both forms share the
                    // name-based lookup below.
                    columnName = reader.GetName(columnIndex);
                }

                // The position in neededColumns equals the result table's column index and the
                // index into convertDelegates; all three lists grow together.
                neededColumns.Add(columnName.ToUpper());

                Type csharpType = null;
                // This loop has no break, so if the reader has several columns with the same name,
                // the last one's type is used.
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    if (reader.GetName(i).Equals(columnName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        csharpType = reader.GetFieldType(i);
                    }
                }

                if (csharpType == null)
                {
                    throw new Exception("The query result doesn't contain a column with the name '" + columnName + "'!");
                }

                var convertDelegate = dataConverter.GetAbstractionFromType(csharpType);
                convertDelegates.Add(convertDelegate);

                // Listing the same column twice adds a second column with an identical name, which
                // DataTable rejects with a DuplicateNameException.
                result.Columns.Add(new DataColumn { ColumnName = columnName, Caption = columnName, AllowDBNull = true, DataType = convertDelegate.Item1 });
            }

            // Only the first row is read; any further rows stay unread.
            if (reader.Read())
            {
                DataRow row = result.NewRow();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    String columnName = reader.GetName(i);
                    // Each reader column is matched to its table position through the upper-cased
                    // name, and IndexOf returns the first listed position.
                    if (neededColumns.Contains(columnName.ToUpper()))
                    {
                        var tabIndex = neededColumns.IndexOf(columnName.ToUpper());

                        var value = reader.GetValue(i);
                        if (value == null || value == DBNull.Value)
                        {
                            value = DBNull.Value;
                        }
                        else
                        {
                            value = convertDelegates[tabIndex].Item2.Invoke(value);
                        }

                        row[tabIndex] = value;
                    }
                }

                result.Rows.Add(row);
            }

            return result;
        }

        /// <summary>
        /// Copies the full schema and only the first row into a DataTable. The table has no rows
        /// when the reader returns none.
        /// </summary>
        public Object ExtractFirstRow(IDataReader reader, DynamicProbe dynamicProbe)
        {
            DataTable result = new DataTable();
            // Identity columns are resolved before the schema loop because the loop tags matching
            // columns as it adds them.
            List<String> identityColumns = getIdentityColumns(reader, dynamicProbe);
            List<(Type, Func<Object, Object>)> convertDelegates = new List<(Type, Func<object, object>)>();
            List<String> foundIdentityColumns = new List<String>();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                String fieldName = reader.GetName(i);
                var csharpType = reader.GetFieldType(i);
                var convertDelegate = dataConverter.GetAbstractionFromType(csharpType);
                convertDelegates.Add(convertDelegate);

                DataColumn col = new DataColumn { ColumnName = fieldName, Caption = fieldName, AllowDBNull = true, DataType = convertDelegate.Item1 };
                // KeyOrdinal is the position within the IdentityColumn list, not the reader
                // position; e.g. IdentityColumn "Region;Id" gives Region 0 and Id 1 wherever they
                // appear in the result.
                if (identityColumns.Where(kc => kc.Equals(fieldName, StringComparison.InvariantCultureIgnoreCase)).Any())
                {
                    int ordinal = identityColumns.FindIndex(kc => kc.Equals(fieldName, StringComparison.InvariantCultureIgnoreCase));
                    col.ExtendedProperties.Add("KeyOrdinal", ordinal);
                    foundIdentityColumns.Add(fieldName);
                }

                result.Columns.Add(col);
            }

            // Runs after every column has been seen, so a missing identity column throws before
            // any row is read.
            checkIdentityColumnsAvailability(identityColumns, foundIdentityColumns);

            if (reader.Read())
            {
                var row = new List<Object>();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    var value = reader.GetValue(i);
                    if (value == null || value == DBNull.Value)
                    {
                        value = DBNull.Value;
                    }
                    else
                    {
                        value = convertDelegates[i].Item2.Invoke(value);
                    }

                    row.Add(value);
                }
                // The array follows reader column order, which matches the table because columns
                // were added in that same order.
                result.Rows.Add(row.ToArray());
            }

            return result;
        }

        /// <summary>
        /// Like ExtractSpecificCells, but it copies every row and tags identity columns. An
        /// identity column that is not also listed in Column is never tagged, so the availability
        /// check throws for it.
        /// </summary>
        public Object ExtractSpecificColumns(IDataReader reader, DynamicProbe dynamicProbe)
        {
            if (String.IsNullOrWhiteSpace(dynamicProbe.Column))
            {
                throw new Exception("The column(s) to extract must be set when using the function " + dynamicProbe.Function + "!");
            }

            DataTable result = new DataTable();
            List<String> neededColumns = new List<String>();
            List<(Type, Func<Object, Object>)> convertDelegates = new List<(Type, Func<object, object>)>();

            //identityColumns
            List<String> identityColumns = getIdentityColumns(reader, dynamicProbe);
            List<String> foundIdentityColumns = new List<String>();

            foreach (var col in dynamicProbe.Column.Split(';').Where(tkn => !String.IsNullOrWhiteSpace(tkn)).ToList())
            {
                var columnName = col?.Trim();

                if (String.IsNullOrWhiteSpace(columnName))
                    continue;

                if (columnName.StartsWith("["))
                {
                    columnName = columnName.Substring(1);
                }

                if (columnName.EndsWith("]"))
                {
                    columnName = columnName.Substring(0, columnName.Length - 1);
                }

                var columnIndex = -1;
                var parsed = int.TryParse(columnName, out columnIndex);

                if (parsed && columnIndex >= 0)
                {
                    if (columnIndex >= reader.FieldCount)
                    {
                        throw new Exception($"The column index {columnIndex} is out of the boundary. The query result only contains {reader.FieldCount} column(s). Therefore specify a column index between 0 and {reader.FieldCount - 1}!");
                    }

                    columnName = reader.GetName(columnIndex);
                }

                neededColumns.Add(columnName.ToUpper());

                Type csharpType = null;
                // After the break, fieldName holds the matched reader name, which the identity
                // check below compares against.
                string fieldName = null;
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    fieldName = reader.GetName(i);
                    if (fieldName.Equals(columnName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        csharpType = reader.GetFieldType(i);
                        break;
                    }
                }

                if (csharpType == null)
                {
                    throw new Exception("The query result doesn't contain a column with the name '" + columnName + "'!");
                }

                var convertDelegate = dataConverter.GetAbstractionFromType(csharpType);
                convertDelegates.Add(convertDelegate);

                DataColumn resCol = new DataColumn { ColumnName = columnName, Caption = columnName, AllowDBNull = true, DataType = convertDelegate.Item1 };
                // Only selected columns can be tagged as identity columns.
                if (identityColumns.Where(kc => kc.Equals(fieldName, StringComparison.InvariantCultureIgnoreCase)).Any())
                {
                    int ordinal = identityColumns.FindIndex(kc => kc.Equals(fieldName, StringComparison.InvariantCultureIgnoreCase));
                    resCol.ExtendedProperties.Add("KeyOrdinal", ordinal);
                    foundIdentityColumns.Add(fieldName);
                }

                result.Columns.Add(resCol);
            }

            checkIdentityColumnsAvailability(identityColumns, foundIdentityColumns);

            // Unlike ExtractSpecificCells, every remaining row is copied.
            while (reader.Read())
            {
                DataRow row = result.NewRow();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    String columnName = reader.GetName(i);
                    if (neededColumns.Contains(columnName.ToUpper()))
                    {
                        var tabIndex = neededColumns.IndexOf(columnName.ToUpper());

                        var value = reader.GetValue(i);
                        if (value == null || value == DBNull.Value)
                        {
                            value = DBNull.Value;
                        }
                        else
                        {
                            value = convertDelegates[tabIndex].Item2.Invoke(value);
                        }

                        row[tabIndex] = value;
                    }
                }

                result.Rows.Add(row);
            }

            return result;
        }

        /// <summary>
        /// Copies the full result, every column and every row, into a DataTable with identity
        /// columns tagged. ExtractFunction uses this as its input.
        /// </summary>
        public Object ExtractAllRows(IDataReader reader, DynamicProbe dynamicProbe)
        {
            DataTable result = new DataTable();
            List<String> identityColumns = getIdentityColumns(reader, dynamicProbe);
            List<(Type, Func<Object, Object>)> convertDelegates = new List<(Type, Func<object, object>)>();
            List<String> foundIdentityColumns = new List<String>();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                String fieldName = reader.GetName(i);
                var csharpType = reader.GetFieldType(i);
                var convertDelegate = dataConverter.GetAbstractionFromType(csharpType);
                convertDelegates.Add(convertDelegate);

                DataColumn col = new DataColumn { ColumnName = fieldName, Caption = fieldName, AllowDBNull = true, DataType = convertDelegate.Item1 };
                if (identityColumns.Where(kc => kc.Equals(fieldName, StringComparison.InvariantCultureIgnoreCase)).Any())
                {
                    int ordinal = identityColumns.FindIndex(kc => kc.Equals(fieldName, StringComparison.InvariantCultureIgnoreCase));
                    col.ExtendedProperties.Add("KeyOrdinal", ordinal);
                    foundIdentityColumns.Add(fieldName);
                }

                result.Columns.Add(col);
            }

            checkIdentityColumnsAvailability(identityColumns, foundIdentityColumns);

            while (reader.Read())
            {
                var row = new List<Object>();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    var value = reader.GetValue(i);
                    if (value == null || value == DBNull.Value)
                    {
                        value = DBNull.Value;
                    }
                    else
                    {
                        value = convertDelegates[i].Item2.Invoke(value);
                    }

                    row.Add(value);
                }
                result.Rows.Add(row.ToArray());
            }

            return result;
        }

        /// <summary>
        /// Loads all rows through ExtractAllRows and then either counts rows or evaluates an
        /// aggregate over one numeric column. In both cases Filter serves as the DataTable row
        /// filter.
        /// </summary>
        public Object ExtractFunction(IDataReader reader, DynamicProbe dynamicProbe)
        {
            if (String.IsNullOrWhiteSpace(dynamicProbe.Function))
            {
                throw new Exception("The function-property must be set when using the function " + dynamicProbe.Function + "!");
            }

            // ExtractAllRows also validates the identity columns, so a bad IdentityColumn fails
            // here even for a plain count.
            var allRows = (DataTable)this.ExtractAllRows(reader, dynamicProbe);
            Object result = null;

            if (dynamicProbe.Function.ToUpper().Trim() == "COUNT")
            {
                // COUNT ignores Column and counts the rows DataTable.Select returns for Filter; an
                // empty filter selects all rows.
                result = allRows.Select(dynamicProbe.Filter).Length;
            }
            else
            {
                if (String.IsNullOrWhiteSpace(dynamicProbe.Column))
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

                // A number is used as an index only inside the table's range; otherwise the text
                // is looked up as a name. E.g. "[1]" on a three-column table picks the second
                // column, while "7" is looked up as a column named 7, and a missing name yields
                // null.
                var column = int.TryParse(columnName, out var columnIndex) && columnIndex >= 0 && columnIndex < allRows.Columns.Count
                    ? allRows.Columns[columnIndex]
                    : allRows.Columns[columnName];
                if (column == null)
                {
                    throw new Exception("The result doesn't contain a column with the name '" + dynamicProbe.Column + "!");
                }

                // After conversion, numeric reader types arrive as Int64 or Decimal columns.
                if (!column.DataType.IsNumber())
                {
                    throw new Exception("The column '" + dynamicProbe.Column + "' must be numeric to apply the function!");
                }

                // Backslash and ']' are escaped so the bracketed name parses inside a DataTable
                // expression; e.g. Function "Sum" with column "Net]Price" yields
                // "Sum([Net\]Price])". The function text is inserted as given.
                string expression = dynamicProbe.Function + "([" + column.ColumnName.Replace("\\", "\\\\").Replace("]", "\\]") + "])";
                result = allRows.Compute(expression, dynamicProbe.Filter);
            }

            return result;
        }

        /// <summary>
        /// Splits IdentityColumn on ';', trims each token, drops empty ones, strips one outer
        /// bracket on each side and turns non-negative indexes into reader column names. It returns
        /// an empty list when IdentityColumn is null or empty, and it throws for an index at or
        /// beyond FieldCount.
        /// </summary>
        private List<String> getIdentityColumns(IDataReader reader, DynamicProbe dynamicProbe)
        {
            List<String> result = new List<String>();
            if (!String.IsNullOrEmpty(dynamicProbe.IdentityColumn))
            {
                result = dynamicProbe
                    .IdentityColumn
                    .Trim()
                    .Split(';')
                    .Select(tkn => tkn.Trim())
                    .Where(tkn => !String.IsNullOrEmpty(tkn))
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

                        var identityColumnIndex = -1;
                        var parsed = int.TryParse(tkn, out identityColumnIndex);

                        if (parsed && identityColumnIndex >= 0)
                        {
                            if (identityColumnIndex >= reader.FieldCount)
                            {
                                throw new Exception($"The identity-column index {identityColumnIndex} is out of the boundary. The query result only contains {reader.FieldCount} column(s). Therefore specify an identity-column index between 0 and {reader.FieldCount - 1}!");
                            }

                            tkn = reader.GetName(identityColumnIndex);
                        }

                        return tkn;
                    }).ToList();
            }

            return result;
        }

        /// <summary>
        /// Throws when the number of identity columns found differs from the number requested,
        /// listing each requested name that has no case-insensitive match among the found ones.
        /// </summary>
        private void checkIdentityColumnsAvailability(List<String> identityColumns, List<String> identityColumnsFound)
        {
            if (identityColumnsFound.Count != identityColumns.Count)
            {
                var notFoundKeyColumns = new List<string>();
                foreach (var keyCol in identityColumns)
                {
                    if (!identityColumnsFound.Where(kc => kc.Equals(keyCol, StringComparison.InvariantCultureIgnoreCase)).Any())
                    {
                        notFoundKeyColumns.Add(keyCol);
                    }
                }

                throw new Exception("Couldn't find the following identity-column(s) in the query-result: " + String.Join(", ", notFoundKeyColumns));
            }
        }
    }
}
