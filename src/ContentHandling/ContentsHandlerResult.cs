/*
 * Holds a request, its response and any fault from handling it; only Fault has a public setter, so
 * only the fault can be replaced after construction.
 */
namespace NewRelic.ServerMonitor.Core.ContentHandling
{
    internal class ContentsHandlerResult : IContentsHandlerResult
    {
        public ContentsHandlerResult(IContent request, IResponseContent response, IFault fault)
        {
            Request = request;
            Response = response;
            Fault = fault;
        }

        public IContent Request { get; private set; }
        public IResponseContent Response { get; private set; }
        public IFault Fault { get; set; }
    }
}
