/*
 * Shapes a metric batch into a nested object array for serialization. The array starts with a
 * header of zero and the batch's start and end in whole seconds, followed by one entry per metric.
 * Each entry pairs either a numeric index from the injected lookup or a name/scope dictionary with
 * that metric's own values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;

namespace NewRelic.ServerMonitor.Core.Packaging
{
	internal class Version12RequestPackage : IPackage, IMatryoshka
	{
		private readonly IMetrics _metrics;
		private readonly Func<MetricIndexKey, MetricIndex> _indexer;

		public Version12RequestPackage(IMetrics metrics, Func<MetricIndexKey, MetricIndex> indexer)
		{
			Contract.Requires(metrics != null);

			_metrics = metrics;
			// When no lookup is supplied, every metric is written with its name/scope dictionary.
			_indexer = indexer ?? (key => null);
		}

		public IEnumerable<object> Data
		{
			get
			{
				if (_metrics == null) return null;

				var volume = new List<object>();
				// An empty batch makes Min throw InvalidOperationException.
				var min = _metrics.Min(d => d.StartTime);
				var max = _metrics.Max(d => d.EndTime);

				// Integer division by TicksPerSecond truncates, and the count starts at the tick
				// origin, not the Unix epoch: 25,000,000 ticks gives 2.
				var volumeData = new List<object> {0, min.Ticks/TimeSpan.TicksPerSecond, max.Ticks/TimeSpan.TicksPerSecond};
				volume.AddRange(volumeData);

				var inner = new List<object>();

				foreach (var p in _metrics)
				{
					var list = new List<object>();
					var name = p.Name;
					var scope = p.Scope;

					var index = _indexer(new MetricIndexKey {Name = name, Scope = scope});

					if (index != null)
					{
						list.Add(index.Value);
					}
					else
					{
						var hash = new Dictionary<string, object>();
						hash["name"] = name;
						// When there is no scope, the key is left out rather than written as null.
						if (scope != null)
							hash["scope"] = scope;

						list.Add(hash);
					}

					list.Add(p.AsObjects().ToArray());
					inner.Add(list.ToArray());
				}

				volume.Add(inner.ToArray());
				return volume.ToArray();
			}
		}

		public IMatryoshka GetInner()
		{
			// Returns null when the metrics collection does not implement IMatryoshka.
			return _metrics as IMatryoshka;
		}
	}
}
