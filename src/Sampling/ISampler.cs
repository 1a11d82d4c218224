using System;

namespace NewRelic.ServerMonitor.Core.Sampling
{
    /// <summary>
    /// Takes a sample set on each tick and publishes it.
    /// </summary>
    public interface ISampler : IObserver<DateTime>, IObservable<ISampleSet>, IDisposable
    {
    }
}
