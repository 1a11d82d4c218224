using System;
using System.Linq;
using log4net;
using NewRelic.ServerMonitor.Core.Providers.Memory;

namespace NewRelic.ServerMonitor.Core.Sampling.Memory
{
	/// <summary>
	/// Provisions the data samples for <see cref="MemorySample"/>
    /// </summary>
	internal sealed class MemoryProvisioner
        : IProvisioner
	{
        #region Constructors

        /// <summary>
        /// Takes ownership of the provider; Dispose disposes it.
        /// </summary>
        public MemoryProvisioner(IMemoryProvider provider)
        {
            _provider = provider;
        }

        #endregion

        #region IProvisioner Implementation

        /// <summary>
        /// Returns null when the provider gives null, lists no modules, or has null stats.
        /// Otherwise the set holds exactly one sample.
        /// </summary>
        public ISampleSet TakeSamples(DateTime time)
        {
            var memory = _provider.GetMemory();
            if (memory == null) return null;

            if (!memory.Any()) return null; // No memory found

            // Sum all the memory sticks
            var totalInstalledBytes = memory.Select(d => d.InstalledBytes).Sum();
            // The module sequence is enumerated by Any, both sums and First, so a lazy sequence
            // runs once per call.
            var totalUsableBytes = memory.Select(d => d.UsableBytes).Sum();

            // Get stats for all mem
            var stats = memory.First().GetStats();
            // Stats are read from the first module only; only the installed and usable byte counts
            // are summed across modules.
            if (stats == null) return null;

            // Debug information
            s_log.SampledHeader(() => string.Format("Physical memory sample taken [{0:#,#} MB]", totalUsableBytes / 1024 / 1024));
            s_log.SampledDetail(() => string.Format("   Installed : {0:#,#}", totalInstalledBytes));
            s_log.SampledDetail(() => string.Format("   Usable    : {0:#,#}", totalUsableBytes));

            // Calculated values that don't show up in OS
            // 'reserved' - Total physical memory minus total operating system accessible physical memory
            var reservedBytes = 0ul;
            // Unsigned subtraction wraps when unchecked, so each difference is taken only when it
            // cannot go below zero and otherwise stays 0. For example, usable 8,000 minus
            // available 9,000 would wrap to 18,446,744,073,709,550,616.
            if (totalInstalledBytes >= totalUsableBytes) reservedBytes = totalInstalledBytes - totalUsableBytes;

            // 'inUse' - Total of cached pages and process memory in use
            // Usable Ram - Total caching properties - Standby
            var inUseBytes = 0ul;
            if (totalUsableBytes >= stats.StandbyBytes) inUseBytes = totalUsableBytes - stats.StandbyBytes;

            // Memory Used (will be total usage - standby)
            var memoryUsedBytes = 0ul;
            // For example, 17,045,651,456 usable with 6,000,000,000 available gives 11,045,651,456
            // used.
            if (totalUsableBytes >= stats.AvailableBytes) memoryUsedBytes = totalUsableBytes - stats.AvailableBytes;

            // Debug information
            s_log.SampledDetail(() => string.Format("   Reserved  : {0:#,#}", reservedBytes));
            s_log.SampledDetail(() => string.Format("   In Use    : {0:#,#}", inUseBytes));
            s_log.SampledDetail(() => string.Format("   Modified  : {0:#,#}", stats.ModifiedBytes));
            s_log.SampledDetail(() => string.Format("   Standby   : {0:#,#}", stats.StandbyBytes));
            s_log.SampledDetail(() => string.Format("   Free      : {0:#,#}", stats.FreeBytes));

            // Build the sample
            var sample = new MemorySample(time,
                // Virtual Memory
                new VirtualMemorySamplePart(totalUsableBytes,
                                            // This figure will match the task manager number of used memory
                                            memoryUsedBytes,
                                            // Represents the page file
                                            stats.CommitLimit,
                                            stats.CommittedBytes),
                // Physical Memory
                new PhysicalMemorySamplePart(totalInstalledBytes,
                                             totalUsableBytes,
                                             reservedBytes,
                                             inUseBytes,
                                             stats.ModifiedBytes,
                                             stats.StandbyBytes,
                                             stats.FreeBytes));

            return new SampleSet(new ISample[] { sample });
        }

        #endregion

        public void Dispose()
        {
            _provider.Dispose();
        }

        #region Fields

        private readonly IMemoryProvider _provider;
        private readonly static ILog s_log = DI.GetLogger<MemoryProvisioner>();

        #endregion
    }
}
