namespace NewRelic.ServerMonitor.Core.ContentHandling
{
    /// <summary>
    /// Holds a request, its response and a fault; only the fault is settable.
    /// </summary>
    public interface IContentsHandlerResult
    {
        IContent Request { get; }
        IResponseContent Response { get; }
        IFault Fault { get; set; }
    }
}
