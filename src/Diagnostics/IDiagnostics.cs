using System;
using NewRelic.ServerMonitor.Core.Hosting;
using NewRelic.ServerMonitor.Core.Serializing;

namespace NewRelic.ServerMonitor.Core.Diagnostics
{
    /// <summary>
    /// Observes responses and publishes host, metric and metric index directives.
    /// </summary>
    public interface IDiagnostics : IObserver<IResponse>,
        IObservable<HostControlDirectives>,
        IObservable<MetricIndexControlDirectives>,
        IObservable<MetricControlDirectives>,
        IDisposable
    {
    }
}
