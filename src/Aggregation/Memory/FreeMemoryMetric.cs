/*
 * Memory metric over each sample's free physical memory, named System/PhysicalMemory/Free[bytes].
 */
using System.Collections.Generic;
using NewRelic.ServerMonitor.Core.Sampling.Memory;

namespace NewRelic.ServerMonitor.Core.Aggregation.Memory
{
	internal class FreeMemoryMetric : MemoryMetric
	{
		public FreeMemoryMetric(IEnumerable<MemorySample> samples)
			: base(samples, d => d.PhysicalPart.Free, () => "System/PhysicalMemory/Free[bytes]")
		{
		}
	}
}
