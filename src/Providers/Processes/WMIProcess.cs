/*
 * Represents one process by ID, name and owner, and samples its CPU share and working set from WMI
 * raw performance data. GetStats runs a query filtered to that process ID. The CPU percentage
 * comes from the difference between two successive samples, so the previous sample is kept and
 * swapped on each call. The first sample, a zero or unchanged timestamp, a missing row, or any
 * thrown error yields null; errors are also logged.
 */
using System;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading;
using log4net.Util;


namespace NewRelic.ServerMonitor.Core.Providers.Processes
{
    class WMIProcess : IProcess
    {
        // log4net logger
        static readonly log4net.ILog s_log = DI.GetLogger<WMIProcess>();

        private readonly string _queryString;
        /// <summary>
        /// The WHERE clause stops at the opening quote; the constructor appends the process ID and
        /// the closing quote.
        /// </summary>
        private const string Query = "SELECT PercentProcessorTime,TimeStamp_Sys100NS,WorkingSet FROM Win32_PerfRawData_PerfProc_Process WHERE IDProcess = '";

        private class StatsMemento
        {
            public ulong CpuTime { get; set; }
            public ulong TimeStamp { get; set; }
        }

        /// <summary>
        /// Starts with a zero timestamp, so the first successful sample has no baseline and returns
        /// null.
        /// </summary>
        private StatsMemento _lastStatsMemento = new StatsMemento();     

        public WMIProcess(uint processId, string name, string owner)
        {
            ProcessId = processId;
            Name = name;
            Owner = owner;

            var queryStringBuilder = new StringBuilder(Query);
            queryStringBuilder.Append(processId);
            queryStringBuilder.Append("'");
            _queryString = queryStringBuilder.ToString();
        }

        public uint ProcessId
        {
            get;
            set;
        }

        public String Name
        {
            get;
            private set;
        }

        public String Owner
        {
            get;
            set;
        }

        public ProcessStats GetStats()
        {
            try
            {
                return QueryStatsInternal();
            }
            catch (Exception ex)
            {
                // A failure is logged at info level and returned as null, the same result as
                // having no data.
                s_log.InfoExt(() => "Failed to query process stats", ex);
            }
            return null;
        }

        private ProcessStats QueryStatsInternal()
        {
            using (var searcher = new ManagementObjectSearcher(_queryString))
            {
                var result = searcher.Execute().FirstOrDefault();

                if (result == null)
                {
                    return null;
                }

                var newMemento = new StatsMemento()
                {
                    TimeStamp = result.GetPropertyValue<ulong>("TimeStamp_Sys100NS", 0UL),
                    CpuTime = result.GetPropertyValue<ulong>("PercentProcessorTime", 0UL)
                };

                // Exchange stores the new sample and returns the previous one in a single atomic
                // step.
                var lastMemento = Interlocked.Exchange(ref _lastStatsMemento, newMemento);

                //we need these values to proceed
                if (lastMemento.TimeStamp == 0 || newMemento.TimeStamp == 0 || newMemento.TimeStamp == lastMemento.TimeStamp)
                {
                    return null;
                }

                // Example: a CPU counter rising 2,000,000 over a timestamp gap of 10,000,000 gives
                // 0.2 × 100 = 20 percent.
                var cpu = (float)(newMemento.CpuTime - lastMemento.CpuTime) / (float)(newMemento.TimeStamp - lastMemento.TimeStamp) * 100;
                var ws = result.GetPropertyValue<UInt64>("WorkingSet", 0UL);
                return new ProcessStats
                {
                    PercentProcessorTime = cpu,
                    WorkingSet = ws
                };
            }
        }
    }
}
