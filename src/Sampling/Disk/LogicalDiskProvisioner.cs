/*
 * Produces one round of per-disk I/O samples for a given time. It asks the provider for logical
 * disks, fetches each disk's I/O statistics in parallel and skips disks without statistics. Each
 * remaining disk gets three samples sharing the time and device id: rates, read/write percentages
 * and latency figures.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using log4net;
using NewRelic.ServerMonitor.Core.Providers.Disk;

namespace NewRelic.ServerMonitor.Core.Sampling.Disk
{
    /// <summary>
    /// Provisions the samples about Logical Disks
    /// </summary>
    internal sealed class LogicalDiskProvisioner
        : IProvisioner
    {
        public LogicalDiskProvisioner(ILogicalDisksProvider provider)
        {
            Contract.Requires(provider != null);

            _provider = provider;
        }

        public void Dispose()
        {
            // The injected provider is disposed along with the provisioner, so callers should not
            // use it afterwards.
            _provider.Dispose();
        }

        public ISampleSet TakeSamples(DateTime time)
        {
            // Get all the logical disks
            var disks = _provider.GetLogicalDisks();
            // A null disk list yields a null set, which Sampler treats as nothing to publish.
            if (disks == null) return null;

            var samples = new List<DiskSample>();
            // The query is lazy, so GetIOStats runs in parallel only when the loop enumerates it.
            // Without AsOrdered, the disks' order is not kept.
            var stats =
                from disk in disks.AsParallel()
                select new
                {
                    DeviceId = disk.DeviceId,
                    Stats = disk.GetIOStats()
                };

            // A disk whose GetIOStats returns null contributes no samples, so the set is empty
            // when no disk reports.
            foreach (var diskStat in stats.Where(d => d.Stats != null))
            {
                // Debug information
                s_log.SampledHeader(() => string.Format("Disk sample taken for [{0}]", diskStat.DeviceId));

                s_log.SampledDetail(() => string.Format("   Reads B/s: {0}", diskStat.Stats.ReadBytesPerSec));
                s_log.SampledDetail(() => string.Format("   Writes B/s: {0}", diskStat.Stats.WriteBytesPerSec));
                s_log.SampledDetail(() => string.Format("   Read %: {0}", diskStat.Stats.ReadPercent));
                s_log.SampledDetail(() => string.Format("   Write %: {0}", diskStat.Stats.WritePercent));
                // Only the log scales the time figures by 1000 for its ms label; the samples carry
                // the unscaled values.
                s_log.SampledDetail(() => string.Format("   Ave Read Time: {0} ms", diskStat.Stats.TotalReadTime * 1000));
                s_log.SampledDetail(() => string.Format("   Ave Write Time: {0} ms", diskStat.Stats.TotalWriteTime * 1000));

                // Build a disk sample for this disk
                samples.Add(new RateSample(time,
                                           diskStat.DeviceId,
                                           new RateSamplePart(diskStat.Stats.ReadBytesPerSec, diskStat.Stats.ReadBytesDelta),
                                           new RateSamplePart(diskStat.Stats.WriteBytesPerSec, diskStat.Stats.WriteBytesDelta),
                                           new RateSamplePart(diskStat.Stats.ReadsPerSec, diskStat.Stats.ReadsDelta),
                                           new RateSamplePart(diskStat.Stats.WritesPerSec, diskStat.Stats.WritesDelta)));

                samples.Add(new UsageSample(time,
                                            diskStat.DeviceId,
                                            diskStat.Stats.ReadPercent,
                                            diskStat.Stats.WritePercent));

                // Operation deltas are capped at uint.MaxValue before the cast, so a larger count
                // is held at the cap instead of wrapping around.
                samples.Add(new LatencySample(time,
                                              diskStat.DeviceId,
                                              new LatencySamplePart((uint)Math.Min(diskStat.Stats.ReadsDelta, uint.MaxValue), diskStat.Stats.TotalReadTime, diskStat.Stats.ReadBytesDelta),
                                              new LatencySamplePart((uint)Math.Min(diskStat.Stats.WritesDelta, uint.MaxValue), diskStat.Stats.TotalWriteTime, diskStat.Stats.WriteBytesDelta)));
            }

            // An empty list is still wrapped in a set.
            return new SampleSet(samples);
        }

        #region Fields

        private readonly ILogicalDisksProvider _provider;
        private static readonly ILog s_log = DI.GetLogger<LogicalDiskProvisioner>();

        #endregion
    }
}
