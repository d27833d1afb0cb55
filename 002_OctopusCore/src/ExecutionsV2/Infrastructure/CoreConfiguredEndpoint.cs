/*
 * Builds the NServiceBus endpoint named "CoreEndpoint". The constructors hand a configuration
 * callback to the ConfiguredEndpoint base, and ConfigureEndpoint fills in the following: error
 * queue, concurrency, metrics, data bus, SQL persistence, OpenTelemetry, critical error logging,
 * serialization, assembly scanning, pipeline behaviours, transport and routing. One JSON settings
 * object, built with the master-key encryption, is shared by the data bus, persistence and
 * serialization. Optional EndpointBehaviorHooks are passed along with four of the behaviour
 * registrations. They also go to the base. Container setup adds the handler module after whatever
 * the base registers.
 */
using System.Collections.Generic;
using System.Reflection;
using Autofac;
using NServiceBus;
using NServiceBus.Logging;
using NServiceBus.Pipeline;
using Newtonsoft.Json;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Infrastructure.ServiceBus.Logging;
using Octopus.Core.Infrastructure.ServiceBus.OpenTelemetry.MetricProducers;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.MasterKey;
using CalvaDor.MessageContracts;
using Serilog;

namespace Octopus.Core.ExecutionsV2.Infrastructure;

public class CoreConfiguredEndpoint : ConfiguredEndpoint
{
    /// <summary>
    /// The public constructor passes a null routing assembly, so RouteToEndpoint is skipped. It
    /// also leaves hooks null and keeps integration test assemblies excluded from scanning.
    /// </summary>
    public CoreConfiguredEndpoint(
        ISqlConnectionStringProvider connectionStringProvider,
        ServiceBusMetricProducer serviceBusMetricProducer,
        ICommandRoutingConfigurator commandRoutingConfigurator,
        IMasterKeyEncryption masterKeyEncryption,
        ILogger logger)
        : this(connectionStringProvider, serviceBusMetricProducer, commandRoutingConfigurator, null, masterKeyEncryption, logger)
    {
    }

    // Used for hooking into message flow, hooking the bus itself can cause instability if assembly scanning occurs after hooks have been added
    // See https://docs.particular.net/nservicebus/hosting/assembly-scanning#assembly-scanning-behavior
    protected CoreConfiguredEndpoint(
        ISqlConnectionStringProvider connectionStringProvider,
        ServiceBusMetricProducer serviceBusMetricProducer,
        ICommandRoutingConfigurator commandRoutingConfigurator,
        Assembly endpointRoutingAssembly,
        IMasterKeyEncryption masterKeyEncryption,
        ILogger logger,
        EndpointBehaviorHooks hooks = null,
        bool excludeIntegrationTestAssemblies = true
    ) : base("CoreEndpoint",
            endpointConfiguration =>
            {
                // The base receives this lambda and decides when to run it; every argument it
                // needs is captured from the constructor parameters.
                ConfigureEndpoint(endpointConfiguration,
                    connectionStringProvider,
                    serviceBusMetricProducer,
                    commandRoutingConfigurator,
                    endpointRoutingAssembly,
                    masterKeyEncryption,
                    hooks,
                    excludeIntegrationTestAssemblies,
                    logger);
            }, hooks, logger)
    {
    }

    private static void ConfigureEndpoint(
        EndpointConfiguration endpointConfiguration,
        ISqlConnectionStringProvider connectionStringProvider,
        ServiceBusMetricProducer serviceBusMetricProducer,
        ICommandRoutingConfigurator commandRoutingConfigurator,
        Assembly endpointRoutingAssembly,
        IMasterKeyEncryption masterKeyEncryption,
        EndpointBehaviorHooks hooks,
        bool excludeIntegrationTestAssemblies,
        ILogger logger)
    {
        // Built once and reused by the data bus, persistence and serialization, so all three read
        // and write JSON with the same settings and the same master-key encryption.
        var endpointJsonSettings = CreateEndpointJsonSerializerSettings(masterKeyEncryption);

        endpointConfiguration.ConfigureEndpointSpecificErrorQueue();
        endpointConfiguration.ConfigureMessageConcurrency(logger);
        endpointConfiguration.ConfigureMetrics(serviceBusMetricProducer);

        endpointConfiguration.ConfigureDataBus(endpointJsonSettings);
        // The connection string is fetched here and again for the transport, so persistence and
        // transport both take theirs from the same provider.
        endpointConfiguration.ConfigurePersistence(connectionStringProvider.GetConnectionString(), endpointJsonSettings);

        endpointConfiguration.EnableOpenTelemetry();

        endpointConfiguration.LogCriticalErrors(logger);

        endpointConfiguration.ConfigureSerialization(endpointJsonSettings);
        // ExcludedAssemblies is read at this point, so any change to that static list only affects
        // endpoints configured afterwards.
        endpointConfiguration.ConfigureAssemblyScanner(ExcludedAssemblies, excludeIntegrationTestAssemblies);

        // Do not register any behaviours with the pipeline using Sandbox or you will cause this to be created outside of the autofac container
        // See IoC part of: https://docs.particular.net/nservicebus/extensibility#shared-resources
        endpointConfiguration.Pipeline.Register(new RecordPublishedOrSentMessagesInTraceContextBehavior(), "Records the sent or published messages to the Trace Context", hooks);
        endpointConfiguration.Pipeline.Register(new UnitOfWorkCommitingBehaviour(), "Commits unit of work when pipeline succeeds", hooks);
        endpointConfiguration.Pipeline.Register(new ConcurrentMessageHandlerCountingBehavior(), "Track number of concurrent message handlers.", hooks);
        endpointConfiguration.Pipeline.Register(new CoreSpacePartitionConfiguringBehavior(), "Configures the space partitioning.", hooks);
        // These four go in through their own Registration objects without the hooks argument,
        // unlike the four registrations above.
        endpointConfiguration.Pipeline.Register(new PhysicalLogBehaviour.Registration("CoreEndpoint"));
        endpointConfiguration.Pipeline.Register(new LogicalLogBehaviour.Registration());
        endpointConfiguration.Pipeline.Register(new InvokeLogBehaviour.Registration());
        endpointConfiguration.Pipeline.Register(new LongRunningMessageHandlerDetectionBehavior.Registration());

        // SendsAtomicWithReceive makes messages sent while handling a message go out in the same
        // transport transaction as its receive, so a failed handler sends nothing.
        var transportExtensions = endpointConfiguration.ConfigureTransport(connectionStringProvider.GetConnectionString(), TransportTransactionMode.SendsAtomicWithReceive, logger);

        // Only the protected constructor can supply an assembly. When one is given, every message
        // type in it is routed to this same "CoreEndpoint".
        if (endpointRoutingAssembly != null)
        {
            transportExtensions.RouteToEndpoint(endpointRoutingAssembly, "CoreEndpoint");
        }

        // Command routing is applied last, after any assembly-wide route has been set.
        commandRoutingConfigurator.ConfigureCommandRouting(transportExtensions);
    }

    /// <summary>
    /// Always true, so this endpoint is never switched off by the base's enabled check.
    /// </summary>
    public override bool IsEnabled => true;

    /// <summary>
    /// The base registrations come first, then the handler module adds the principal and space
    /// partition services.
    /// </summary>
    public override void ConfigureContainer(ContainerBuilder builder)
    {
        base.ConfigureContainer(builder);
        builder.RegisterModule<CoreConfiguredEndpointHandlerModule>();
    }

    /// <summary>
    /// Assembly file names kept out of NServiceBus assembly scanning, passed to
    /// ConfigureAssemblyScanner on every endpoint configuration.
    /// </summary>
    public static IEnumerable<string> ExcludedAssemblies = new List<string>
    {
        "CalvaDor.dll",
        "Octopus.Manager.Server.dll"
    };
}
