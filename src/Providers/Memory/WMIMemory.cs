/*
 * Represents one memory bank with its installed and usable sizes, and reads system-wide memory
 * counters from Win32_PerfRawData_PerfOS_Memory. GetStats checks the OS version on each call and
 * runs one of two queries. The full query adds modified, standby and free page-list sizes; the
 * limited one fills only available bytes, commit limit and committed bytes.
 */
using System;
using System.Linq;
using System.Management;

using log4net;

namespace NewRelic.ServerMonitor.Core.Providers.Memory
{
    internal class WMIMemory : IMemory
    {
        #region IMemory implementation

        public WMIMemory(string bank, UInt64 installedBytes, UInt64 usableBytes)
        {
            Bank = bank;
            InstalledBytes = installedBytes;
            UsableBytes = usableBytes;
        }

        public string Bank { get; set; }

        public UInt64 InstalledBytes { get; set; }

        public UInt64 UsableBytes { get; private set; }

        /// <summary>
        /// The stats come from the system-wide counter row and do not depend on Bank or the sizes
        /// passed to the constructor.
        /// </summary>
        public MemoryStats GetStats()
        {
            return SupportsFullQuery() ? GetFullStats() : GetLimitedStats();
        }

        private static MemoryStats GetFullStats()
        {
            using ( var searcher = new ManagementObjectSearcher( FullQueryString ) )
            {
                var results = searcher.Execute();
                if ( results == null )
                {
                    return null;
                }

                // Only the first row is used; a null or empty result gives null, and each missing
                // counter reads as 0.
                var result = results.FirstOrDefault();
                if ( result == null )
                {
                    return null;
                }

                var availableBytes = result.GetPropertyValue( "AvailableBytes", 0UL );
                var commitLimit = result.GetPropertyValue( "CommitLimit", 0UL );
                var committedBytes = result.GetPropertyValue( "CommittedBytes", 0UL );
                var modifiedBytes = result.GetPropertyValue( "ModifiedPageListBytes", 0UL );
                // Standby memory is the sum of the core, normal-priority and reserve standby
                // counters, so 100, 200 and 50 MB give 350 MB.
                var standbyBytes = result.GetPropertyValue( "StandbyCacheCoreBytes", 0UL ) + result.GetPropertyValue( "StandbyCacheNormalPriorityBytes", 0UL ) + result.GetPropertyValue( "StandbyCacheReserveBytes", 0UL );
                var freeBytes = result.GetPropertyValue( "FreeAndZeroPageListBytes", 0UL );

                return new MemoryStats { AvailableBytes = availableBytes, CommitLimit = commitLimit, CommittedBytes = committedBytes, ModifiedBytes = modifiedBytes, StandbyBytes = standbyBytes, FreeBytes = freeBytes };
            }
        }

        private static MemoryStats GetLimitedStats()
        {
            using ( var searcher = new ManagementObjectSearcher( LimitedQueryString ) )
            {
                var results = searcher.Execute();
                if ( results == null )
                {
                    return null;
                }

                var result = results.FirstOrDefault();
                if ( result == null )
                {
                    return null;
                }

                var availableBytes = result.GetPropertyValue( "AvailableBytes", 0UL );
                var commitLimit = result.GetPropertyValue( "CommitLimit", 0UL );
                var committedBytes = result.GetPropertyValue( "CommittedBytes", 0UL );

                // ModifiedBytes, StandbyBytes and FreeBytes keep their default of 0 here.
                return new MemoryStats { AvailableBytes = availableBytes, CommitLimit = commitLimit, CommittedBytes = committedBytes };
            }
        }

        /// <summary>
        /// Chooses the full query when the OS major version is 6 or higher; the version is read
        /// again on every GetStats call.
        /// </summary>
        private static bool SupportsFullQuery()
        {
            var version = Environment.OSVersion.Version;
            return version.Major >= 6;
        }

        private const string FullQueryString = @"SELECT AvailableBytes,CommitLimit,CommittedBytes,ModifiedPageListBytes,StandbyCacheCoreBytes,StandbyCacheNormalPriorityBytes,StandbyCacheReserveBytes,FreeAndZeroPageListBytes FROM Win32_PerfRawData_PerfOS_Memory";
        private const string LimitedQueryString = @"SELECT AvailableBytes,CommitLimit,CommittedBytes FROM Win32_PerfRawData_PerfOS_Memory";

        #endregion
    }
}
