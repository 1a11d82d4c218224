using NewRelic.ServerMonitor.Core.Sampling;

namespace NewRelic.ServerMonitor.Core.Aggregation
{
    /// <summary>
    /// Contract that turns one set of samples into a collection of metrics.
    /// </summary>
    public interface IMetricTransformer
    {
        IMetrics Transform(ISampleSet samples);
    }
}
