/*
 * Memory metric over each sample's modified physical memory, named
 * System/PhysicalMemory/Modified[bytes].
 */
using System.Collections.Generic;
using NewRelic.ServerMonitor.Core.Sampling.Memory;

namespace NewRelic.ServerMonitor.Core.Aggregation.Memory
{
	internal class ModifiedMemoryMetric : MemoryMetric
	{
		public ModifiedMemoryMetric(IEnumerable<MemorySample> samples)
			: base(samples, d => d.PhysicalPart.Modified, () => "System/PhysicalMemory/Modified[bytes]")
		{
		}
	}
}
