/*
 * Static access point for the whole process. Loggers come from log4net keyed by type, and services
 * resolve from one LinFu container created in the static constructor, optionally by registered
 * name and with constructor arguments.
 */
using LinFu.IoC;
using LinFu.IoC.Interfaces;
using log4net;

namespace NewRelic.ServerMonitor.Core
{
    public static class DI
    {
        public static ILog GetLogger<T>()
        {
            return LogManager.GetLogger(typeof(T));
        }

        public static IServiceContainer ServiceContainer { get; private set; }

        static DI()
        {
            ServiceContainer = new ServiceContainer();
        }

        public static TService GetService<TService>(params object[] args)
        {
            return ServiceContainer.GetService<TService>(args);
        }

        public static TService GetService<TService>(string name, params object[] args)
        {
            return ServiceContainer.GetService<TService>(name, args);
        }
    }
}
