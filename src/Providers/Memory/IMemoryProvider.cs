using System;
using System.Collections.Generic;

namespace NewRelic.ServerMonitor.Core.Providers.Memory
{
    /// <summary>
    /// Disposable provider that returns the memory banks as an enumerable.
    /// </summary>
    public interface IMemoryProvider: IDisposable
    {
        IEnumerable<IMemory> GetMemory();
    }
}
