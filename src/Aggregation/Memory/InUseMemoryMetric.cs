/*
 * Memory metric over each sample's in-use physical memory, named
 * System/PhysicalMemory/InUse[bytes].
 */
using System.Collections.Generic;
using NewRelic.ServerMonitor.Core.Sampling.Memory;

namespace NewRelic.ServerMonitor.Core.Aggregation.Memory
{
	internal class InUseMemoryMetric : MemoryMetric
	{
		public InUseMemoryMetric(IEnumerable<MemorySample> samples)
			: base(samples, d => d.PhysicalPart.InUse, () => "System/PhysicalMemory/InUse[bytes]")
		{
		}
	}
}
