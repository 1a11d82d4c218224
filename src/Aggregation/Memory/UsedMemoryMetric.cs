/*
 * Tracks used memory against total memory from each memory sample's VirtualPart, reported under
 * the fixed name "System/Memory/Used/bytes".
 */
namespace NewRelic.ServerMonitor.Core.Aggregation.Memory {
    using System.Collections.Generic;
    using Sampling.Memory;

    internal class UsedMemoryMetric : CrudeMemoryMetric {
        public UsedMemoryMetric(IEnumerable<MemorySample> samples) : base(samples, d => d.VirtualPart.TotalMemory, d => d.VirtualPart.UsedMemory, () => "System/Memory/Used/bytes") {}
    }
}
