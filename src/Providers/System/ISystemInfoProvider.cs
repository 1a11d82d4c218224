using System.Collections.Generic;

namespace NewRelic.ServerMonitor.Core.Providers.System
{
    /// <summary>
    /// Supplies architecture and operating-system names plus a flat dictionary of system facts
    /// keyed by string.
    /// </summary>
    public interface ISystemInfoProvider
    {
        string ArchitectureName { get; }
        string OperatingSystemName { get; }

        IDictionary<string, object> AsDictionary();
    }
}
