/*
 * Builds an all-directions packet rate metric for one adapter by adding each sample's received and
 * transmitted packets. For example, 10 received and 5 transmitted packets per second count as 15.
 * Its name ends in "/All/packets/sec".
 */
namespace NewRelic.ServerMonitor.Core.Aggregation.Network {
    using System.Linq;
    using Sampling.Network;

    internal class TotalPacketsRateMetric : RateMetric {
        /// <summary>
        /// The deltas are added the same way as the rates, one sum for each sample.
        /// </summary>
        public TotalPacketsRateMetric(string adapter, System.Collections.Generic.IEnumerable<RateSample> samples)
            : base(adapter, RateMetricType.Packets, TxRx.Both, samples.Select(d => d.Time).Min(), samples.Select(d => d.Time).Max(), samples.Select(d => d.RxPackets.PerSecond + d.TxPackets.PerSecond), samples.Select(d => d.RxPackets.Delta + d.TxPackets.Delta)) {}
    }
}
