using System.Collections.Concurrent;
using log4net;
using Newtonsoft.Json;

namespace NewRelic.ServerMonitor.Core.Aggregation
{
    /// <summary>
    /// Get defaults to destructive, so a plain Get() empties the bucket; pass false to read without
    /// clearing it.
    /// </summary>
    public interface IMetricsSilo
    {
        /// <summary>
        /// Will aggregate the merged in values by metric name.
        /// </summary>
        /// <param name="metrics">Metrics to merge in</param>
        void Merge(IMetrics metrics);

        /// <summary>
        /// Gets the aggregated by metric name values of counted metrics values.
        /// </summary>
        /// <param name="destructive">Will clear the internal bucket.</param>
        IMetrics Get(bool destructive = true);


        void Dump();
    }
}
