/*
 * Runs WMI queries and turns a ManagementException into a logged trace plus a fallback result
 * instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

using log4net;

using NewRelic.ServerMonitor.Core.Diagnostics;


namespace NewRelic.ServerMonitor.Core.Providers
{
	internal static class ManagementObjectSearcherExtensions
	{
		private static readonly ILog s_log = DI.GetLogger<ManagementObjectSearcher>();

		/// <summary>
		/// Results are copied into a list before the collection is disposed, so callers can
		/// enumerate them afterwards; a query failure yields an empty sequence.
		/// </summary>
		public static IEnumerable<ManagementObject> Execute(this ManagementObjectSearcher searcher)
		{
			if (searcher == null) throw new ArgumentNullException("searcher");

			try
			{
				using (var moc = searcher.Get())
					return moc.Cast<ManagementObject>()
						.ToList();
			}
			catch (ManagementException ex)
			{
				s_log.TraceExt(() => String.Format("Query: {0}", searcher.Query.QueryString), ex);
				return Enumerable.Empty<ManagementObject>();
			}
		}

		/// <summary>
		/// Returns null when the query matches nothing, but a new, unbound ManagementObject when
		/// the query fails.
		/// </summary>
		public static ManagementObject Single(this ManagementObjectSearcher searcher)
		{
			if (searcher == null) throw new ArgumentNullException("searcher");

			try
			{
				using (var moc = searcher.Get())
					return moc.Cast<ManagementObject>()
						.FirstOrDefault();
			}
			catch (ManagementException ex)
			{
				s_log.TraceExt(() => String.Format("Query: {0}", searcher.Query.QueryString), ex);
				return new ManagementObject();
			}
		}
	}
}
