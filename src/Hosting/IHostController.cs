using System;

namespace NewRelic.ServerMonitor.Core.Hosting
{
    /// <summary>
    /// Carries out host control directives.
    /// </summary>
    public interface IHostController : IObserver<HostControlDirectives>
    {
    }
}
