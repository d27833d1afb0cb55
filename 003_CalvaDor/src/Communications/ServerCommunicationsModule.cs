/*
 * Registers the server's communication services with an Autofac container and builds the Halibut
 * runtimes that talk to Tentacles. Load wires types and factory methods, and those factories
 * resolve their collaborators when they run, so feature toggles are read when a runtime is first
 * built, not when Load runs. Two runtimes come from one shared base builder. The main runtime adds
 * observers, a TLS choice and a landing page; the cross-cluster runtime adds only its own service
 * factory. When the Redis PRQ toggle is on, both get a Redis-backed pending request queue whose
 * messages pass through optional encryption and compression wrappers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Halibut;
using Halibut.Diagnostics;
using Halibut.Queue.MessageStreamWrapping;
using Halibut.Queue.QueuedDataStreams;
using Halibut.Queue.Redis.MessageStorage;
using Halibut.Queue.Redis.RedisDataLossDetection;
using Halibut.Queue.Redis.RedisHelpers;
using Halibut.ServiceModel;
using Halibut.Transport;
using Halibut.Transport.Observability;
using Halibut.Transport.Protocol;
using Octopus.Core.Configuration;
using Octopus.Core.Features.Communications;
using Octopus.Core.Features.Machines;
using Octopus.Core.Features.Machines.Diagnostics;
using Octopus.Core.Infrastructure.Hosting;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Modules;
using Octopus.Core.Security.MasterKey;
using Octopus.Core.WebPortal;
using CalvaDor.Communications.Diagnostics;
using CalvaDor.Communications.Lifecycles;
using CalvaDor.Communications.Packages.AutomaticReleaseCreation;
using CalvaDor.Communications.Tentacle;
using CalvaDor.Communications.Tentacle.DataStreamSerialization;
using CalvaDor.Communications.Tentacle.Redis;
using CalvaDor.Orchestration.MachineDiscovery;
using CalvaDor.Orchestration.Targets.Tentacles;
using CalvaDor.Orchestration.Targets.Tentacles.Observability;
using CalvaDor.Web.Infrastructure.Headers;
using Octopus.Tentacle.Client;
using Octopus.Tentacle.Contracts.Legacy;
using Serilog;

namespace CalvaDor.Communications
{
    /// <summary>
    /// Lifetimes matter here: InstancePerRootLifetimeScope types are shared by the whole container,
    /// and InstancePerDependency types are created anew on every resolve.
    /// </summary>
    internal class ServerCommunicationsModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            // Root-scoped so both Halibut runtimes read the same HalibutCertificate in
            // CreateBaseHalibutRuntimeBuilder.
            builder.RegisterType<CertificateLookupCache>()
                .InstancePerRootLifetimeScope();

            builder.RegisterType<CommunicationLogFactory>()
                .InstancePerRootLifetimeScope()
                .As<ICommunicationLogFactory>();
            // A new log service is created for each consumer, while the log factory above is
            // shared.
            builder.RegisterType<CommunicationLogService>()
                .As<IAsyncCommunicationLogService>()
                .InstancePerDependency();

            builder.RegisterType<OctopusServiceFactory>()
                .As<IServiceFactory>();

            builder.RegisterType<CrossClusterServiceFactory>()
                .InstancePerRootLifetimeScope();
            // Registered only as CrossClusterHalibutRuntime, and the main runtime has its own
            // registration below, so a request for one never yields the other.
            builder.Register(CreateLocalClusterHalibutRuntime)
                .InstancePerRootLifetimeScope();

            builder.RegisterType<CrossClusterHalibutRPCService>()
                .As<IOctopusHostedService>()
                .InstancePerRootLifetimeScope();

            // No lifetime is given, so Autofac's default of one instance per dependency applies.
            // Each resolve of RedisFacade, including the one inside the data-loss watcher factory,
            // runs CreateRedisFacade again and gets a new facade.
            builder.Register(CreateRedisFacade);
            builder.Register(CreateRedisLosesAllDataWatcher)
                .As<IWatchForRedisLosingAllItsData>();

            // A single root-scoped instance answers requests for both HalibutRuntime and
            // IHalibutRuntime.
            builder.Register(CreateHalibutRuntime)
                .As<HalibutRuntime>()
                .As<IHalibutRuntime>()
                .InstancePerRootLifetimeScope();

            builder.RegisterType<PollingTentacleRetriever>()
                .As<IPollingTentacleRetriever>()
                .InstancePerRootLifetimeScope();

            builder.RegisterType<PollingEndpointDistributor>()
                .As<IPollingEndpointDistributor>()
                .InstancePerRootLifetimeScope();

            builder.RegisterType<CommunicationsConfiguration>()
                .As<ICommunicationsConfiguration>()
                .InstancePerRootLifetimeScope();

            builder
                .RegisterType<LifecycleProgressionEvaluator>()
                .As<ILifecycleProgressionEvaluator>()
                .InstancePerDependency();

            builder
                .RegisterType<LifecycleEvaluator>()
                .As<ILifecycleEvaluator>()
                .InstancePerDependency();

            builder
                .RegisterType<AutomaticReleaseCreationPackageUploadProcessor>()
                .As<IAutomaticReleaseCreationPackageUploadProcessor>()
                .InstancePerLifetimeScopeOnly();

            builder
                .RegisterType<LifecycleAutomaticPromotionEvaluator>()
                .As<ILifecycleAutomaticPromotionEvaluator>()
                .InstancePerDependency();

            builder
                .RegisterType<DeploymentSummaryService>()
                .As<IDeploymentSummaryService>()
                .InstancePerDependency();

            builder.RegisterType<MessageSerializerObserver>()
                .As<IMessageSerializerObserver>()
                .InstancePerRootLifetimeScope();
            builder.RegisterType<TentacleConnectionsObserver>()
                .As<IConnectionsObserver>()
                .InstancePerRootLifetimeScope();
            builder.RegisterType<TentacleSecureConnectionObserver>()
                .As<ISecureConnectionObserver>()
                .InstancePerRootLifetimeScope();
            // Autofac makes the last registration of a service its default. RegisterRpcObservers
            // later registers AggregateRpcObserver as IRpcObserver, so a single IRpcObserver
            // resolve returns the aggregate, not this type.
            builder.RegisterType<TentacleRpcObserver>()
                .As<IRpcObserver>()
                .InstancePerRootLifetimeScope();

            builder.RegisterType<FileContentRepository>()
                .As<IDataStreamContentRepository>()
                .InstancePerRootLifetimeScope();
            builder.RegisterType<DataStreamStorage>()
                .As<IStoreDataStreamsForDistributedQueues>()
                .InstancePerRootLifetimeScope();
            builder.RegisterType<DataStreamMetadataSerialiser>()
                .InstancePerRootLifetimeScope();

            builder.RegisterType<RedisMessageCompressionFeatureToggle>()
                .InstancePerRootLifetimeScope();
            builder.RegisterType<RedisMessageEncryptionFeatureToggle>()
                .InstancePerRootLifetimeScope();

            builder.RegisterType<RedisFacadeExceptionObserver>()
                .As<IRedisFacadeObserver>()
                .InstancePerRootLifetimeScope();
            builder.RegisterType<MessageSerialiserAndDataStreamStorageExceptionObserver>()
                .As<IMessageSerialiserAndDataStreamStorageExceptionObserver>()
                .InstancePerRootLifetimeScope();

            // Must run after the observer registrations above, so that the aggregate is the
            // registration Autofac treats as the IRpcObserver default.
            RegisterRpcObservers(builder);
            builder
                .RegisterType<LogFactoryBuilder>()
                .InstancePerRootLifetimeScope();

            // One instance per lifetime scope, so each nested scope gets its own instance instead
            // of sharing a root one.
            builder.RegisterType<EndpointDiscovery>()
                .As<IEndpointDiscovery>()
                .InstancePerLifetimeScope();
        }

        /// <summary>
        /// Throws when it is resolved with PRQ off. In this module it is resolved only from
        /// ConfigureRedisPRQ, which runs only when the toggle is on.
        /// </summary>
        static WatchForRedisLosingAllItsData CreateRedisLosesAllDataWatcher(IComponentContext c)
        {
            ThrowIfRedisPRQIsNotEnabled(c);
            // Each call builds a separate log factory from the shared builder.
            var logFactory = c.Resolve<LogFactoryBuilder>().Build();
            return new WatchForRedisLosingAllItsData(c.Resolve<RedisFacade>(), logFactory.ForPrefix("RedisDataWatcher"));
        }

        private static RedisFacade CreateRedisFacade(IComponentContext c)
        {
            ThrowIfRedisPRQIsNotEnabled(c);

            var communicationsConfiguration = c.Resolve<ICommunicationsConfiguration>();
            var logFactory = c.Resolve<LogFactoryBuilder>().Build();
            var connectionString = communicationsConfiguration.RedisPRQConnectionString;
            // Only null is rejected here; any other value is passed to RedisFacade unchanged.
            if (connectionString is null)
            {
                throw new Exception("The redis connection string has not been configured. Either configure the RedisConnection string using key Octopus.Communications.RedisPRQConnectionString in Server.config OR Set environment variable: OCTOPUS__Redis__ConnectionString=<RedisConnectionString>");
            }
            var redisFacadeObserver = c.Resolve<IRedisFacadeObserver>();
            return new RedisFacade(connectionString, "OctopusDeploy", logFactory.ForPrefix("RedisFacade"), redisFacadeObserver);
        }

        /// <summary>
        /// Guard shared by both Redis factories. The registrations exist whether or not the toggle
        /// is on, so the toggle changes what happens at resolve time, not what Load registers.
        /// </summary>
        static void ThrowIfRedisPRQIsNotEnabled(IComponentContext c)
        {
            var redisPrqFeatureToggle = c.Resolve<RedisPRQFeatureToggle>();
            if (!redisPrqFeatureToggle.IsEnabled)
            {
                throw new InvalidOperationException("Redis PRQ is not enabled.");
            }
        }

        /// <summary>
        /// Passed to SetFriendlyHtmlPageContent in CreateHalibutRuntime only, so the cross-cluster
        /// runtime is built without this page.
        /// </summary>
        static readonly string FriendlyHtmlPageContent = """

<!doctype html>
<html>
<head>
    <meta charset='utf8'>
    <meta http-equiv='x-ua-compatible' content='ie=edge'>
    <title>CalvaDor</title>
    <style type='text/css'>
        body {
            font-family: 'Segoe UI', 'Open Sans', 'Helvetica Neue', Helvetica, Arial, sans-serif;
            font-size: 10pt;
        }

        h1 {
            font-size: 15pt;
            font-weight: 400;
            margin-top: 7pt;
            margin-bottom: 7pt;
        }
    </style>
</head>
<body>
    <h1>CalvaDor configured successfully</h1>
    <p>If you can view this page, your CalvaDor is configured and ready to accept requests from Polling Tentacles.</p>
    <p>This landing page is displayed when no X509 certificate is provided. Only Octopus Tentacles with a trusted certificate can connect to this CalvaDor.</p>
</body>
</html>
""";

        /// <summary>
        /// TentacleRpcObserver is registered again here as its own type because the earlier
        /// registration exposes it only as IRpcObserver, and the aggregate resolves the concrete
        /// type. Both members are root-scoped, so the aggregate wraps the same instances that other
        /// consumers receive.
        /// </summary>
        static void RegisterRpcObservers(ContainerBuilder builder)
        {
            builder.RegisterType<TentacleLongRunningRpcObserver>()
                .InstancePerRootLifetimeScope();
            builder.RegisterType<TentacleRpcObserver>()
                .InstancePerRootLifetimeScope();
            builder.Register(c => new AggregateRpcObserver(new List<IRpcObserver>
                {
                    c.Resolve<TentacleRpcObserver>(),
                    c.Resolve<TentacleLongRunningRpcObserver>(),
                }, c.Resolve<ILogger>().ForContext<AggregateRpcObserver>()))
                .As<IRpcObserver>()
                .InstancePerRootLifetimeScope();
        }

        /// <summary>
        /// The list keeps the order in which wrappers are added. With both toggles on it holds the
        /// encryptor then the compressor; with only compression on it holds just the compressor;
        /// with both off it is empty.
        /// </summary>
        public static MessageStreamWrappers BuildMessageStreamWrappers(RedisMessageCompressionFeatureToggle compressionFeatureToggle,
            RedisMessageEncryptionFeatureToggle encryptionFeatureToggle,
            IMasterKeyEncryption masterKeyEncryption)
        {
            var streamOutputPipeline = new List<IMessageStreamWrapper>();

            if (encryptionFeatureToggle.IsEnabled)
                streamOutputPipeline.Add(new RedisMessageEncryptor(masterKeyEncryption));

            if (compressionFeatureToggle.IsEnabled)
                streamOutputPipeline.Add(new RedisMessageCompressor());

            return new MessageStreamWrappers(streamOutputPipeline);
        }

        /// <summary>
        /// The TLS 1.2 toggle takes precedence. With both toggles on, the TLS 1.2 provider is
        /// returned and the legacy toggle is never checked; with neither on, the default provider
        /// is used.
        /// </summary>
        static ISslConfigurationProvider CreateSslConfigurationProvider(
            TentacleTls12OrHigherFeatureToggle tentacleTls12OrHigherFeatureToggle,
            TentacleUseLegacyTlsFeatureToggle tentacleUseLegacyTlsFeatureToggle)
        {
            if (tentacleTls12OrHigherFeatureToggle.IsEnabled)
            {
                return new TentacleTls12OrHigherSslConfigurationProvider();
            }

            if (tentacleUseLegacyTlsFeatureToggle.IsEnabled)
            {
                return new LegacySslConfigurationProvider();
            }

            return new DefaultSslConfigurationProvider();
        }

        /// <summary>
        /// The registration is root-scoped, so this runs once per container, and toggles and header
        /// values are fixed at that moment.
        /// </summary>
        static HalibutRuntime CreateHalibutRuntime(IComponentContext c)
        {
            var tentacleTls12OrHigherFeatureToggle = c.Resolve<TentacleTls12OrHigherFeatureToggle>();
            var tentacleUseLegacyTlsFeatureToggle = c.Resolve<TentacleUseLegacyTlsFeatureToggle>();
            var headerProviders = c.Resolve<IEnumerable<IProvideResponseHeaders>>();
            var webconfigurationMemento = c.Resolve<IWebConfigurationMemento>();
            var serviceFactory = c.Resolve<IServiceFactory>();

            var messageSerializerObserver = c.Resolve<IMessageSerializerObserver>();
            var rpcObserver = c.Resolve<IRpcObserver>();
            var connectionsObserver = c.Resolve<IConnectionsObserver>();
            var secureConnectionObserver = c.Resolve<ISecureConnectionObserver>();
            var sslConfigurationProvider = CreateSslConfigurationProvider(tentacleTls12OrHigherFeatureToggle, tentacleUseLegacyTlsFeatureToggle);

            // Starts from the shared base (certificate, queue wrappers, timeouts, logging and
            // optional Redis PRQ) and adds what only the main runtime has.
            var runtime = CreateBaseHalibutRuntimeBuilder(c)
                .WithServiceFactory(serviceFactory)
                .WithRpcObserver(rpcObserver)
                .WithMessageSerializer(builder =>
                {
                    builder.WithLegacyContractSupport()
                        .WithMessageSerializerObserver(messageSerializerObserver);
                })
                .WithConnectionsObserver(connectionsObserver)
                .WithSecureConnectionObserver(secureConnectionObserver)
                .WithSslConfigurationProvider(sslConfigurationProvider)
                .Build();

            TentacleClient.CacheServiceWasNotFoundResponseMessages(runtime);
            runtime.SetFriendlyHtmlPageContent(FriendlyHtmlPageContent);

            // Collects headers from every provider flagged for Halibut connections and hands them
            // to SetFriendlyHtmlPageHeaders.
            var currentCustomHeaders = new Dictionary<string, string>();
            var adHocProperties = new Dictionary<string, IEnumerable<string>>();
            foreach (var headerProvider in headerProviders.Where(x => x.AppliesToHalibutConnection))
            {
                // The same adHocProperties dictionary is passed to each applicable provider in
                // turn.
                var headers = headerProvider.GetHeaders(webconfigurationMemento, adHocProperties, true, null);
                foreach (var header in headers)
                {
                    // Dictionary.Add throws ArgumentException on a repeated key. If two applicable
                    // providers return the same header name, building the runtime fails.
                    currentCustomHeaders.Add(header.Key, header.Value);
                }
            }
            runtime.SetFriendlyHtmlPageHeaders(currentCustomHeaders);

            return runtime;
        }

        /// <summary>
        /// Calls CreateBaseHalibutRuntimeBuilder a second time, so this runtime gets its own log
        /// factory, its own wrappers and, with PRQ on, its own queue factory. It takes none of the
        /// main runtime's observers, TLS provider or landing page.
        /// </summary>
        static CrossClusterHalibutRuntime CreateLocalClusterHalibutRuntime(IComponentContext c)
        {
            var crossClusterServiceFactory = c.Resolve<CrossClusterServiceFactory>();
            return new CrossClusterHalibutRuntime(CreateBaseHalibutRuntimeBuilder(c)
                .WithServiceFactory(crossClusterServiceFactory)
                .Build());
        }

        /// <summary>
        /// Shared by both runtime factories; each call resolves its collaborators afresh and
        /// returns an unbuilt builder for the caller to extend.
        /// </summary>
        private static HalibutRuntimeBuilder CreateBaseHalibutRuntimeBuilder(IComponentContext c)
        {
            var certificateLookupCache = c.Resolve<CertificateLookupCache>();
            var logFactory = c.Resolve<LogFactoryBuilder>().Build();
            var halibutTimeoutsAndLimits = c.Resolve<HalibutTimeoutsAndLimits>();

            var compressionFeatureToggle = c.Resolve<RedisMessageCompressionFeatureToggle>();
            var encryptionFeatureToggle = c.Resolve<RedisMessageEncryptionFeatureToggle>();
            var masterKeyEncryption = c.Resolve<IMasterKeyEncryption>();

            // The compression and encryption toggles are read here, so a runtime keeps the wrapper
            // set it was built with.
            var messageStreamWrappers = BuildMessageStreamWrappers(compressionFeatureToggle, encryptionFeatureToggle, masterKeyEncryption);
            var runtime = new HalibutRuntimeBuilder()
                .WithServerCertificate(certificateLookupCache.HalibutCertificate)
                .WithQueueMessageStreamWrappers(messageStreamWrappers)
                .WithHalibutTimeoutsAndLimits(halibutTimeoutsAndLimits)
                .WithLogFactory(logFactory);

            // With the toggle off, nothing Redis-related is resolved, so the throwing Redis
            // factories are never reached along this path.
            var redisPrqFeatureToggle = c.Resolve<RedisPRQFeatureToggle>();
            if (redisPrqFeatureToggle.IsEnabled)
            {
                ConfigureRedisPRQ(c, runtime, logFactory, halibutTimeoutsAndLimits);
            }

            return runtime;
        }

        /// <summary>
        /// Changes the builder passed in and returns nothing, so it must run before the caller
        /// calls Build.
        /// </summary>
        static void ConfigureRedisPRQ(IComponentContext c, HalibutRuntimeBuilder halibutRuntimeBuilder, ILogFactory logFactory, HalibutTimeoutsAndLimits halibutTimeoutsAndLimits)
        {
            var dataStreamStore = c.Resolve<IStoreDataStreamsForDistributedQueues>();
            var redisFacade = c.Resolve<RedisFacade>();
            var redisDataWatcher = c.Resolve<IWatchForRedisLosingAllItsData>();
            // The transport wraps the facade resolved just above. The watcher, resolved through
            // its own factory, holds a separate facade.
            var halibutTransport = new HalibutRedisTransport(redisFacade);
            var messageSerialiserAndDataStreamStorageExceptionObserver = c.Resolve<IMessageSerialiserAndDataStreamStorageExceptionObserver>();

            // Resolved once and captured by the lambda below, so every decorated queue logs
            // through the same contextual logger.
            var loggerForPendingRequestQueueObserver = c.Resolve<ILogger>().ForContext<PendingRequestQueueExceptionObservingDecorator>();

            // The builder supplies the serializer, and each Redis queue the factory creates is
            // wrapped in PendingRequestQueueExceptionObservingDecorator before it is returned.
            halibutRuntimeBuilder.WithPendingRequestQueueFactory(
                serializer => new RedisPendingRequestQueueFactory(serializer, dataStreamStore, redisDataWatcher, halibutTransport, halibutTimeoutsAndLimits, logFactory,
                    messageSerialiserAndDataStreamStorageExceptionObserver,
                    redisQueue =>
                    {
                        return new PendingRequestQueueExceptionObservingDecorator(redisQueue, loggerForPendingRequestQueueObserver);
                    })
            );
        }
    }
}
