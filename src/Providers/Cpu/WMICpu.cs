/*
 * Reads the total-processor raw performance counters through WMI and turns two successive samples
 * into privileged and user time percentages. Each query stores the newest sample and compares it
 * with the previous one. The first query, a missing row, a zero timestamp or an unchanged
 * timestamp yields null, and any query failure is logged and also yields null. Core counts are
 * taken as given and used only for the hyperthreading check.
 */
using log4net;
using log4net.Util;
using System;
using System.Linq;
using System.Management;
using System.Threading;

namespace NewRelic.ServerMonitor.Core.Providers.Cpu
{
    internal class WMICpu : ICpu
    {
        private const string Query = "SELECT PercentPrivilegedTime,PercentUserTime,TimeStamp_Sys100NS FROM Win32_PerfRawData_PerfOS_Processor WHERE Name = '_Total'";
        private static readonly ILog s_log = DI.GetLogger<WMICpu>();

        private class StatsMemento
        {
            public ulong UserTime { get; set; }
            public ulong PrivilegedTime { get; set; }
            public ulong TimeStamp { get; set; }
        }

        /// <summary>
        /// The starting TimeStamp is 0, so the first successful query only records a baseline and
        /// returns null.
        /// </summary>
        private StatsMemento _lastStatsMemento = new StatsMemento();

        public WMICpu(string deviceId, uint physicalCores, uint logicalCores)
        {
            // Every "CPU" substring is removed, so "CPU0" becomes "0".
            DeviceId = deviceId.Replace("CPU", string.Empty);
            PhysicalCores = physicalCores;
            LogicalCores = logicalCores;
        }
        
        public string DeviceId { get; private set; }

        public uint PhysicalCores { get; private set; }

        public uint LogicalCores { get; private set; }

        /// <summary>
        /// True when there are more logical than physical cores, for example 4 physical and 8
        /// logical.
        /// </summary>
        public bool HyperthreadingEnabled { get { return PhysicalCores < LogicalCores; } }

        public CpuStats GetStats()
        {
            try
            {
                return QueryStatsInternal();
            }
            catch (Exception e)
            {
                s_log.InfoExt(() => "Failed to query processor", e);
            }

            return null;
        }

        private CpuStats QueryStatsInternal()
        {
            using (var searcher = new ManagementObjectSearcher(Query))
            {
                var objectCollection = searcher.Execute();
                if (objectCollection == null)
                    return null;

                var managementObject = objectCollection.FirstOrDefault();
                if (managementObject == null)
                    return null;

                var stats = new StatsMemento
                {
                    PrivilegedTime = managementObject.GetPropertyValue<ulong>("PercentPrivilegedTime", 0),
                    UserTime = managementObject.GetPropertyValue<ulong>("PercentUserTime", 0),
                    TimeStamp = managementObject.GetPropertyValue<ulong>("TimeStamp_Sys100NS", 0)
                };

                // The atomic swap gives each concurrent caller a distinct previous sample to
                // compare against.
                var old = Interlocked.Exchange(ref _lastStatsMemento, stats);
                if (old.TimeStamp == 0 || stats.TimeStamp == 0 || stats.TimeStamp == old.TimeStamp)
                    return null;

                // Counter delta divided by timestamp delta, times 100. For example, a privileged
                // delta of 2,000,000 over a timestamp delta of 10,000,000 gives 0.2 × 100 = 20%.
                // The subtraction is done on ulong values before the conversion to float.
                var privilegedTime = (stats.PrivilegedTime - old.PrivilegedTime) * 1.0f / ((stats.TimeStamp - old.TimeStamp) * 1.0f) * 100.0f;
                var userTime = (stats.UserTime - old.UserTime) * 1.0f / ((stats.TimeStamp - old.TimeStamp) * 1.0f) * 100.0f;

                return new CpuStats { PercentPrivilegedTime = privilegedTime, PercentUserTime = userTime };
            }
        }
    }
}
