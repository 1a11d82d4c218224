using System;

namespace NewRelic.ServerMonitor.Core.Pipelining
{
    /// <summary>
    /// Disposable group of pipelines that exposes only an unsigned count of them.
    /// </summary>
    public interface IPipelines : IDisposable
    {
        uint Count { get; }
    }
}
