using System.Collections;
using System.Collections.Generic;

namespace NewRelic.ServerMonitor.Core
{
    /// <summary>
    /// Enumerable collection of MetricIndex values with single and bulk additions and a count.
    /// </summary>
    public interface IMetricIndices : IEnumerable<MetricIndex>
    {
        new void Add(MetricIndex item);
        void AddRange(IEnumerable<MetricIndex> items);
        int Count { get; }

        // rest of IEnumberable<>
    }
}
