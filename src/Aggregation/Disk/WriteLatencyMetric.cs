/*
 * Builds a write-direction latency metric for one device, taking the time window from the earliest
 * and latest sample and each sample's write count, time and bytes.
 */
using System.Collections.Generic;
using System.Linq;
using NewRelic.ServerMonitor.Core.Sampling.Disk;

namespace NewRelic.ServerMonitor.Core.Aggregation.Disk
{
	internal class WriteLatencyMetric : LatencyMetric
	{
		public WriteLatencyMetric(string deviceId, IEnumerable<LatencySample> samples)
			: base( deviceId, ReadWrite.Write
				, samples.Select(d => d.Time).Min()
				, samples.Select(d => d.Time).Max()
				, samples.Select(d => d.Writes.Count)
				, samples.Select(d => d.Writes.TotalTime)
				, samples.Select(d => d.Writes.Bytes))
		{
		}
	}
}
