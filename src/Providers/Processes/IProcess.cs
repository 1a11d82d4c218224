namespace NewRelic.ServerMonitor.Core.Providers.Processes
{
    /// <summary>
    /// A process with its numeric id, name, owner and a stats snapshot.
    /// </summary>
    public interface IProcess
    {
        uint ProcessId { get; }
        string Name { get; }
        string Owner { get; }

        ProcessStats GetStats();
    }
}
