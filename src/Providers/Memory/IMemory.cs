namespace NewRelic.ServerMonitor.Core.Providers.Memory
{
    /// <summary>
    /// A memory bank with installed and usable sizes in bytes, both unsigned 64-bit, plus a stats
    /// snapshot.
    /// </summary>
    public interface IMemory
    {
        string Bank { get; }
        ulong InstalledBytes { get; }
        ulong UsableBytes { get; }

        MemoryStats GetStats();
    }
}
