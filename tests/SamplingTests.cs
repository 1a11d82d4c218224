/*
 * Runs each kind of system sampling against the real Linux host and compares the results with
 * /proc, /sys and DriveInfo read directly, so these tests depend on the machine they run on. Most
 * tests go through Sample, which drives a fresh pipeline for a fixed number of ticks and returns
 * the merged metrics. The rest call providers directly to check rate baselines, concurrent queries
 * and fallbacks for missing devices and properties.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reactive;
using NewRelic.ServerMonitor.Core.Aggregation;
using NewRelic.ServerMonitor.Core.Aggregation.Cpu;
using NewRelic.ServerMonitor.Core.Aggregation.Disk;
using NewRelic.ServerMonitor.Core.Aggregation.FileSystem;
using NewRelic.ServerMonitor.Core.Aggregation.Memory;
using NewRelic.ServerMonitor.Core.Aggregation.Network;
using NewRelic.ServerMonitor.Core.Aggregation.Processes;
using NewRelic.ServerMonitor.Core.Providers;
using NewRelic.ServerMonitor.Core.Providers.Cpu;
using NewRelic.ServerMonitor.Core.Providers.Disk;
using NewRelic.ServerMonitor.Core.Providers.Memory;
using NewRelic.ServerMonitor.Core.Providers.Networking;
using NewRelic.ServerMonitor.Core.Providers.Processes;
using NewRelic.ServerMonitor.Core.Sampling;
using NewRelic.ServerMonitor.Core.Sampling.Cpu;
using NewRelic.ServerMonitor.Core.Sampling.Disk;
using NewRelic.ServerMonitor.Core.Sampling.FileSystem;
using NewRelic.ServerMonitor.Core.Sampling.Memory;
using NewRelic.ServerMonitor.Core.Sampling.Network;
using NewRelic.ServerMonitor.Core.Sampling.Processes;
using Xunit;

namespace NewRelic.ServerMonitor.Core.Tests
{
    /// <summary>
    /// Samples this machine through the real providers, provisioners and transformers, joined by
    /// Sampler and Aggregator as a sampling pipeline joins them, and merged as the metric aggregator
    /// merges them; ticks come a second apart.
    /// </summary>
    public class SamplingTests
    {
        /// <summary>
        /// Metrics flow from sampler to aggregator to silo.Merge. The usings dispose in reverse, so
        /// both subscriptions end before the aggregator and the sampler go, and only then is the
        /// silo read. An empty list means that no tick produced a sample.
        /// </summary>
        private static List<IMetric> Sample(IProvisioner provisioner, IMetricTransformer transformer, int ticks, Action betweenTicks = null)
        {
            var silo = new MetricsSilo();
            using (var sampler = new Sampler(provisioner))
            using (var aggregator = new Aggregator(transformer))
            using (aggregator.Subscribe(Observer.Create<IMetrics>(silo.Merge)))
            using (sampler.Subscribe(aggregator))
            {
                // like the scheduler's, the first tick comes an interval after the providers'
                // background warm-up starts
                for (var i = 0; i < ticks; i++)
                {
                    // betweenTicks runs only between ticks and never before the first, so whatever
                    // it does falls inside the interval of the second sample.
                    if (i > 0)
                        betweenTicks?.Invoke();
                    // Sleeping slightly over a second keeps each tick at least an interval after
                    // the last.
                    System.Threading.Thread.Sleep(1100);
                    sampler.OnNext(DateTime.UtcNow);
                }
            }
            return silo.Get().ToList();
        }

        private static string RootDevice()
        {
            // The device mounted at / is found in /proc/mounts and reduced to its last path part,
            // so /dev/sda1 gives sda1. First throws when / is not mounted from a /dev device.
            return Path.GetFileName(File.ReadLines("/proc/mounts").Select(l => l.Split(' ')).First(f => f[0].StartsWith("/dev/") && f[1] == "/")[0]);
        }

        [Fact]
        public void CpuUsageIsAPercentage()
        {
            var metrics = Sample(new CpuProvisioner(new WMICpusProvider()), new CpuMetricTransformer(), 2);

            foreach (var name in new[] { "System/CPU/User/percent", "System/CPU/System/percent" })
            {
                var values = TransformerTests.Values(metrics, name);
                // the provider's warm-up takes the baseline, so both ticks give a sample
                Assert.Equal(2u, values[0]);
                // Indexes 3 and 4 hold the minimum and maximum of the samples, matching the field
                // layout that the transformer tests check.
                Assert.InRange((float)values[3], 0f, 100f);
                Assert.InRange((float)values[4], 0f, 100f);
            }
        }

        [Fact]
        public void MemoryIsReadFromMeminfo()
        {
            var metrics = Sample(new MemoryProvisioner(new WMIMemoryProvider()), new MemoryMetricTransformer(), 1);

            // The first /proc/meminfo line reads as MemTotal: N kB. The second field times 1024
            // gives bytes, which the installed metric must equal.
            var memTotal = ulong.Parse(File.ReadLines("/proc/meminfo").First().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]) * 1024;
            Assert.Equal(memTotal, TransformerTests.Values(metrics, "System/PhysicalMemory/Installed[bytes]")[1]);
            Assert.InRange((ulong)TransformerTests.Values(metrics, "System/PhysicalMemory/Free[bytes]")[1], 1ul, memTotal);
            Assert.InRange((ulong)TransformerTests.Values(metrics, "System/Memory/Used/bytes")[1], 1ul, memTotal);
            // Swap is only required to be present, since its value may be zero on a host without
            // swap.
            Assert.Contains(metrics, m => m.Name == "System/Swap/Used/bytes");
        }

        [Fact]
        public void TheRootFileSystemIsScopedToItsDisk()
        {
            var device = RootDevice();

            var metrics = Sample(new FileSystemProvisioner(new WMILogicalDisksProvider()), new FileSystemMetricTransformer(), 1);

            var root = metrics.Single(m => m.Name == "System/Filesystem/" + device + "/Used/bytes");
            Assert.Equal("System/Disk/" + device, root.Scope);
            var values = root.AsObjects().ToArray();
            // Index 2 holds the capacity in kilobytes, so DriveInfo's byte total is divided by
            // 1024. The used value at index 1 must lie between 1 and that capacity.
            Assert.Equal((ulong)new DriveInfo("/").TotalSize / 1024, values[2]);
            Assert.InRange((ulong)values[1], 1ul, (ulong)values[2]);
        }

        [Fact]
        public void AWrittenFileShowsInTheWriteBytesOfItsDevice()
        {
            var device = RootDevice();
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            try
            {
                // The write is flushed to the device between the two ticks, so the second rate
                // sample must cover it.
                var metrics = Sample(new LogicalDiskProvisioner(new WMILogicalDisksProvider()), new LogicalDiskMetricTransformer(), 2, () =>
                {
                    using (var file = new FileStream(path, FileMode.CreateNew))
                    {
                        // 4 << 20 is 4,194,304 bytes.
                        file.Write(new byte[4 << 20], 0, 4 << 20);
                        file.Flush(true);
                    }
                });

                // The value at index 2 for the root device must be at least the bytes written.
                Assert.InRange((float)TransformerTests.Values(metrics, "System/Disk/" + device + "/Writes/bytes/sec")[2], 4 << 20, float.MaxValue);
                Assert.Contains(metrics, m => m.Name == "System/Disk/All/Writes/count/sec");
                Assert.Contains(metrics, m => m.Name == "System/Disk/" + device + "/Utilization/percent");
            }
            finally
            {
                // The file is removed even when sampling or an assertion fails.
                File.Delete(path);
            }
        }

        [Fact]
        public void DiskAndAdapterRatesNeedNoWholeSecondBetweenCalls()
        {
            var disk = new WMILogicalDisk(RootDevice());
            var adapter = new WMIAdaptersProvider().GetAdapters().First();

            // A disk's first IO call has no earlier reading to take a rate from and gives null.
            // The adapter's first call sets its baseline the same way.
            Assert.Null(disk.GetIOStats());
            adapter.GetStats();
            System.Threading.Thread.Sleep(300);
            // 300 ms later both give rates, so a rate needs no whole second between readings.
            Assert.NotNull(disk.GetIOStats());
            Assert.NotNull(adapter.GetStats());
        }

        [Fact]
        public void EthernetAdaptersAndAllReportBytesPacketsAndErrors()
        {
            // The first interface whose type file reads 1 is the ethernet adapter checked below.
            var ethernet = Directory.GetDirectories("/sys/class/net").Select(Path.GetFileName).First(n => File.ReadAllText("/sys/class/net/" + n + "/type").Trim() == "1");

            var metrics = Sample(new NetworkAdapterProvisioner(new WMIAdaptersProvider()), new NetworkAdapterMetricTransformer(), 2);

            foreach (var adapter in new[] { ethernet, "All" })
                foreach (var kind in new[] { "bytes", "packets", "errors" })
                    Assert.InRange((uint)TransformerTests.Values(metrics, "System/Network/" + adapter + "/All/" + kind + "/sec")[0], 1u, 2u);
        }

        [Fact]
        public void ThisProcessAppearsUnderItsOwner()
        {
            var metrics = Sample(new ProcessesProvisioner(new DiagnosticsProcessesProvider()), new ProcessesMetricTransformer(new WMICpusProvider()), 2);

            // A process metric is named by owner and process name, so this test process must show
            // under the current user.
            Assert.Contains(metrics, m => m.Name == "ProcessSamples/" + Environment.UserName + "/" + Process.GetCurrentProcess().ProcessName);
        }

        [Fact]
        public void QueriesRunningAtOnceEachGetEveryProcessAndAdapter()
        {
            var processes = new DiagnosticsProcessesProvider();
            // The process provider's tasks are started before any query is made.
            processes.RunTasks();
            var adapters = new WMIAdaptersProvider();

            // Four queries run at once against the same two providers. Each must return a full
            // list that holds this process and one adapter for every interface of type 1.
            var results = Enumerable.Range(0, 4).AsParallel().WithDegreeOfParallelism(4)
                .Select(i => new { Processes = processes.GetProcesses()?.ToList(), Adapters = adapters.GetAdapters()?.ToList() }).ToList();

            Assert.All(results, r => Assert.Contains(r.Processes, p => p.ProcessId == (uint)Process.GetCurrentProcess().Id));
            Assert.All(results, r => Assert.Equal(Directory.GetDirectories("/sys/class/net").Count(n => File.ReadAllText(n + "/type").Trim() == "1"), r.Adapters.Count));
        }

        [Fact]
        public void MissingDisksAdaptersAndPropertiesFallBack()
        {
            // Unknown disk and adapter names give null instead of throwing, including a name with
            // a quote and a backslash in it.
            Assert.Null(new WMILogicalDisk("nosuchdisk").GetStats());
            Assert.Null(new WMILogicalDisk("nosuch'disk\\").GetIOStats());
            Assert.Null(new WMIAdapter(999, "nosuchnic", "nosuchnic").GetStats());

            using (var searcher = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem"))
                Assert.Equal("fallback", searcher.Single().GetPropertyValue("NoSuchProperty", "fallback"));
        }
    }
}
