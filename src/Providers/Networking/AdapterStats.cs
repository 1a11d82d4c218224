namespace NewRelic.ServerMonitor.Core.Providers.Networking
{
    /// <summary>
    /// The deltas are counts since the previous reading. The per-second values divide those deltas
    /// by the elapsed seconds, fractions included.
    /// </summary>
    public class AdapterStats
    {
        public ulong TxBytesDelta { get; set; }
        public ulong RxBytesDelta { get; set; }
        public ulong TxPacketsDelta { get; set; }
        public ulong RxPacketsDelta { get; set; }
        public ulong TxErrorsDelta { get; set; }
        public ulong RxErrorsDelta { get; set; }

        public float TxBytesPerSec { get; set; }
        public float RxBytesPerSec { get; set; }
        public float TxPacketsPerSec { get; set; }
        public float RxPacketsPerSec { get; set; }
        public float TxErrorsPerSec { get; set; }
        public float RxErrorsPerSec { get; set; }
    }
}
