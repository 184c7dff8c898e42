/*
 * Looks up a named SQL script for a migration in the assembly's embedded JSON resources and adds
 * its Up or Down SQL to a MigrationBuilder. Both public methods share one search, which reads the
 * resources again on every call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore.Migrations;
using Newtonsoft.Json;

namespace VELVERO.BrameLia.Common.EntityFramework.Migrations
{
    /// <summary>
    /// Adds the Up or Down SQL of a stored <see cref="SqlScript"/> to a migration. The scripts are read from the
    /// embedded resources of the migrations' assembly whose names end with ".sqlscripts.json" (a JSON array of SqlScript).
    /// </summary>
    public class SqlScriptMigrator
    {
        private readonly Assembly assembly;

        public SqlScriptMigrator(Assembly assembly)
        {
            this.assembly = assembly;
        }

        /// <summary>
        /// Throws through findScriptAsync when no script matches; the Up SQL is added to the
        /// migration's operations, not run at this point.
        /// </summary>
        public async Task ExecuteSqlScriptAsync(MigrationBuilder migrationBuilder, string migrationId, string name)
        {
            var script = await findScriptAsync(migrationId, name);
            migrationBuilder.Sql(script.Up.Sql);
        }

        public async Task UndoSqlScriptAsync(MigrationBuilder migrationBuilder, string migrationId, string name)
        {
            var script = await findScriptAsync(migrationId, name);
            // Down is optional: with no Down or no Down SQL, undoing adds nothing.
            if (script.Down?.Sql != null)
            {
                migrationBuilder.Sql(script.Down.Sql);
            }
        }

        private async Task<SqlScript> findScriptAsync(string migrationId, string name)
        {
            // Resources are scanned in manifest order and the first matching script wins, so a
            // duplicate MigrationId and Id pair in a later file is never used; the suffix test
            // ignores case.
            foreach (var resourceName in assembly.GetManifestResourceNames().Where(n => n.EndsWith(".sqlscripts.json", StringComparison.OrdinalIgnoreCase)))
            {
                using (var reader = new StreamReader(assembly.GetManifestResourceStream(resourceName)))
                {
                    var scripts = JsonConvert.DeserializeObject<List<SqlScript>>(await reader.ReadToEndAsync());
                    // A resource that deserializes to null is skipped.
                    var script = scripts?.FirstOrDefault(s => s.MigrationId == migrationId && s.Id == name);
                    if (script != null)
                    {
                        return script;
                    }
                }
            }

            throw new InvalidOperationException($"The SQL script '{name}' of the migration '{migrationId}' doesn't exist!");
        }
    }
}
