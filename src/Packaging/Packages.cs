/*
 * Wraps a mutable list of packages so that a batch can be enumerated, counted and extended. Empty
 * returns a fresh empty instance on each call.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;

namespace NewRelic.ServerMonitor.Core.Packaging
{
	internal class Packages : IPackages
	{
		/// <summary>
		/// A new instance is returned each time, so a caller can Add to it without affecting any
		/// other caller.
		/// </summary>
		public static IPackages Empty()
		{
			return new Packages(Enumerable.Empty<IPackage>());
		}

		private readonly List<IPackage> _list = new List<IPackage>();

		/// <summary>
		/// A null argument throws ArgumentNullException from List.AddRange.
		/// </summary>
		public Packages(params IPackage[] packages) { _list.AddRange(packages); }
		public Packages(IEnumerable<IPackage> packages) { _list.AddRange(packages); }

		public IEnumerator<IPackage> GetEnumerator()
		{
			IEnumerator<IPackage> enumer = _list.GetEnumerator();
			Contract.Ensures(enumer != null, "Contract.Result<IEnumerator<T>>() != null");

			return enumer;
		}

		public void Add(IPackage item)
		{
			_list.Add(item);
		}

		public int Count
		{
			get { return _list.Count; }
		}
		IEnumerator IEnumerable.GetEnumerator()
		{
			// Delegates to the generic enumerator, so both views walk the same list.
			IEnumerator enumer = GetEnumerator();
			Contract.Ensures(enumer != null, "Contract.Result<IEnumerator>() != null");

			return enumer;
		}
	}
}
