using System;
using NewRelic.ServerMonitor.Core.Packaging;
using NewRelic.ServerMonitor.Core.Serializing;

namespace NewRelic.ServerMonitor.Core.ContentHandling
{
    /// <summary>
    /// Fans result packages out into resends, directives, metric indices and responses.
    /// </summary>
    public interface IResultHandler : IObserver<IResultPackage>,
        IObservable<MetricControlDirectives>,
        IObservable<MetricIndexControlDirectives>,
        IObservable<IMetrics>,
        IObservable<IResponse>,
        IObservable<IMetricIndices>,
        IDisposable
    {
    }
}
