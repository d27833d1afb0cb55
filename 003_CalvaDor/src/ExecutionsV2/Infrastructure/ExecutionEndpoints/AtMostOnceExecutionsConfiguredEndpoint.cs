/*
 * Builds the NServiceBus endpoint named AtMostOnceExecutionsEndpoint. The constructor gives the
 * base class a delegate that captures every dependency and calls ConfigureEndpoint.
 * ConfigureEndpoint sets the error queue, concurrency, metrics, data bus, SQL persistence,
 * serialization, pipeline behaviours and container registrations, then the transport and routing.
 * The transport runs with no transaction and retries are turned off, so a failing message is not
 * retried; the failure is logged with ErrorQueueMessage. Whether the endpoint is enabled follows
 * the resilient executions feature toggle.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NServiceBus;
using NServiceBus.Features;
using NServiceBus.Persistence.Sql;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.ExecutionsV2.Infrastructure;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Infrastructure.ServiceBus.Logging;
using Octopus.Core.Infrastructure.ServiceBus.OpenTelemetry.MetricProducers;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Persistence.Database.EntityFramework;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security;
using Octopus.Core.Security.MasterKey;
using CalvaDor.ExecutionsV2.Persistence;
using Octopus.FeatureToggles;
using Serilog;
using Serilog.Context;
using System.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Octopus.Core.Spaces;
using Octopus.Core.Tasks;
using Octopus.Core.Orchestration.ServerTasks;
using static Octopus.Core.Diagnostics.TaskLog;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using NServiceBus.Faults;
using NServiceBus.Pipeline;

namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionEndpoints
{
    public class AtMostOnceExecutionsConfiguredEndpoint : ConfiguredEndpoint
    {
        private readonly ResilientExecutionsFeatureToggle resilientExecutionsFeatureToggle;

        /// <summary>
        /// Passed together with excludeIntegrationTestAssemblies to ConfigureAssemblyScanner when
        /// each instance is configured; being static, every instance uses the same list.
        /// </summary>
        public static readonly IEnumerable<string> ExcludedAssemblies = new List<string>
        {
            "Octopus.Core.dll",
            "Octopus.Manager.Server.dll"
        };

        /// <summary>
        /// Message text for the error that the error callback logs; it is a public constant, so
        /// code outside the class can use the same text.
        /// </summary>
        public const string ErrorQueueMessage = "Message moved to Error Queue";

        /// <summary>
        /// Public constructor that the container uses. It passes null as the routing assembly, so
        /// ConfigureEndpoint skips RouteToEndpoint and routes come only from
        /// commandRoutingConfigurator. Hooks stay null and integration test assemblies stay
        /// excluded.
        /// </summary>
        public AtMostOnceExecutionsConfiguredEndpoint(
            ISqlConnectionStringProvider connectionStringProvider,
            ServiceBusMetricProducer serviceBusMetricProducer,
            IUnScopedPrincipalFactory unscopedPrincipalFactory,
            ICommandRoutingConfigurator commandRoutingConfigurator,
            IMasterKeyEncryption masterKeyEncryption,
            ILogger logger,
            ResilientExecutionsFeatureToggle resilientExecutionsFeatureToggle)
            : this(
                connectionStringProvider,
                serviceBusMetricProducer,
                unscopedPrincipalFactory,
                commandRoutingConfigurator,
                masterKeyEncryption,
                logger,
                resilientExecutionsFeatureToggle,
                null)
        {
        }

        /// <summary>
        /// Overload that also takes a routing assembly, behaviour hooks and the test-assembly flag.
        /// The lambda captures these arguments, so ConfigureEndpoint runs whenever the base class
        /// invokes the delegate, not here.
        /// </summary>
        protected AtMostOnceExecutionsConfiguredEndpoint(
            ISqlConnectionStringProvider connectionStringProvider,
            ServiceBusMetricProducer serviceBusMetricProducer,
            IUnScopedPrincipalFactory unscopedPrincipalFactory,
            ICommandRoutingConfigurator commandRoutingConfigurator,
            IMasterKeyEncryption masterKeyEncryption,
            ILogger logger,
            ResilientExecutionsFeatureToggle resilientExecutionsFeatureToggle,
            Assembly? endpointRoutingAssembly,
            EndpointBehaviorHooks? hooks = null,
            bool excludeIntegrationTestAssemblies = true)
            : base(
                "AtMostOnceExecutionsEndpoint",
                endpointConfiguration =>
                    ConfigureEndpoint(endpointConfiguration, connectionStringProvider, serviceBusMetricProducer, unscopedPrincipalFactory, commandRoutingConfigurator, endpointRoutingAssembly, masterKeyEncryption, hooks, excludeIntegrationTestAssemblies, logger),
                hooks, logger)
        {
            this.resilientExecutionsFeatureToggle = resilientExecutionsFeatureToggle;
        }

        /// <summary>
        /// Reads the toggle's IsEnabled on each access instead of copying it at construction, so
        /// the endpoint reports the toggle's current value.
        /// </summary>
        public override bool IsEnabled => resilientExecutionsFeatureToggle.IsEnabled;

        static void ConfigureEndpoint(
            EndpointConfiguration endpointConfiguration,
            ISqlConnectionStringProvider connectionStringProvider,
            ServiceBusMetricProducer serviceBusMetricProducer,
            IUnScopedPrincipalFactory unscopedPrincipalFactory,
            ICommandRoutingConfigurator commandRoutingConfigurator,
            Assembly? endpointRoutingAssembly,
            IMasterKeyEncryption masterKeyEncryption,
            EndpointBehaviorHooks? hooks,
            bool excludeIntegrationTestAssemblies,
            ILogger logger)
        {
            // Built once per configuration and handed to the data bus, persistence and
            // serialization, so all three share one settings object tied to the same master key
            // encryption.
            var endpointJsonSerializerSettings = CreateEndpointJsonSerializerSettings(masterKeyEncryption);

            endpointConfiguration.ConfigureEndpointSpecificErrorQueue();
            endpointConfiguration.ConfigureMessageConcurrency(logger);
            endpointConfiguration.ConfigureMetrics(serviceBusMetricProducer);
            endpointConfiguration.ConfigureDataBus(endpointJsonSerializerSettings);
            endpointConfiguration.ConfigurePersistence(connectionStringProvider.GetConnectionString(), endpointJsonSerializerSettings);
            endpointConfiguration.EnableOpenTelemetry();
            endpointConfiguration.DisableRetries();
            // There are no retries and the transport has no transaction, so a handler exception
            // reaches this callback, which only logs its exception.
            endpointConfiguration.ConfigureErrorCallback(async (FailedMessage failedMessage, CancellationToken _) =>
            {
                // Awaits an already completed task: the callback does no asynchronous work and
                // finishes once the log call returns.
                await Task.CompletedTask;
                logger.Error(failedMessage.Exception, ErrorQueueMessage);
            });
            endpointConfiguration.ConfigureSerialization(endpointJsonSerializerSettings);
            endpointConfiguration.ConfigureAssemblyScanner(ExcludedAssemblies, excludeIntegrationTestAssemblies);
            // Each of these behaviours receives the same hooks instance. The incoming ones act on
            // each received logical message, and the outgoing ones act on messages that are sent
            // or published.
            endpointConfiguration.Pipeline.Register<IIncomingLogicalMessageContext>(new ConcurrentMessageHandlerCountingBehavior(), "Track number of concurrent message handlers.", hooks);
            endpointConfiguration.Pipeline.Register<IIncomingLogicalMessageContext>(new ExecutionsSpacePartitionConfiguringBehavior(), "Configure the space partition of the incoming message.", hooks);
            endpointConfiguration.Pipeline.Register<IIncomingLogicalMessageContext>(new TaskContextConfiguringBehavior(), "Configure the task context for the incoming message.", hooks);
            // Per its description, it commits the unit of work only when the rest of the incoming
            // pipeline succeeds.
            endpointConfiguration.Pipeline.Register<IIncomingLogicalMessageContext>(new UnitOfWorkCommitingBehaviour(), "Commits unit of work when pipeline succeeds", hooks);
            endpointConfiguration.Pipeline.Register<IOutgoingLogicalMessageContext>(new SpaceIdPropagationBehavior(), "Propagates the space ID to outgoing message headers", hooks);
            endpointConfiguration.Pipeline.Register<IOutgoingLogicalMessageContext>(new ServerTaskIdPropagationBehavior(), "Propagates the server task ID to outgoing message headers", hooks);
            endpointConfiguration.Pipeline.Register<IIncomingLogicalMessageContext>(new MessageDeploymentActivityResolutionBehavior(), "Propagates the deployment activity tracing ID to outgoing message headers", hooks);
            endpointConfiguration.Pipeline.Register<IOutgoingLogicalMessageContext>(new MessageDeploymentActivityIdPropagationBehavior(), "Propagates the deployment activity tracing ID to outgoing message headers", hooks);
            endpointConfiguration.Pipeline.Register<IOutgoingLogicalMessageContext>(new RecordPublishedOrSentMessagesInTraceContextBehavior(), "Records the sent or published messages to the Trace Context", hooks);
            // These log behaviours are added through their own Registration objects and take no
            // hooks. The physical one gets the same endpoint name that is passed to the base
            // class.
            endpointConfiguration.Pipeline.Register(new PhysicalLogBehaviour.Registration("AtMostOnceExecutionsEndpoint"));
            endpointConfiguration.Pipeline.Register(new LogicalLogBehaviour.Registration());
            endpointConfiguration.Pipeline.Register(new InvokeLogBehaviour.Registration());
            endpointConfiguration.Pipeline.Register(new LongRunningMessageHandlerDetectionBehavior.Registration());

            // Registrations made here feed the container. Scoped services are created again for
            // each incoming message's scope.
            ConfigureComponents(endpointConfiguration, unscopedPrincipalFactory);

            // TransportTransactionMode.None receives each message without a transport transaction,
            // which gives this endpoint its at-most-once delivery. It reads the connection string
            // from the same provider as persistence.
            var transport = endpointConfiguration.ConfigureTransport(connectionStringProvider.GetConnectionString(), TransportTransactionMode.None, logger);
            // Stops NServiceBus from subscribing automatically at startup to the events this
            // endpoint handles.
            endpointConfiguration.DisableFeature<AutoSubscribe>();

            // Route messages to our endpoint
            if (endpointRoutingAssembly != null)
            {
                // Maps every message type in the given assembly to this endpoint's own name, so
                // sends of those types come back here.
                transport.RouteToEndpoint(endpointRoutingAssembly, "AtMostOnceExecutionsEndpoint");
            }

            // Runs after the local mapping, so both sets of routes land on the same transport
            // settings.
            commandRoutingConfigurator.ConfigureCommandRouting(transport);
        }

        static void ConfigureComponents(EndpointConfiguration endpointConfiguration, IUnScopedPrincipalFactory unscopedPrincipalFactory)
        {
            // The factory lambda runs on first resolve. Every later resolve gets that same system
            // runner principal, so each handler runs under it.
            endpointConfiguration.RegisterComponents(c => c.AddSingleton<IOctopusPrincipalInternal>(_ => unscopedPrincipalFactory.SystemRunner()));

            endpointConfiguration.RegisterComponents(c => c.AddScoped<SpacePartitionsDefinitionFactory>());
            // Within one message scope the scoped factory builds the definition once, so every
            // service in that scope sees the same space partitions.
            endpointConfiguration.RegisterComponents(c => c.AddScoped<SpacePartitionsDefinition>(serviceProvider => serviceProvider.GetRequiredService<SpacePartitionsDefinitionFactory>().BuildSpecificSpacePartitionsDefinition()));

            endpointConfiguration.RegisterComponents(c => c.AddScoped<TaskContextFactory>());

            // Built the same way as the partitions above: one ITaskContext per scope, made by that
            // scope's TaskContextFactory.
            endpointConfiguration.RegisterComponents(c => c.AddScoped<ITaskContext>(serviceProvider => serviceProvider.GetRequiredService<TaskContextFactory>().Build()));

            // Server tasks should be shared for the entire tenant container, therefore register as Signleton.
            endpointConfiguration.RegisterComponents(c => c.AddSingleton<ITaskLogStack>(new TaskLogStack()));
            // These factories are created per scope, while the ITaskLogStack above is a single
            // instance for the whole container.
            endpointConfiguration.RegisterComponents(c => c.AddScoped<ITaskLogFactory, TaskLogFactory>());
            endpointConfiguration.RegisterComponents(c => c.AddScoped<ITaskLogStackFactory, TaskLogStackFactory>());

            // Gives each scope an ExecutionsDbContext that runs on the SQL persistence storage
            // session's connection. EF Core work and the session's persisted data therefore share
            // one connection and one transaction.
            endpointConfiguration.RegisterComponents(c =>
                c.AddScoped(serviceProvider =>
                {
                    var sqlStorageSession = serviceProvider.GetRequiredService<ISqlStorageSession>();
                    var masterKeyEncryption = serviceProvider.GetRequiredService<IMasterKeyEncryption>();
                    var executionsDbContext = new ExecutionsDbContext(new DbContextOptionsBuilder<ExecutionsDbContext>()
                            .UseSqlServer(sqlStorageSession.Connection)
                            .UseMasterKeyEncryption(masterKeyEncryption)
                            .Options);
                    // Without this call, EF Core commands on the shared connection would not be
                    // enlisted in the storage session's transaction.
                    executionsDbContext.Database.UseTransaction(sqlStorageSession.Transaction);
                    return executionsDbContext;
                }));
        }
    }
}
