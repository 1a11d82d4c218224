using System;
using System.Collections.Generic;
using System.Management;

namespace NewRelic.ServerMonitor.Core.Providers.Processes
{
    /// <summary>
    /// Disposable process source that enumerates processes and also has a separate RunTasks step.
    /// </summary>
    public interface IProcessesProvider : IDisposable
    {
        IEnumerable<IProcess> GetProcesses();

        void RunTasks();
    }
}
