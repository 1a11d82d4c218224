// Stand-in for the LinFu.IoC container (not served here): keeps one instance per service type,
// registered without a name; the arguments GetService takes are not used.
using System;
using System.Collections.Generic;
using LinFu.IoC.Interfaces;

namespace LinFu.IoC.Interfaces
{
    public interface IServiceContainer
    {
        void AddService<TService>(TService service);
        TService GetService<TService>(params object[] additionalArguments);
        TService GetService<TService>(string serviceName, params object[] additionalArguments);
    }
}

namespace LinFu.IoC
{
    public class ServiceContainer : IServiceContainer
    {
        private readonly Dictionary<Tuple<Type, string>, object> _services = new Dictionary<Tuple<Type, string>, object>();

        public void AddService<TService>(TService service)
        {
            lock (_services)
                _services[Tuple.Create(typeof(TService), (string)null)] = service;
        }

        public TService GetService<TService>(params object[] additionalArguments)
        {
            return GetService<TService>(null, additionalArguments);
        }

        public TService GetService<TService>(string serviceName, params object[] additionalArguments)
        {
            object service;
            lock (_services)
                return _services.TryGetValue(Tuple.Create(typeof(TService), serviceName), out service) ? (TService)service : default(TService);
        }
    }
}
