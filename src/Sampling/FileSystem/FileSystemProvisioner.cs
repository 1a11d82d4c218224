using System;
using System.Collections.Generic;
using NewRelic.ServerMonitor.Core.Providers.Disk;
using log4net;

namespace NewRelic.ServerMonitor.Core.Sampling.FileSystem
{
    /// <summary>
    /// Stores a file system sample containing the information about a logical disk
    /// </summary>
    internal class FileSystemSample
        : ISample
    {
        /// <summary>
        /// Create a new file system sample containing the information about a logical disk
        /// </summary>
        /// <param name="time">The time that the sample was taken</param>
        /// <param name="deviceId">Unique identifier for the device</param>
        /// <param name="sizeBytes">The total size in bytes</param>
        /// <param name="usedBytes">The used size in bytes</param>
        public FileSystemSample(DateTime time, string deviceId, UInt64 sizeBytes, UInt64 usedBytes)
        {
            Time = time;
            DeviceId = deviceId;
            SizeBytes = sizeBytes;
            UsedBytes = usedBytes;
        }

        #region Properties

        public DateTime Time { get; private set; }

        public String DeviceId { get; private set; }

        /// <summary>
        /// Both sizes are in bytes. The provisioner computes UsedBytes as total size minus free
        /// space.
        /// </summary>
        public UInt64 SizeBytes { get; private set; }

        public UInt64 UsedBytes { get; private set; }

        #endregion
    }

    /// <summary>
    /// Provides the file system samples (this is per logical disk)
    /// </summary>
    internal sealed class FileSystemProvisioner
        : IProvisioner
    {
        /// <summary>
        /// Takes ownership of the provider; Dispose disposes it.
        /// </summary>
        public FileSystemProvisioner(ILogicalDisksProvider provider)
        {
            _provider = provider;
        }

        public void Dispose()
        {
            _provider.Dispose();
        }

        /// <summary>
        /// Builds one FileSystemSample per logical disk. Returns null when the provider gives null;
        /// an empty disk list gives an empty set.
        /// </summary>
        public ISampleSet TakeSamples(DateTime time)
        {
            var disks = _provider.GetLogicalDisks();
            if (disks == null) return null; // Nothing found

            var samples = new List<FileSystemSample>();

            // Used space is size minus free. For example, a size of 500,000,000,000 with
            // 120,000,000,000 free gives 380,000,000,000 used, and the header logs 76.00% full.
            foreach (var disk in disks)
            {
                // Get the information about this logical device
                var stats = disk.GetStats();

                // Get the data that we want
                ulong bytesUsed = stats.SizeInBytes - stats.FreeSpaceInBytes;

                // Debug information
                s_log.SampledHeader(() => string.Format("File system sample taken [{0} ({1} @ {2:#.00}% full)]", disk.DeviceId, stats.VolumeName, bytesUsed * 100.0f / stats.SizeInBytes));
                // With the #,# format a zero value prints as an empty string.
                s_log.SampledDetail(() => string.Format("    Size: {0:#,#} bytes", stats.SizeInBytes));
                s_log.SampledDetail(() => string.Format("    Used: {0:#,#} bytes", bytesUsed));
                s_log.SampledDetail(() => string.Format("    Free: {0:#,#} bytes", stats.FreeSpaceInBytes));

                // Build samples
                samples.Add(new FileSystemSample(time,
                                                 disk.DeviceId,
                                                 stats.SizeInBytes,
                                                 bytesUsed));
            }

            return new SampleSet(samples);
        }

        #region Fields

        private readonly ILogicalDisksProvider _provider;
        private static readonly ILog s_log = DI.GetLogger<FileSystemProvisioner>();

        #endregion
    }
}
