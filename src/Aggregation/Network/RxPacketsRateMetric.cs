/*
 * Builds a received-packets rate metric for one adapter, passing the sample time span and each
 * sample's RxPackets per-second rate and delta. Its name ends in "/Received/packets/sec".
 */
namespace NewRelic.ServerMonitor.Core.Aggregation.Network {
    using System.Linq;
    using Sampling.Network;

    internal class RxPacketsRateMetric : RateMetric {
        /// <summary>
        /// samples must be non-empty, because Min over an empty DateTime sequence throws.
        /// </summary>
        public RxPacketsRateMetric(string adapter, System.Collections.Generic.IEnumerable<RateSample> samples)
            : base(adapter, RateMetricType.Packets, TxRx.Received, samples.Select(d => d.Time).Min(), samples.Select(d => d.Time).Max(), samples.Select(d => d.RxPackets.PerSecond), samples.Select(d => d.RxPackets.Delta)) {}
    }
}
