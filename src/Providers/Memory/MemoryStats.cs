/*
 * Holds one memory counter sample in bytes; the last three fields stay 0 when only the limited
 * counter set could be read.
 */
using System;

namespace NewRelic.ServerMonitor.Core.Providers.Memory
{
	public class MemoryStats
	{
	    #region Appdata.
		public UInt64 AvailableBytes { get; set; }
		public UInt64 CommitLimit { get; set; }
		public UInt64 CommittedBytes { get; set; }
		public UInt64 ModifiedBytes { get; set; }
		public UInt64 StandbyBytes { get; set; }
		public UInt64 FreeBytes { get; set; }
	    #endregion
	}
}
