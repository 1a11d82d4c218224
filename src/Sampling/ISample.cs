using System;

namespace NewRelic.ServerMonitor.Core.Sampling
{
    /// <summary>
    /// Generic base type that strongly types the sample as having a time.
    /// </summary>
    public interface ISample
    {
        DateTime Time { get; }
    }
}
