/*
 * Registers logging in an Autofac container by adding one ContextualLoggingModule built from the
 * optional logger and the autowire flag, and returns the registrar for chaining.
 */
using System;
using Autofac;
using Autofac.Core;
using Autofac.Core.Registration;
using Serilog;

namespace VELVERO.BrameLia.Common.Logging
{
    /// <summary>
    ///     Autofac extension methods for Serilog with context support.
    /// </summary>
    public static class SerilogContainerBuilderExtensions
    {
        /// <summary>
        ///     Registers the logger in the container.
        /// </summary>
        /// <param name="builder">The container builder.</param>
        /// <param name="logger">The logger.</param>
        /// <param name="autowireProperties">if set to <c>true</c> properties on instantiated components will be autowired.</param>
        /// <exception cref="ArgumentNullException">builder</exception>
        public static IModuleRegistrar RegisterLogger(this ContainerBuilder builder, ILogger logger = null,
            bool autowireProperties = false)
        {
            // An extension method can be invoked on a null receiver, so the builder is tested
            // explicitly here.
            if (builder == null)
                throw new ArgumentNullException("builder");

            // A null logger is not replaced here; the module receives it unchanged together with
            // the flag.
            return builder.RegisterModule(new ContextualLoggingModule(logger, autowireProperties));
        }
    }
}
