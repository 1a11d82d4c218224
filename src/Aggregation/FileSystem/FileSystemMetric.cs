/*
 * Aggregates one drive's used and total space into a sample count, used sum, size sum, min, max
 * and squares total, and merges those figures across metrics. Derived classes supply values
 * already converted to their unit. The name and scope are built from the drive and unit and handed
 * to Metric as delegates. AsObjects reports the accumulated figures in a fixed order.
 */
namespace NewRelic.ServerMonitor.Core.Aggregation.FileSystem {
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.Contracts;
    using System.Linq;
    using System.Text;

    internal abstract partial class FileSystemMetric : Metric {
        /// <summary>
        /// Sum of used values. Min, max and the squares total also come from used values, while
        /// _sizeSum only totals sizes.
        /// </summary>
        private ulong _usedSum;
        private ulong _sizeSum;
        private ulong _min;
        private ulong _max;
        private float _squaresSum;

        /// <summary>
        /// The sample count comes from used, not from sizes. When used is empty every figure stays
        /// zero.
        /// </summary>
        protected FileSystemMetric(string drive, FileSystemMetricUnits units, DateTime startTime, DateTime endTime, IEnumerable<ulong> sizes, IEnumerable<ulong> used)
            : base(used.UCount(), startTime, endTime, () => BuildName(drive, units), () => BuildScope(drive)) {
            // Materialised once, so that Min, Max, Sum and the squares pass do not each enumerate
            // used again.
            var usedValues = used.ToArray();
            if(!usedValues.Any()) {
                return;
            }

            _min = usedValues.Min();
            _max = usedValues.Max();
            _usedSum = usedValues.Sum();
            _sizeSum = sizes.Sum();
            // The squares are taken over float copies of the used values, so this total is
            // floating point while the other sums stay ulong.
            _squaresSum = usedValues.Select(d => (float) d).SumOfSquares();
        }

        public override void Merge(Metric metric) {
            Contract.Requires(metric != null);

            // Base state is merged first. A metric that is not a FileSystemMetric adds only to
            // that base state.
            base.Merge(metric);

            var typed = metric as FileSystemMetric;
            if(typed == null) {
                return;
            }

            // Example: A with used values 10 and 20, merged with B with used value 5, gives min 5,
            // max 20 and used sum 35.
            _min = Math.Min(_min, typed._min);
            _max = Math.Max(_max, typed._max);
            _usedSum = _usedSum.CheckedAdd(typed._usedSum);
            _sizeSum = _sizeSum.CheckedAdd(typed._sizeSum);
            _squaresSum += typed._squaresSum;
        }

        public override IEnumerable<object> AsObjects() {
            // Values are listed as count, used sum, size sum, min, max, squares total. Used comes
            // before size, which is the reverse of the constructor's parameter order.
            return new List<object> {SampleCount, _usedSum, _sizeSum, _min, _max, _squaresSum};
        }

        /// <summary>
        /// For drive "C:" and Kilobytes this gives "System/Filesystem/C:/Used/bytes". Any other
        /// unit leaves the name ending in "/Used/".
        /// </summary>
        private static string BuildName(string drive, FileSystemMetricUnits type) {
            var sb = new StringBuilder("System/Filesystem/");
            sb.Append(drive);
            sb.Append("/Used/");
            switch(type) {
                case FileSystemMetricUnits.Kilobytes:
                    sb.Append("bytes");
                    break;
            }
            return sb.ToString();
        }

        /// <summary>
        /// For drive "C:" the scope is "System/Disk/C:".
        /// </summary>
        private static string BuildScope(string drive) {
            var sb = new StringBuilder("System/Disk/");
            sb.Append(drive);
            return sb.ToString();
        }
    }
}
