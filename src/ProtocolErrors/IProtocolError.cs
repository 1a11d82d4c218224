namespace NewRelic.ServerMonitor.Core.ProtocolErrors
{
    /// <summary>
    /// Protocol error with a name and a message that reports whether it is recoverable.
    /// </summary>
    public interface IProtocolError
    {
        string Name { get; }
        string Message { get; }

        bool IsRecoverable();
    }
}
