/*
 * Six sample kinds, one per resource category; Cpu is the zero default.
 */
namespace NewRelic.ServerMonitor.Core.Sampling
{
    public enum SampleType
    {
        Cpu,
        Disk,
        FileSystem,
        Memory,
        Network,
        Process
    }
}
