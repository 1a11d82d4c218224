/*
 * Processor time percentages, split into privileged (kernel) time and user time.
 */
namespace NewRelic.ServerMonitor.Core.Providers.Cpu
{
    public class CpuStats
    {
        public float PercentPrivilegedTime { get; set; }

        public float PercentUserTime { get; set; }
    }
}
