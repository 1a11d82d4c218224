/*
 * Builds a System usage metric from CPU samples, spanning their earliest to latest Time and
 * carrying each sample's privileged-usage percentage.
 */
using System.Collections.Generic;
using System.Linq;
using NewRelic.ServerMonitor.Core.Sampling.Cpu;

namespace NewRelic.ServerMonitor.Core.Aggregation.Cpu
{
	internal class SystemUsageMetric : UsageMetric
	{
		public SystemUsageMetric(IEnumerable<UsageSample> samples)
			: base(UsageMetricType.System, samples.Min(d => d.Time), samples.Max(d => d.Time), samples.Select(d => d.PercentPrivilegedUsage))
		{
		}
	}
}
