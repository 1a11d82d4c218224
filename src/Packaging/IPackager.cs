using System;

namespace NewRelic.ServerMonitor.Core.Packaging
{
    /// <summary>
    /// Wraps metrics batches into packages.
    /// </summary>
    public interface IPackager : IObserver<IMetrics>, IObservable<IPackages>, IDisposable
    {
    }
}
