using System;

namespace NewRelic.ServerMonitor.Core.Pipelining
{
    /// <summary>
    /// The harvest loop from the metric aggregator to the collector and back.
    /// </summary>
    public interface IMetricsPipeline : IObservable<IMetrics>, IDisposable
    {
    }
}
