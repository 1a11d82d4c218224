// Part of the System.Management stand-in: the WMI classes it answers, by name, with rows read from
// this Linux machine (/proc, /sys, /etc). Values carry the types WMI documents: UInt64 for byte
// counters and time stamps, UInt32 for operation counts and timers, wrapping like 32-bit counters.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace System.Management
{
    internal static class WmiClasses
    {
        public static readonly Dictionary<string, Func<IEnumerable<ManagementObject>>> All =
            new Dictionary<string, Func<IEnumerable<ManagementObject>>>(StringComparer.OrdinalIgnoreCase)
            {
                { "Win32_Processor", Processors },
                { "Win32_PerfRawData_PerfOS_Processor", ProcessorTimes },
                { "Win32_PerfRawData_PerfOS_Memory", () => Rows(MemoryCounters()) },
                { "Win32_PhysicalMemory", () => Rows(Row("BankLabel", "BANK 0", "Capacity", MemInfo("MemTotal"))) },
                { "Win32_ComputerSystem", () => Rows(Row("TotalPhysicalMemory", MemInfo("MemTotal"))) },
                { "Win32_OperatingSystem", () => Rows(Row("Caption", OsRelease("PRETTY_NAME"))) },
                { "Win32_LogicalDisk", LogicalDisks },
                { "Win32_PerfRawData_PerfDisk_LogicalDisk", DiskCounters },
                { "Win32_PerfFormattedData_PerfDisk_LogicalDisk", DiskTimes },
                { "Win32_NetworkAdapter", NetworkAdapters },
                { "Win32_PerfRawData_Tcpip_NetworkInterface", NetworkCounters },
                { "Win32_PerfRawData_Tcpip_NetworkAdapter", NetworkCounters },
                { "Win32_Process", Processes }
            };

        private const ulong Frequency = 10000000UL; // 100 ns units a second
        private const int SectorBytes = 512;        // /proc/diskstats counts 512-byte sectors

        [DllImport("libc")]
        private static extern long sysconf(int name);

        private const int _SC_CLK_TCK = 2;

        private static readonly Dictionary<string, ulong[]> s_lastDiskTimes = new Dictionary<string, ulong[]>();

        private static ManagementObject Row(params object[] pairs)
        {
            return Row(null, pairs);
        }

        private static ManagementObject Row(Func<string, object[], uint> methods, params object[] pairs)
        {
            var properties = new Dictionary<string, object>();
            for (var i = 0; i < pairs.Length; i += 2)
                properties[(string)pairs[i]] = pairs[i + 1];
            return new ManagementObject(properties, methods);
        }

        private static IEnumerable<ManagementObject> Rows(params ManagementObject[] rows)
        {
            return rows;
        }

        private static ulong TimeStamp()
        {
            return (ulong)DateTime.UtcNow.ToFileTimeUtc();
        }

        private static string[] Fields(string line)
        {
            return line.Split(new[] { ' ', '\t', ':' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static ulong MemInfo(string key)
        {
            var line = File.ReadLines("/proc/meminfo").FirstOrDefault(l => l.StartsWith(key + ":"));
            return line == null ? 0UL : ulong.Parse(Fields(line)[1]) * 1024;
        }

        private static string OsRelease(string key)
        {
            var line = File.ReadLines("/etc/os-release").FirstOrDefault(l => l.StartsWith(key + "="));
            return line == null ? string.Empty : line.Substring(key.Length + 1).Trim('"');
        }

        private static IEnumerable<ManagementObject> Processors()
        {
            var blocks = File.ReadAllText("/proc/cpuinfo")
                .Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(block => block.Split('\n')
                    .Where(line => line.Contains(":"))
                    .GroupBy(line => line.Substring(0, line.IndexOf(':')).Trim())
                    .ToDictionary(g => g.Key, g => g.First().Substring(g.First().IndexOf(':') + 1).Trim()))
                .Where(block => block.ContainsKey("processor"))
                .ToList();

            Func<Dictionary<string, string>, string, string> get = (block, key) => block.ContainsKey(key) ? block[key] : string.Empty;

            return blocks.GroupBy(block => get(block, "physical id")).Select((package, index) =>
            {
                var first = package.First();
                uint cores;
                double mhz;
                return Row(
                    "DeviceID", "CPU" + index,
                    "Name", get(first, "model name"),
                    "Manufacturer", get(first, "vendor_id"),
                    "NumberOfCores", uint.TryParse(get(first, "cpu cores"), out cores) ? cores : (uint)package.Count(),
                    "NumberOfLogicalProcessors", (uint)package.Count(),
                    "MaxClockSpeed", double.TryParse(get(first, "cpu MHz"), NumberStyles.Float, CultureInfo.InvariantCulture, out mhz) ? (uint)mhz : 0u,
                    "L2CacheSize", L2CacheKilobytes(get(first, "processor")),
                    "Architecture", Architecture());
            }).ToList();
        }

        private static uint L2CacheKilobytes(string processor)
        {
            var cache = "/sys/devices/system/cpu/cpu" + processor + "/cache";
            if (!Directory.Exists(cache))
                return 0;

            var level2 = Directory.GetDirectories(cache, "index*")
                .FirstOrDefault(index => File.Exists(Path.Combine(index, "level")) && File.ReadAllText(Path.Combine(index, "level")).Trim() == "2");
            return level2 == null ? 0 : uint.Parse(File.ReadAllText(Path.Combine(level2, "size")).Trim().TrimEnd('K'));
        }

        private static ushort Architecture()
        {
            switch (RuntimeInformation.OSArchitecture)
            {
                case System.Runtime.InteropServices.Architecture.X86: return 0;
                case System.Runtime.InteropServices.Architecture.Arm: return 5;
                case System.Runtime.InteropServices.Architecture.X64: return 9;
                case System.Runtime.InteropServices.Architecture.Arm64: return 12;
                default: return ushort.MaxValue;
            }
        }

        /// <summary>
        /// The cpu line of /proc/stat counts clock ticks summed over all CPUs; as WMI's _Total it
        /// becomes 100 ns units averaged over the CPUs.
        /// </summary>
        private static IEnumerable<ManagementObject> ProcessorTimes()
        {
            var ticks = Fields(File.ReadLines("/proc/stat").First(l => l.StartsWith("cpu "))).Skip(1).Select(ulong.Parse).ToArray();
            var cpus = (ulong)Environment.ProcessorCount;
            var unit = Frequency / (ulong)sysconf(_SC_CLK_TCK);

            // Only the _Total row is built, unlike WMI, whose Win32_PerfRawData_PerfOS_Processor
            // also returns a row for each processor.
            return Rows(Row(
                "Name", "_Total",
                "PercentUserTime", (ticks[0] + ticks[1]) * unit / cpus,
                "PercentPrivilegedTime", (ticks[2] + ticks[5] + ticks[6]) * unit / cpus,
                "TimeStamp_Sys100NS", TimeStamp()));
        }

        private static ManagementObject MemoryCounters()
        {
            // StandbyCacheCoreBytes and StandbyCacheReserveBytes are always 0 in this stub, where
            // WMI reports the machine's values.
            return Row(
                "AvailableBytes", MemInfo("MemAvailable"),
                "CommitLimit", MemInfo("CommitLimit"),
                "CommittedBytes", MemInfo("Committed_AS"),
                "ModifiedPageListBytes", MemInfo("Dirty"),
                "StandbyCacheCoreBytes", 0UL,
                "StandbyCacheNormalPriorityBytes", MemInfo("Cached"),
                "StandbyCacheReserveBytes", 0UL,
                "FreeAndZeroPageListBytes", MemInfo("MemFree"));
        }

        /// <summary>
        /// Each block device mounted, once, named after its device node, e.g. /dev/vda gives vda.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, string>> Mounts()
        {
            return File.ReadLines("/proc/mounts")
                .Select(Fields)
                .Where(fields => fields[0].StartsWith("/dev/"))
                .GroupBy(fields => fields[0])
                .Select(g => new KeyValuePair<string, string>(Path.GetFileName(g.Key), Regex.Replace(g.First()[1], @"\\([0-7]{3})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 8)).ToString())));
        }

        private static IEnumerable<ManagementObject> LogicalDisks()
        {
            return Mounts().Select(mount =>
            {
                var drive = new DriveInfo(mount.Value);
                // DeviceID is the device name, such as vda, where WMI's Win32_LogicalDisk gives a
                // drive letter such as C:. DriveType is the same fixed 3 for every mount.
                return Row(
                    "DeviceID", mount.Key,
                    "DriveType", 3u,
                    "VolumeName", mount.Value,
                    "Size", (ulong)drive.TotalSize,
                    "FreeSpace", (ulong)drive.TotalFreeSpace);
            }).ToList();
        }

        /// <summary>
        /// The /proc/diskstats fields of the mounted devices: reads, sectors read, ms reading,
        /// writes, sectors written, ms writing.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, ulong[]>> DiskStats()
        {
            var devices = new HashSet<string>(Mounts().Select(mount => mount.Key));
            return File.ReadLines("/proc/diskstats")
                .Select(Fields)
                .Where(fields => devices.Contains(fields[2]))
                .Select(fields => new KeyValuePair<string, ulong[]>(fields[2], new[] { 3, 5, 6, 7, 9, 10 }.Select(i => ulong.Parse(fields[i])).ToArray()));
        }

        private static IEnumerable<ManagementObject> DiskCounters()
        {
            return DiskStats().Select(disk => Row(
                "Name", disk.Key,
                "DiskReadBytesPersec", disk.Value[1] * SectorBytes,
                "DiskWriteBytesPersec", disk.Value[4] * SectorBytes,
                "DiskReadsPersec", unchecked((uint)disk.Value[0]),
                "DiskWritesPersec", unchecked((uint)disk.Value[3]),
                "AvgDiskSecPerRead", unchecked((uint)(disk.Value[2] * (Frequency / 1000))),
                "AvgDiskSecPerRead_Base", unchecked((uint)disk.Value[0]),
                "AvgDiskSecPerWrite", unchecked((uint)(disk.Value[5] * (Frequency / 1000))),
                "AvgDiskSecPerWrite_Base", unchecked((uint)disk.Value[3]),
                "TimeStamp_Sys100NS", TimeStamp(),
                "Frequency_Sys100NS", Frequency)).ToList();
        }

        /// <summary>
        /// The share of wall time since the previous query of the disk spent reading or writing;
        /// the first query of a disk gives 0.
        /// </summary>
        private static IEnumerable<ManagementObject> DiskTimes()
        {
            var now = (ulong)(DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond);
            return DiskStats().Select(disk =>
            {
                ulong[] last;
                var current = new[] { now, disk.Value[2], disk.Value[5] };
                lock (s_lastDiskTimes)
                {
                    s_lastDiskTimes.TryGetValue(disk.Key, out last);
                    s_lastDiskTimes[disk.Key] = current;
                }

                Func<int, ulong> percent = i => last == null || current[0] <= last[0] ? 0UL : Math.Min(100UL, (current[i] - last[i]) * 100 / (current[0] - last[0]));
                return Row("Name", disk.Key, "PercentDiskReadTime", percent(1), "PercentDiskWriteTime", percent(2));
            }).ToList();
        }

        private static IEnumerable<ManagementObject> NetworkAdapters()
        {
            // AdapterTypeID is the same fixed value for every adapter, where WMI reports each
            // adapter's own type.
            return Directory.GetDirectories("/sys/class/net")
                .Where(path => File.ReadAllText(Path.Combine(path, "type")).Trim() == "1")
                .Select(path => Row(
                    "Name", Path.GetFileName(path),
                    "NetConnectionID", Path.GetFileName(path),
                    "DeviceID", File.ReadAllText(Path.Combine(path, "ifindex")).Trim(),
                    "AdapterTypeID", (ushort)0))
                .ToList();
        }

        /// <summary>
        /// /proc/net/dev: received bytes, packets, errors at fields 1 to 3, sent ones at 9 to 11.
        /// </summary>
        private static IEnumerable<ManagementObject> NetworkCounters()
        {
            var timeStamp = TimeStamp();
            return File.ReadLines("/proc/net/dev").Skip(2).Select(Fields).Select(f => Row(
                "Name", f[0],
                "BytesReceivedPersec", ulong.Parse(f[1]),
                "PacketsReceivedPersec", unchecked((uint)ulong.Parse(f[2])),
                "PacketsReceivedErrors", unchecked((uint)ulong.Parse(f[3])),
                "BytesSentPersec", ulong.Parse(f[9]),
                "PacketsSentPersec", unchecked((uint)ulong.Parse(f[10])),
                "PacketsOutboundErrors", unchecked((uint)ulong.Parse(f[11])),
                "TimeStamp_Sys100NS", timeStamp,
                "Frequency_Sys100NS", Frequency)).ToList();
        }

        private static IEnumerable<ManagementObject> Processes()
        {
            var processes = new List<ManagementObject>();
            foreach (var path in Directory.GetDirectories("/proc"))
            {
                uint pid;
                if (!uint.TryParse(Path.GetFileName(path), out pid))
                    continue;

                try
                {
                    processes.Add(Row((method, args) => method == "GetOwner" ? GetOwner(path, args) : 1u,
                        "Name", File.ReadAllText(Path.Combine(path, "comm")).Trim(),
                        "Handle", pid.ToString(CultureInfo.InvariantCulture),
                        "ProcessId", pid));
                }
                catch (IOException)
                {
                    // the process is gone
                }
            }
            return processes;
        }

        /// <summary>
        /// Fills the user name of the process' real uid and the host name; non-zero once the
        /// process is gone.
        /// </summary>
        private static uint GetOwner(string path, object[] args)
        {
            string uid;
            try
            {
                uid = Fields(File.ReadLines(Path.Combine(path, "status")).First(l => l.StartsWith("Uid:")))[1];
            }
            catch (IOException)
            {
                return 2;
            }

            var user = File.ReadLines("/etc/passwd").Select(l => l.Split(':')).FirstOrDefault(f => f.Length > 2 && f[2] == uid);
            args[0] = user != null ? user[0] : uid;
            args[1] = Environment.MachineName;
            return 0;
        }
    }
}
