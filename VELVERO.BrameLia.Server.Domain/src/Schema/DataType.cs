/*
 * Names column types by position: with no explicit values, Boolean is 0 and Guid is 20, so
 * inserting or reordering a member changes the number of every later one.
 */
namespace VELVERO.BrameLia.Server.Domain.Schema
{
    /// <summary>
    /// The provider-independent data types of catalog columns.
    /// </summary>
    public enum DataType
    {
        Boolean,
        Integer8,
        Integer16,
        Integer32,
        Integer64,
        Real,
        Double,
        Decimal,
        Date,
        Time,
        DateTime,
        Char,
        VarChar,
        LongVarChar,
        NChar,
        NVarChar,
        LongNVarChar,
        Binary,
        VarBinary,
        LongVarBinary,
        Guid
    }
}
