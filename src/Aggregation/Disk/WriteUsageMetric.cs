/*
 * Turns one device's usage samples into a write-usage metric, passing UsageMetric the sample time
 * span and each sample's PercentWriteUsage.
 */
namespace NewRelic.ServerMonitor.Core.Aggregation.Disk {
    using System.Linq;
    using Sampling.Disk;

    internal class WriteUsageMetric : UsageMetric {
        /// <summary>
        /// An empty samples sequence throws here, because Min and Max over DateTime need at least
        /// one value.
        /// </summary>
        public WriteUsageMetric(string deviceId, System.Collections.Generic.IEnumerable<UsageSample> samples)
            : base(deviceId, ReadWrite.Write, samples.Select(d => d.Time).Min(), samples.Select(d => d.Time).Max(), samples.Select(d => d.PercentWriteUsage)) {}
    }
}
