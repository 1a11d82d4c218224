/*
 * Produces traffic deltas and per-second rates for one network adapter from WMI raw performance
 * counters. The constructor builds a LIKE query from the adapter name, against the NetworkAdapter
 * class on Windows 8 / Server 2012 and later, or the NetworkInterface class before that. Each
 * GetStats call reads the cumulative counters and timestamp, swaps them in as the stored snapshot,
 * and subtracts the previous snapshot to get the values. A call with no usable previous snapshot,
 * including the first, returns null, as does any failure, which is logged.
 */
using System;
using System.Management;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using log4net;
using log4net.Util;
using System.Linq;

namespace NewRelic.ServerMonitor.Core.Providers.Networking
{
    // This class relies on WMI queries that are available on all Windows systems.
    internal class WMIAdapter : IAdapter
    {
        /// <summary>
        /// The pattern is left open after the leading % so the constructor can append the adapter
        /// name and the closing quote.
        /// </summary>
        private const string UsageQuery = @"SELECT Name,BytesSentPersec,BytesReceivedPersec,PacketsSentPersec,PacketsReceivedPersec,PacketsOutboundErrors,PacketsReceivedErrors,TimeStamp_Sys100NS,Frequency_Sys100NS FROM Win32_PerfRawData_Tcpip_NetworkInterface WHERE Name LIKE '%";
        private const string NewUsageQuery = @"SELECT Name,BytesSentPersec,BytesReceivedPersec,PacketsSentPersec,PacketsReceivedPersec,PacketsOutboundErrors,PacketsReceivedErrors,TimeStamp_Sys100NS,Frequency_Sys100NS FROM Win32_PerfRawData_Tcpip_NetworkAdapter WHERE Name LIKE '%";

        private static readonly ILog s_log = DI.GetLogger<WMIAdapter>();

        private readonly string _query;

        /// <summary>
        /// A TimeStamp of 0 marks that no reading has been taken yet.
        /// </summary>
        private StatsMemento _lastStatsMemento = new StatsMemento();

        public WMIAdapter(uint deviceId, string name, string friendlyName)
        {
            DeviceId = deviceId;
            Name = name;
            FriendlyName = friendlyName;

            StringBuilder qb = new StringBuilder(SupportsNewQuery() ? NewUsageQuery : UsageQuery);
            // Characters other than letters, digits, space and underscore become % wildcards, so a
            // name such as Intel(R) Ethernet yields LIKE '%Intel%R% Ethernet'.
            qb.Append(Regex.Replace(Name, @"[^A-Za-z0-9 _]", "%" ));
            qb.Append("'");
            _query = qb.ToString();
        }

        public uint DeviceId { get; private set; }
        public string Name { get; private set; }
        public string FriendlyName { get; private set; }

        /// <summary>
        /// Exceptions from WMI are logged at info level and turned into null, so callers see the
        /// same result as when no rates can be computed.
        /// </summary>
        public AdapterStats GetStats()
        {
            try
            {
                return QueryStatsInternal();
            }
            catch (Exception e)
            {
                s_log.InfoExt(()=>"Failed to query adapters stats",e);
                return null;
            }
        }

        private AdapterStats QueryStatsInternal()
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(_query))
            {
                var results = searcher.Execute();

                if (results == null)
                    return null;

                // When the pattern matches several instances, only the first row is used.
                ManagementObject obj = results.FirstOrDefault();
                if (obj == null)
                    return null;


                StatsMemento curr = new StatsMemento
                {
                    TimeStamp = obj.GetPropertyValue("TimeStamp_Sys100NS", 0UL),
                    TxBytes = obj.GetPropertyValue("BytesSentPersec", 0UL),
                    RxBytes = obj.GetPropertyValue("BytesReceivedPersec", 0UL),
                    TxPackets = obj.GetPropertyValue("PacketsSentPersec", 0UL),
                    RxPackets = obj.GetPropertyValue("PacketsReceivedPersec", 0UL),
                    TxErrors = obj.GetPropertyValue("PacketsOutboundErrors", 0UL),
                    RxErrors = obj.GetPropertyValue("PacketsReceivedErrors", 0UL)
                };


                // The swap stores the new snapshot and hands back the old one in one step, so
                // concurrent calls each get a distinct baseline. The new snapshot is kept even
                // when this call returns null.
                StatsMemento last = Interlocked.Exchange(ref _lastStatsMemento, curr);

                //First time in, 'last' is empty, can't calc rates
                if (last.TimeStamp == 0 || curr.TimeStamp == 0 || curr.TimeStamp == last.TimeStamp)
                    return null;

                ulong frequency = obj.GetPropertyValue("Frequency_Sys100NS",0UL);
                if (frequency == 0)//divide by zero guard
                    return null;

                // Timestamps are in 100 ns ticks and frequency is ticks per second, so this gives
                // seconds. For example, 150,000,000 ticks at 10,000,000 per second is 15 s.
                float elapsedSecs = (float)(curr.TimeStamp - last.TimeStamp) / frequency;
                if (elapsedSecs == 0) //divide by zero guard
                    return null;

                // For example, 30,000,000 more bytes sent over 15 s gives TxBytesDelta 30,000,000
                // and TxBytesPerSec 2,000,000.
                return new AdapterStats
                {
                    // deltas
                    TxBytesDelta = curr.TxBytes - last.TxBytes,
                    RxBytesDelta = curr.RxBytes - last.RxBytes,
                    TxPacketsDelta = curr.TxPackets - last.TxPackets,
                    RxPacketsDelta = curr.RxPackets - last.RxPackets,
                    TxErrorsDelta = curr.TxErrors - last.TxErrors,
                    RxErrorsDelta = curr.RxErrors - last.RxErrors,

                    // rates
                    TxBytesPerSec = ((float)(curr.TxBytes - last.TxBytes) / elapsedSecs),
                    RxBytesPerSec = ((float)(curr.RxBytes - last.RxBytes) / elapsedSecs),
                    TxPacketsPerSec = ((float)(curr.TxPackets - last.TxPackets) / elapsedSecs),
                    RxPacketsPerSec = ((float)(curr.RxPackets - last.RxPackets) / elapsedSecs),
                    TxErrorsPerSec = ((float)(curr.TxErrors - last.TxErrors) / elapsedSecs),
                    RxErrorsPerSec = ((float)(curr.RxErrors - last.RxErrors) / elapsedSecs)
                };
            }
        }

        /// <summary>
        /// Version 6.1 returns false, while 6.2 or 10.0 return true.
        /// </summary>
        private static bool SupportsNewQuery()
        {
            var version = Environment.OSVersion.Version;

            // Query new WMI class on Windows 8 / Server 2012 or later
            return version.Major > 6 || (version.Major == 6 && version.Minor >= 2);
        }

        /// <summary>
        /// Holds raw cumulative counter values and their timestamp from one reading, not per-second
        /// values.
        /// </summary>
        private class StatsMemento
        {
            public ulong TxBytes { get; set; }
            public ulong RxBytes { get; set; }
            public ulong TxPackets { get; set; }
            public ulong RxPackets { get; set; }
            public ulong TxErrors { get; set; }
            public ulong RxErrors { get; set; }
            public ulong TimeStamp { get; set; }
        }
    }
}
