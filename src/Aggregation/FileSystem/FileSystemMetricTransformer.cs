/*
 * Filters a sample set down to file system samples, groups them by DeviceId and builds one
 * kilobyte metric per device. A sample set with no file system samples yields an empty Metrics.
 */
namespace NewRelic.ServerMonitor.Core.Aggregation.FileSystem {
    using System.Diagnostics.Contracts;
    using System.Linq;
    using Sampling;
    using Sampling.FileSystem;
    using Sampling.Network;

    internal class FileSystemMetricTransformer : IMetricTransformer {
        public IMetrics Transform(ISampleSet samples) {
            Contract.Requires(samples != null);

            var typed = samples.OfType<FileSystemSample>().ToArray();

            var retval = new Metrics();
            // Each group holds at least one sample, so the Min and Max over sample times in the
            // metric constructor always have a value.
            foreach(var grouping in typed.GroupBy(s => s.DeviceId)) {
                var drive = grouping.Key;
                retval.Add(new FileSystemKilobytesMetric(drive, grouping));
            }

            return retval;
        }
    }
}
