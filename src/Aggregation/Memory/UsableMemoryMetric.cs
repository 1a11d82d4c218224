/*
 * Memory metric over each sample's usable physical memory, named
 * System/PhysicalMemory/Usable[bytes].
 */
using System.Collections.Generic;
using NewRelic.ServerMonitor.Core.Sampling.Memory;

namespace NewRelic.ServerMonitor.Core.Aggregation.Memory
{
	internal class UsableMemoryMetric : MemoryMetric
	{
		public UsableMemoryMetric(IEnumerable<MemorySample> samples)
			: base(samples, d => d.PhysicalPart.Usable, () => "System/PhysicalMemory/Usable[bytes]")
		{
		}
	}
}
