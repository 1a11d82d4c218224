using System;

namespace NewRelic.ServerMonitor.Core.Scheduling
{
    /// <summary>
    /// Publishes the time on each tick until disposed.
    /// </summary>
    public interface IScheduler : IObservable<DateTime>, IDisposable
    {
    }
}
