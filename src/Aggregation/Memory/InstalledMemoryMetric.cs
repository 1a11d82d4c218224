/*
 * Memory metric over each sample's installed physical memory value, reported under the name
 * System/PhysicalMemory/Installed[bytes].
 */
using System.Collections.Generic;
using NewRelic.ServerMonitor.Core.Sampling.Memory;

namespace NewRelic.ServerMonitor.Core.Aggregation.Memory
{
    internal class InstalledMemoryMetric : MemoryMetric
    {
        public InstalledMemoryMetric(IEnumerable<MemorySample> samples)
            : base(samples, d => d.PhysicalPart.Installed, () => "System/PhysicalMemory/Installed[bytes]")
        {
        }
    }
}
