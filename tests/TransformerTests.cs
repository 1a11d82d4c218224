/*
 * Feeds hand-built samples straight to each metric transformer and to MetricsSilo, then checks the
 * exact values produced, with no sampling or waiting involved. Values reads a metric's fields as
 * an array. For most metrics the layout is count, total, a secondary total, minimum, maximum and
 * sum of squares, so each expected array can be worked out by hand from the sample numbers.
 * Process metrics use a layout of their own, with the process count last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NewRelic.ServerMonitor.Core.Aggregation;
using NewRelic.ServerMonitor.Core.Aggregation.Cpu;
using NewRelic.ServerMonitor.Core.Aggregation.Disk;
using NewRelic.ServerMonitor.Core.Aggregation.FileSystem;
using NewRelic.ServerMonitor.Core.Aggregation.Memory;
using NewRelic.ServerMonitor.Core.Aggregation.Network;
using NewRelic.ServerMonitor.Core.Aggregation.Processes;
using NewRelic.ServerMonitor.Core.Providers.Cpu;
using NewRelic.ServerMonitor.Core.Sampling;
using NewRelic.ServerMonitor.Core.Sampling.FileSystem;
using NewRelic.ServerMonitor.Core.Sampling.Memory;
using NewRelic.ServerMonitor.Core.Sampling.Processes;
using Xunit;
using CpuSample = NewRelic.ServerMonitor.Core.Sampling.Cpu.UsageSample;
using DiskRate = NewRelic.ServerMonitor.Core.Sampling.Disk.RateSample;
using DiskPart = NewRelic.ServerMonitor.Core.Sampling.Disk.RateSamplePart;
using DiskUsage = NewRelic.ServerMonitor.Core.Sampling.Disk.UsageSample;
using DiskLatency = NewRelic.ServerMonitor.Core.Sampling.Disk.LatencySample;
using LatencyPart = NewRelic.ServerMonitor.Core.Sampling.Disk.LatencySamplePart;
using NetRate = NewRelic.ServerMonitor.Core.Sampling.Network.RateSample;
using NetPart = NewRelic.ServerMonitor.Core.Sampling.Network.RateSamplePart;

namespace NewRelic.ServerMonitor.Core.Tests
{
    public class TransformerTests
    {
        /// <summary>
        /// Fixed instants give start and end times that the tests can compare exactly.
        /// </summary>
        private static readonly DateTime T0 = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private static readonly DateTime T1 = T0.AddSeconds(1);

        /// <summary>
        /// Single throws when no metric, or more than one, has the name, so a duplicated name also
        /// fails the test.
        /// </summary>
        internal static object[] Values(IEnumerable<IMetric> metrics, string name)
        {
            return metrics.Single(m => m.Name == name).AsObjects().ToArray();
        }

        [Fact]
        public void CpuSamplesBecomeUserAndSystemPercentages()
        {
            var metrics = new CpuMetricTransformer().Transform(new SampleSet(new CpuSample(T0, 10, 20), new CpuSample(T1, 30, 40)));

            Assert.Equal(2, metrics.Count);
            // System takes the sample's first value and User its second. 10 and 30 give count 2,
            // total 40, min 10, max 30 and squares 100 + 900 = 1000; 20 and 40 give total 60 and
            // squares 400 + 1600 = 2000.
            Assert.Equal(new object[] { 2u, 40f, 0, 10f, 30f, 1000f }, Values(metrics, "System/CPU/System/percent"));
            Assert.Equal(new object[] { 2u, 60f, 0, 20f, 40f, 2000f }, Values(metrics, "System/CPU/User/percent"));
            // The metric's span runs from the first sample's time to the last.
            Assert.Equal(T0, metrics.First().StartTime);
            Assert.Equal(T1, metrics.First().EndTime);
        }

        [Fact]
        public void DiskSamplesBecomeRatesUtilizationAndLatencyPerDeviceAndForAll()
        {
            var samples = new SampleSet(
                new DiskRate(T0, "sda", new DiskPart(100, 1000), new DiskPart(200, 2000), new DiskPart(1, 10), new DiskPart(2, 20)),
                new DiskRate(T1, "sda", new DiskPart(300, 3000), new DiskPart(400, 4000), new DiskPart(3, 30), new DiskPart(4, 40)),
                new DiskUsage(T0, "sda", 10, 20),
                new DiskLatency(T0, "sda", new LatencyPart(3, 0.5f, 300), new LatencyPart(5, 1.5f, 500)));

            var metrics = new LogicalDiskMetricTransformer().Transform(samples);

            Assert.Equal(19, metrics.Count);
            // Each rate part gives a value and a secondary total. Writes of 200 and 400 give total
            // 600, secondary 2000 + 4000 = 6000 and squares 40000 + 160000 = 200000.
            Assert.Equal(new object[] { 2u, 600f, 6000f, 200f, 400f, 200000f }, Values(metrics, "System/Disk/sda/Writes/bytes/sec"));
            // Per-device values add into All; here read counts of 1 and 3, with secondary values
            // 10 and 30.
            Assert.Equal(new object[] { 2u, 4f, 40f, 1f, 3f, 10f }, Values(metrics, "System/Disk/All/Reads/count/sec"));
            // All/bytes/sec adds reads and writes per sample: 100 + 200 = 300 and 300 + 400 = 700.
            // That gives total 1000, secondary 10000 and squares 90000 + 490000 = 580000.
            Assert.Equal(new object[] { 2u, 1000f, 10000f, 300f, 700f, 580000f }, Values(metrics, "System/Disk/All/bytes/sec"));
            // Utilization is the usage sample's two values added, 10 + 20 = 30: a single value
            // with squares 900 and no secondary total.
            Assert.Equal(new object[] { 1u, 30f, 0, 30f, 30f, 900f }, Values(metrics, "System/Disk/sda/Utilization/percent"));
            // Latency metrics take their fields from the part itself: count 5, value 1.5,
            // secondary 500, and squares 1.5 × 1.5 = 2.25.
            Assert.Equal(new object[] { 5u, 1.5f, 500f, 1.5f, 1.5f, 2.25f }, Values(metrics, "System/Disk/sda/Writes"));
        }

        [Fact]
        public void TheTotalInstanceIsNotCountedAgainInAll()
        {
            var samples = new SampleSet(
                new DiskRate(T0, "sda", new DiskPart(100, 1000), new DiskPart(200, 2000), new DiskPart(1, 10), new DiskPart(2, 20)),
                new DiskRate(T0, "_Total", new DiskPart(100, 1000), new DiskPart(200, 2000), new DiskPart(1, 10), new DiskPart(2, 20)),
                new DiskUsage(T0, "sda", 10, 20),
                new DiskUsage(T0, "_Total", 10, 20),
                new DiskLatency(T0, "sda", new LatencyPart(3, 0.5f, 300), new LatencyPart(5, 1.5f, 500)),
                new DiskLatency(T0, "_Total", new LatencyPart(3, 0.5f, 300), new LatencyPart(5, 1.5f, 500)));

            var metrics = new LogicalDiskMetricTransformer().Transform(samples);

            // Only sda feeds All, so one write sample of 200 results; counting _Total as well
            // would double it.
            Assert.Equal(new object[] { 1u, 200f, 2000f, 200f, 200f, 40000f }, Values(metrics, "System/Disk/All/Writes/bytes/sec"));
            Assert.Equal(new object[] { 1u, 30f, 0, 30f, 30f, 900f }, Values(metrics, "System/Disk/All/Utilization/percent"));
            Assert.Equal(new object[] { 5u, 1.5f, 500f, 1.5f, 1.5f, 2.25f }, Values(metrics, "System/Disk/All/Writes"));
        }

        [Fact]
        public void FileSystemSamplesBecomeUsedKilobytesScopedToTheirDisk()
        {
            // The second argument is the capacity and the third the used amount, both in bytes and
            // reported in kilobytes. Used values of 1024 and 3072 give total 4096, capacity 4096 +
            // 4096 = 8192 and squares 1048576 + 9437184 = 10485760.
            var metrics = new FileSystemMetricTransformer().Transform(new SampleSet(
                new FileSystemSample(T0, "sda", 4096 * 1024, 1024 * 1024),
                new FileSystemSample(T1, "sda", 4096 * 1024, 3072 * 1024)));

            var metric = metrics.Single();
            Assert.Equal("System/Filesystem/sda/Used/bytes", metric.Name);
            // The scope ties the file system to the disk of the same name.
            Assert.Equal("System/Disk/sda", metric.Scope);
            Assert.Equal(new object[] { 2u, 4096ul, 8192ul, 1024ul, 3072ul, 10485760f }, metric.AsObjects().ToArray());
        }

        [Fact]
        public void MemorySamplesBecomeNineMemoryMetrics()
        {
            var sample = new MemorySample(T0, new VirtualMemorySamplePart(8000, 6000, 9000, 1000), new PhysicalMemorySamplePart(8192, 8000, 192, 5000, 10, 3000, 2000));

            var metrics = new MemoryMetricTransformer().Transform(new SampleSet(sample));

            Assert.Equal(9, metrics.Count);
            // Used memory is 6000 against 8000, and swap used is 1000 against 9000. Free physical
            // memory carries no secondary value, so its third field is 0.
            Assert.Equal(new object[] { 1u, 6000ul, 8000ul, 6000ul, 6000ul, 36000000f }, Values(metrics, "System/Memory/Used/bytes"));
            Assert.Equal(new object[] { 1u, 1000ul, 9000ul, 1000ul, 1000ul, 1000000f }, Values(metrics, "System/Swap/Used/bytes"));
            Assert.Equal(new object[] { 1u, 2000ul, 0, 2000ul, 2000ul, 4000000f }, Values(metrics, "System/PhysicalMemory/Free[bytes]"));
        }

        [Fact]
        public void NetworkSamplesBecomeBytesPacketsAndErrorsPerDirection()
        {
            var metrics = new NetworkAdapterMetricTransformer().Transform(new SampleSet(
                new NetRate(T0, "eth0/1", new NetPart(100, 1000), new NetPart(50, 500), new NetPart(10, 100), new NetPart(5, 50), new NetPart(1, 10), new NetPart(2, 20)),
                new NetRate(T1, "eth0/1", new NetPart(300, 3000), new NetPart(150, 1500), new NetPart(30, 300), new NetPart(15, 150), new NetPart(0, 0), new NetPart(0, 0))));

            Assert.Equal(9, metrics.Count);
            // A slash in the adapter name becomes ^ in the metric path. Received plus transmitted
            // bytes give 150 and 450 per sample: total 600, secondary 6000, squares 22500 + 202500
            // = 225000.
            Assert.Equal(new object[] { 2u, 600f, 6000f, 150f, 450f, 225000f }, Values(metrics, "System/Network/eth0^1/All/bytes/sec"));
            Assert.Equal(new object[] { 2u, 20f, 200f, 5f, 15f, 250f }, Values(metrics, "System/Network/eth0^1/Transmitted/packets/sec"));
            // A drop from 1 error to 0 still counts as a sample, so min is 0 and count is 2.
            Assert.Equal(new object[] { 2u, 1f, 10f, 0f, 1f, 1f }, Values(metrics, "System/Network/eth0^1/Received/errors/sec"));
        }

        [Fact]
        public void ProcessSamplesBecomeOneMetricPerOwnerAndName()
        {
            var transformer = new ProcessesMetricTransformer(new TwoCoreCpus());

            var metrics = transformer.Transform(new SampleSet(
                new ProcessSample(T0, "mono", "root", 50, 100),
                new ProcessSample(T0, "mono", "root", 30, 200),
                new ProcessSample(T0, "init", "", 2, 10)));

            Assert.Equal(2, metrics.Count);
            // Samples with the same owner and name merge. 50 + 30 = 80 comes out as 40 with
            // TwoCoreCpus, 100 + 200 gives 300, and the last field counts two processes.
            Assert.Equal(new object[] { 1u, 40f, 300f, 0, 0, 2u }, Values(metrics, "ProcessSamples/root/mono"));
            // An empty owner is reported as Unknown.
            Assert.Equal(new object[] { 1u, 1f, 10f, 0, 0, 1u }, Values(metrics, "ProcessSamples/Unknown/init"));
        }

        [Fact]
        public void MergedMetricsAddUp()
        {
            var silo = new MetricsSilo();
            // Each Transform gets one sample, and Merge combines the metrics that share a name.
            silo.Merge(new CpuMetricTransformer().Transform(new SampleSet(new CpuSample(T0, 10, 20))));
            silo.Merge(new CpuMetricTransformer().Transform(new SampleSet(new CpuSample(T1, 30, 5))));

            var merged = silo.Get();

            // User values 20 and 5 merge into count 2, total 25, min 5, max 20 and squares 400 +
            // 25 = 425.
            Assert.Equal(new object[] { 2u, 25f, 0, 5f, 20f, 425f }, Values(merged, "System/CPU/User/percent"));
            // The merged span ends at the later sample's time.
            Assert.Equal(T1, merged.First().EndTime);
            // Get empties the silo, so a second call finds nothing.
            Assert.Equal(0, silo.Get().Count);
        }

        private class TwoCoreCpus : ICpusProvider
        {
            /// <summary>
            /// A single fixed CPU entry, so process percentages do not depend on the host that runs
            /// the tests.
            /// </summary>
            public IEnumerable<ICpu> GetCpus() { return new ICpu[] { new WMICpu("CPU0", 1, 2) }; }

            public void Dispose() { }
        }
    }
}
