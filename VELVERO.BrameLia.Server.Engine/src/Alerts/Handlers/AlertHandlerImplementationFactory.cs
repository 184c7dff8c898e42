/*
 * Resolves alert handler implementations from the Autofac scope, where each is registered keyed by
 * its own Type. A handler record's HandlerType string is loaded with Type.GetType,
 * case-insensitively and throwing on an unknown name, then used as the key. GetTypeMap resolves
 * each keyed handler registration to read its Identifier, which GetHandlerTypeByIdentifier matches
 * to find the Type.
 */
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Exceptions;
using Autofac;
using System;
using System.Linq;
using System.Collections.Generic;

namespace VELVERO.BrameLia.Server.Engine.Alerts.Handlers
{
    public class AlertHandlerImplementationFactory
    {
        private readonly ILifetimeScope lifetimeScope;

        public AlertHandlerImplementationFactory(ILifetimeScope lifetimeScope)
        {
            this.lifetimeScope = lifetimeScope;
        }

        public IAlertHandlerImplementation Get(AlertHandler alertHandler)
        {
            return this.Get(alertHandler.HandlerType);
        }

        public IAlertHandlerImplementation Get(string handlerType)
        {
            var type = Type.GetType(handlerType, true, true);
            return this.Get(type);
        }

        public IAlertHandlerImplementation Get(Type implementationType)
        {
            return this.lifetimeScope.ResolveKeyed<IAlertHandlerImplementation>(implementationType);
        }

        /// <summary>
        /// Creates an instance of each handler just to read its Identifier, so a registration that
        /// cannot be resolved makes the whole map fail.
        /// </summary>
        public List<KeyValuePair<string, Type>> GetTypeMap()
        {
            var components = this.lifetimeScope.ComponentRegistry.Registrations;

            var handlerImpls = (from component in components
                                where component.Services.OfType<Autofac.Core.KeyedService>().Where(s => s.ServiceType == typeof(IAlertHandlerImplementation)).Count() > 0
                                from service in component.Services.OfType<Autofac.Core.KeyedService>()
                                select this.lifetimeScope.ResolveKeyed<IAlertHandlerImplementation>(service.ServiceKey))
                                .ToList();

            return handlerImpls.Select(hi => new KeyValuePair<string, Type>(hi.Identifier, hi.GetType())).ToList();
        }

        public Type GetHandlerTypeByIdentifier(string identifier)
        {
            var map = this.GetTypeMap();
            var match = map.FirstOrDefault(m => m.Key.Equals(identifier, StringComparison.InvariantCultureIgnoreCase));
            // A default KeyValuePair has null key and value, which means no identifier matched,
            // ignoring case.
            if (match.Key == null && match.Value == null)
                throw new NotExistsException();

            return match.Value;
        }
    }
}
