using System;
using System.Collections.Generic;

namespace NewRelic.ServerMonitor.Core.Providers.Cpu
{
    /// <summary>
    /// Disposable provider that returns the available CPUs as an enumerable.
    /// </summary>
    public interface ICpusProvider : IDisposable
    {
        IEnumerable<ICpu> GetCpus();
    }
}
