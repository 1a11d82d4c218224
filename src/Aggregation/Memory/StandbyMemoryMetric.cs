/*
 * Memory metric over each sample's standby physical memory, named
 * System/PhysicalMemory/Standby[bytes].
 */
using System.Collections.Generic;
using NewRelic.ServerMonitor.Core.Sampling.Memory;

namespace NewRelic.ServerMonitor.Core.Aggregation.Memory
{
	internal class StandbyMemoryMetric : MemoryMetric
	{
		public StandbyMemoryMetric(IEnumerable<MemorySample> samples)
			: base(samples, d => d.PhysicalPart.Standby, () => "System/PhysicalMemory/Standby[bytes]")
		{
		}
	}
}
