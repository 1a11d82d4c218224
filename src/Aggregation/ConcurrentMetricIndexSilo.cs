/*
 * Lock-guarded store of the latest integer value for each metric index key, locking on the
 * dictionary itself.
 */
using System.Collections.Generic;

namespace NewRelic.ServerMonitor.Core.Aggregation
{
	internal sealed class ConcurrentMetricIndexSilo : IMetricIndexSilo
	{
		private readonly Dictionary<MetricIndexKey, int> _indices
			= new Dictionary<MetricIndexKey, int>();

		public void Merge(IMetricIndices indices)
		{
			lock (_indices)
			{
				// hack - this is an anti-pattern to
				// reset on an arbitrary threshold
				if (_indices.Count >= 2000)
					_indices.Clear();

				// A later value overwrites an earlier one for the same key; the clear above runs
				// before adding, so the map can exceed 2000 by up to one batch's size.
				foreach (var index in indices)
					_indices[index.Key] = index.Value;
			}
		}

		public MetricIndex Get(MetricIndexKey key)
		{
			lock (_indices)
			{
				int value;

				if (_indices.TryGetValue(key, out value))
					return new MetricIndex { Key = key, Value = value };

				return null;
			}
		}

		public void Dump()
		{
			lock (_indices)
				_indices.Clear();
		}
	}
}
