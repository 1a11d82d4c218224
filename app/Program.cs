/*
 * Reads the settings from appSettings, applies their log level over the log4net XML configuration,
 * logs them and registers them with the DI container, then runs the startup checks. A failed
 * async-support check ends the program with exit code 1; otherwise the monitor runs either in the
 * console until Ctrl+C or as a Windows service. Both modes build the same Monitor. Constructing it
 * subscribes the host controller to diagnostics and starts the pipelines. Disposing it stops the
 * pipelines first and then closes any open collector session.
 */
using System;
using System.Configuration;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using log4net;
using log4net.Config;
using log4net.Repository.Hierarchy;
using NewRelic.ServerMonitor.Core;
using NewRelic.ServerMonitor.Core.Collector;
using NewRelic.ServerMonitor.Core.Collector.Configuration;
using NewRelic.ServerMonitor.Core.Diagnostics;
using NewRelic.ServerMonitor.Core.Hosting;
using NewRelic.ServerMonitor.Core.Pipelining;

namespace ServerMonitor
{
    /// <summary>
    /// Starts the monitor in the console with --console, else as the Windows service that
    /// ServiceHostController controls.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// One logger shared by Main and the nested Monitor and MonitorService classes.
        /// </summary>
        private static readonly ILog s_log = DI.GetLogger<Monitor>();

        public static int Main(string[] args)
        {
            // Loads the XML log configuration first, so the level override below is applied on top
            // of it rather than replaced by it.
            XmlConfigurator.Configure();

            var configuration = new CollectorClientConfig(ConfigurationManager.AppSettings);
            var level = LogExtensions.ParseLevel(configuration.LogLevel);
            // When ParseLevel gives no level, the root level from the XML configuration stays as
            // it is.
            if (level != null)
            {
                ((Hierarchy)LogManager.GetRepository()).Root.Level = level;
                ((Hierarchy)LogManager.GetRepository()).RaiseConfigurationChanged(EventArgs.Empty);
            }

            // The settings' ToString masks the license key and proxy password before they reach
            // the log.
            s_log.Info(configuration);
            // Registered before any Monitor is built, so code that resolves ICollectorClientConfig
            // from the container while the monitor starts gets this instance.
            DI.ServiceContainer.AddService<ICollectorClientConfig>(configuration);

            // The message arguments are lambdas, so the text is built only when a check reports
            // something; only the async check can stop startup, the patch check just warns.
            if (!StartupDiagnostics.CheckForCompilerAsyncSupport(message => s_log.Error(message())))
                return 1;
            StartupDiagnostics.CheckForRequiredPatches(message => s_log.Warn(message()));

            if (args.Contains("--console"))
            {
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (sender, e) =>
                {
                    // Cancelling the default Ctrl+C termination lets WaitOne return and the using
                    // block dispose the Monitor, so the pipelines stop and the session closes
                    // before the process exits.
                    e.Cancel = true;
                    stop.Set();
                };

                // The Monitor lives only while the main thread blocks in WaitOne.
                using (new Monitor(configuration, new ConsoleHostController()))
                    stop.WaitOne();
            }
            else
            {
                // Blocks until the service control manager stops the service.
                ServiceBase.Run(new MonitorService(configuration));
            }
            return 0;
        }

        /// <summary>
        /// The running monitor: diagnostics directing the host, and the pipelines.
        /// </summary>
        private class Monitor : IDisposable
        {
            /// <summary>
            /// Owned by this Monitor and disposed in Dispose.
            /// </summary>
            private readonly IPipelines _pipelines;

            public Monitor(ICollectorClientConfig configuration, IHostController hostController)
            {
                s_log.Info("Starting");
                // Diagnostics is given the host controller before the pipelines are created with
                // it.
                var diagnostics = Diagnostics.GetInstance(configuration);
                diagnostics.Subscribe(hostController);
                _pipelines = new Pipelines(configuration, diagnostics);
            }

            public void Dispose()
            {
                s_log.Info("Stopping");
                // The pipelines stop before the session is closed.
                _pipelines.Dispose();

                var client = CollectorClientPool.GetSingleton().Instance;
                try
                {
                    // A client without a session skips the close. Wait gives up after 30 seconds
                    // without throwing, while a failed close arrives as an AggregateException.
                    // That exception is only logged, so Dispose still returns.
                    if (client.HasSession)
                        client.CloseSessionAsync(CancellationToken.None).Wait(TimeSpan.FromSeconds(30));
                }
                catch (AggregateException e)
                {
                    s_log.Warn("Closing the collector session failed", e.GetBaseException());
                }
            }
        }

        private class MonitorService : ServiceBase
        {
            private readonly ICollectorClientConfig _configuration;
            private Monitor _monitor;

            public MonitorService(ICollectorClientConfig configuration)
            {
                _configuration = configuration;
                // ServiceBase uses this name to identify the service to the service control
                // manager.
                ServiceName = "nrsvrmon";
            }

            protected override void OnStart(string[] args)
            {
                _monitor = new Monitor(_configuration, new ServiceHostController());
            }

            protected override void OnStop()
            {
                // Relies on OnStart having created the monitor.
                _monitor.Dispose();
            }
        }
    }
}
