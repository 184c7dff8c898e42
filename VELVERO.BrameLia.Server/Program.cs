/*
 * Starts the server by building an ASP.NET Core host from configuration and running it until
 * shutdown. BuildHost reads settings with command-line overrides, sets up Serilog and creates and
 * seeds the SQLite database when it is new. It then registers EF Core, Identity, IdentityServer
 * and an in-memory MassTransit bus as services, and the engine, pipes and Quartz job types in an
 * Autofac container. The database must exist before the container is built; after building,
 * Engine.Startup.MigrateAsync runs once in a service scope before the host is returned.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using IdentityServer4.EntityFramework.DbContexts;
using MassTransit;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Quartz;
using Quartz.Spi;
using Serilog;
using VELVERO.BrameLia.Common.Configuration;
using VELVERO.BrameLia.Common.Environment;
using VELVERO.BrameLia.Common.Logging;
using VELVERO.BrameLia.Common.Messaging;
using VELVERO.BrameLia.Common.Time;
using VELVERO.BrameLia.Pipes;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine;
using VELVERO.BrameLia.Server.Engine.Jobs;
using VELVERO.BrameLia.Server.Engine.Logging;
using VELVERO.BrameLia.Stubs;

namespace VELVERO.BrameLia.Server
{
    /// <summary>
    /// The start of the server: builds the host with its container, creates and seeds the database and runs until stopped.
    /// </summary>
    public class Program
    {
        public static async Task Main(string[] args)
        {
            var host = BuildHost(args);
            await host.RunAsync();
        }

        /// <summary>
        /// Builds the host as the program runs it: settings, logging, database, container.
        /// </summary>
        /// <param name="args">Command line arguments; they override appsettings.json (e.g. --Database:Connection=...).</param>
        /// <param name="configureContainer">Registrations added after the program's own (later ones win).</param>
        public static WebApplication BuildHost(string[] args, Action<ContainerBuilder> configureContainer = null)
        {
            // The content root is the binaries' directory, not the working directory, so
            // appsettings.json and tempkey.jwk are found relative to the program however it is
            // started.
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                Args = args,
                ContentRootPath = AppContext.BaseDirectory
            });
            var configuration = builder.Configuration;
            // server:urls is a semicolon-separated list and must be set, since the Split below
            // throws on a missing value; e.g. "a;b" yields two ServerUrls entries.
            builder.WebHost.UseUrls(configuration["server:urls"]);

            var logger = new LoggerConfiguration()
                .ReadFrom.Configuration(configuration)
                .Enrich.WithCaller()
                .WriteTo.Console()
                .WriteTo.Memory()
                .CreateLogger();
            // Also set as the global logger, so static Log calls write to the same sinks as the
            // host.
            Log.Logger = logger;
            builder.Host.UseSerilog(logger);

            var environmentInfo = new EnvironmentInfo
            {
                IsConfigured = true,
                ContentRoot = builder.Environment.ContentRootPath,
                WebRoot = builder.Environment.WebRootPath ?? Path.Combine(builder.Environment.ContentRootPath, "wwwroot"),
                ServerUrls = configuration["server:urls"].Split(';').ToList()
            };
            // A static assignment, in place before the container is built.
            DirectoryStandIn.Configuration = configuration;

            // the engine reads the methods while registering, so the database exists before the container is built
            var connection = configuration["Database:Connection"];
            createDatabase(connection, environmentInfo);

            // DomainContext, Identity and both IdentityServer stores all use this one SQLite
            // connection string.
            builder.Services.AddDbContext<DomainContext>(options => options.UseSqlite(connection));
            builder.Services.Configure<DatabaseOptions>(configuration.GetSection("Database"));
            builder.Services.AddHttpContextAccessor();
            // the directory import makes user names of any characters a directory takes, such as DOMAIN\name
            builder.Services.AddIdentity<User, Role>(options => options.User.AllowedUserNameCharacters = null)
                .AddEntityFrameworkStores<DomainContext>()
                .AddDefaultTokenProviders();
            // The developer signing key is persisted (true) to tempkey.jwk, so the same key is
            // reused across restarts; the tables of both stores come from createDatabase.
            builder.Services.AddIdentityServer()
                .AddDeveloperSigningCredential(true, Path.Combine(environmentInfo.ContentRoot, "tempkey.jwk"))
                .AddConfigurationStore(options => options.ConfigureDbContext = b => b.UseSqlite(connection))
                .AddOperationalStore(options => options.ConfigureDbContext = b => b.UseSqlite(connection))
                .AddClientStore<ConfigurationDbClientStore>()
                .AddResourceStore<ConfigurationDbResourceStore>();
            // ConfigureEndpoints gives each registered consumer a receive endpoint, so PipeWorker
            // listens on the in-memory transport and messages stay inside the process.
            builder.Services.AddMassTransit(bus =>
            {
                bus.DisableUsageTelemetry();
                bus.AddConsumer<PipeWorker>();
                bus.UsingInMemory((context, cfg) => cfg.ConfigureEndpoints(context));
            });

            Engine.Startup.Unlock();
            // Autofac replaces the default service provider, which the ContainerBuilder callback
            // below requires.
            builder.Host.UseServiceProviderFactory(new AutofacServiceProviderFactory());
            builder.Host.ConfigureContainer<ContainerBuilder>(container =>
            {
                container.RegisterLogger(logger);
                container.RegisterInstance(configuration).As<IConfiguration>().As<IConfigurationRoot>();
                container.RegisterInstance(environmentInfo).As<IEnvironmentInfo>();
                container.RegisterType<Messenger>().As<IMessenger>().SingleInstance();
                container.RegisterType<TimeZoneService>();

                Engine.Startup.RegisterComponents(container, configuration, environmentInfo);
                container.AddPipes(pipes => pipes.RegisterActivities(typeof(Pipes.Activities.Startup).Assembly));
                Pipes.Activities.Startup.RegisterComponents(container);

                container.RegisterType<IoCJobFactory>().As<IJobFactory>();
                // Keyed "ExecuteSuite", so it is resolved by that key rather than as a plain
                // IJobListener.
                container.RegisterType<ExecuteSuiteJobListener>().Keyed<IJobListener>("ExecuteSuite");
                container.RegisterType<ExecuteSuiteJob>();
                container.RegisterType<ReloadLicensesJob>();
                container.RegisterType<CleanupCommandStoreJob>();
                // AutoActivate creates the single SchedulerEngine when the container is built, not
                // on its first resolve.
                container.RegisterType<SchedulerEngine>().SingleInstance().AutoActivate();

                configureContainer?.Invoke(container);
            });

            var app = builder.Build();
            app.UseIdentityServer();
            // A scope is needed for scoped services such as DbContexts; MigrateAsync is blocked on
            // with Wait because BuildHost is synchronous.
            using (var scope = app.Services.CreateScope())
            {
                Engine.Startup.MigrateAsync(scope.ServiceProvider).Wait();
            }

            // Logs the URLs and the connection string only once the host has actually started.
            app.Lifetime.ApplicationStarted.Register(() =>
                logger.Information("VELVERO.BrameLia server is up on {ServerUrls} with the database {Database}", environmentInfo.ServerUrls, connection));
            return app;
        }

        // the schema of DomainContext and the lookup rows, then the tables of the IdentityServer stores in the same file
        private static void createDatabase(string connection, IEnvironmentInfo environmentInfo)
        {
            // Built by hand because the container doesn't exist yet at this point.
            using (var domainContext = new DomainContext(new DbContextOptionsBuilder<DomainContext>().UseSqlite(connection).Options, environmentInfo))
            {
                // An existing database returns here, so the IdentityServer tables are created only
                // together with a new database.
                if (!DatabaseSeed.EnsureCreatedAndSeeded(domainContext))
                {
                    return;
                }
            }

            using (var configurationContext = new ConfigurationDbContext(new DbContextOptionsBuilder<ConfigurationDbContext>().UseSqlite(connection).Options, new IdentityServer4.EntityFramework.Options.ConfigurationStoreOptions()))
            {
                // CreateTables rather than EnsureCreated: the file already holds the domain tables
                // now, and EnsureCreated would then do nothing.
                configurationContext.GetService<IRelationalDatabaseCreator>().CreateTables();
                DatabaseSeed.SeedConfigurationStore(configurationContext);
            }

            // The operational store for persisted grants gets its tables the same way.
            using (var persistedGrantContext = new PersistedGrantDbContext(new DbContextOptionsBuilder<PersistedGrantDbContext>().UseSqlite(connection).Options, new IdentityServer4.EntityFramework.Options.OperationalStoreOptions()))
            {
                persistedGrantContext.GetService<IRelationalDatabaseCreator>().CreateTables();
            }
        }
    }
}
