using System;

namespace NewRelic.ServerMonitor.Core.Compressing
{
    /// <summary>
    /// Compresses contents as configured; it is not disposable.
    /// </summary>
    public interface ICompressor : IObserver<IContents>, IObservable<IContents>
    {
    }
}
