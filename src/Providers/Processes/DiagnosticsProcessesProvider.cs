/*
 * Enumerates running processes and keeps one DiagnosticsProcess per process id from one pass to
 * the next, so a surviving process keeps its CPU baseline and its owner is looked up only once.
 * Passes run one at a time under a lock. Each pass swaps in a fresh dictionary, carries known ids
 * over from the old one, and builds new entries with an owner read from the process token or,
 * failing that, from WMI. RunTasks runs one pass in the background and calls GetStats on every
 * entry, discarding the results, so a first baseline is stored early.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using log4net.Util;

namespace NewRelic.ServerMonitor.Core.Providers.Processes
{
	internal sealed class DiagnosticsProcessesProvider : IProcessesProvider
	{
		private static readonly ILog s_log = DI.GetLogger<DiagnosticsProcessesProvider>();

		private Dictionary<uint, DiagnosticsProcess> _processes = new Dictionary<uint, DiagnosticsProcess>();
		private readonly object _queryLock = new object();

		public DiagnosticsProcessesProvider()
		{
		}

		public void RunTasks()
		{
			// fire and forget: we don't need to verify the collection
			TaskEx.Run(GetProcesses)
			.ContinueWith(t => t.Result == null ? null : t.Result.Select(d => d.GetStats()).ToList(), TaskContinuationOptions.OnlyOnRanToCompletion);
		}

		public void Dispose()
		{
		}

		public IEnumerable<IProcess> GetProcesses()
		{
			try
			{
				// The warm-up and a caller may query at once; each pass swaps and fills _processes.
				lock (_queryLock)
					return QueryProcessesInternal();
			}
			catch (Exception ex)
			{
				s_log.InfoExt(() => "Failed to query processes", ex);
			}
			return null;
		}
	
		private IEnumerable<IProcess> QueryProcessesInternal()
		{
			var processes = Process.GetProcesses();
			var oldProcesses = Interlocked.Exchange(ref _processes, new Dictionary<uint, DiagnosticsProcess>());

			foreach (var result in processes)
			{
				var name = result.ProcessName;
				if (string.IsNullOrWhiteSpace(name))
					continue;

				if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
					name = name.Remove(name.Length - 4);

				// Id 0 is skipped, as are processes with a blank name.
				var processId = Convert.ToUInt32(result.Id);
				if (processId == 0u)
					continue;

				DiagnosticsProcess process;
				if (!oldProcesses.TryGetValue(processId, out process))
				{
					var owner = SafeGetProcessOwner(result, name, processId);
					process = new DiagnosticsProcess(processId, name, owner);
				}
				_processes.Add(processId, process);
			}
			// The Process objects are disposed once the pass is done. Entries keep only the id and
			// reopen the process whenever stats are read.
			foreach (var result in processes)
				result.Dispose();
			return _processes.Values;
		}

		private static uint TOKEN_QUERY = 0x0008;

		[DllImport("advapi32.dll", SetLastError = true)]
		private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		private static extern bool CloseHandle(IntPtr hObject); // must use to kill handle or will leak

		private static string SafeGetProcessOwner(Process result, string name, uint processId)
		{
			string owner = string.Empty;
			var tokenHandle = IntPtr.Zero;
			try
			{
				OpenProcessToken(result.Handle, TOKEN_QUERY, out tokenHandle);
				var windowsIdentity = new WindowsIdentity(tokenHandle);
				owner = windowsIdentity.Name;
				if (owner.Contains('\\'))
					owner = owner.Substring(owner.LastIndexOf('\\') + 1);
			}
			catch (Exception ex)
			{
				owner = GetProcessOwnerFromWmi(processId, name);
				s_log.SampledDetail(() => string.Format("GetProcesses: GetOwner - Failed to get owner for {0} ({1}) ({2})", name, processId, ex.Message));
			}
			finally
			{
				if (tokenHandle != IntPtr.Zero)
					CloseHandle(tokenHandle);
			}
			return owner;
		}

		/// <summary>
		/// Calls Win32_Process.GetOwner, whose first out argument is the user name, and uses that
		/// name only when the method returns 0. Returns null if the query yields no result set, and
		/// an empty string if no process matches or the call fails.
		/// </summary>
		private static string GetProcessOwnerFromWmi(uint processId, string name)
		{
			var owner = string.Empty;
			var query = string.Format("SELECT Name, Handle, ProcessId FROM Win32_Process WHERE ProcessId = {0}", processId);
			using (var searcher = new ManagementObjectSearcher(query))
			{
				var results = searcher.Execute();
				if (results == null)
					return null;

				var result = results.FirstOrDefault();
				if (result != null)
				{
					try
					{
						var argList = new Object[2];
						if (Convert.ToUInt32(result.InvokeMethod("GetOwner", argList)) == 0u)
							if (argList.Length > 0)
								owner = (argList[0] ?? "").ToString();
					}
					catch (ManagementException ex)
					{
						s_log.SampledDetail(() => string.Format("GetProcesses: GetOwner - Failed to get owner for {0} ({1}) ({2})", name, processId, ex.Message));
					}
				}
			}
			return owner;
		}
	}
}
