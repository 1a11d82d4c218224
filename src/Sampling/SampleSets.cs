/*
 * Collects sample sets in a first-in, first-out concurrent queue, so Add can be called from
 * several threads while others enumerate or read Count. Empty gives a new, empty collection.
 */
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics.Contracts;

namespace NewRelic.ServerMonitor.Core.Sampling
{
	public class SampleSets
		: ISampleSets
	{
		private readonly ConcurrentQueue<ISampleSet> _list;
		public static ISampleSets Empty() { return new SampleSets(Enumerable.Empty<ISampleSet>()); }

		public SampleSets(params ISampleSet[] items)
		{
			_list = new ConcurrentQueue<ISampleSet>(items);
		}
		public SampleSets(IEnumerable<ISampleSet> items) { _list = new ConcurrentQueue<ISampleSet>(items); }

		#region IEnumerable

		public IEnumerator<ISampleSet> GetEnumerator()
		{
			// ConcurrentQueue enumerates a snapshot taken when enumeration starts, so sets added
			// during a loop are not seen by that loop.
			var enumerator = _list.GetEnumerator();
			Contract.Ensures(enumerator != null, "Contract.Result<IEnumerator<T>>() != null");
			return enumerator;
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			var enumerator = GetEnumerator();
			Contract.Ensures(enumerator != null, "Contract.Result<IEnumerator>() != null");
			return enumerator;
		}

		#endregion

		public void Add(ISampleSet item)
		{
			_list.Enqueue(item);
		}

		public int Count
		{
			get { return _list.Count; }
		}
	}
}
