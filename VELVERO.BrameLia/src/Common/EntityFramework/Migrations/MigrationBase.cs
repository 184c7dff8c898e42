using Microsoft.EntityFrameworkCore.Migrations;

namespace VELVERO.BrameLia.Common.EntityFramework.Migrations
{
    /// <summary>
    /// Base of the migrations that run stored SQL scripts besides their schema operations.
    /// </summary>
    public abstract class MigrationBase : Migration
    {
        protected MigrationBase()
        {
            SqlScriptMigrator = new SqlScriptMigrator(GetType().Assembly);
        }

        protected SqlScriptMigrator SqlScriptMigrator { get; }
    }
}
