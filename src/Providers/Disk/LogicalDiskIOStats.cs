/*
 * Carries one logical disk's I/O figures computed from two successive counter samples. These are
 * the raw deltas between the samples, the time spent on reads and writes, and per-second rates
 * over the elapsed interval. The read and write percentages come from the latest formatted
 * counters only.
 */
using System.Management;

using log4net;

namespace NewRelic.ServerMonitor.Core.Providers.Disk
{
    public class LogicalDiskIOStats
    {
        #region Appdata.
        public float ReadBytesDelta { get; set; }
        public float WriteBytesDelta { get; set; }
        public float ReadsDelta { get; set; }
        public float WritesDelta { get; set; }
        public float TotalReadTime { get; set; }
        public float TotalWriteTime { get; set; }

        public float ReadBytesPerSec { get; set; }
        public float WriteBytesPerSec { get; set; }
        public float ReadsPerSec { get; set; }
        public float WritesPerSec { get; set; }
        public float ReadPercent { get; set; }
        public float WritePercent { get; set; }
        #endregion
    }
}
