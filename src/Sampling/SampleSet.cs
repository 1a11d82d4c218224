/*
 * Holds an ordered, growable list of samples that can be enumerated, added to and counted. Empty
 * returns a fresh empty set on each call.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;

namespace NewRelic.ServerMonitor.Core.Sampling
{
	public class SampleSet : ISampleSet
	{
		public static ISampleSet Empty()
		{
			return new SampleSet(Enumerable.Empty<ISample>());
		}

		private readonly List<ISample> _list = new List<ISample>();

		/// <summary>
		/// A null argument throws ArgumentNullException from List.AddRange.
		/// </summary>
		public SampleSet(params ISample[] items) { _list.AddRange(items); }
		public SampleSet(IEnumerable<ISample> items) { _list.AddRange(items); }

		public IEnumerator<ISample> GetEnumerator()
		{
			// If Add is called during enumeration, the List enumerator throws
			// InvalidOperationException on its next MoveNext.
			IEnumerator<ISample> enumer = _list.GetEnumerator();
			Contract.Ensures(enumer != null, "Contract.Result<IEnumerator<T>>() != null");

			return enumer;
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			IEnumerator enumer = GetEnumerator();
			Contract.Ensures(enumer != null, "Contract.Result<IEnumerator>() != null");

			return enumer;
		}

		public void Add(ISample item)
		{
			_list.Add(item);
		}

		public int Count
		{
			get { return _list.Count; }
		}
	}
}
