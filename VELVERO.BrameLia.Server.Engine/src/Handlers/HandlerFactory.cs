/*
 * Finds the handler for a command by closing HandlerBase over the command's runtime type and
 * resolving that type from the Autofac container. If nothing is registered it logs an error and
 * throws ApplicationException.
 */
using System;
using Autofac;
using VELVERO.BrameLia.Server.Engine.Commands;
using Serilog;

namespace VELVERO.BrameLia.Server.Engine.Handlers
{
    public class HandlerFactory
    {
        private readonly ILogger logger;
        private readonly IComponentContext componentContext;

        public HandlerFactory(ILogger logger, IComponentContext componentContext)
        {
            this.logger = logger;
            this.componentContext = componentContext;
        }

        public IHandler GetHandler<TCommand>(TCommand command) where TCommand : CommandBase
        {
            var handlerType = typeof(HandlerBase<>);
            // Uses the runtime type rather than TCommand, so a command passed as CommandBase still
            // resolves its specific handler, e.g. a TakeProbeTransientCommand resolves
            // HandlerBase<TakeProbeTransientCommand>.
            Type[] typeArgs = { command.GetType() };
            var genericHandlerType = handlerType.MakeGenericType(typeArgs);

            if (!componentContext.IsRegistered(genericHandlerType))
            {
                logger.Error("Cannot find a handler for the command-type {Name}", command.GetType().Name);
                throw new ApplicationException("Cannot find a handler for the command-type " + command.GetType().Name + "!");
            }

            var handler = componentContext.Resolve(genericHandlerType);
            // The logged command name comes from the static type argument and can be a base type's
            // name.
            var commandType = typeof(TCommand).Name;
            var handlerTypeName = genericHandlerType.Name;
            logger.Verbose("Handler of type {handlerType} for command-type {commandType} found.", handlerTypeName, commandType);

            return handler as IHandler;
        }
    }
}
