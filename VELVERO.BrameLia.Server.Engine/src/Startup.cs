/*
 * Builds the engine's Autofac container registrations and runs a data migration at startup.
 * RegisterComponents wires up transient services, long-lived singletons with lifecycle hooks, and
 * families of keyed implementations (query engines, datasource helpers, code providers, alert
 * handlers) that consumers look up by an enum or Type key. Two sets of registrations are found at
 * run time. Command handlers come from reflecting over the engine assembly, and method
 * implementations come from type names stored in the SQLite domain database. MigrateAsync runs
 * after the provider exists: it moves plain connection strings into their protected form, then
 * fills an empty frontend URL from the server URL setting.
 */
using Autofac;
using VELVERO.BrameLia.Common.Environment;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Alerts;
using VELVERO.BrameLia.Server.Engine.Alerts.Handlers;
using VELVERO.BrameLia.Server.Engine.Alerts.Handlers.Make;
using VELVERO.BrameLia.Server.Engine.Alerts.Handlers.PowerAutomate;
using VELVERO.BrameLia.Server.Engine.Alerts.Handlers.Script;
using VELVERO.BrameLia.Server.Engine.Alerts.Handlers.Webhook;
using VELVERO.BrameLia.Server.Engine.Commands;
using VELVERO.BrameLia.Server.Engine.Datasources;
using VELVERO.BrameLia.Server.Engine.Datasources.Dataverse;
using VELVERO.BrameLia.Server.Engine.Datasources.Excel;
using VELVERO.BrameLia.Server.Engine.Datasources.OleDb;
using VELVERO.BrameLia.Server.Engine.Datasources.OleDb.DAX;
using VELVERO.BrameLia.Server.Engine.Datasources.OleDb.MDX;
using VELVERO.BrameLia.Server.Engine.Datasources.OleDb.MSSQL;
using VELVERO.BrameLia.Server.Engine.Datasources.OleDb.PLSQL;
using VELVERO.BrameLia.Server.Engine.Datasources.Odbc;
using VELVERO.BrameLia.Server.Engine.Datasources.REST;
using VELVERO.BrameLia.Server.Engine.Datasources.Teradata;
using VELVERO.BrameLia.Server.Engine.Datasources.Textfile;
using VELVERO.BrameLia.Server.Engine.Helpers;
using VELVERO.BrameLia.Server.Engine.Handlers;
using VELVERO.BrameLia.Server.Engine.Licensing;
using VELVERO.BrameLia.Server.Engine.Licensing.Keygen;
using VELVERO.BrameLia.Server.Engine.Logging;
using VELVERO.BrameLia.Server.Engine.Methods;
using VELVERO.BrameLia.Server.Engine.Migrations;
using VELVERO.BrameLia.Server.Engine.Notifications;
using VELVERO.BrameLia.Server.Engine.ParameterLists;
using VELVERO.BrameLia.Server.Engine.Scripting;
using VELVERO.BrameLia.Server.Engine.Security;
using VELVERO.BrameLia.Server.Engine.Security.LDAP;
using VELVERO.BrameLia.Server.Engine.Services;
using VELVERO.BrameLia.Server.Engine.Snippets;
using VELVERO.BrameLia.Server.Engine.Workspaces;
using VELVERO.BrameLia.Server.Engine.Datasources.SAP.Queries;
using ERPConnect;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using VELVERO.BrameLia.Common;
using VELVERO.BrameLia.Server.Engine.Datasources.SAP;
using VELVERO.BrameLia.Server.Engine.Packaging;

namespace VELVERO.BrameLia.Server.Engine
{
    /// <summary>
    /// Has only static members, so callers use Unlock, RegisterComponents and MigrateAsync without
    /// creating an instance.
    /// </summary>
    public class Startup
    {
        /// <summary>
        /// Hands a fixed license string to the ERPConnect library's LIC.SetLic. It touches no
        /// container or database state.
        /// </summary>
        public static void Unlock()
        {
            LIC.SetLic("YOUR-ERPCONNECT-LICENSE-KEY");
        }

        /// <summary>
        /// Registers the components.
        /// </summary>
        /// <param name="builder">The builder.</param>
        /// <param name="configuration">The configuration.</param>
        /// <param name="environmentInfo">The environment information.</param>
        public static void RegisterComponents(ContainerBuilder builder, IConfiguration configuration, IEnvironmentInfo environmentInfo)
        {
            // register log engine
            builder
                .RegisterType<LogEngine>()
                .As<ILogEngine>()
                .SingleInstance()
                .AutoActivate()
                .OnRelease(instance => instance.Dispose());

            // register services
            builder.RegisterType<TestService>().As<ITestService>();
            // These services have no lifetime modifier, so Autofac's default applies and each
            // dependency that requests the interface gets a new instance.
            builder.RegisterType<SuiteService>().As<ISuiteService>();
            builder.RegisterType<MethodService>().As<IMethodService>();
            builder.RegisterType<DatasourceService>().As<IDatasourceService>();
            builder.RegisterType<InstanceService>().As<IInstanceService>();
            // Registered without As, so NetworkService and DatabaseService can be resolved only as
            // their concrete types, not through an interface.
            builder.RegisterType<NetworkService>();
            builder.RegisterType<DatabaseService>();
            builder.RegisterType<LanguageService>().As<ILanguageService>();
            builder.RegisterType<IssueService>().As<IIssueService>();
            builder.RegisterType<ExportService>().As<IExportService>();

            // register keygen client
            builder.RegisterType<KeygenClient>().As<IKeygenClient>()
                .SingleInstance();

            // register licensing context
            builder.RegisterType<LicensingContext>()
                .As<ILicensingContext>()
                .SingleInstance()
                .OnActivated(async instance => await instance.Instance.LoadAsync());

            // register workspace factory
            builder.RegisterType<WorkspaceFactory>();
            // SQLiteWorkspace is the only IWorkspace registered here, so resolving IWorkspace
            // yields it.
            builder.RegisterType<SQLiteWorkspace>().As<IWorkspace>();
            builder.RegisterType<PackageService>().As<IPackageService>();

            // register datasource extractors
            builder.RegisterType<DataReaderExtractor>();
            builder.RegisterType<DataTableExtractor>();
            builder.RegisterType<MdxDataReaderExtractor>();

            // resgister security services
            builder.RegisterType<SecurityService>().As<ISecurityService>();
            builder.RegisterType<LdapDirectoryService>().As<IDirectoryService>();

            // register datasource engine 
            builder.RegisterType<SchemaProviderFactory>().As<ISchemaProviderFactory>();
            // The keyed registrations below are found by key. A key with no matching registration
            // cannot be resolved, so each new datasource type or dialect needs its own entries in
            // this method.
            builder.RegisterType<QueryEngineFactory>().As<IQueryEngineFactory>();
            builder.RegisterType<DatasourceHelperFactory>().As<IDatasourceHelperFactory>();
            builder.RegisterType<QueryHelper>();

            // register OLE DB datasource
            builder.RegisterType<OleDbSchemaProvider>().Keyed<ISchemaProvider>(DatasourceType.OleDb);
            // The OLE DB schema provider, type converter and helper are keyed by
            // DatasourceType.OleDb. Its query engines are keyed by DialectType, so one OLE DB
            // datasource can be paired with any of the four dialect engines.
            builder.RegisterType<OleDbDataTypeConverter>().Keyed<IDatatypeConverter>(DatasourceType.OleDb);
            builder.RegisterType<OledbDatasourceHelper>().Keyed<IDatasourceHelper>(DatasourceType.OleDb);
            // Autofac compares keys with object equality, and boxed enums of different types never
            // compare equal. DialectType.Mssql and a DatasourceType value with the same number are
            // therefore distinct keys for IQueryEngine.
            builder.RegisterType<MssqlOledbQueryEngine>().Keyed<IQueryEngine>(DialectType.Mssql);
            builder.RegisterType<DaxOledbQueryEngine>().Keyed<IQueryEngine>(DialectType.Dax);
            builder.RegisterType<MdxOledbQueryEngine>().Keyed<IQueryEngine>(DialectType.Mdx);
            builder.RegisterType<PlsqlOledbQueryEngine>().Keyed<IQueryEngine>(DialectType.Plsql);

            // register ODBC
            builder.RegisterType<OdbcQueryEngine>().Keyed<IQueryEngine>(DatasourceType.Odbc);
            builder.RegisterType<OdbcDatasourceHelper>().Keyed<IDatasourceHelper>(DatasourceType.Odbc);

            // register Teradata
            builder.RegisterType<TeradataQueryEngine>().Keyed<IQueryEngine>(DatasourceType.Teradata);
            builder.RegisterType<TeradataDatasourceHelper>().Keyed<IDatasourceHelper>(DatasourceType.Teradata);

            // register SAP
            builder.RegisterType<SapQueryEngine>().Keyed<IQueryEngine>(SapQueryType.Query);
            builder.RegisterType<SapDatasourceHelper>().Keyed<IDatasourceHelper>(DatasourceType.Sap);
         
            // register Dataverse/CDS
            builder.RegisterType<DataverseQueryEngine>().Keyed<IQueryEngine>(DatasourceType.Dataverse);
            builder.RegisterType<DataverseDatasourceHelper>().Keyed<IDatasourceHelper>(DatasourceType.Dataverse);
            builder.RegisterType<HttpClientBuilder>();

            // register REST
            builder.RegisterType<RestQueryEngine>().Keyed<IQueryEngine>(DatasourceType.Rest);
            builder.RegisterType<RestDatasourceHelper>().Keyed<IDatasourceHelper>(DatasourceType.Rest);
            builder.RegisterType<RestRequestBuilder>();

            // register Textfile
            builder.RegisterType<TextfileQueryEngine>().Keyed<IQueryEngine>(DatasourceType.Textfile);
            builder.RegisterType<TextfileDatasourceHelper>().Keyed<IDatasourceHelper>(DatasourceType.Textfile);

            // register Excel
            builder.RegisterType<ExcelQueryEngine>().Keyed<IQueryEngine>(DatasourceType.Excel);
            builder.RegisterType<ExcelDatasourceHelper>().Keyed<IDatasourceHelper>(DatasourceType.Excel);

            // register code providers
            builder.RegisterType<FilesystemCodeProvider>().Keyed<ICodeProvider>(DialectType.Filesystem);
            builder.RegisterType<MssqlCodeProvider>().Keyed<ICodeProvider>(DialectType.Mssql);
            builder.RegisterType<PlsqlCodeProvider>().Keyed<ICodeProvider>(DialectType.Plsql);
            builder.RegisterType<MdxCodeProvider>().Keyed<ICodeProvider>(DialectType.Mdx);
            builder.RegisterType<DaxCodeProvider>().Keyed<ICodeProvider>(DialectType.Dax);
            builder.RegisterType<TeradataCodeProvider>().Keyed<ICodeProvider>(DialectType.Teradata);
            builder.RegisterType<SapCodeProvider>().Keyed<ICodeProvider>(DialectType.SapRfc);
            builder.RegisterType<RestCodeProvider>().Keyed<ICodeProvider>(DialectType.RestGet);
            builder.RegisterType<ODataCodeProvider>().Keyed<ICodeProvider>(DialectType.OData);
            builder.RegisterType<TextfileCodeProvider>().Keyed<ICodeProvider>(DialectType.Csv);
            builder.RegisterType<ExcelCodeProvider>().Keyed<ICodeProvider>(DialectType.Xlsx);

            // register handler factory 
            builder.RegisterType<HandlerFactory>();
            registerHandlerTypes(builder);

            // register command dispatcher 
            builder.RegisterType<CommandFactory>().As<ICommandFactory>();
            builder.RegisterType<CommandAuthorizationHandler>().As<ICommandAuthorizationHandler>();
            // The dispatcher, notifications engine and alerts engine share one pattern.
            // SingleInstance keeps a single shared object, AutoActivate creates it when the
            // container is built rather than on first request, and OnRelease disposes it when the
            // container is released. The alerts engine also calls Initialize in OnActivating,
            // which runs before the instance is handed out.
            builder.RegisterType<CommandDispatcher>()
                .As<ICommandDispatcher>()
                .SingleInstance()
                .AutoActivate()
                .OnRelease(instance => instance.Dispose());

            // register notifications engine
            builder.RegisterType<NotificationsEngine>()
                .As<INotificationsEngine>()
                .SingleInstance()
                .AutoActivate()
                .OnRelease(instance => instance.Dispose());

            // register alert engine
            
            builder
                .RegisterType<AlertsEngine>()
                .As<IAlertsEngine>()
                .SingleInstance()
                .OnActivating(handler => handler.Instance.Initialize())                
                .AutoActivate()
                .OnRelease(instance => instance.Dispose());
            builder.RegisterType<AlertActionLogService>().As<IAlertActionLogService>();
            builder.RegisterType<EventContextFactory>();
            builder.RegisterType<AlertScriptBuilder>();

            // register alert actions implementation factory            
            builder.RegisterType<AlertHandlerImplementationFactory>();
            builder.RegisterType<EmailAlertHandlerImplementation>().Keyed<IAlertHandlerImplementation>(typeof(EmailAlertHandlerImplementation));
            builder.RegisterType<ScriptAlertHandlerImplementation>().Keyed<IAlertHandlerImplementation>(typeof(ScriptAlertHandlerImplementation));
            builder.RegisterType<WebhookAlertHandlerImplementation>().Keyed<IAlertHandlerImplementation>(typeof(WebhookAlertHandlerImplementation));
            builder.RegisterType<MakeAlertHandlerImplementation>().Keyed<IAlertHandlerImplementation>(typeof(MakeAlertHandlerImplementation));
            builder.RegisterType<PowerAutomateAlertHandlerImplementation>().Keyed<IAlertHandlerImplementation>(typeof(PowerAutomateAlertHandlerImplementation));

            // register engines
            builder.RegisterType<TestEngineV3>().As<ITestEngine>();
            builder.RegisterType<StatisticsEngine>().As<IStatisticsEngine>();
            builder.RegisterType<MigrationEngine>().As<IMigrationEngine>();
            builder.RegisterType<SystemEngine>().As<ISystemEngine>();

            // register manager
            builder.RegisterType<SnippetManager>().As<ISnippetManager>();
            builder.RegisterType<ParameterListManager>().As<IParameterListManager>();
            builder.RegisterType<ScriptingManager>().As<IScriptingManager>();
            builder.RegisterType<FormattingHelper>().As<IFormattingHelper>();

            // Reads the database during registration, so building the container needs the
            // configured SQLite database to be reachable. In an unconfigured environment this call
            // registers nothing.
            registerMethodImplementationTypes(builder, configuration, environmentInfo);
        }
        
        /// <summary>
        /// Registers the handler types.
        /// </summary>
        /// <param name="builder">The builder.</param>
        private static void registerHandlerTypes(ContainerBuilder builder)
        {
            // create a list of all handler types defined within the assembly
            var targetType = typeof(HandlerBase<>);
            // The search covers only the assembly that defines HandlerFactory, so handlers in
            // other assemblies are not registered.
            var assembly = Assembly.GetAssembly(typeof(HandlerFactory));

            // Keeps concrete types that the IsDerivedFromOpenGenericType helper matches against
            // the open generic HandlerBase<>. Abstract intermediate classes are excluded.
            var types = assembly
                .GetTypes()
                .Where(t => !t.IsAbstract && t.IsDerivedFromOpenGenericType(targetType))
                .ToArray();

            foreach (var type in types)
            {
                // Takes the first generic argument of the direct base type. For class FooHandler :
                // HandlerBase<FooCommand> this is FooCommand, which requires the handler to
                // inherit HandlerBase<T> directly.
                var genericType = type.BaseType.GetGenericArguments()[0];
                // Registers the handler as the closed service HandlerBase<FooCommand>. If two
                // handlers share the same argument, a single resolve returns the one registered
                // last.
                builder.RegisterType(type).As(typeof(HandlerBase<>).MakeGenericType(genericType));
            }
        }

        /// <summary>
        /// Registers the types of the method implementations.
        /// </summary>
        /// <param name="builder">The builder.</param>
        /// <param name="configuration">The configuration.</param>
        /// <param name="environmentInfo">The environment information.</param>
        private static void registerMethodImplementationTypes(ContainerBuilder builder, IConfiguration configuration,
            IEnvironmentInfo environmentInfo)
        {
            // check environment state
            if (!environmentInfo.IsConfigured || environmentInfo.IsEntityFrameworkCommand)
            {
                // Returns when the instance is not configured yet or is running under an Entity
                // Framework command. In either case no IMethodImplementation is registered, so
                // keyed lookups for methods find nothing.
                return;
            }

            // create context options
            var builderOptions = new DbContextOptionsBuilder<DomainContext>();
            // Opens the domain database with SQLite using the Database:Connection configuration
            // value. The context is built by hand because the container still being configured
            // cannot supply one.
            builderOptions.UseSqlite(configuration["Database:Connection"]);

            // load all methods from storage and register the corresponding implementation types
            using var context = new DomainContext(builderOptions.Options, environmentInfo);
            // Enumerating context.Methods queries every stored method. The using declaration
            // disposes the context when the method returns, after the loop.
            foreach (var method in context.Methods)
            {
                // Implementation holds a type name resolved with Type.GetType. It must name a
                // loadable type, assembly-qualified when the type lives outside the calling
                // assembly and the core library.
                var methodImplementationType = Type.GetType(method.Implementation);
                // Keyed by UniqueName, so resolving with a method's unique name creates a fresh
                // instance of its stored implementation type.
                builder.RegisterType(methodImplementationType).Keyed<IMethodImplementation>(method.UniqueName);
            }
        }

        /// <summary>
        /// Migrates the engine using the specified service provider.
        /// </summary>
        /// <param name="serviceProvider">The service provider.</param>
        public static async Task MigrateAsync(IServiceProvider serviceProvider)
        {
            // Connection strings are protected first, then the frontend URL is filled. Each step
            // saves its own changes, so a failure in the second step leaves the first one
            // committed.
            await encryptConnectionStrings(serviceProvider);
            await setFrontendUrl(serviceProvider);
        }

        /// <summary>
        /// Encrypts all connection strings which are not protected yet
        /// </summary>
        /// <param name="serviceProvider">The service provider.</param>
        private static async Task encryptConnectionStrings(IServiceProvider serviceProvider)
        {
            // Both services come from the provider passed in; this DomainContext is the
            // container's, not the hand-built one used during registration.
            var context = serviceProvider.GetService<DomainContext>();
            var datasourceHelperFactory = serviceProvider.GetService<IDatasourceHelperFactory>();

            // Loads every datasource into memory so the loop can change the tracked entities and
            // save them all with one call.
            var datasources = await context.Datasources.ToListAsync();
            foreach (var datasource in datasources)
            {
                // A null or empty encrypted value marks a datasource that is not yet protected.
                // Rows that already hold encrypted bytes are left unchanged, so later startups
                // skip them.
                if (datasource.ConnectionStringEncrypted == null || datasource.ConnectionStringEncrypted.Length == 0)
                {
                    // The plain connection string is copied into ConnectionStringProtected before
                    // the wipe below runs on the same entity, so the value is captured first.
                    datasource.ConnectionStringProtected = datasource.ConnectionString;
                    // The factory picks the helper for each datasource, so each datasource type
                    // performs its own wipe.
                    await datasourceHelperFactory.Get(datasource).WipeConnectionStringAsync(datasource);
                }
            }
            // A single save covers all datasources after the loop, and it runs even when nothing
            // changed.
            await context.SaveChangesAsync();
        }

        /// <summary>
        /// Sets the frontend URL, based on the server urls configuration, if the value is currently empty
        /// </summary>
        /// <param name="serviceProvider">The service provider.</param>
        private static async Task setFrontendUrl(IServiceProvider serviceProvider)
        {
            var context = serviceProvider.GetService<DomainContext>();
            // Only the instance row with InstanceId 1 is considered. If that row is missing,
            // nothing changes.
            var instance = await context.Instances.FirstOrDefaultAsync(ins => ins.InstanceId == 1);
            // A non-blank FrontendUrl is never overwritten; only null, empty or whitespace values
            // are filled.
            if (instance != null && string.IsNullOrWhiteSpace(instance.FrontendUrl))
            {
                // set current url to configuration value
                var configuration = serviceProvider.GetService<IConfigurationRoot>();
                // The server:urls value may list several URLs separated by semicolons. The
                // null-conditional operators turn a missing configuration or key into null.
                var urls = configuration?["server:urls"]?.Split(';');
                if (urls != null && urls.Length >= 1)
                {
                    instance.FrontendUrl = urls[0];
                    // append trailing slash if necessary
                    if (!instance.FrontendUrl.EndsWith("/"))
                    {
                        instance.FrontendUrl += "/";
                    }
                    // Saves only when a URL was actually taken from configuration.
                    await context.SaveChangesAsync();
                }
            }
        }
    }
}
