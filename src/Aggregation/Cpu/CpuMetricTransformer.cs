/*
 * Converts a sample set into CPU metrics by keeping only UsageSample entries and building user and
 * system usage metrics from them.
 */
using System.Diagnostics.Contracts;
using System.Linq;
using NewRelic.ServerMonitor.Core.Sampling;
using NewRelic.ServerMonitor.Core.Sampling.Cpu;

namespace NewRelic.ServerMonitor.Core.Aggregation.Cpu
{
    internal sealed class CpuMetricTransformer
        : IMetricTransformer
    {
        public IMetrics Transform(ISampleSet samples)
        {
            Contract.Requires(samples != null);

            // ToArray filters once, so the Any check and both metric constructors share one array.
            var cpuSamples = samples.OfType<UsageSample>()
                                    .ToArray();
            
            if (!cpuSamples.Any())
            {
                // With no CPU samples, an empty Metrics object is returned rather than null.
                return new Metrics(new IMetric[0]);
            }

            return new Metrics(new IMetric[]
            {
                new UserUsageMetric(cpuSamples),
                new SystemUsageMetric(cpuSamples)
            });
        }
    }
}
