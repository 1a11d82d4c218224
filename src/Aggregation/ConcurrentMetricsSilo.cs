/*
 * Accumulates metrics by name under a lock, combining metrics that share a name, and hands out
 * snapshots that empty the store by default.
 */
using System.Collections.Generic;
using System.Linq;

namespace NewRelic.ServerMonitor.Core.Aggregation
{
	internal sealed class ConcurrentMetricsSilo : IMetricsSilo
	{
		private readonly Dictionary<string, Metric> _metrics = new Dictionary<string, Metric>();

		public void Merge(IMetrics metrics)
		{
			lock (_metrics)
			{
				foreach (var metric in metrics.OfType<Metric>())
				{
					Metric cachedMetric;

					// The first instance stored for a name is kept and changed by later merges, so
					// the silo takes ownership of it; items that are not Metric are skipped.
					if (_metrics.TryGetValue(metric.Name, out cachedMetric))
						cachedMetric.Merge(metric);
					else
						_metrics.Add(metric.Name, metric);
				}
			}
		}

		public IMetrics Get(bool destructive = true)
		{
			List<Metric> result;

			lock (_metrics)
			{
				result = _metrics.Values.ToList();

				if (destructive)
					_metrics.Clear();

				return new Metrics(result);
			}
		}

		public void Dump()
		{
			lock(_metrics)
				_metrics.Clear();
		}
	}
}
