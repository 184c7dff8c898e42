using System;
using System.Collections.Generic;
using System.Linq;

namespace VELVERO.BrameLia.Server.Engine.Datasources.OleDb
{
    /// <summary>
    /// A class that represents an Ole-Db column.
    /// </summary>
    public class ColumnInfo
    {
        /// <summary>
        /// Gets or sets the database associated with this instance.
        /// </summary>
        /// <value>
        /// The database to which this instance is associated.
        /// </value>
        public String Catalog { get; set; }

        /// <summary>
        /// Gets or sets the schema in which the table or column is defined.
        /// </summary>
        /// <value>
        /// The schema in which the table or column is defined.
        /// </value>
        public String Schema { get; set; }

        /// <summary>
        /// Gets or sets the table or object.
        /// </summary>
        /// <value>
        /// The table or object.
        /// </value>
        public String Table { get; set; }

        /// <summary>
        /// Gets or sets the column.
        /// </summary>
        /// <value>
        /// The column.
        /// </value>
        public String Column { get; set; }

        /// <summary>
        /// Gets or sets the ordinal position of a column or parameter in a collection defined by a Schema Rowset. The first column or parameter is number 1, not 0.
        /// </summary>
        /// <value>
        /// The ordinal position of a column or parameter in a collection defined by a Schema Rowset.
        /// </value>
        public Int32 Ordinal { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the column or parameter is nullable.
        /// </summary>
        /// <value>
        ///   <c>true</c> if the column or parameter is nullable; otherwise, <c>false</c>.
        /// </value>
        public Boolean Nullable { get; set; }

        /// <summary>
        /// Gets or sets the type of the ODBC data.
        /// </summary>
        /// <value>
        /// The type of the ODBC data.
        /// </value>
        public String Datatype { get; set; }

        /// <summary>
        /// Gets or sets the length.
        /// </summary>
        /// <value>
        /// The length.
        /// </value>
        public Int32? Length { get; set; }

        /// <summary>
        /// Gets or sets the precision.
        /// </summary>
        /// <value>
        /// The precision.
        /// </value>
        public Int32? Precision { get; set; }

        /// <summary>
        /// Gets or sets the scale.
        /// </summary>
        /// <value>
        /// The scale.
        /// </value>
        public Int32? Scale { get; set; }

        /// <summary>
        /// Gets or sets the seconds precision of a datetime- or interval-column.
        /// </summary>
        /// <value>
        /// The date time precision.
        /// </value>
        public Int32? DateTimePrecision { get; set; }

        /// <summary>
        /// Gets or sets the items.
        /// </summary>
        /// <value>
        /// The items.
        /// </value>
        public Object[] Items { get; set; }

        /// <summary>
        /// Gets the full qualified name of the column.
        /// </summary>
        /// <value>
        /// The qualified name of the column.
        /// </value>
        public String ColumnFullname
        {
            get
            {
                var fullnameTokens = new List<String>()
                {
                    Catalog,
                    Schema,
                    Table,
                    Column
                };
                return String.Join(".", fullnameTokens.Where(tk => !String.IsNullOrWhiteSpace(tk)).ToArray());
            }
        }

        /// <summary>
        /// Gets the full qualified name of the table.
        /// </summary>
        /// <value>
        /// The qualified name of the table.
        /// </value>
        public String TableFullname
        {
            get
            {
                var fullnameTokens = new List<String>()
                {
                    Catalog,
                    Schema,
                    Table
                };
                return String.Join(".", fullnameTokens.Where(tk => !String.IsNullOrWhiteSpace(tk)).ToArray());
            }
        }
    }
}
