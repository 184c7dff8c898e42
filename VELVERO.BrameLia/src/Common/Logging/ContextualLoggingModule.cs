/*
 * Wires Serilog into Autofac. ILogger resolves to the given root logger, or to the global
 * Log.Logger when none was passed. Every other registration gets a resolve-pipeline step that
 * hands a logger, tagged with the component's implementation type as source context, to any
 * constructor parameter of type ILogger. With autowireProperties, writable ILogger properties that
 * are still null after activation are filled the same way.
 */
using System.Linq;
using Autofac;
using Autofac.Core;
using Autofac.Core.Registration;
using Autofac.Core.Resolving.Pipeline;
using Serilog;

namespace VELVERO.BrameLia.Common.Logging
{
    /// <summary>
    ///     Registers the <see cref="ILogger" /> and hands every component a logger with the component's type as source context.
    /// </summary>
    public class ContextualLoggingModule : Module
    {
        private readonly ILogger logger;
        private readonly bool autowireProperties;

        public ContextualLoggingModule(ILogger logger, bool autowireProperties)
        {
            this.logger = logger;
            this.autowireProperties = autowireProperties;
        }

        /// <summary>
        /// Read at every resolve, so with a null logger a Log.Logger assigned after the container
        /// was built is still used.
        /// </summary>
        private ILogger rootLogger => logger ?? Log.Logger;

        protected override void Load(ContainerBuilder builder)
        {
            // ExternallyOwned keeps the container from disposing the shared root logger when a
            // lifetime scope ends.
            builder.Register(c => rootLogger).As<ILogger>().ExternallyOwned();
        }

        protected override void AttachToComponentRegistration(IComponentRegistryBuilder componentRegistry, IComponentRegistration registration)
        {
            var limitType = registration.Activator.LimitType;
            // Components that are loggers themselves get no extra step.
            if (limitType == typeof(ILogger) || typeof(ILogger).IsAssignableFrom(limitType))
            {
                return;
            }

            registration.PipelineBuilding += (sender, pipeline) =>
            {
                pipeline.Use(PipelinePhase.ParameterSelection, (context, next) =>
                {
                    var contextLogger = new ResolvedParameter(
                        (p, c) => p.ParameterType == typeof(ILogger),
                        (p, c) => rootLogger.ForContext(limitType));
                    // Appended after any parameters passed at resolve time, so those still win for
                    // an ILogger argument.
                    context.ChangeParameters(context.Parameters.Append(contextLogger));
                    next(context);

                    // Runs after next, once the instance exists. Properties already set, by the
                    // constructor or otherwise, are left alone.
                    if (autowireProperties && context.Instance != null)
                    {
                        foreach (var property in context.Instance.GetType().GetProperties()
                                     .Where(p => p.PropertyType == typeof(ILogger) && p.CanWrite && p.GetValue(context.Instance) == null))
                        {
                            property.SetValue(context.Instance, rootLogger.ForContext(limitType));
                        }
                    }
                });
            };
        }
    }
}
