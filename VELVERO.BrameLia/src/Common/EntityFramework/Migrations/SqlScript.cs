/*
 * Plain data holders for migration scripts: each entry ties Id, MigrationId and Description to one
 * Sql text for Up and one for Down.
 */
namespace VELVERO.BrameLia.Common.EntityFramework.Migrations
{
    public class SqlScript
    {
        public string Id { get; set; }
        public string MigrationId { get; set; }
        public string Description { get; set; }
        public SqlScriptImplementation Up { get; set; }
        public SqlScriptImplementation Down { get; set; }
    }


    public class SqlScriptImplementation
    {
        public string Sql { get; set; }
    }
}
