using System.Collections;
using System.Collections.Generic;

namespace NewRelic.ServerMonitor.Core.Packaging
{
    /// <summary>
    /// Enumerable collection of packages that supports adding single packages and counting them.
    /// </summary>
    public interface IPackages : IEnumerable<IPackage>
    {
        void Add(IPackage item);
        int Count { get; }

        // rest of IEnumberable<>
    }
}
