using System;
using NewRelic.ServerMonitor.Core.ContentHandling;
using NewRelic.ServerMonitor.Core.Packaging;

namespace NewRelic.ServerMonitor.Core.Serializing
{
    /// <summary>
    /// Turns content handler results into result packages.
    /// </summary>
    public interface IDeserializer : IObserver<IContentsHandlerResult>, IObservable<IResultPackage>, IDisposable
    {
    }
}
