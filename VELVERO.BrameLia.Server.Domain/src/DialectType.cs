namespace VELVERO.BrameLia.Server.Domain
{
    /// <summary>
    /// The query dialect of a datasource; the values are the ids of the Dialects rows.
    /// </summary>
    public enum DialectType
    {
        Generic = 1,
        Mssql = 2,
        Mdx = 3,
        Dax = 4,
        Plsql = 5,
        Teradata = 6,
        SapRfc = 7,
        RestGet = 8,
        OData = 9,
        Csv = 10,
        Xlsx = 11,
        Filesystem = 12
    }
}
