/*
 * Reads space and I/O counters for one logical disk through WMI. The constructor builds three WQL
 * queries for the disk's id once. GetStats reports volume size and free space from a single query,
 * while GetIOStats compares the current raw counter sample with the one kept from the previous
 * call. The first GetIOStats call therefore only stores a baseline and returns null; later results
 * cover the time between two calls.
 */
using System;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading;

using log4net;

namespace NewRelic.ServerMonitor.Core.Providers.Disk
{
    internal class WMILogicalDisk : ILogicalDisk
    {
        public WMILogicalDisk(string deviceId)
        {
            DeviceId = deviceId;

            // Each query constant ends with an opening quote, so appending the escaped id and a
            // closing quote completes the WHERE clause; for C: the space query ends in DeviceID =
            // 'C:'.
            var spaceQueryBuilder = new StringBuilder( SpaceQuery);
            spaceQueryBuilder.Append(EscapeWqlString(DeviceId));
            spaceQueryBuilder.Append( "'" );

            _spaceQueryString = spaceQueryBuilder.ToString();

            var rawCountersQueryBuilder= new StringBuilder( RawCountersQuery );
            rawCountersQueryBuilder.Append(EscapeWqlString(DeviceId));
            rawCountersQueryBuilder.Append("'");

            _rawCountersQueryString = rawCountersQueryBuilder.ToString();

            var formattedCountersQueryBuilder = new StringBuilder(FormattedCountersQuery);
            formattedCountersQueryBuilder.Append(EscapeWqlString(DeviceId));
            formattedCountersQueryBuilder.Append("'");

            _formattedCountersQueryString = formattedCountersQueryBuilder.ToString();
        }

        /// <summary>
        /// Doubles backslashes and puts a backslash before single quotes, so an id cannot end the
        /// WQL string literal early; a'b becomes a\'b. Null passes through, and
        /// StringBuilder.Append then adds nothing.
        /// </summary>
        private static string EscapeWqlString(string value)
        {
            return value == null ? null : value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        #region IDisk implementation

        public string DeviceId { get; private set; }

        /// <summary>
        /// Returns null when no Win32_LogicalDisk row matches the id; missing size or free-space
        /// values come back as 0.
        /// </summary>
        public LogicalDiskStats GetStats()
        {
            using (var searcher = new ManagementObjectSearcher(_spaceQueryString))
            {
                var results = searcher.Execute();
                var result = results.FirstOrDefault();

                if ( result == null )
                    return null;

                var identifier = result.GetPropertyValue( "VolumeName", string.Empty );
                var size = result.GetPropertyValue( "Size", 0UL );
                var free = result.GetPropertyValue( "FreeSpace", 0UL );

                return new LogicalDiskStats()
                {
                	VolumeName = identifier,
                    SizeInBytes = size,
                    FreeSpaceInBytes = free
                };
            }
        }

        /// <summary>
        /// One snapshot of raw performance counters plus their timestamp; these raw values only
        /// mean something as differences between two snapshots.
        /// </summary>
        private class StatsMemento
        {
            public ulong ReadBytesPerSecond { get; set; }
            public ulong WriteBytesPerSecond { get; set; }
            public ulong ReadsPerSecond { get; set; }
            public ulong WritesPerSecond { get; set; }
            public ulong PercentReadTime { get; set; }
            public ulong PercentWriteTime { get; set; }
            public ulong TimeStamp { get; set; }
            public uint AvgDiskSecPerRead { get; set; }
            public uint AvgDiskSecPerReadBase { get; set; }
            public uint AvgDiskSecPerWrite { get; set; }
            public uint AvgDiskSecPerWriteBase { get; set; }
        }

        /// <summary>
        /// Needs both the raw and the formatted row. If either is missing, the call returns null
        /// before the swap below, so the stored baseline is left unchanged.
        /// </summary>
        public LogicalDiskIOStats GetIOStats()
        {
            using (var rawSearcher = new ManagementObjectSearcher( _rawCountersQueryString ) )using (var formattedSearcher = new ManagementObjectSearcher( _formattedCountersQueryString ) )
            {

                var rawResults = rawSearcher.Execute();
                var rawResult = rawResults.FirstOrDefault();
                if ( rawResult == null)
                    return null;
                var formattedResults = formattedSearcher.Execute();
                var formattedResult = formattedResults.FirstOrDefault();

                if ( formattedResult == null )
                    return null;

                //sampling the counters now - get all we need at once if possible
                var now = new StatsMemento()
                {
                    TimeStamp = rawResult.GetPropertyValue("TimeStamp_Sys100NS", 0UL),
                    ReadBytesPerSecond = rawResult.GetPropertyValue("DiskReadBytesPersec", 0UL),
                    WriteBytesPerSecond = rawResult.GetPropertyValue("DiskWriteBytesPersec", 0UL),
                    ReadsPerSecond = rawResult.GetPropertyValue("DiskReadsPersec", 0U),
                    WritesPerSecond = rawResult.GetPropertyValue("DiskWritesPersec", 0U),
                    AvgDiskSecPerRead = rawResult.GetPropertyValue("AvgDiskSecPerRead", 0U),
                    AvgDiskSecPerReadBase = rawResult.GetPropertyValue("AvgDiskSecPerRead_Base", 0U),
                    AvgDiskSecPerWrite = rawResult.GetPropertyValue("AvgDiskSecPerWrite", 0U),
                    AvgDiskSecPerWriteBase = rawResult.GetPropertyValue("AvgDiskSecPerWrite_Base", 0U),
                    PercentReadTime = formattedResult.GetPropertyValue("PercentDiskReadTime", 0UL),
                    PercentWriteTime = formattedResult.GetPropertyValue("PercentDiskWriteTime", 0UL)
                };

                //store previous measurements
                var before = Interlocked.Exchange(ref _lastStatsMemento, now);
                // The starting memento has TimeStamp 0, so the first call only records a baseline;
                // a zero or unchanged timestamp would also give no usable elapsed time. The new
                // sample is already stored by this point. Because Interlocked.Exchange swaps
                // atomically, concurrent callers each pair with a different previous sample.
                if (before.TimeStamp == 0 || now.TimeStamp == 0 || now.TimeStamp == before.TimeStamp )
                    return null;

                //get frequency from the raw counters
                var frequency = rawResult.GetPropertyValue("Frequency_Sys100NS", 0UL);
                if (frequency == 0 ){
                    return null;
                }

                //delta time
                var diffSeconds = (float)(now.TimeStamp - before.TimeStamp )/frequency;
                // Elapsed seconds are the timestamp difference divided by the counter frequency. A
                // difference of 50,000,000 at a frequency of 10,000,000 gives 5 seconds, which
                // every per-second rate below divides by.
                if (diffSeconds == 0){
                    return null;
                }
                float totalReadTime = 0;
                // Average seconds per read = change in the time counter / frequency / change in
                // the base, and it stays 0 unless the base grew. Example: a counter change of
                // 500,000 at frequency 10,000,000 over a base change of 100 gives 0.0005 s; with
                // 100 reads, TotalReadTime becomes 0.05 s.
                if (before.AvgDiskSecPerReadBase != 0 && now.AvgDiskSecPerReadBase != 0 && before.AvgDiskSecPerReadBase < now.AvgDiskSecPerReadBase  )
                    totalReadTime = (((float)(now.AvgDiskSecPerRead - before.AvgDiskSecPerRead) / frequency) / (float)(now.AvgDiskSecPerReadBase - before.AvgDiskSecPerReadBase));
                float totalWriteTime = 0;
                // Same calculation for writes, using the write counter and its base.
                if (before.AvgDiskSecPerWriteBase != 0 && now.AvgDiskSecPerWriteBase != 0 && before.AvgDiskSecPerWriteBase < now.AvgDiskSecPerWriteBase)
                    totalWriteTime = (((float)(now.AvgDiskSecPerWrite - before.AvgDiskSecPerWrite) / frequency) / (float)(now.AvgDiskSecPerWriteBase - before.AvgDiskSecPerWriteBase));
                var reads = now.ReadsPerSecond - before.ReadsPerSecond;
                var writes = now.WritesPerSecond - before.WritesPerSecond ;
                // Rates divide each delta by the elapsed seconds, so a 10,485,760-byte read delta
                // over 5 seconds gives 2,097,152 bytes per second. The percentages are copied from
                // the current formatted sample without differencing.
                return new LogicalDiskIOStats()
                {
                    ReadBytesDelta = (float)(now.ReadBytesPerSecond - before.ReadBytesPerSecond),
                    WriteBytesDelta = (float)(now.WriteBytesPerSecond - before.WriteBytesPerSecond),
                    ReadsDelta = reads,
                    WritesDelta = writes,
                    TotalReadTime = totalReadTime * reads,
                    TotalWriteTime = totalWriteTime * writes,

                    ReadBytesPerSec = (float)(now.ReadBytesPerSecond - before.ReadBytesPerSecond) / diffSeconds,
                    WriteBytesPerSec = (float)(now.WriteBytesPerSecond - before.WriteBytesPerSecond) / diffSeconds,
                    ReadsPerSec = (float)(now.ReadsPerSecond - before.ReadsPerSecond) / diffSeconds,
                    WritesPerSec = (float)(now.WritesPerSecond - before.WritesPerSecond) / diffSeconds,
                    ReadPercent = now.PercentReadTime,
                    WritePercent = now.PercentWriteTime
                };
            }
        }

        #endregion

        private readonly String _spaceQueryString;
        private readonly String _rawCountersQueryString;
        private readonly String _formattedCountersQueryString;

        private const string RawCountersQuery = @"SELECT Name,DiskReadBytesPersec,DiskWriteBytesPersec,DiskReadsPersec,DiskWritesPersec,AvgDiskSecPerRead,AvgDiskSecPerRead_Base,AvgDiskSecPerWrite,AvgDiskSecPerWrite_Base,TimeStamp_Sys100NS,Frequency_Sys100NS FROM Win32_PerfRawData_PerfDisk_LogicalDisk WHERE Name='";
        private const string FormattedCountersQuery = @"SELECT PercentDiskReadTime,PercentDiskWriteTime FROM Win32_PerfFormattedData_PerfDisk_LogicalDisk WHERE Name='";
        private const string SpaceQuery = @"SELECT VolumeName,Size,FreeSpace FROM Win32_LogicalDisk WHERE DeviceID = '";
        /// <summary>
        /// Previous sample, replaced on every GetIOStats call that gets both rows; it starts with
        /// all counters and the timestamp at 0.
        /// </summary>
        private StatsMemento _lastStatsMemento =  new StatsMemento();

    }
}
