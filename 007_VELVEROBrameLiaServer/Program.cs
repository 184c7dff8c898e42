using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using VELVERO.BrameLia.Common.Environment;
using VELVERO.BrameLia.Common.Logging;
using VELVERO.BrameLia.Pipes;
using VELVERO.BrameLia.Server.Domain;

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
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                Args = args,
                ContentRootPath = AppContext.BaseDirectory
            });
            var configuration = builder.Configuration;
            builder.WebHost.UseUrls(configuration["server:urls"]);

            var logger = new LoggerConfiguration()
                .ReadFrom.Configuration(configuration)
                .Enrich.WithCaller()
                .WriteTo.Console()
                .CreateLogger();
            Log.Logger = logger;
            builder.Host.UseSerilog(logger);

            var environmentInfo = new EnvironmentInfo
            {
                IsConfigured = true,
                ContentRoot = builder.Environment.ContentRootPath,
                WebRoot = builder.Environment.WebRootPath ?? Path.Combine(builder.Environment.ContentRootPath, "wwwroot"),
                ServerUrls = configuration["server:urls"].Split(';').ToList()
            };

            // the engine reads the methods while registering, so the database exists before the container is built
            var connection = configuration["Database:Connection"];
            using (var domainContext = new DomainContext(new DbContextOptionsBuilder<DomainContext>().UseSqlite(connection).Options, environmentInfo))
            {
                DatabaseSeed.EnsureCreatedAndSeeded(domainContext);
            }
            builder.Services.AddDbContext<DomainContext>(options => options.UseSqlite(connection));

            builder.Host.UseServiceProviderFactory(new AutofacServiceProviderFactory());
            builder.Host.ConfigureContainer<ContainerBuilder>(container =>
            {
                container.RegisterLogger(logger);
                container.RegisterInstance(configuration).As<IConfiguration>().As<IConfigurationRoot>();
                container.RegisterInstance(environmentInfo).As<IEnvironmentInfo>();
                container.AddPipes();

                configureContainer?.Invoke(container);
            });

            var app = builder.Build();
            app.Lifetime.ApplicationStarted.Register(() =>
                logger.Information("VELVERO.BrameLia server is up on {ServerUrls} with the database {Database}", environmentInfo.ServerUrls, connection));
            return app;
        }
    }
}
