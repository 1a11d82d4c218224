using System;

namespace NewRelic.ServerMonitor.Core.Aggregation
{
    /// <summary>
    /// Merges metrics, publishes them on each harvest tick and obeys metric control directives.
    /// </summary>
    public interface IMetricAggregator : IObserver<IMetrics>, IObservable<IMetrics>, IObserver<DateTime>, IObserver<MetricControlDirectives>, IDisposable
    {
    }
}
