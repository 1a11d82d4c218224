/*
 * Turns one device's rate samples into a write-count rate metric, passing RateMetric the sample
 * time span and each sample's write-count per-second rate and delta.
 */
namespace NewRelic.ServerMonitor.Core.Aggregation.Disk {
    using System.Linq;
    using Sampling.Disk;

    internal class WriteCountsRateMetric : RateMetric {
        /// <summary>
        /// samples must be non-empty, because Min over an empty DateTime sequence throws
        /// InvalidOperationException.
        /// </summary>
        public WriteCountsRateMetric(string deviceId, System.Collections.Generic.IEnumerable<RateSample> samples)
            : base(deviceId, ReadWrite.Write, RateMetricType.Counts, samples.Select(d => d.Time).Min(), samples.Select(d => d.Time).Max(), samples.Select(d => d.WriteCounts.PerSecond), samples.Select(d => d.WriteCounts.Delta)) {}
    }
}
