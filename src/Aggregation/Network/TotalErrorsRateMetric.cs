/*
 * Builds an all-directions error rate metric for one adapter by adding each sample's received and
 * transmitted errors. For example, RxErrors at 2/s and TxErrors at 1/s count as 3/s. Its name ends
 * in "/All/errors/sec".
 */
namespace NewRelic.ServerMonitor.Core.Aggregation.Network {
    using System.Linq;
    using Sampling.Network;

    internal class TotalErrorsRateMetric : RateMetric {
        /// <summary>
        /// The deltas are added the same way as the rates, one sum for each sample.
        /// </summary>
        public TotalErrorsRateMetric(string adapter, System.Collections.Generic.IEnumerable<RateSample> samples)
            : base(adapter, RateMetricType.Errors, TxRx.Both, samples.Select(d => d.Time).Min(), samples.Select(d => d.Time).Max(), samples.Select(d => d.RxErrors.PerSecond + d.TxErrors.PerSecond), samples.Select(d => d.RxErrors.Delta + d.TxErrors.Delta)) {}
    }
}
