/*
 * Builds an IdentityServer4 persisted-grant EF Core context for design-time tools, which call
 * CreateDbContext without the application host. It climbs from the working directory to a folder
 * ending in source and reads the server project's appsettings files there. It then points SQL
 * Server at the configured connection, keeps migrations in this assembly and puts the tables in
 * the identity schema.
 */
using System;
using System.IO;
using System.Reflection;
using IdentityServer4.EntityFramework.DbContexts;
using IdentityServer4.EntityFramework.Options;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.Extensions.Configuration;

namespace VELVERO.BrameLia.Server.Domain
{
    public class PersistedGrantDbContextFactory : IDesignTimeDbContextFactory<PersistedGrantDbContext>
    {
        public PersistedGrantDbContext CreateDbContext(string[] args)
        {
            // Uses this assembly's own name, so generated migrations are looked up here rather
            // than in the assembly that holds the context.
            var migrationsAssembly = typeof(PersistedGrantDbContextFactory).GetTypeInfo().Assembly.GetName().Name;
            var rootPath = Directory.GetCurrentDirectory();
            var normalizedPath = Path.GetFullPath(rootPath);
            // The check is case-insensitive and needs the trailing backslash. At the drive root,
            // GetFullPath of the root plus "..\" returns the root again, so the loop throws
            // instead of spinning.
            while (normalizedPath.ToLower().EndsWith(@"source\") == false)
            {
                var parentPath = Path.GetFullPath(normalizedPath + @"..\");
                if (parentPath == normalizedPath)
                {
                    throw new DirectoryNotFoundException($"No ancestor folder named source was found for {rootPath}.");
                }
                normalizedPath = parentPath;
            }

            var configFilePath = Path.GetFullPath(normalizedPath + @"VELVERO.BrameLia.Server\appsettings.json");
            var configFilePathDev = Path.GetFullPath(normalizedPath + $@"VELVERO.BrameLia.Server\appsettings.{System.Environment.UserName}.json");
            Console.WriteLine($"Using config: {configFilePath}");
            Console.WriteLine($"Using personal config: {configFilePathDev}");
            // Both files are optional, and the per-user file, named after the OS user, is added
            // last, so its keys override the shared ones.
            var builder = new ConfigurationBuilder().AddJsonFile(configFilePath, true, true).AddJsonFile(configFilePathDev, true, true);
            var config = builder.Build();

            // Prints only whether a connection string exists, never its value.
            Console.WriteLine(string.IsNullOrEmpty(config["Database:Connection"]) ? "No database connection configured." : "Database connection configured.");
            var tempOptionsBuilder = new DbContextOptionsBuilder<PersistedGrantDbContext>();
            tempOptionsBuilder.UseSqlServer(config["Database:Connection"], options => options.MigrationsHistoryTable("__EFMigrationsHistory", "dbo").MigrationsAssembly(migrationsAssembly));

            tempOptionsBuilder.EnableSensitiveDataLogging(true);

            return new PersistedGrantDbContext(tempOptionsBuilder.Options, new OperationalStoreOptions
            {
                DefaultSchema = "identity"
            });

        }
    }
}
