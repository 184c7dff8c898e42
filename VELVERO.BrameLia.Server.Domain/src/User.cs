/*
 * Defines the identity user with name and import fields, a per-user key/value setting row, and a
 * design-time factory for the IdentityServer configuration store context. The factory walks upward
 * from the working directory to the nearest folder named source, reads the server project's shared
 * settings file and then a personal one named after the current OS user, and builds a SQL Server
 * context from the Database:Connection value.
 */
using System;
using System.ComponentModel.DataAnnotations;
using VELVERO.BrameLia.Common;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.Extensions.Configuration;

using Serilog;
using System.Reflection;
using IdentityServer4.EntityFramework.DbContexts;
using IdentityServer4.EntityFramework.Options;
using IdentityServer4.EntityFramework.Stores;
using IdentityServer4.Stores;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using System.ComponentModel.DataAnnotations.Schema;
using System.IO;
using Newtonsoft.Json;

namespace VELVERO.BrameLia.Server.Domain
{
    /// <summary>
    /// Class User.
    /// </summary>
    public class User : IdentityUser
    {
        [MaxLength(200)]
        public string Firstname { get; set; }

        [MaxLength(200)]
        public string Lastname { get; set; }

        [MaxLength(400)]
        public string Fullname { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the instance is enabled.
        /// </summary>
        /// <value>A value indicating whether the instance is enabled.</value>
        [Required]
        public bool IsEnabled { get; set; }

        [MaxLength(200)]
        public string ImportId { get; set; }

        [MaxLength(500)]
        public string ImportSource { get; set; }
    }

    /// <summary>
    /// Each row holds one setting, and the owning user is referenced only by the UserId string,
    /// with no navigation property.
    /// </summary>
    [Table("UserSettings", Schema = "dbo")]
    public class UserSetting
    {
        [Key]
        public int UserSettingId { get; set; }

        [Required]
        [MaxLength(450)]
        public string UserId { get; set; }

        [Required]
        [MaxLength(200)]
        public string Key { get; set; }

        [MaxLength(2000)]
        public string Value { get; set; }

    }
    
    
    public class ConfigurationDbContextFactory : IDesignTimeDbContextFactory<ConfigurationDbContext>
    {
        public ConfigurationDbContext CreateDbContext(string[] args)
        {
            // Migrations are looked up in the assembly that contains
            // PersistedGrantDbContextFactory rather than by the ConfigurationDbContext type.
            var migrationsAssembly = typeof(PersistedGrantDbContextFactory).GetTypeInfo().Assembly.GetName().Name;

            var path = Path.GetFullPath(Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar);
            // The check is lower-cased, so Source or SOURCE also match; for example a working
            // directory of ...\source\Proj\bin climbs two levels to ...\source\. At the drive root
            // the parent equals the path, which ends the search with an exception.
            while(!path.ToLower().EndsWith("source\\"))
            {
                var parent = Path.GetFullPath(path + ".." + Path.DirectorySeparatorChar);
                if (parent == path) throw new DirectoryNotFoundException("No 'source' folder found above " + Directory.GetCurrentDirectory());
                path = parent;
            }

            var jsonFile = Path.GetFullPath(path + "VELVERO.BrameLia.Server\\appsettings.json");
            var userJsonFile = Path.GetFullPath(
                path + $"VELVERO.BrameLia.Server\\appsettings.{Environment.UserName}.json");

            System.Console.WriteLine("Using config: " + jsonFile);
            System.Console.WriteLine("Using personal config: " + userJsonFile);

            // Both files are optional and reload on change; keys in the personal file override the
            // shared one because it is added last.
            var builder =
                new ConfigurationBuilder()
                    .AddJsonFile(jsonFile, true, true)
                    .AddJsonFile(userJsonFile, true, true);

            var config = builder.Build();

            var opts = new DbContextOptionsBuilder<ConfigurationDbContext>();
            opts.UseSqlServer(config["Database:Connection"], options =>
            {
                options.MigrationsHistoryTable(@"__EFMigrationsHistory", @"dbo");
                options.MigrationsAssembly(migrationsAssembly);
            });
            opts.EnableSensitiveDataLogging();
            // Tables for this context default to the identity schema, while the migrations history
            // table stays in dbo.
            return new ConfigurationDbContext(opts.Options, new ConfigurationStoreOptions() { DefaultSchema = "identity" });
        }
    }
}
