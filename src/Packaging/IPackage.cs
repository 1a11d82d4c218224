using System.Collections.Generic;

namespace NewRelic.ServerMonitor.Core.Packaging
{
    /// <summary>
    /// A package exposes its payload as an untyped sequence of objects.
    /// </summary>
    public interface IPackage
    {
        IEnumerable<object> Data { get; }
    }
}
