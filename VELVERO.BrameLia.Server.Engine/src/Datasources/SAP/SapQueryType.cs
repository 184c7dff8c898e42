/*
 * Distinguishes the three kinds of request a SAP datasource can run.
 */
namespace VELVERO.BrameLia.Server.Engine.Datasources.SAP
{
    public enum SapQueryType
    {
        Query,
        RFC,
        BAPI
    }
}
