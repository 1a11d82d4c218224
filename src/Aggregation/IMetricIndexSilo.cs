using System.Collections.Concurrent;

namespace NewRelic.ServerMonitor.Core.Aggregation
{
    /// <summary>
    /// Contract for merging batches of metric indices, fetching one index by key, and a Dump
    /// operation.
    /// </summary>
    public interface IMetricIndexSilo
    {
        void Merge(IMetricIndices indices);

        MetricIndex Get(MetricIndexKey key);

        void Dump();
    }
}
