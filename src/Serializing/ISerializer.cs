using System;
using NewRelic.ServerMonitor.Core.Packaging;

namespace NewRelic.ServerMonitor.Core.Serializing
{
    /// <summary>
    /// Turns packages into contents.
    /// </summary>
    public interface ISerializer : IObserver<IPackages>, IObservable<IContents>, IDisposable
    {
    }
}
