/*
 * Builds the metric harvest loop by chaining observer and observable stages. The scheduler drives
 * the aggregator, and the aggregator's metrics flow through the packager, serializer, compressor,
 * contents handler, deserializer and result handler. The result handler feeds control directives
 * and metrics back to the aggregator, indices and index directives to the index aggregator, and
 * responses to diagnostics, which closes the loop. CreateDefault supplies configuration-driven
 * stages, while Create and the constructor take one factory per stage, so any stage can be
 * replaced. Dispose tears down the stages, their subscriptions and the subject.
 */
using NewRelic.ServerMonitor.Core.Aggregation;
using NewRelic.ServerMonitor.Core.Compressing;
using NewRelic.ServerMonitor.Core.ContentHandling;
using NewRelic.ServerMonitor.Core.Diagnostics;
using NewRelic.ServerMonitor.Core.Packaging;
using NewRelic.ServerMonitor.Core.Scheduling;
using NewRelic.ServerMonitor.Core.Serializing;
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Reactive.Disposables;
using System.Reactive.Subjects;

namespace NewRelic.ServerMonitor.Core.Pipelining
{
    public class MetricsPipeline : IMetricsPipeline
    {
        #region CreateDefault
        /// <summary>
        /// These are static, so each CreateDefault call overwrites them for the whole process.
        /// </summary>
        private static Lazy<Packaging.IPackager> s_packagerLazySingleton;
        private static Lazy<Serializing.ISerializer> s_serializerLazySingleton;
        private static Lazy<Compressing.ICompressor> s_compressorLazySingleton;
        private static Lazy<ContentHandling.IContentsHandler> s_contentsHandlerLazySingleton;
        private static Lazy<Serializing.IDeserializer> s_deserializerLazySingleton;
        private static Lazy<ContentHandling.IResultHandler> s_resultHandlerLazySingleton;


        public static IMetricsPipeline CreateDefault(Configuration.IConfiguration configuration, Diagnostics.IDiagnostics diagnostics, Func<Aggregation.IMetricAggregator> metricAggregatorFactory, Func<IMetricIndexAggregator> metricIndexAggregatorFactory, Func<IMetrics, IPackage> packageFactoryFunc, Func<IContent, IResponse, IFault, IResultPackage> resultPackageFactoryFunc)
        {
            // The factory lambdas passed to Create read these fields when the constructor calls
            // them, which happens within this same call. Each CreateDefault therefore builds fresh
            // stage instances, and Lazy only defers construction until then.
            s_packagerLazySingleton = new Lazy<Packaging.IPackager>(() => Packaging.Packager.GetInstance(configuration, packageFactoryFunc));
            s_serializerLazySingleton = new Lazy<Serializing.ISerializer>(() => Serializing.Serializer.GetInstance(configuration));
            s_compressorLazySingleton = new Lazy<Compressing.ICompressor>(() => Compressing.Compressor.GetInstance(configuration));
            s_contentsHandlerLazySingleton = new Lazy<ContentHandling.IContentsHandler>(() => ContentHandling.ContentsHandler.GetInstance(configuration));
            s_deserializerLazySingleton = new Lazy<Serializing.IDeserializer>(() => Serializing.Deserializer.GetInstance(configuration, resultPackageFactoryFunc));
            s_resultHandlerLazySingleton = new Lazy<ContentHandling.IResultHandler>(() => ContentHandling.ResultHandler.GetInstance(configuration));

            // The scheduler factory is Scheduler.WithInterval applied to
            // configuration.HarvestInterval. Diagnostics are passed through as an already built
            // instance.
            return Create(
                configuration.HarvestInterval,
                Scheduling.Scheduler.WithInterval,
                metricAggregatorFactory,
                metricIndexAggregatorFactory,
                () => s_packagerLazySingleton.Value,
                () => s_serializerLazySingleton.Value,
                () => s_compressorLazySingleton.Value,
                () => s_contentsHandlerLazySingleton.Value,
                () => s_deserializerLazySingleton.Value,
                () => s_resultHandlerLazySingleton.Value,
                () => diagnostics
                );
        }
        #endregion

        #region Create
        public static IMetricsPipeline Create(TimeSpan harvestInterval, Func<TimeSpan, IScheduler> schedulerFactoryFunc, Func<IMetricAggregator> metricAggregatorFactoryFunc, Func<IMetricIndexAggregator> metricIndexAggregatorFactoryFunc, Func<IPackager> packagerFactoryFunc, Func<ISerializer> serializerFactoryFunc, Func<ICompressor> compressorFactoryFunc, Func<IContentsHandler> handlerFactoryFunc, Func<IDeserializer> deserializerFactoryFunc, Func<ContentHandling.IResultHandler> resultHandlerFactoryFunc, Func<Diagnostics.IDiagnostics> diagnosticsFactoryFunc)
        {
            // ReSharper Dispose On Exception Inspection
            return
                new MetricsPipeline(
                    harvestInterval,
                    schedulerFactoryFunc,
                    metricAggregatorFactoryFunc,
                    metricIndexAggregatorFactoryFunc,
                    packagerFactoryFunc,
                    serializerFactoryFunc,
                    compressorFactoryFunc,
                    handlerFactoryFunc,
                    deserializerFactoryFunc,
                    resultHandlerFactoryFunc,
                    diagnosticsFactoryFunc
                );
        }
        #endregion


        private readonly Subject<IMetrics> _subject = new Subject<IMetrics>();

        private readonly IDisposable _actors;
        private readonly IDisposable _subscriptions;

        public MetricsPipeline(TimeSpan harvestInterval, Func<TimeSpan, IScheduler> schedulerFactoryFunc, Func<IMetricAggregator> metricAggregatorFactoryFunc, Func<IMetricIndexAggregator> metricIndexAggregatorFactoryFunc, Func<IPackager> packagerFactoryFunc, Func<ISerializer> serializerFactoryFunc, Func<ICompressor> compressorFactoryFunc, Func<IContentsHandler> handlerFactoryFunc, Func<IDeserializer> deserializerFactoryFunc, Func<ContentHandling.IResultHandler> resultHandlerFactoryFunc, Func<Diagnostics.IDiagnostics> diagnosticFactoryFunc)
        {
            // Each factory is called exactly once, so each stage is a single instance shared by
            // every subscription below.
            var scheduler = schedulerFactoryFunc(harvestInterval);
            var aggregator = metricAggregatorFactoryFunc();
            var indexAggregator = metricIndexAggregatorFactoryFunc();
            var packager = packagerFactoryFunc();
            var serializer = serializerFactoryFunc();
            var compressor = compressorFactoryFunc();
            var handler = handlerFactoryFunc();
            var deserializer = deserializerFactoryFunc();
            var resultHandler = resultHandlerFactoryFunc();
            var diagnostics = diagnosticFactoryFunc();

            _actors = new CompositeDisposable(scheduler, aggregator, indexAggregator, packager, serializer, handler, deserializer, resultHandler, diagnostics);

            // ReSharper Dispose On Exception Inspection
            var subscriptions = new List<IDisposable>
            {
                ((IObservable<IMetrics>)aggregator).Subscribe(packager),
                ((IObservable<IPackages>)packager).Subscribe(serializer),
                ((IObservable<IContents>)serializer).Subscribe(compressor),
                ((IObservable<IContents>)compressor).Subscribe(handler),
                ((IObservable<IContentsHandlerResult>)handler).Subscribe(deserializer),
                ((IObservable<IResultPackage>)deserializer).Subscribe(resultHandler),
                ((IObservable<MetricControlDirectives>)resultHandler).Subscribe(aggregator),
                ((IObservable<IMetrics>)resultHandler).Subscribe(aggregator),
                ((IObservable<IMetricIndices>)resultHandler).Subscribe(indexAggregator),
                ((IObservable<MetricIndexControlDirectives>)resultHandler).Subscribe(indexAggregator),
                ((IObservable<IResponse>)resultHandler).Subscribe(diagnostics),
                scheduler.Subscribe(aggregator)
            };

            // ReSharper restore DisposeOnExceptionInspection
            _subscriptions = new CompositeDisposable(subscriptions);
        }

        #region Dispose
        public void Dispose()
        {
            // Stages are disposed while the subscriptions still link them, so anything a stage
            // emits during its own disposal can still reach the next stage.
            _actors.Dispose();
            _subscriptions.Dispose();
            _subject.Dispose();
        }
        #endregion

        #region Subscribe
        public IDisposable Subscribe(IObserver<IMetrics> observer)
        {
            Contract.Requires(observer != null);
            Contract.Ensures(Contract.Result<IDisposable>() != null);

            return _subject.Subscribe(observer);
        }
        #endregion
    }
}
