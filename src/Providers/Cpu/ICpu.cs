namespace NewRelic.ServerMonitor.Core.Providers.Cpu
{
    /// <summary>
    /// A CPU with a string id, physical and logical core counts, a hyperthreading flag, and a stats
    /// snapshot.
    /// </summary>
    public interface ICpu
    {
        string DeviceId { get; }
        uint PhysicalCores { get; }
        uint LogicalCores { get; }
        bool HyperthreadingEnabled { get; }

        CpuStats GetStats();
    }
}
