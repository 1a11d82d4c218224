/*
 * Holds a logical disk's volume name, total size and free space in bytes, all read in one WMI
 * query.
 */
using System;
using System.Management;

using log4net;

namespace NewRelic.ServerMonitor.Core.Providers.Disk
{
    public class LogicalDiskStats
    {
        #region Appdata.
        public string VolumeName { get; set; }
        public UInt64 SizeInBytes { get; set; }
        public UInt64 FreeSpaceInBytes { get; set; }

        #endregion
    }
}
