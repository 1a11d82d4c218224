/*
 * Applies host directives to a Windows service through a ServiceController bound to a fixed
 * service name. Each directive refreshes the status, logs it, and acts only while the service is
 * running. Stop asks the service to stop, while Restart exits the process with code 1. Any
 * failure, such as the service not being installed, is logged and swallowed.
 */
using System;
using System.ServiceProcess;
using log4net;
using log4net.Util;


namespace NewRelic.ServerMonitor.Core.Hosting
{
    internal class ServiceHostController :
        IHostController
    {
        private readonly ServiceController _controller;
        private static readonly ILog s_log = DI.GetLogger<ServiceHostController>();

        public ServiceHostController()
        {
            _controller = new ServiceController("nrsvrmon");
        }

        public void OnNext(HostControlDirectives value)
        {
            try
            {
                // Refresh is needed because ServiceController caches its status; without it the
                // Running checks below could act on a stale state.
                _controller.Refresh();
                s_log.InfoExt(() => $"OnNext<HostControlDirectives>({value}) when Service is {_controller.Status}");

                switch (value)
                {
                    case HostControlDirectives.Stop:
                        // Attempt a graceful shutdown
                        if (_controller.Status == ServiceControllerStatus.Running)
                            _controller.Stop();
                        break;

                    case HostControlDirectives.Restart:
                        // Force host process restart by crashing to ensure clean servicing
                        if (_controller.Status == ServiceControllerStatus.Running)
                            Environment.Exit(1);
                        break;
                }
            }
            catch (Exception ex)
            {
                s_log.ObserverMethod(() => "OnNext<HostControlDirectives>", ex);
            }
        }

        public void OnError(Exception exception)
        {
            System.Diagnostics.Contracts.Contract.Requires(exception != null);
            s_log.ObserverMethod(() => "OnError<HostControlDirectives>", exception);
        }

        public void OnCompleted()
        {
            s_log.ObserverMethod(() => "OnCompleted<HostControlDirectives>");
        }
    }
}
