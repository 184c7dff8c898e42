/*
 * Holds the settings of one column as settable properties: a name, a data type and a format kept
 * as text, an optional fixed length and an enabled flag, with only a parameterless constructor.
 */
using System;
using NPOI.HSSF.UserModel;
using NPOI.SS.Formula.Functions;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using ExcelNPOI = NPOI.SS.UserModel;
using ExcelDAL = VELVERO.BrameLia.Server.Engine.Datasources.Excel;
using VELVERO.BrameLia.Server.Engine.Datasources;
using VELVERO.BrameLia.Server.Domain;


namespace VELVERO.BrameLia.Server.Engine.Datasources.Excel
{
    public class ColumnDefinition
    {
        public String Name { get; set; }

        public String DataType { get; set; }

        public String Format { get; set; }

        public int? FixedLength { get; set; }

        public Boolean IsEnabled { get; set; }

        #region Constructors 

        public ColumnDefinition( )
        {

        }
        #endregion
    }

}
