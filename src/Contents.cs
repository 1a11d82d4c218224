/*
 * Keeps a growable list of content items, enumerated in the order they were added by either
 * constructor or Add. Empty gives a new list with nothing in it.
 */
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics.Contracts;

namespace NewRelic.ServerMonitor.Core
{
	internal class Contents : IContents
	{
		public static IContents Empty() { return new Contents(Enumerable.Empty<IContent>()); }

		/// <summary>
		/// A null array makes AddRange throw, while null elements are kept as entries.
		/// </summary>
		public Contents(params IContent[] contents)
		{
			_list.AddRange(contents);
		}

		public Contents(IEnumerable<IContent> contents) { _list.AddRange(contents); }

		#region IEnumerable

		public IEnumerator<IContent> GetEnumerator()
		{
			IEnumerator<IContent> enumerator = _list.GetEnumerator();
			Contract.Ensures(enumerator != null, "Contract.Result<IEnumerator<T>>() != null");
			return enumerator;
		}

		#endregion

		public void Add(IContent item)
		{
			_list.Add(item);
		}

		public int Count
		{
			get { return _list.Count; }
		}

		#region IEnumerable

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			var enumerator = GetEnumerator();
			Contract.Ensures(enumerator != null, "Contract.Result<IEnumerator>() != null");
			return enumerator;
		}

		#endregion

		/// <summary>
		/// Unlike SampleSets, this is a plain List with no synchronisation of its own.
		/// </summary>
		private readonly List<IContent> _list = new List<IContent>();
	}
}
