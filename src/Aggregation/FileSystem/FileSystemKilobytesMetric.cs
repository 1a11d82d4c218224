/*
 * Converts one drive's file system samples from bytes to kilobytes and passes the total sizes and
 * used amounts, with the sample time span, to FileSystemMetric.
 */
namespace NewRelic.ServerMonitor.Core.Aggregation.FileSystem {
    using System.Linq;
    using Sampling.FileSystem;

    internal sealed class FileSystemKilobytesMetric : FileSystemMetric {
        /// <summary>
        /// Integer division truncates, so 1536 used bytes become 1 kilobyte. Size values fill the
        /// sizes parameter and used values fill the used parameter.
        /// </summary>
        public FileSystemKilobytesMetric(string drive, System.Collections.Generic.IEnumerable<FileSystemSample> samples)
            : base(drive, FileSystemMetricUnits.Kilobytes, samples.Select(d => d.Time).Min(), samples.Select(d => d.Time).Max(), samples.Select(d => d.SizeBytes / 1024), samples.Select(d => d.UsedBytes / 1024)) {}
    }
}
