/*
 * Describes one workspace column by name and CLR type, and translates between CLR types and SQLite
 * column types in both directions. NativeDataType turns the CLR type into TEXT, INTEGER, NUMERIC
 * or REAL for CREATE TABLE statements. FromNative parses a "name TYPE" column definition back into
 * a column. The two mappings are not symmetric: INTEGER reads back as Int64 and NUMERIC as
 * decimal, whatever CLR type produced them.
 */
using System;
using System.Linq;

namespace VELVERO.BrameLia.Server.Engine.Workspaces.Metadata
{
    public class WorkspaceTableColumn
    {
        /// <summary>
        /// Contains the name of the workspace-table-column.
        /// </summary>
        public string Name { get; set; }
        
        /// <summary>
        /// Contains the .NET-datatype of the workspace-table-column.
        /// </summary>
        public Type DataType { get; set; }

        /// <summary>
        /// Contains the native datatype of the underlying database of the workspace. For example 'TEXT' for the CLRType 'string'.
        /// </summary>
        public string NativeDataType
        {
            get
            {
                // Matching is on the lower-cased simple type name, so nullable wrappers (name
                // "Nullable`1") and unlisted types such as Guid fall through to the exception.
                switch (this.DataType.Name.ToLower())
                {
                    case "char":
                    case "string":
                        return "TEXT";
                    case "bool":
                    case "boolean":
                    case "byte":
                    case "sbyte":
                    case "int16":
                    case "int32":
                    case "int64":
                    case "uint16":
                    case "uint32":
                    case "uint64":
                        return "INTEGER";
                    case "datetime":
                    case "decimal":
                        return "NUMERIC";
                    case "float":
                    case "single":
                    case "double":
                        return "REAL";
                    default:
                        throw new Exception("The Type '" + this.DataType.Name + "' cannot be translated to a SQLite-datatype!");
                }
            }
        }

        public static WorkspaceTableColumn FromNative(string native)
        {
            // Splits on spaces and drops empty pieces, so "Amount   NUM" gives ["Amount","NUM"].
            // The first piece is the name and the second is the type; a definition with fewer than
            // two pieces throws when indexed.
            var attributes = native.Split(' ').Select(t => t.Trim()).Where(t => !String.IsNullOrWhiteSpace(t)).ToList();
            var columnName = attributes[0];
            var nativeDatatype = attributes[1];
            Type clrDatatype = null;
            // Type keywords are compared case-insensitively, and any keyword not listed here
            // leaves DataType null.
            switch (nativeDatatype.ToUpper())
            {
                case "REAL":
                    clrDatatype = typeof(double);
                    break;
                case "NUMERIC":
                case "NUM":
                    clrDatatype = typeof(decimal);
                    break;
                case "INTEGER":
                case "INT":
                    clrDatatype = typeof(Int64);
                    break;
                case "TEXT":
                    clrDatatype = typeof(string);
                    break;
            }
            return new WorkspaceTableColumn()
            {
                Name = columnName,
                DataType = clrDatatype
            };
        }
    }
}
