using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using log4net.Util;

namespace NewRelic.ServerMonitor.Core.Providers.Processes
{
    internal sealed class WMIProcessesProvider : IProcessesProvider, IDisposable
    {
        static readonly log4net.ILog s_log = DI.GetLogger<WMIProcessesProvider>();
        
        Dictionary<uint, WMIProcess> _processes = new Dictionary<uint, WMIProcess>();
        private readonly object _queryLock = new object();

        private const string ProcessesQuery = "SELECT Name, Handle, ProcessId FROM Win32_Process";

        //we want to initialize the cpu performance counters in the background
        public void RunTasks()
        {
            // Warms up by taking one sample per process, so each cached WMIProcess already has a
            // baseline before the first real read.
            TaskEx.Run(() => GetProcesses())
            .ContinueWith((t) => t.Result == null ? null : t.Result.Select(d => d.GetStats()).ToList(), TaskContinuationOptions.OnlyOnRanToCompletion);
        }


        //cleanup or destroy code would go here if applicable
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
            // Null, not an empty list, signals a failed query, and callers must check for it.
            return null;
        }

        private IEnumerable<IProcess> QueryProcessesInternal()
        {
            using (var searcher = new ManagementObjectSearcher(ProcessesQuery))
            {
                var results = searcher.Execute();

                if (results == null)
                    return null;

                // Swaps in an empty cache: processes seen before keep their WMIProcess and CPU
                // baseline, while exited ones drop out.
                var existingProcesses = Interlocked.Exchange(ref _processes, new Dictionary<uint, WMIProcess>());

                foreach (var result in results)
                {
                    var name = result.GetPropertyValue<String>("Name", string.Empty);

                    //invalid process name
                    if (String.IsNullOrWhiteSpace(name))
                        continue;

                    //remove the file extension if there is one
                    if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    {
                        // Drops the four characters of ".exe", e.g. "svchost.exe" becomes
                        // "svchost".
                        name = name.Remove(name.Length - 4);
                    }

                    //get process ID
                    var processId = result.GetPropertyValue<UInt32>("ProcessId", 0);
                    //process ID isn't set, skip it.
                    if (processId == 0)
                        continue;

                    //query for the process owner
                    var owner = SafeGetProcessOwner(result, name, processId);

                    //get the process from our cache
                    WMIProcess process;
                    //don't see the process in our cache, create it and cache it
                    if (!existingProcesses.TryGetValue(processId, out process))
                    {
                        // A cached process keeps the name and owner it was created with; only new
                        // ids take the values read now.
                        process = new WMIProcess(processId, name, owner);

                    }

                    // Add throws on a duplicate id; GetProcesses catches that and returns null.
                    _processes.Add(processId, process);
                }
                // The next query swaps in a new dictionary instead of mutating this one, so the
                // returned values stay fixed.
                return _processes.Values;
            }
        }

        //This code produces warnings in SampleLog.txt, WMI errors happen infrequently and it doesn't feel right
        //to log the exception every time this happens.
        private static string SafeGetProcessOwner(ManagementObject result, string name, uint processId)
        {
            var owner = string.Empty;

            //GetOwner() throws exceptions when executing against system processes
            try
            {
                var retObj = new object[2];
                // A non-zero return code from GetOwner leaves the owner empty; on success the
                // first slot holds the user name.
                if (Convert.ToUInt32(result.InvokeMethod("GetOwner", retObj)) == 0 && retObj.Length > 0)
                {
                    var userObj = retObj[0];
                    owner = (userObj ?? "").ToString();
                }
            }
            catch (ManagementException e)
            {
                s_log.SampledDetail(() => string.Format("GetProcesses: GetOwner - Failed to get owner for {0} ({1}) ({2})", name, processId, e.Message));
            }

            return owner;
        }
    }
}
