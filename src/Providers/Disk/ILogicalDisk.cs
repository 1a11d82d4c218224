namespace NewRelic.ServerMonitor.Core.Providers.Disk
{
    /// <summary>
    /// A logical disk with a string id that gives general stats and separate I/O stats.
    /// </summary>
    public interface ILogicalDisk
    {
        string DeviceId { get; }

        LogicalDiskStats GetStats();
        LogicalDiskIOStats GetIOStats();
    }
}
