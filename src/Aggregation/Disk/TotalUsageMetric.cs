/*
 * Builds a combined utilization metric. For each sample, write and read percent are added: 30 plus
 * 20 gives 50.
 */
using System.Collections.Generic;
using System.Linq;
using NewRelic.ServerMonitor.Core.Sampling.Disk;

namespace NewRelic.ServerMonitor.Core.Aggregation.Disk
{
	internal class TotalUsageMetric : UsageMetric
	{
		public TotalUsageMetric(string deviceId, IEnumerable<UsageSample> samples)
			: base(deviceId, ReadWrite.Both, samples.Select(d => d.Time).Min(), samples.Select(d => d.Time).Max(),
				samples.Select(d => d.PercentWriteUsage + d.PercentReadUsage))
		{
		}
	}
}
