using System;

namespace NewRelic.ServerMonitor.Core.ContentHandling
{
    /// <summary>
    /// Sends contents to their target and publishes one result per content.
    /// </summary>
    public interface IContentsHandler : IObserver<IContents>, IObservable<IContentsHandlerResult>, IDisposable
    {
    }
}
