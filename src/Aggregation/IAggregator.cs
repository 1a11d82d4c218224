using System;
using NewRelic.ServerMonitor.Core.Sampling;

namespace NewRelic.ServerMonitor.Core.Aggregation
{
    /// <summary>
    /// Observes sample sets and publishes the metrics transformed from them.
    /// </summary>
    public interface IAggregator : IObserver<ISampleSet>, IObservable<IMetrics>, IDisposable
    {
    }
}
