/*
 * Holds an ordered, growable list of metrics that can be enumerated, added to and counted. Each
 * instance has a Guid identity fixed at construction, and GetInner returns the instance itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.Contracts;

namespace NewRelic.ServerMonitor.Core
{
	internal sealed class Metrics : IMetrics, IMatryoshka
	{
		private readonly List<IMetric> _list = new List<IMetric>();
		/// <summary>
		/// Generated per instance, so two collections with equal contents still have different Ids.
		/// </summary>
		private readonly Guid _id = Guid.NewGuid();

		public Metrics(params IMetric[] items)
		{
			// A null argument leaves the list empty instead of throwing.
			if (items != null) _list.AddRange(items);
		}

		public Metrics(IEnumerable<IMetric> items)
		{
			if (items != null) _list.AddRange(items);
		}

		public IEnumerator<IMetric> GetEnumerator()
		{
			IEnumerator<IMetric> enumer = _list.GetEnumerator();
			Contract.Ensures(enumer != null, "Contract.Result<IEnumerator<T>>() != null");

			return enumer;
		}

		public Guid Id { get { return _id; } }

		public void Add(IMetric item)
		{
			_list.Add(item);
		}

		public void AddRange(IEnumerable<IMetric> items)
		{
			// A null sequence throws ArgumentNullException from List.AddRange, since no guard is
			// applied here.
			_list.AddRange(items);
		}

		public int Count
		{
			get { return _list.Count; }
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			IEnumerator enumer = GetEnumerator();
			Contract.Ensures(enumer != null, "Contract.Result<IEnumerator>() != null");
			
			return enumer;
		}

		public IMatryoshka GetInner()
		{
			return this;
		}
	}
}
