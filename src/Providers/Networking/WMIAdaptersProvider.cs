/*
 * Lists the machine's network adapters through a WMI query and keeps one adapter object per device
 * id from one pass to the next. Each pass reuses the object for any id the previous pass found and
 * builds new objects only for new ids. Construction starts one pass in the background and asks
 * each adapter found for its stats, discarding the results. Later callers go through GetAdapters,
 * which runs one pass at a time under a lock and returns null if the pass fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using log4net.Util;

namespace NewRelic.ServerMonitor.Core.Providers.Networking
{
	internal sealed class WMIAdaptersProvider : IAdaptersProvider
	{
		private const string AdapterQuery = "SELECT Name, NetConnectionID, DeviceID FROM Win32_NetworkAdapter WHERE AdapterTypeID = 0";
		private static readonly ILog s_log = DI.GetLogger<WMIAdaptersProvider>();

		/// <summary>
		/// Each pass replaces this dictionary instead of clearing it. A collection already returned
		/// to a caller belongs to one pass's dictionary, and later passes only read that dictionary
		/// as the old set.
		/// </summary>
		private Dictionary<uint, WMIAdapter> _adapters = new Dictionary<uint, WMIAdapter>();
		private readonly object _queryLock = new object();

		public WMIAdaptersProvider()
		{
			// querying the adapter stats is expensive, so it is done off the calling thread: fire and forget
			TaskEx.Run(GetAdapters)
				.ContinueWith(t => t.Result == null ? null : t.Result.Select(d => d.GetStats()).ToList(), TaskContinuationOptions.OnlyOnRanToCompletion);
		}

		public void Dispose()
		{
		}

		public IEnumerable<IAdapter> GetAdapters()
		{
			try
			{
				// The warm-up and a caller may query at once; each pass swaps and fills _adapters.
				lock (_queryLock)
					return QueryAdaptersInternal();
			}
			catch (Exception ex)
			{
				s_log.InfoExt(() => "Failed to query adapters", ex);
			}
			return null;
		}

		private IEnumerable<IAdapter> QueryAdaptersInternal()
		{
			using (var searcher = new ManagementObjectSearcher(AdapterQuery))
			{
				var results = searcher.Execute();
				if (results == null)
					return null;

				s_log.DetectionHeader(() => string.Format("Detected {0} network adapter(s)", results.UCount()));

				var oldAdapters = Interlocked.Exchange(ref _adapters, new Dictionary<uint, WMIAdapter>());

				foreach (var result in results)
				{
					var name = result.GetPropertyValue("Name", string.Empty);
					if (string.IsNullOrWhiteSpace(name))
						continue;

					var id = result.GetPropertyValue<string>("DeviceID", string.Empty);
					if (string.IsNullOrWhiteSpace(id))
						continue;

					// A DeviceID that is not a number throws here and ends the whole pass, which
					// GetAdapters logs and turns into null.
					var deviceId = Convert.ToUInt32(id);
					var connectionName = result.GetPropertyValue("NetConnectionID", name);

					WMIAdapter adapter;
					if (!oldAdapters.TryGetValue(deviceId, out adapter))
					{
						adapter = new WMIAdapter(deviceId, name, connectionName);
						s_log.DetectionDetail(() => string.Format("    {0}", adapter.FriendlyName));
					}
					// A repeated DeviceID makes Add throw, and GetAdapters turns that into null in
					// the same way.
					_adapters.Add(deviceId, adapter);
				}

				return _adapters.Values;
			}
		}
	}
}
