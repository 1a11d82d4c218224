/*
 * Holds one sent content together with the response and fault that came back. The content is
 * required, while the response and the fault may be null. The setters are private, so values are
 * fixed at construction.
 */
using NewRelic.ServerMonitor.Core.ContentHandling;
using NewRelic.ServerMonitor.Core.Serializing;
using System.Diagnostics.Contracts;

namespace NewRelic.ServerMonitor.Core.Packaging
{
    internal class Version12ResultPackage : IResultPackage
    {
        public Version12ResultPackage(IContent content, IResponse response, IFault fault)
        {
            Contract.Requires(content != null);

            Content = content;
            Response = response;
            Fault = fault;
        }

        public IContent Content { get; private set; }

        public IResponse Response { get; private set; }
        
        public IFault Fault { get; private set; }
    }
}
