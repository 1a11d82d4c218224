/*
 * Builds a write-bytes rate metric from rate samples. It spans their earliest to latest time and
 * takes each sample's write bytes per second and delta.
 */
using System.Collections.Generic;
using System.Linq;
using NewRelic.ServerMonitor.Core.Sampling.Disk;

namespace NewRelic.ServerMonitor.Core.Aggregation.Disk
{
	internal class WriteBytesRateMetric : RateMetric
	{
		public WriteBytesRateMetric(string deviceId, IEnumerable<RateSample> samples)
			: base(deviceId, ReadWrite.Write, RateMetricType.Bytes, samples.Select(d => d.Time).Min(), samples.Select(d => d.Time).Max(),
				samples.Select(d => d.WriteBytes.PerSecond), samples.Select(d => d.WriteBytes.Delta))
		{
		}
	}
}
