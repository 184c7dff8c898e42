namespace VELVERO.BrameLia.Server.Domain
{
    /// <summary>
    /// The kind of a datasource, stored upper-case in Datasources.Type.
    /// </summary>
    public enum DatasourceType
    {
        OleDb,
        Sqloledb,
        AzureDWH,
        Fireboltdb,
        Odbc,
        Teradata,
        Rest,
        Sap,
        SAPTable,
        Dataverse,
        Textfile,
        Excel
    }
}
