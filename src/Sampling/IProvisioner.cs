/*
 * Disposable source that produces one sample set for a given point in time.
 */
using System;

namespace NewRelic.ServerMonitor.Core.Sampling
{
    public interface IProvisioner : IDisposable
    {
        ISampleSet TakeSamples(DateTime value);
    }
}
