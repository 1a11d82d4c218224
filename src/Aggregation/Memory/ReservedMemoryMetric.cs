/*
 * Memory metric over each sample's reserved physical memory, named
 * System/PhysicalMemory/Reserved[bytes].
 */
using System.Collections.Generic;
using NewRelic.ServerMonitor.Core.Sampling.Memory;

namespace NewRelic.ServerMonitor.Core.Aggregation.Memory
{
	internal class ReservedMemoryMetric : MemoryMetric
	{
		public ReservedMemoryMetric(IEnumerable<MemorySample> samples)
			: base(samples, d => d.PhysicalPart.Reserved, () => "System/PhysicalMemory/Reserved[bytes]")
		{
		}
	}
}
