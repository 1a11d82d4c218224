/*
 * Aggregates one network adapter's per-second rates and deltas into a count, rate sum, delta sum,
 * min, max and squares total, and merges those figures across metrics. Derived classes choose the
 * direction and kind of rate and supply the values. The metric name is built from adapter,
 * direction and kind and handed to Metric as a delegate, with no scope argument. AsObjects reports
 * the totals in a fixed order.
 */
namespace NewRelic.ServerMonitor.Core.Aggregation.Network {
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.Contracts;
    using System.Linq;
    using System.Text;

    internal abstract partial class RateMetric : Metric {
        /// <summary>
        /// Sum of per-second rates. Min, max and the squares total also come from rates, while
        /// _deltaSum only totals deltas.
        /// </summary>
        private float _rateSum;
        private float _deltaSum;
        private float _min;
        private float _max;
        private float _squaresSum;

        /// <summary>
        /// The sample count comes from rates. With no rates every figure stays zero and deltas is
        /// never read.
        /// </summary>
        protected RateMetric(string adapter, RateMetricType type, TxRx direction, DateTime startTime, DateTime endTime, IEnumerable<float> rates, IEnumerable<float> deltas)
            : base(rates.UCount(), startTime, endTime, () => BuildName(adapter, direction, type)) {
            var array = rates.ToArray();
            if(!array.Any()) {
                return;
            }

            _min = array.Min();
            _max = array.Max();
            _rateSum = array.Sum();
            // deltas is summed on its own and is not checked against the number of rates.
            _deltaSum = deltas.Sum();
            _squaresSum = array.SumOfSquares();
        }

        public override void Merge(Metric metric) {
            Contract.Requires(metric != null);

            base.Merge(metric);

            var typed = metric as RateMetric;
            if(typed == null) {
                return;
            }

            // These are plain float operations with no checked add, unlike the ulong sums in the
            // file system and memory metrics. Example: rates 2 and 4 merged with 3 give min 2, max
            // 4 and rate sum 9.
            _min = Math.Min(_min, typed._min);
            _max = Math.Max(_max, typed._max);
            _rateSum += typed._rateSum;
            _deltaSum += typed._deltaSum;
            _squaresSum += typed._squaresSum;
        }

        public override IEnumerable<object> AsObjects() {
            return new List<object> {SampleCount, _rateSum, _deltaSum, _min, _max, _squaresSum};
        }

        private static string BuildName(String adapter, TxRx direction, RateMetricType type) {
            var sb = new StringBuilder("System/Network/");
            // Slashes in the adapter name become '^' so the adapter stays one path segment: "a/b"
            // gives "System/Network/a^b/...".
            sb.Append(adapter.Replace('/', '^'));
            sb.Append("/");
            // Example: adapter "eth0" with Received and Errors gives
            // "System/Network/eth0/Received/errors/sec". An enum value that is not listed adds
            // nothing and leaves an empty segment.
            switch(direction) {
                case TxRx.Both:
                    sb.Append("All");
                    break;
                case TxRx.Transmitted:
                    sb.Append("Transmitted");
                    break;
                case TxRx.Received:
                    sb.Append("Received");
                    break;
            }
            sb.Append("/");
            switch(type) {
                case RateMetricType.Bytes:
                    sb.Append("bytes");
                    break;
                case RateMetricType.Packets:
                    sb.Append("packets");
                    break;
                case RateMetricType.Errors:
                    sb.Append("errors");
                    break;
            }
            sb.Append("/sec");

            return sb.ToString();
        }
    }
}
