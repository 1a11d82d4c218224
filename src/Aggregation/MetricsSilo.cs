/*
 * Accumulates metrics keyed by name and merges a repeated name into the instance already stored.
 * It hands the contents out as a new Metrics collection and clears the store unless asked not to.
 */
using System.Collections.Generic;
using System.Linq;

namespace NewRelic.ServerMonitor.Core.Aggregation
{
	internal sealed class MetricsSilo : IMetricsSilo
	{
		private readonly Dictionary<string, Metric> _metrics = new Dictionary<string, Metric>();

		public void Merge(IMetrics metrics)
		{
			// Items that are not the concrete Metric type are skipped without notice.
			foreach (var metric in metrics.OfType<Metric>())
			{
				Metric existing;
				if (_metrics.TryGetValue(metric.Name, out existing))
				{
					existing.Merge(metric);
				}
				else
				{
					_metrics.Add(metric.Name, metric);
				}
			}
		}

		public IMetrics Get(bool destructive = true)
		{
			// The values are copied into a list before the Clear below, so the returned collection
			// keeps them.
			var results = _metrics.Values.ToList();

			if (destructive) _metrics.Clear();

			return new Metrics(results);
		}

		public void Dump()
		{
			_metrics.Clear();
		}
	}
}
