/*
 * Builds the NServiceBus endpoint named MessageBusEndpoint. The constructor gives the base class a
 * callback that captures all its dependencies, so configuration happens whenever that callback is
 * invoked. The callback sets up metrics, OpenTelemetry, critical-error logging, the transport,
 * persistence, JSON serialization, assembly scanning, pipeline behaviours and container
 * registrations. Transport and persistence share one connection string, and persistence and
 * message serialization share one set of serializer settings.
 */
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using NServiceBus;
using NServiceBus.Transport;
using Octopus.Core.ExecutionsV2.Infrastructure;
using Octopus.Core.Infrastructure.AssemblyScanning;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Infrastructure.ServiceBus.Logging;
using Octopus.Core.Infrastructure.ServiceBus.OpenTelemetry.MetricProducers;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security;
using Octopus.Core.Security.MasterKey;
using Octopus.Core.Spaces;
using Octopus.CoreUtilities.Extensions;
using Serilog;

namespace Octopus.Core.Infrastructure.MessageBus.ServiceBus;

public class MessageBusConfiguredEndpoint : ConfiguredEndpoint
{
    public MessageBusConfiguredEndpoint(
        ISqlConnectionStringProvider connectionStringProvider,
        ServiceBusMetricProducer serviceBusMetricProducer,
        IUnScopedPrincipalFactory unscopedPrincipalFactory,
        ILogger logger,
        IMasterKeyEncryption encryption,
        EndpointBehaviorHooks? hooks = null,
        bool excludeIntegrationTestAssemblies = true)
        : base("MessageBusEndpoint",
               endpointConfiguration => ConfigureEndpoint(endpointConfiguration,
                                                          connectionStringProvider,
                                                          serviceBusMetricProducer,
                                                          unscopedPrincipalFactory,
                                                          logger,
                                                          encryption,
                                                          hooks,
                                                          excludeIntegrationTestAssemblies),
               hooks,
               logger)
    {
    }

    public override bool IsEnabled => true;

    static void ConfigureEndpoint(
        EndpointConfiguration endpointConfiguration,
        ISqlConnectionStringProvider connectionStringProvider,
        ServiceBusMetricProducer serviceBusMetricProducer,
        IUnScopedPrincipalFactory unscopedPrincipalFactory,
        ILogger logger,
        IMasterKeyEncryption encryption,
        EndpointBehaviorHooks? hooks,
        bool excludeIntegrationTestAssemblies)
    {
        endpointConfiguration.ConfigureMetrics(serviceBusMetricProducer);
        endpointConfiguration.EnableOpenTelemetry();
        endpointConfiguration.LogCriticalErrors(logger);

        var connectionString = connectionStringProvider.GetConnectionString(null);
        // With TransportTransactionMode.None the receive is not wrapped in a transport
        // transaction, so a failing handler does not roll the message back onto the queue.
        endpointConfiguration.ConfigureTransport(connectionString, TransportTransactionMode.None, logger);

        var serializerSettings = CreateEndpointJsonSerializerSettings(encryption);
        // Every MessageBusEventJsonConverter is removed from these settings, so both persisted
        // data and message bodies are serialized without it.
        serializerSettings.Converters.RemoveWhere(c => c is MessageBusEventJsonConverter);
        endpointConfiguration.ConfigurePersistence(connectionString, serializerSettings);
        endpointConfiguration.ConfigureSerialization(serializerSettings);
        // Collects the full names of all loaded assemblies that are not in OctopusAssemblies.
        // Assemblies whose FullName is null are dropped by WhereNotNull.
        var scannableAssemblies = AppDomainScanner.AllAssemblies
                                                  .Where(a => !AppDomainScanner.OctopusAssemblies.Contains(a))
                                                  .Select(a => a.FullName)
                                                  .WhereNotNull()
                                                  .ToArray();

        endpointConfiguration.ConfigureAssemblyScanner(scannableAssemblies, excludeIntegrationTestAssemblies);
        endpointConfiguration.DisableRetries();
        // Both of the next two behaviours wrap each handler invocation. One hands the incoming
        // correlation header to the provider and the log context. The other holds the
        // per-handler-type mutex for the whole call.
        endpointConfiguration.Pipeline.Register<CorrelationIdIncomingPipelineBehavior>(
            new CorrelationIdIncomingPipelineBehavior(),
            "Adopts the CorrelationId from the incoming message headers");
        endpointConfiguration.Pipeline.Register<HandlerConcurrencyBehaviour>(new HandlerConcurrencyBehaviour(), "Ensures handlers of the same type are not invoked concurrently");
        // Each logging registration is scoped to this endpoint. The physical log is labelled with
        // the endpoint name, and the logical log receives the same optional hooks that were given
        // to the base class.
        endpointConfiguration.Pipeline.Register(new PhysicalLogBehaviour.Registration("MessageBusEndpoint"));
        endpointConfiguration.Pipeline.Register(new LogicalLogBehaviour.Registration(hooks));
        endpointConfiguration.Pipeline.Register(new InvokeLogBehaviour.Registration());
        endpointConfiguration.Pipeline.Register(new LongRunningMessageHandlerDetectionBehavior.Registration());

        // Swaps NServiceBus's LoadHandlersConnector for the per-handler unit-of-work connector.
        endpointConfiguration.EnableFeature<UnitOfWorkPerHandler>();

        endpointConfiguration.RegisterComponents(c =>
        {
            // Singleton registration: the SystemRunner principal is created by the factory on
            // first resolve and then reused for the endpoint's container.
            c.AddSingleton(_ => unscopedPrincipalFactory.SystemRunner());
            // Scoped registration: each message-handling scope gets its own AllPartitions()
            // result.
            c.AddScoped(_ => SpacePartitionsDefinition.AllPartitions());
        });
    }
}
