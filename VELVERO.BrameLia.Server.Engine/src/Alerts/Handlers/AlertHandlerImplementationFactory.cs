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
            var impl = this.lifetimeScope.ResolveKeyed<IAlertHandlerImplementation>(implementationType);
            return impl;
        }

        public List<KeyValuePair<string, Type>> GetTypeMap()
        {
            var cb = this.lifetimeScope.Resolve<Autofac.IComponentContext>();
            var components = this.lifetimeScope.ComponentRegistry.Registrations;

            var handlerImpls = (from component in components
                                where component.Services.OfType<Autofac.Core.KeyedService>().Where(s => s.ServiceType == typeof(IAlertHandlerImplementation)).Count() > 0
                                from service in component.Services.OfType<Autofac.Core.KeyedService>()
                                select this.lifetimeScope.ResolveKeyed<IAlertHandlerImplementation>(service.ServiceKey))
                                .ToList();

            var keyedHandlerImpls = handlerImpls.Select(hi => new KeyValuePair<string, Type>(hi.Identifier, hi.GetType())).ToList();
            
            return keyedHandlerImpls;
        }

        public Type GetHandlerTypeByIdentifier(string identifier)
        {
            var map = this.GetTypeMap();
            var match = map.FirstOrDefault(m => m.Key.Equals(identifier, StringComparison.InvariantCultureIgnoreCase));
            if (match.Key == null && match.Value == null)
                throw new NotExistsException();

            return match.Value;
        }
    }
}
