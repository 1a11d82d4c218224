using System.Collections;
using System.Collections.Generic;
using System;

namespace NewRelic.ServerMonitor.Core
{
    /// <summary>
    /// Collection of metrics that carries a Guid Id and supports enumeration, single and bulk adds,
    /// and a count.
    /// </summary>
    public interface IMetrics : IEnumerable<IMetric>
    {
        Guid Id { get; }

        new void Add(IMetric item);
        void AddRange(IEnumerable<IMetric> items);
        int Count { get; }

        // rest of IEnumberable<>
    }
}
