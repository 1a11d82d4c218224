/*
 * Descriptive processor data. ClockSpeedGhz uses integer division of MaxClockSpeedMhz, so 2600 MHz
 * reads as 2 GHz.
 */
namespace NewRelic.ServerMonitor.Core.Providers.Cpu
{
    public class CpuMetaData
    {
        public string Name { get; set; }

        public string Manufacturer { get; set; }

        public ushort Architecture { get; set; }

        public uint MaxClockSpeedMhz { get; set; }

        public uint ClockSpeedGhz { get { return MaxClockSpeedMhz / 1000; } }

        public uint L2CacheSizeKBs { get; set; }
    }
}
