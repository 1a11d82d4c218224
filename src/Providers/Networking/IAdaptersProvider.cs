using System;
using System.Collections.Generic;

namespace NewRelic.ServerMonitor.Core.Providers.Networking
{
    /// <summary>
    /// Disposable provider that returns the network adapters as an enumerable.
    /// </summary>
    public interface IAdaptersProvider : IDisposable
    {
        IEnumerable<IAdapter> GetAdapters();
    }
}
