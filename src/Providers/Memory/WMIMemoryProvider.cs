/*
 * Reports installed memory banks from WMI, computed once and then cached. QueryMemory reads the
 * total physical memory from Win32_ComputerSystem, then lists each Win32_PhysicalMemory bank and
 * gives every bank an equal share of that total as its usable bytes. The Lazy field makes
 * GetMemory run that query only on first use. The constructor triggers that first use on a
 * background task, so the result is usually ready before callers ask.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using log4net;
using System;
using System.Management;

namespace NewRelic.ServerMonitor.Core.Providers.Memory
{
    internal sealed class WMIMemoryProvider : IMemoryProvider
    {
        private const string InstalledMemoryQuery  = "SELECT BankLabel,Capacity FROM Win32_PhysicalMemory";
        private const string AvailableMemoryQuery = "SELECT TotalPhysicalMemory FROM Win32_ComputerSystem";

        private static readonly ILog s_log = DI.GetLogger<WMIMemoryProvider>();

        /// <summary>
        /// With the default Lazy mode the factory runs at most once; if it throws, the exception is
        /// cached and rethrown by every later GetMemory call.
        /// </summary>
        private readonly Lazy<List<WMIMemory>> _memoryLazy = new Lazy<List<WMIMemory>>(QueryMemory); 

        public WMIMemoryProvider()
        { 
            //on error? oh well we'll find out when querying it
            TaskEx.Run(() => GetMemory())
                .ContinueWith((t) => t.Result == null ? null : t.Result.Select(d => d.GetStats()).ToList(), TaskContinuationOptions.OnlyOnRanToCompletion);
        }

        public void Dispose()
        {}

        public IEnumerable<IMemory> GetMemory()
        {
            return _memoryLazy.Value;
        }

        private static List<WMIMemory> QueryMemory()
        {
            ulong usableBytes;
            using (var availableMemSearcher = new ManagementObjectSearcher(AvailableMemoryQuery))
            {
                var availableMem = availableMemSearcher.Single();
                // No computer-system row makes the whole result null, not an empty list.
                if (availableMem == null)
                    return null;

                usableBytes = availableMem.GetPropertyValue("TotalPhysicalMemory", 0UL);
            }

            var modules = new List<WMIMemory>();

            using(var searcher = new ManagementObjectSearcher(InstalledMemoryQuery))
            {
                var results = searcher.Execute();

                // A failed query yields no rows; with no banks to split the memory over, there is
                // nothing to report.
                if (results == null || !results.Any())
                    return null;

                // Integer division drops any remainder: 17,179,869,184 bytes over 3 banks gives
                // 5,726,623,061 per bank.
                var usableBytesBankPortion = usableBytes / results.UCount();
                s_log.DetectionHeader(() => String.Format("Detected {0} installed memory blocks",results.UCount()));

                foreach (ManagementObject obj in results)
                {
                    string bankLabel = obj.GetPropertyValue("BankLabel", string.Empty);

                    ulong capacity = obj.GetPropertyValue("Capacity", 0UL);
                    s_log.DetectionDetail(() => String.Format("    Capacity: {0:#,#}",capacity));
                    s_log.DetectionDetail(() => String.Format("    Usable  : {0:#,#}",usableBytesBankPortion));

                    modules.Add(new WMIMemory(bankLabel, capacity, usableBytesBankPortion));
                }
            }

            return modules;
        }
    }
}
