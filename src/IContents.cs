using System.Collections.Generic;

namespace NewRelic.ServerMonitor.Core
{
    /// <summary>
    /// Enumerable content collection that supports adding items and counting them.
    /// </summary>
    public interface IContents : IEnumerable<IContent>
    {
        void Add(IContent item);
        int Count { get; }
    }
}
