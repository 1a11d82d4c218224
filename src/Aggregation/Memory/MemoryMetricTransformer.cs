/*
 * Pulls the memory samples out of a sample set and builds nine memory metrics from them, all
 * reading the same array. When there are no memory samples it returns an empty Metrics and builds
 * none of them.
 */
namespace NewRelic.ServerMonitor.Core.Aggregation.Memory {
    using System.Diagnostics.Contracts;
    using System.Linq;
    using Sampling;
    using Sampling.Memory;
    using Sampling.Network;

    internal class MemoryMetricTransformer : IMetricTransformer {
        public IMetrics Transform(ISampleSet samples) {
            Contract.Requires(samples != null);

            // Materialised once, so all nine metrics read the same samples instead of filtering
            // the set again.
            var typed = samples.OfType<MemorySample>().ToArray();
            // Returning early keeps the metric constructors from running on an empty array.
            if(!typed.Any()) {
                return new Metrics();
            }

            return new Metrics(
                new UsedMemoryMetric(typed),
                new SwapMemoryMetric(typed),
                new InstalledMemoryMetric(typed),
                new UsableMemoryMetric(typed),
                new ReservedMemoryMetric(typed),
                new InUseMemoryMetric(typed),
                new ModifiedMemoryMetric(typed),
                new StandbyMemoryMetric(typed),
                new FreeMemoryMetric(typed)
            );
        }
    }
}
