/*
 * Base for memory metrics that reduce memory samples to a count, min, max, used and total sums and
 * a squares total, with each subclass choosing the total and used selectors. Merge folds another
 * metric's figures into this one, and AsObjects lists them in a fixed order.
 */
namespace NewRelic.ServerMonitor.Core.Aggregation.Memory {
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.Contracts;
    using System.Linq;
    using Sampling;
    using Sampling.Memory;

    internal abstract class CrudeMemoryMetric : Metric {
        private ulong _min;
        private ulong _max;
        private ulong _totalSum;
        private ulong _usedSum;
        private float _squaresSum;

        /// <summary>
        /// Base state merges first. Only another CrudeMemoryMetric adds its min, max, sums and
        /// squares total.
        /// </summary>
        public override void Merge(Metric metric) {
            Contract.Requires(metric != null);

            base.Merge(metric);

            var typed = metric as CrudeMemoryMetric;
            if(typed == null) {
                return;
            }

            _min = Math.Min(_min, typed._min);
            _max = Math.Max(_max, typed._max);
            _totalSum = _totalSum.CheckedAdd(typed._totalSum);
            _usedSum = _usedSum.CheckedAdd(typed._usedSum);
            _squaresSum += typed._squaresSum;
        }

        public override IEnumerable<object> AsObjects() {
            // The used sum comes before the total sum here, although the constructor takes the
            // total selector first.
            return new List<object> {SampleCount, _usedSum, _totalSum, _min, _max, _squaresSum};
        }

        /// <summary>
        /// samples is enumerated several times, once by Any and once for each selector, so a lazy
        /// sequence runs again for each pass.
        /// </summary>
        protected CrudeMemoryMetric(IEnumerable<MemorySample> samples, Func<MemorySample, ulong> totalSelector, Func<MemorySample, ulong> usedSelector, Func<String> nameFunc)
            : base(samples, nameFunc, null) {
            // With no samples every figure stays zero and the selectors never run.
            if(!samples.Any()) {
                return;
            }

            var totalValues = samples.Select(totalSelector).ToArray();
            var usedValues = samples.Select(usedSelector).ToArray();

            // Min, max and squares come only from used values. Example: used values 100 and 300,
            // each with total 1000, give min 100, max 300, used sum 400 and total sum 2000.
            _min = usedValues.Min();
            _max = usedValues.Max();
            _totalSum = totalValues.Sum();
            _usedSum = usedValues.Sum();
            _squaresSum = usedValues.Select(d => (float) d).SumOfSquares();
        }
    }
}
