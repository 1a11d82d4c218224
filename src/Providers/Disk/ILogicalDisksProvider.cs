using System;
using System.Collections.Generic;

namespace NewRelic.ServerMonitor.Core.Providers.Disk
{
    /// <summary>
    /// Disposable provider that returns the available logical disks as an enumerable.
    /// </summary>
    public interface ILogicalDisksProvider : IDisposable
    {
        IEnumerable<ILogicalDisk> GetLogicalDisks();
    }
}
