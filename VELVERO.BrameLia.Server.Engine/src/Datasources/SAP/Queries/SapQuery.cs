/*
 * Holds a query's name, description and user group as plain settable properties.
 */
namespace VELVERO.BrameLia.Server.Engine.Datasources.SAP.Queries
{
    public class SapQuery
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Usergroup { get; set; }
    }
}
