/*
 * Tracks used swap against total swap from each memory sample's VirtualPart, reported under the
 * fixed name "System/Swap/Used/bytes".
 */
namespace NewRelic.ServerMonitor.Core.Aggregation.Memory {
    using System.Collections.Generic;
    using Sampling.Memory;

    internal class SwapMemoryMetric : CrudeMemoryMetric {
        public SwapMemoryMetric(IEnumerable<MemorySample> samples) : base(samples, d => d.VirtualPart.TotalSwap, d => d.VirtualPart.UsedSwap, () => "System/Swap/Used/bytes") {}
    }
}
