/*
 * Builds a received-errors rate metric for one adapter, passing the sample time span and each
 * sample's RxErrors per-second rate and delta. Its name ends in "/Received/errors/sec".
 */
namespace NewRelic.ServerMonitor.Core.Aggregation.Network {
    using System.Linq;
    using Sampling.Network;


    internal class RxErrorsRateMetric : RateMetric {
        /// <summary>
        /// samples must be non-empty, because Min over an empty DateTime sequence throws.
        /// </summary>
        public RxErrorsRateMetric(string adapter, System.Collections.Generic.IEnumerable<RateSample> samples)
            : base(adapter, RateMetricType.Errors, TxRx.Received, samples.Select(d => d.Time).Min(), samples.Select(d => d.Time).Max(), samples.Select(d => d.RxErrors.PerSecond), samples.Select(d => d.RxErrors.Delta)) {}
    }
}
