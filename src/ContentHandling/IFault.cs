namespace NewRelic.ServerMonitor.Core.ContentHandling
{
    /// <summary>
    /// Describes a failure by name, message and details, and reports whether it is recoverable.
    /// </summary>
    public interface IFault
    {
        string Name { get; }
        string Message { get; }
        string Details { get; }

        bool IsRecoverable();

        string ToString();
    }
}
