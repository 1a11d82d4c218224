using NewRelic.ServerMonitor.Core.ContentHandling;
using NewRelic.ServerMonitor.Core.Serializing;

namespace NewRelic.ServerMonitor.Core.Packaging
{
    /// <summary>
    /// Bundles a content, a response and a fault as read-only properties of one package result.
    /// </summary>
    public interface IResultPackage
    {
        IContent Content { get; }
        IResponse Response { get; }
        IFault Fault { get; }
    }
}
