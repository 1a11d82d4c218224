/*
 * Discovers the machine's processors through WMI once per provider instance and hands them out as
 * WMICpu objects. A probe query decides whether per-processor core counts can be read. If they
 * can, each processor gets its own NumberOfCores and NumberOfLogicalProcessors; otherwise every
 * processor is given the total row count for both. The query runs inside a Lazy, so the
 * constructor's background warm-up and later GetCpus calls share one result, and GetCpus logs any
 * failure and returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading.Tasks;

using log4net;
using log4net.Util;

namespace NewRelic.ServerMonitor.Core.Providers.Cpu
{
    internal sealed class WMICpusProvider : ICpusProvider
    {
        public WMICpusProvider()
        {
            // Starts the processor query on a background task so the first GetCpus call usually
            // finds the lazy value ready; the continuation takes each CPU's baseline sample and its
            // result is discarded.
            TaskEx.Run(() => GetCpus())
                .ContinueWith(t => t.Result == null ? null : t.Result.Select(d => d.GetStats()).ToList(), TaskContinuationOptions.OnlyOnRanToCompletion);
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Returns the cached processor list, or null when the query result was null or the query
        /// threw. Lazy keeps a thrown exception and rethrows it on every later Value read, so after
        /// one failure each call logs again and returns null rather than retrying.
        /// </summary>
        public IEnumerable<ICpu> GetCpus()
        {
            try
            {
                return _cpusLazy.Value;
            }
            catch (Exception e)
            {
                s_log.InfoExt(() => "Failed to query processors", e);
            }

            return null;
        }

        /// <summary>
        /// Chooses the query once; the returned collection is what the Lazy caches for the
        /// instance's lifetime.
        /// </summary>
        private static IEnumerable<WMICpu> QueryCpusInternal()
        {
            return
                SupportsFullQuery()
                    ? QueryForFullAndCorrectProcessorInfo()
                    : QueryForLimitedAndIncorrectProcessorInfo();
        }

        /// <summary>
        /// Probes whether Win32_Processor accepts the core-count properties. A null or empty result
        /// counts as unsupported. A ManagementException from the query or the property reads also
        /// selects the limited path, while any other exception type escapes to GetCpus.
        /// </summary>
        private static bool SupportsFullQuery()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(SupportsFullProcessorInfoCheckQueryString))
                {
                    var results = searcher.Execute();
                    if (results == null)
                    {
                        return false;
                    }

                    var result = results.FirstOrDefault();
                    if (result == null)
                    {
                        return false;
                    }

                    var numberOfCores = result.GetPropertyValue(SupportsFullProcessorInfoCheckNumberOfCoresPropertyName, 1U);
                    var numberOfLogicalProcessors = result.GetPropertyValue(SupportsFullProcessorInfoCheckNumberOfLogicalProcessorsPropertyName, 1U);
                }

                return true;
            }
            catch (ManagementException)
            {
                return false;
            }
        }

        /// <summary>
        /// Builds one WMICpu per processor row, keyed by DeviceId. Rows with a blank DeviceId are
        /// skipped, and a missing core or logical count defaults to 1. A repeated DeviceId makes
        /// Dictionary.Add throw, which ends the whole query and makes GetCpus return null.
        /// </summary>
        private static IEnumerable<WMICpu> QueryForFullAndCorrectProcessorInfo()
        {
            using (var searcher = new ManagementObjectSearcher(FullQueryString))
            {
                var results = searcher.Execute();
                if (results == null)
                {
                    return null;
                }

                s_log.DetectionHeader(() => string.Format("Detected {0} CPUs", results.UCount()));

                var map = new Dictionary<string, WMICpu>();
                foreach (var result in results)
                {
                    var deviceId = result.GetPropertyValue("DeviceId", string.Empty);
                    if (string.IsNullOrWhiteSpace(deviceId))
                    {
                        continue;
                    }

                    var physicalCores = result.GetPropertyValue("NumberOfCores", 1U);
                    var logicalProcessors = result.GetPropertyValue("NumberOfLogicalProcessors", 1U);

                    var name = result.GetPropertyValue("Name", string.Empty);
                    var cpu = new WMICpu(deviceId, physicalCores, logicalProcessors);

                    s_log.DetectionDetail(() => string.Format("    {0} ({1})", cpu.DeviceId, name));
                    s_log.DetectionDetail(() => string.Format("        physical = {0} / logical = {1}", cpu.PhysicalCores, cpu.LogicalCores));

                    map.Add(deviceId, cpu);
                }

                return map.Values;
            }
        }

        /// <summary>
        /// Used when core counts cannot be read: every processor is given the number of returned
        /// rows as both its physical and logical count. So two processor rows produce two WMICpus
        /// that each report physical = 2 and logical = 2. The count includes rows that are later
        /// skipped for a blank DeviceId.
        /// </summary>
        private static IEnumerable<WMICpu> QueryForLimitedAndIncorrectProcessorInfo()
        {
            using (var searcher = new ManagementObjectSearcher(LimitedQueryString))
            {
                var results = searcher.Execute();
                if (results == null)
                {
                    return null;
                }

                s_log.DetectionHeader(() => string.Format("Detected {0} CPU(s) (limited processor info is available)", results.UCount()));

                var count = results.UCount();

                var map = new Dictionary<string, WMICpu>();
                foreach (var result in results)
                {
                    var deviceId = result.GetPropertyValue("DeviceId", string.Empty);
                    if (string.IsNullOrWhiteSpace(deviceId))
                    {
                        continue;
                    }

                    var name = result.GetPropertyValue("Name", string.Empty);
                    var cpu = new WMICpu(deviceId, count, count);

                    s_log.DetectionDetail(() => string.Format("    {0} ({1})", cpu.DeviceId, name));
                    s_log.DetectionDetail(() => string.Format("        physical = {0} / logical = {1}", cpu.PhysicalCores, cpu.LogicalCores));

                    map.Add(deviceId, cpu);
                }

                return map.Values;
            }
        }

        /// <summary>
        /// Per instance, not static: each provider runs its own WMI query on first access, and the
        /// default Lazy mode makes concurrent first callers wait for a single run.
        /// </summary>
        private readonly Lazy<IEnumerable<WMICpu>> _cpusLazy = new Lazy<IEnumerable<WMICpu>>(QueryCpusInternal);

        private static readonly ILog s_log = DI.GetLogger<WMICpusProvider>();

        private const string FullQueryString = "SELECT DeviceId,Name,NumberOfCores,NumberOfLogicalProcessors FROM Win32_Processor";
        private const string LimitedQueryString = "SELECT DeviceId,Name FROM Win32_Processor";

        private const string SupportsFullProcessorInfoCheckQueryString = @"SELECT NumberOfCores,NumberOfLogicalProcessors FROM Win32_Processor";
        private const string SupportsFullProcessorInfoCheckNumberOfCoresPropertyName = "NumberOfCores";
        private const string SupportsFullProcessorInfoCheckNumberOfLogicalProcessorsPropertyName = "NumberOfLogicalProcessors";
    }
}
