namespace VELVERO.BrameLia.Server.Domain
{
    /// <summary>
    /// Which part of a query result a dynamic probe takes, stored upper-case in Probes_Dynamic.Extraction.
    /// </summary>
    public enum ProbeExtraction
    {
        NotSet,
        FirstCell,
        SpecificCell,
        SpecificCells,
        SpecificCellsPivoted,
        FirstRow,
        SpecificColumns,
        AllRows,
        Function,
        DataFrame,
        NonQuery
    }
}
