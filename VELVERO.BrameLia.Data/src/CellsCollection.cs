/*
 * Reads one DataRow's cells by column name or position, wrapping each raw value in a new Data
 * object for typed conversion.
 */
using System.Collections.Generic;
using System.Data;

namespace VELVERO.BrameLia.Data
{
    public class CellsCollection
    {
        private readonly DataRow dataRow;
        private readonly List<DataColumn> columns;

        public CellsCollection(DataRow dataRow, List<DataColumn> columns)
        {
            this.dataRow = dataRow;
            this.columns = columns;
        }

        public Data this[string columnName]
        {
            // Unknown column names throw from the DataRow indexer, not here.
            get { return new Data(dataRow[columnName]); }

        }
        public Data this[int columnIndex]
        {
            get { return new Data(dataRow[columnIndex]); }
        }
    }
}
