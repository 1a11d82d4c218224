/*
 * Holds metric indices in a List in the order they are added, and enumerates them in that same
 * order. Both the generic and the non-generic enumerators come from the list's own enumerator.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.Contracts;

namespace NewRelic.ServerMonitor.Core
{
	/// <summary>
	/// Ordered list of metric indices, as a reply from the collector names them.
	/// </summary>
	internal sealed class MetricIndices : IMetricIndices
	{
		private readonly List<MetricIndex> _list = new List<MetricIndex>();

		public MetricIndices(params MetricIndex[] items)
		{
			// Calling the constructor with an explicit null array gives an empty list instead of
			// throwing.
			if (items != null) _list.AddRange(items);
		}

		public IEnumerator<MetricIndex> GetEnumerator()
		{
			IEnumerator<MetricIndex> enumer = _list.GetEnumerator();
			Contract.Ensures(enumer != null, "Contract.Result<IEnumerator<T>>() != null");

			return enumer;
		}

		public void Add(MetricIndex item)
		{
			_list.Add(item);
		}

		public void AddRange(IEnumerable<MetricIndex> items)
		{
			// A null sequence makes List.AddRange throw ArgumentNullException.
			_list.AddRange(items);
		}

		public int Count
		{
			get { return _list.Count; }
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			// Delegates to the generic enumerator, so both walks give the same order.
			IEnumerator enumer = GetEnumerator();
			Contract.Ensures(enumer != null, "Contract.Result<IEnumerator>() != null");

			return enumer;
		}
	}
}
