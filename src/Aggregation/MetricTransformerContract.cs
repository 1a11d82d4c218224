/*
 * Code-contracts class bound to IMetricTransformer; its Transform body only returns a default and
 * states no conditions.
 */
using System.Diagnostics.Contracts;

using NewRelic.ServerMonitor.Core.Sampling;

namespace NewRelic.ServerMonitor.Core.Aggregation
{
    [ContractClassFor(typeof(IMetricTransformer))]
    abstract class MetricTransformerContract : IMetricTransformer
    {
        public IMetrics Transform(ISampleSet samples)
        {
            return default(IMetrics);
        }
    }
}
