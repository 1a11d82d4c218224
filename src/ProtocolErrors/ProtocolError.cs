namespace NewRelic.ServerMonitor.Core.ProtocolErrors
{
    /// <summary>
    /// An error the collector replied with; Name is the error type it named. Not recoverable
    /// unless a subclass says so.
    /// </summary>
    public class ProtocolError : IProtocolError
    {
        public ProtocolError(string name, string message)
        {
            Name = name;
            Message = message;
        }

        public string Name { get; private set; }
        public string Message { get; private set; }

        public virtual bool IsRecoverable()
        {
            return false;
        }

        public override string ToString()
        {
            return string.Format("{0}: {1}", Name, Message);
        }
    }

    /// <summary>
    /// A failure on the collector's side; the batch may be sent again.
    /// </summary>
    public class RuntimeError : ProtocolError
    {
        public RuntimeError(string name, string message) : base(name, message) { }

        public override bool IsRecoverable() { return true; }
    }

    /// <summary>
    /// The session is stale; the host restarts to open a new one.
    /// </summary>
    public class ForceRestartError : ProtocolError
    {
        public ForceRestartError(string name, string message) : base(name, message) { }

        public override bool IsRecoverable() { return true; }
    }

    /// <summary>
    /// The collector wants this host to stop reporting.
    /// </summary>
    public class ForceDisconnectError : ProtocolError
    {
        public ForceDisconnectError(string name, string message) : base(name, message) { }
    }

    /// <summary>
    /// The license key was refused.
    /// </summary>
    public class InvalidLicenseError : ProtocolError
    {
        public InvalidLicenseError(string name, string message) : base(name, message) { }
    }
}
