/*
 * Wires up metric collection: one metrics pipeline that turns aggregated metrics into versioned
 * request and result packages, and one sampling pipeline per resource (file system, CPU, optional
 * processes, memory, logical disk, network adapters) that feeds the shared metric aggregator.
 * Silos, aggregators and providers are held in static Lazy fields, so each is built on first use
 * and reused by every pipeline that asks for it. All subscriptions and pipelines go into one
 * composite, so Dispose tears them down together and Count reports how many were registered.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;

using NewRelic.ServerMonitor.Core.Diagnostics;
using NewRelic.ServerMonitor.Core.Aggregation;
using NewRelic.ServerMonitor.Core.Aggregation.Cpu;
using NewRelic.ServerMonitor.Core.Aggregation.Disk;
using NewRelic.ServerMonitor.Core.Aggregation.FileSystem;
using NewRelic.ServerMonitor.Core.Aggregation.Processes;
using NewRelic.ServerMonitor.Core.Aggregation.Memory;
using NewRelic.ServerMonitor.Core.Aggregation.Network;
using NewRelic.ServerMonitor.Core.ContentHandling;
using NewRelic.ServerMonitor.Core.Configuration;
using NewRelic.ServerMonitor.Core.Packaging;
using NewRelic.ServerMonitor.Core.Serializing;
using NewRelic.ServerMonitor.Core.Providers;
using NewRelic.ServerMonitor.Core.Providers.Cpu;
using NewRelic.ServerMonitor.Core.Providers.Disk;
using NewRelic.ServerMonitor.Core.Providers.Memory;
using NewRelic.ServerMonitor.Core.Providers.Processes;
using NewRelic.ServerMonitor.Core.Providers.Networking;
using NewRelic.ServerMonitor.Core.Sampling;
using NewRelic.ServerMonitor.Core.Sampling.Cpu;
using NewRelic.ServerMonitor.Core.Sampling.Disk;
using NewRelic.ServerMonitor.Core.Sampling.FileSystem;
using NewRelic.ServerMonitor.Core.Sampling.Processes;
using NewRelic.ServerMonitor.Core.Sampling.Memory;
using NewRelic.ServerMonitor.Core.Sampling.Network;

namespace NewRelic.ServerMonitor.Core.Pipelining
{
	public class Pipelines : IPipelines
	{
		#region Concrete Singletons

		private static Lazy<IMetricsSilo> s_metricsSiloLazySingleton;
		private static Lazy<IMetricIndexSilo> s_metricIndexSiloLazySingleton;
		private static Lazy<IMetricAggregator> s_metricAggregatorLazySingleton;
		private static Lazy<IMetricIndexAggregator> s_metricIndexAggregatorLazySingleton;

		#endregion

		#region Dependency Singletons

		private static Lazy<ILogicalDisksProvider> s_logicalDisksProviderLazySingleton;
		private static Lazy<ICpusProvider> s_cpusProviderLazySingleton;
		private static Lazy<IMemoryProvider> s_memoryProviderLazySingleton;
		private static Lazy<IProcessesProvider> s_processesProviderLazySingleton;
		private static Lazy<IAdaptersProvider> s_adaptersProviderLazySingleton;

		#endregion

		private readonly CompositeDisposable _disposables;

		public Pipelines(IConfiguration configuration, IDiagnostics diagnostics)
		{
			// Configuration picks the thread-safe or plain metrics silo; both branches are cast to
			// the interface so the conditional has one common type.
			s_metricsSiloLazySingleton = new Lazy<IMetricsSilo>(() => configuration.UseThreadSafeSilos
			                                                          	? (IMetricsSilo) new ConcurrentMetricsSilo()
			                                                          	: (IMetricsSilo) new MetricsSilo());
			// The index silo is always the concurrent kind, whatever UseThreadSafeSilos says.
			s_metricIndexSiloLazySingleton = new Lazy<IMetricIndexSilo>(() => new ConcurrentMetricIndexSilo());
			// Reading the silo's Value inside the factory means the silo is built only when the
			// aggregator is first requested.
			s_metricAggregatorLazySingleton = new Lazy<IMetricAggregator>(() => new MetricAggregator(s_metricsSiloLazySingleton.Value));
			s_metricIndexAggregatorLazySingleton = new Lazy<IMetricIndexAggregator>(() => new MetricIndexAggregator(s_metricIndexSiloLazySingleton.Value));

			s_logicalDisksProviderLazySingleton = new Lazy<ILogicalDisksProvider>(() => new WMILogicalDisksProvider());
			s_cpusProviderLazySingleton = new Lazy<ICpusProvider>(() => new WMICpusProvider());
			s_memoryProviderLazySingleton = new Lazy<IMemoryProvider>(() => new WMIMemoryProvider());
			// RunTasks is called before the provider is returned, so its work starts when process
			// sampling first asks for it.
			s_processesProviderLazySingleton = new Lazy<IProcessesProvider>(() =>
				{
					var provider = new DiagnosticsProcessesProvider();
					provider.RunTasks();
					return provider;
				});
			s_adaptersProviderLazySingleton = new Lazy<IAdaptersProvider>(() => new WMIAdaptersProvider());

			// The index silo's Get method is handed to each request package as a lookup delegate;
			// the silo is read when a package is built, not here.
			Func<IMetrics, IPackage> requestPackageFn = (metrics) => new Version12RequestPackage(metrics, s_metricIndexSiloLazySingleton.Value.Get);
			Func<IContent, IResponse, IFault, IResultPackage> resultPackageFn =
				(request, response, fault) => new Version12ResultPackage(request, response, fault);

			// The aggregators are passed as factories over the Lazy values, so the metrics
			// pipeline sees the same instances the samplers write into.
			var metricsPipeline = MetricsPipeline.CreateDefault(configuration, diagnostics,
				() => s_metricAggregatorLazySingleton.Value,
				() => s_metricIndexAggregatorLazySingleton.Value,
				requestPackageFn,
				resultPackageFn);

			var disposables = new List<IDisposable>();

			// Subscribing forces both aggregators and their silos to be created now; the returned
			// subscriptions are kept so disposal ends them.
			disposables.Add(diagnostics.Subscribe(s_metricAggregatorLazySingleton.Value));
			disposables.Add(diagnostics.Subscribe(s_metricIndexAggregatorLazySingleton.Value));
			disposables.Add(metricsPipeline);

			// Each sampling pipeline takes an interval, a sampler over a provider, an aggregator
			// with a resource-specific transformer, and the shared metric aggregator; this one
			// shares its disk provider with the logical disk pipeline.
			disposables.Add(SamplingPipeline.CreateDefault(
				configuration.SamplingInterval,
				() => new Sampler(new FileSystemProvisioner(s_logicalDisksProviderLazySingleton.Value)),
				() => new Aggregator(new FileSystemMetricTransformer()),
				() => s_metricAggregatorLazySingleton.Value));

			disposables.Add(SamplingPipeline.CreateDefault(
				configuration.SamplingInterval,
				() => new Sampler(new CpuProvisioner(s_cpusProviderLazySingleton.Value)),
				() => new Aggregator(new CpuMetricTransformer()),
				() => s_metricAggregatorLazySingleton.Value));

			// When processes are excluded this pipeline is never added, so the process provider is
			// never built and its tasks never start.
			if (!configuration.ExcludeProcesses)
			{
				var samplingInterval = configuration.SamplingInterval;
				// The process-specific interval replaces the general one only when
				// UseSamplingOverride accepts it.
				if (configuration.UseSamplingOverride(configuration.ProcessSamplingInterval)) samplingInterval = configuration.ProcessSamplingInterval;

				disposables.Add(SamplingPipeline.CreateDefault(
					samplingInterval,
					() => new Sampler(new ProcessesProvisioner(s_processesProviderLazySingleton.Value)),
					() => new Aggregator(new ProcessesMetricTransformer(s_cpusProviderLazySingleton.Value)),
					() => s_metricAggregatorLazySingleton.Value));

			}

			disposables.Add(SamplingPipeline.CreateDefault(
				configuration.SamplingInterval,
				() => new Sampler(new MemoryProvisioner(s_memoryProviderLazySingleton.Value)),
				() => new Aggregator(new MemoryMetricTransformer()),
				() => s_metricAggregatorLazySingleton.Value));

			disposables.Add(SamplingPipeline.CreateDefault(
				configuration.SamplingInterval,
				() => new Sampler(new LogicalDiskProvisioner(s_logicalDisksProviderLazySingleton.Value)),
				() => new Aggregator(new LogicalDiskMetricTransformer()),
				() => s_metricAggregatorLazySingleton.Value));

			disposables.Add(SamplingPipeline.CreateDefault(
				configuration.SamplingInterval,
				() => new Sampler(new NetworkAdapterProvisioner(s_adaptersProviderLazySingleton.Value)),
				() => new Aggregator(new NetworkAdapterMetricTransformer()),
				() => s_metricAggregatorLazySingleton.Value));

			_disposables = new CompositeDisposable(disposables);
		}

		/// <summary>
		/// Two diagnostics subscriptions, the metrics pipeline and five sampling pipelines give 8,
		/// or 9 when processes are included.
		/// </summary>
		public uint Count
		{
			get { return (uint) _disposables.Count; }
		}

		public void Dispose() { _disposables.Dispose(); }
	}
}
