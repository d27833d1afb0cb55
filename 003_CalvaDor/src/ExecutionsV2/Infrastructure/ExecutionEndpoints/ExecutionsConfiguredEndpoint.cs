/*
 * Builds the NServiceBus configuration for the endpoint named "ExecutionsEndpoint" and registers
 * the services its message handlers resolve. The base class receives a configuration delegate, and
 * that delegate runs ConfigureEndpoint with the values captured at construction. ConfigureEndpoint
 * sets up serialization, persistence, transport, routing and a chain of pipeline behaviours, then
 * hands ConfigureComponents to the container. ConfigureComponents registers scoped services, such
 * as the EF DbContext. That context shares the SQL storage session's connection and transaction,
 * so EF writes and message handling commit together. Whether the endpoint is enabled is decided by
 * a feature toggle.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using NServiceBus;
using NServiceBus.Persistence.Sql;
using NServiceBus.Pipeline;
using static Octopus.Core.Diagnostics.TaskLog;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.ExecutionsV2.Infrastructure;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Security.MasterKey;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartScript;
using Octopus.Core.Infrastructure.ServiceBus.OpenTelemetry.MetricProducers;
using Octopus.Core.Infrastructure.ServiceBus.Logging;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Persistence.Database.EntityFramework;
using Octopus.Core.Security;
using Octopus.Core.Tasks;
using CalvaDor.ExecutionsV2.Persistence;
using Octopus.Core.Model.Users;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Serilog;

namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionEndpoints;

/// <summary>
/// Endpoint definition, created through the container; its behaviour comes from the captured
/// configuration delegate and the toggle-driven IsEnabled.
/// </summary>
public class ExecutionsConfiguredEndpoint : ConfiguredEndpoint
{
    /// <summary>
    /// Ten-second threshold; a message whose handling takes longer makes
    /// EmitCopyOfTraceIfDurationExceedsBehaviour emit a copy of its trace.
    /// </summary>
    private static readonly TimeSpan MaximumExpectedMessageDuration = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Assembly file names passed to the assembly scanner so that their types are not scanned into
    /// this endpoint.
    /// </summary>
    public static readonly IEnumerable<string> ExcludedAssemblies = new List<string>
    {
        "Octopus.Core.dll",
        "Octopus.Manager.Server.dll"
    };

    private readonly ResilientExecutionsFeatureToggle resilientExecutionsFeatureToggle;

    /// <summary>
    /// Public constructor used by the container; it routes the message types in
    /// StartScriptSideEffect's assembly, passes no hooks and leaves integration test assemblies
    /// excluded.
    /// </summary>
    public ExecutionsConfiguredEndpoint(
        ISqlConnectionStringProvider connectionStringProvider,
        ServiceBusMetricProducer serviceBusMetricProducer,
        ICommandRoutingConfigurator commandRoutingConfigurator,
        IMasterKeyEncryption masterKeyEncryption,
        Serilog.ILogger logger,
        ResilientExecutionsFeatureToggle resilientExecutionsFeatureToggle)
        : this(
            connectionStringProvider,
            serviceBusMetricProducer,
            commandRoutingConfigurator,
            typeof(StartScriptSideEffect).Assembly,
            masterKeyEncryption,
            logger,
            resilientExecutionsFeatureToggle)
    {
    }

    /// <summary>
    /// Overridable entry point that lets a subclass supply another routing assembly, behaviour
    /// hooks or assembly exclusion. The lambda only captures its arguments; ConfigureEndpoint runs
    /// when the base class invokes the delegate.
    /// </summary>
    protected ExecutionsConfiguredEndpoint(ISqlConnectionStringProvider connectionStringProvider, ServiceBusMetricProducer serviceBusMetricProducer, ICommandRoutingConfigurator commandRoutingConfigurator, Assembly endpointRoutingAssembly, IMasterKeyEncryption masterKeyEncryption, Serilog.ILogger logger, ResilientExecutionsFeatureToggle resilientExecutionsFeatureToggle, EndpointBehaviorHooks? hooks = null, bool excludeIntegrationTestAssemblies = true)
        : base("ExecutionsEndpoint",
               endpointConfiguration => ConfigureEndpoint(endpointConfiguration, connectionStringProvider, serviceBusMetricProducer, commandRoutingConfigurator, endpointRoutingAssembly, masterKeyEncryption, hooks, excludeIntegrationTestAssemblies, logger),
               hooks,
               logger)
    {
        this.resilientExecutionsFeatureToggle = resilientExecutionsFeatureToggle;
    }

    /// <summary>
    /// Read from the toggle on every access, so a change to the toggle shows up without rebuilding
    /// the endpoint.
    /// </summary>
    public override bool IsEnabled => resilientExecutionsFeatureToggle.IsEnabled;

    static void ConfigureEndpoint(EndpointConfiguration endpointConfiguration,
                                  ISqlConnectionStringProvider connectionStringProvider,
                                  ServiceBusMetricProducer serviceBusMetricProducer,
                                  ICommandRoutingConfigurator commandRoutingConfigurator,
                                  Assembly endpointRoutingAssembly,
                                  IMasterKeyEncryption masterKeyEncryption,
                                  EndpointBehaviorHooks? hooks,
                                  bool excludeIntegrationTestAssemblies,
                                  Serilog.ILogger logger)
    {
        // One settings instance, built with the master key encryption, is shared by the data bus,
        // persistence and message serialization, so all three serialize the same way.
        var serializer = CreateEndpointJsonSerializerSettings(masterKeyEncryption);

        endpointConfiguration.ConfigureEndpointSpecificErrorQueue();
        endpointConfiguration.ConfigureMessageConcurrency(logger);
        endpointConfiguration.ConfigureMetrics(serviceBusMetricProducer);
        endpointConfiguration.ConfigureDataBus(serializer);
        // The connection string is fetched here and again for the transport, so persistence and
        // transport each get their own call to the provider.
        endpointConfiguration.ConfigurePersistence(connectionStringProvider.GetConnectionString(), serializer);
        endpointConfiguration.EnableOpenTelemetry();
        endpointConfiguration.ConfigureSerialization(serializer);
        endpointConfiguration.ConfigureAssemblyScanner(ExcludedAssemblies, excludeIntegrationTestAssemblies);

        // Behaviours are attached to three stages: incoming logical message, handler invocation
        // and outgoing logical message. Each gets the optional hooks.
        endpointConfiguration.Pipeline.Register<IIncomingLogicalMessageContext>(new ConcurrentMessageHandlerCountingBehavior(), "Track number of concurrent message handlers.", hooks);
        endpointConfiguration.Pipeline.Register<IIncomingLogicalMessageContext>(new PublishMessagesBehaviour(), "Publish messages when pipeline succeeds", hooks);
        endpointConfiguration.Pipeline.Register<IIncomingLogicalMessageContext>(new SaveChangesBehaviour(), "Save changes when pipeline succeeds", hooks);
        endpointConfiguration.Pipeline.Register<IInvokeHandlerContext>(new AssociateProcessExecutionIdWithDbContextBehavior(), "Associated the process execution id with the DB context.", hooks);
        endpointConfiguration.Pipeline.Register<IIncomingLogicalMessageContext>(new ExecutionsSpacePartitionConfiguringBehavior(), "Configure the space partition of the incoming message.", hooks);
        endpointConfiguration.Pipeline.Register<IIncomingLogicalMessageContext>(new TaskContextConfiguringBehavior(), "Configure the task context for the incoming message.", hooks);
        endpointConfiguration.Pipeline.Register<IIncomingLogicalMessageContext>(new UnitOfWorkCommitingBehaviour(), "Commits unit of work when pipeline succeeds", hooks);
        // Outgoing behaviours copy the current space and server task IDs into headers, so a
        // receiving handler can rebuild the same context.
        endpointConfiguration.Pipeline.Register<IOutgoingLogicalMessageContext>(new SpaceIdPropagationBehavior(), "Propagates the space ID to outgoing message headers", hooks);
        endpointConfiguration.Pipeline.Register<IOutgoingLogicalMessageContext>(new ServerTaskIdPropagationBehavior(), "Propagates the server task ID to outgoing message headers", hooks);
        endpointConfiguration.Pipeline.Register<IIncomingLogicalMessageContext>(new MessageDeploymentActivityResolutionBehavior(), "Propagates the deployment activity tracing ID to outgoing message headers", hooks);
        endpointConfiguration.Pipeline.Register<IOutgoingLogicalMessageContext>(new MessageDeploymentActivityIdPropagationBehavior(), "Propagates the deployment activity tracing ID to outgoing message headers", hooks);
        endpointConfiguration.Pipeline.Register<IOutgoingLogicalMessageContext>(new RecordPublishedOrSentMessagesInTraceContextBehavior(), "Records the sent or published messages to the Trace Context", hooks);
        // Logging and diagnostic behaviours supply their own Registration objects; only the
        // physical log receives the endpoint name.
        endpointConfiguration.Pipeline.Register(new PhysicalLogBehaviour.Registration("ExecutionsEndpoint"));
        endpointConfiguration.Pipeline.Register(new LogicalLogBehaviour.Registration());
        endpointConfiguration.Pipeline.Register(new InvokeLogBehaviour.Registration());
        endpointConfiguration.Pipeline.Register(new EmitCopyOfTraceIfDurationExceedsBehaviour.Registration(MaximumExpectedMessageDuration));
        endpointConfiguration.Pipeline.Register(new LongRunningMessageHandlerDetectionBehavior.Registration());

        // ConfigureComponents is passed as a delegate, so the container registration runs when the
        // endpoint builds its services.
        endpointConfiguration.RegisterComponents(ConfigureComponents);

        // SendsAtomicWithReceive makes messages sent or published by a handler go out only if the
        // receive of the incoming message commits.
        var routing = endpointConfiguration.ConfigureTransport(connectionStringProvider.GetConnectionString(), TransportTransactionMode.SendsAtomicWithReceive, logger);

        // Message types from the routing assembly are routed back to this same endpoint, so
        // commands it sends are handled here.
        routing.RouteToEndpoint(endpointRoutingAssembly, "ExecutionsEndpoint");

        // Runs after the assembly route, letting the configurator add the command routes it
        // supplies to the same routing settings.
        commandRoutingConfigurator.ConfigureCommandRouting(routing);
    }

    /// <summary>
    /// Service registrations for handlers; scoped services are created per message scope resolved
    /// by the endpoint.
    /// </summary>
    static void ConfigureComponents(IServiceCollection s)
    {
        // Singleton, so the system-runner principal is created once from the factory and then
        // reused for every message.
        s.AddSingleton<IOctopusPrincipalInternal>(sp => sp.GetRequiredService<IUnScopedPrincipalFactory>().SystemRunner());
        s.AddScoped<SpacePartitionsDefinitionFactory>();
        // Each scope builds its own space partitions definition from the scoped factory, which
        // sees the scope's own message state.
        s.AddScoped(serviceProvider => serviceProvider.GetRequiredService<SpacePartitionsDefinitionFactory>().BuildSpecificSpacePartitionsDefinition());
        s.AddScoped<TaskContextFactory>();
        s.AddScoped<ITaskContext>(serviceProvider => serviceProvider.GetRequiredService<TaskContextFactory>().Build());
        // A single TaskLogStack instance is shared by all scopes, unlike the scoped log factories
        // registered after it.
        s.AddSingleton<ITaskLogStack>(new TaskLogStack());
        s.AddScoped<ITaskLogFactory, TaskLogFactory>();
        s.AddScoped<ITaskLogStackFactory, TaskLogStackFactory>();

        // Scoped ExecutionsDbContext built on the SQL storage session of the current message,
        // instead of opening its own connection.
        s.AddScoped(serviceProvider =>
                    {
                        var storageSession = serviceProvider.GetRequiredService<ISqlStorageSession>();

                        var masterKeyEncryption = serviceProvider.GetRequiredService<IMasterKeyEncryption>();

                        var options = new DbContextOptionsBuilder<ExecutionsDbContext>()
                                                   .UseSqlServer(
                                                       storageSession.Connection,
                                                       sqlOptions => { sqlOptions.CommandTimeout(60); })
                                                   .UseMasterKeyEncryption(masterKeyEncryption)
                                                   .Options;

                        var context = new ExecutionsDbContext(options);
                        // Enlists the context in the session's existing transaction, so EF saves
                        // commit or roll back with the message rather than on their own.
                        context.Database.UseTransaction(storageSession.Transaction);

                        return context;
                    });
    }
}
