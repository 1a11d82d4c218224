using System;

namespace NewRelic.ServerMonitor.Core.Aggregation
{
    /// <summary>
    /// Merges metric indices and obeys metric index control directives.
    /// </summary>
    public interface IMetricIndexAggregator : IObserver<IMetricIndices>, IObservable<IMetricIndices>, IObserver<MetricIndexControlDirectives>, IDisposable
    {
    }
}
