/*
 * Builds a combined bytes rate metric. For each sample, write and read are added: 100 written plus
 * 50 read per second gives a rate of 150. Deltas are added the same way.
 */
using System.Collections.Generic;
using System.Linq;
using NewRelic.ServerMonitor.Core.Sampling.Disk;

namespace NewRelic.ServerMonitor.Core.Aggregation.Disk
{
	internal class TotalBytesRateMetric : RateMetric
	{
		public TotalBytesRateMetric(string deviceId, IEnumerable<RateSample> samples)
			: base(deviceId, ReadWrite.Both, RateMetricType.Bytes, samples.Select(d => d.Time).Min(), samples.Select(d => d.Time).Max(),
				samples.Select(d => d.WriteBytes.PerSecond + d.ReadBytes.PerSecond), samples.Select(d => d.WriteBytes.Delta + d.ReadBytes.Delta))
		{
		}
	}
}
