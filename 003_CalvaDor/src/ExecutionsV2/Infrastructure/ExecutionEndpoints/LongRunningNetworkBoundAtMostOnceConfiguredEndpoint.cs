/*
 * Builds an NServiceBus endpoint named "LongRunningNetworkBoundAtMostOnceEndpoint" whose messages
 * get no retries and no transport transaction, so a failing message is not re-run and is logged as
 * it goes to the error queue. The public constructor chains to a protected one, which hands the
 * ConfiguredEndpoint base a delegate that captures every dependency and configures serialization,
 * persistence, pipeline behaviors, DI components and routing. Whether the endpoint is enabled
 * comes from a feature toggle read on demand. An Autofac module registers the class both as itself
 * and as IConfiguredEndpoint.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using Autofac;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using NServiceBus;
using NServiceBus.Faults;
using NServiceBus.Features;
using NServiceBus.Persistence.Sql;
using NServiceBus.Pipeline;
using static Octopus.Core.Diagnostics.TaskLog;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.ExecutionsV2.Infrastructure;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Infrastructure.ServiceBus.Logging;
using Octopus.Core.Infrastructure.ServiceBus.OpenTelemetry.MetricProducers;
using Octopus.Core.Model.Users;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Persistence.Database.EntityFramework;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security;
using Octopus.Core.Security.MasterKey;
using Octopus.Core.Spaces;
using Octopus.Core.Tasks;
using CalvaDor.ExecutionsV2.Persistence;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Serilog;
using ILogger = Serilog.ILogger;

namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionEndpoints
{
    public class LongRunningNetworkBoundAtMostOnceConfiguredEndpoint : ConfiguredEndpoint
    {
        /// <summary>
        /// Read on every IsEnabled access, so the endpoint's enabled state tracks the toggle's
        /// current value.
        /// </summary>
        private readonly ResilientExecutionsFeatureToggle resilientExecutionsFeatureToggle;

        /// <summary>
        /// Passed to ConfigureAssemblyScanner so these assemblies are never scanned for handlers or
        /// message types.
        /// </summary>
        public static readonly IEnumerable<string> ExcludedAssemblies = new List<string>
        {
            "Octopus.Core.dll",
            // Manager is fully windows OS bound and installed globally -- so it polutes the machine wide scanning here and
            // should never be included as a valid assembly for any endpoint to scan
            "Octopus.Manager.Server.dll",
        };

        // This message is found via events & a Synapse dashboard
        // It applies to non-space messages only
        // The "space" message handler for this endpoint explicitly handles space messages to use the Process Controller
        // - any message falling here is a non-space message causing issues on this worker
        public const string ErrorQueueMessage = $"Message moved to Error Queue";

        /// <summary>
        /// Passes null as the routing assembly, so ConfigureEndpoint skips RouteToEndpoint and only
        /// the command routing configurator sets routes; hooks stay null and integration test
        /// assemblies stay excluded.
        /// </summary>
        public LongRunningNetworkBoundAtMostOnceConfiguredEndpoint(ISqlConnectionStringProvider connectionStringProvider,
            ServiceBusMetricProducer serviceBusMetricProducer,
            IUnScopedPrincipalFactory unscopedPrincipalFactory,
            ICommandRoutingConfigurator commandRoutingConfigurator,
            IMasterKeyEncryption masterKeyEncryption,
            ILogger logger,
            ResilientExecutionsFeatureToggle resilientExecutionsFeatureToggle) : this(connectionStringProvider,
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
        /// Lets subclasses supply a routing assembly, pipeline hooks, and whether integration test
        /// assemblies are excluded. The lambda only captures these arguments; no configuration
        /// happens until the base runs it with an EndpointConfiguration.
        /// </summary>
        protected LongRunningNetworkBoundAtMostOnceConfiguredEndpoint(ISqlConnectionStringProvider connectionStringProvider,
            ServiceBusMetricProducer serviceBusMetricProducer,
            IUnScopedPrincipalFactory unscopedPrincipalFactory,
            ICommandRoutingConfigurator commandRoutingConfigurator,
            IMasterKeyEncryption masterKeyEncryption,
            ILogger logger,
            ResilientExecutionsFeatureToggle resilientExecutionsFeatureToggle,
            Assembly endpointRoutingAssembly,
            EndpointBehaviorHooks hooks = null,
            bool excludeIntegrationTestAssemblies = true)
            : base($"LongRunningNetworkBoundAtMostOnceEndpoint",
                (endpointConfiguration) => ConfigureEndpoint(endpointConfiguration, connectionStringProvider,
                    serviceBusMetricProducer, unscopedPrincipalFactory, commandRoutingConfigurator,
                    endpointRoutingAssembly,
                    masterKeyEncryption, hooks, excludeIntegrationTestAssemblies, logger), hooks, logger)
        {
            this.resilientExecutionsFeatureToggle = resilientExecutionsFeatureToggle;
        }

        /// <summary>
        /// Evaluated on each read rather than cached at construction.
        /// </summary>
        public override bool IsEnabled => resilientExecutionsFeatureToggle.IsEnabled;


        private static void ConfigureEndpoint(EndpointConfiguration endpointConfiguration,
            ISqlConnectionStringProvider connectionStringProvider,
            ServiceBusMetricProducer serviceBusMetricProducer,
            IUnScopedPrincipalFactory unscopedPrincipalFactory,
            ICommandRoutingConfigurator commandRoutingConfigurator,
            Assembly endpointRoutingAssembly,
            IMasterKeyEncryption masterKeyEncryption,
            EndpointBehaviorHooks hooks,
            bool excludeIntegrationTestAssemblies,
            ILogger logger)
        {
            // One settings instance, built with master key encryption, is shared by the data bus,
            // persistence and message serialization so all three use the same converters.
            var jsonSerializerSettings = CreateEndpointJsonSerializerSettings(masterKeyEncryption);

            endpointConfiguration.ConfigureEndpointSpecificErrorQueue();
            endpointConfiguration.ConfigureMessageConcurrency(logger);
            endpointConfiguration.ConfigureMetrics(serviceBusMetricProducer);
            endpointConfiguration.ConfigureDataBus(jsonSerializerSettings);
            endpointConfiguration.ConfigurePersistence(connectionStringProvider.GetConnectionString(), jsonSerializerSettings);
            endpointConfiguration.EnableOpenTelemetry();
            // With retries off and a non-transactional transport below, a handler exception is not
            // retried.
            endpointConfiguration.DisableRetries();
            // Every failure is logged with the constant ErrorQueueMessage text so the events can
            // be found by that message.
            endpointConfiguration.ConfigureErrorCallback(async (failedMessage, _) =>
            {
                // Awaits a completed task only so the async lambda contains an await; the logging
                // itself is synchronous.
                await Task.CompletedTask;
                logger.Error(failedMessage.Exception, ErrorQueueMessage);
            });

            endpointConfiguration.ConfigureSerialization(jsonSerializerSettings);
            endpointConfiguration.ConfigureAssemblyScanner(ExcludedAssemblies, excludeIntegrationTestAssemblies);
            // The nine behaviors registered from here through
            // MessageDeploymentActivityIdPropagationBehavior receive the hooks; the log and
            // long-running detection registrations below do not.
            endpointConfiguration.Pipeline.Register(new ConcurrentMessageHandlerCountingBehavior(), "Track number of concurrent message handlers.", hooks);
            endpointConfiguration.Pipeline.Register(new ExecutionsSpacePartitionConfiguringBehavior(), "Configure the space partition of the incoming message.", hooks);
            endpointConfiguration.Pipeline.Register(new TaskContextConfiguringBehavior(), "Configure the task context for the incoming message.", hooks);
            // Per its description, commits the unit of work only when the rest of the pipeline
            // succeeds, so a failed handler leaves nothing committed through it.
            endpointConfiguration.Pipeline.Register(new UnitOfWorkCommitingBehaviour(), "Commits unit of work when pipeline succeeds", hooks);
            endpointConfiguration.Pipeline.Register(new SpaceIdPropagationBehavior(), "Propagates the space ID to outgoing message headers", hooks);
            endpointConfiguration.Pipeline.Register(new ServerTaskIdPropagationBehavior(), "Propagates the server task ID to outgoing message headers", hooks);
            endpointConfiguration.Pipeline.Register(new MessageDeploymentActivityResolutionBehavior(), "Propagates the deployment activity tracing ID to outgoing message headers", hooks);
            endpointConfiguration.Pipeline.Register(new MessageDeploymentActivityIdPropagationBehavior(), "Propagates the deployment activity tracing ID to outgoing message headers", hooks);
            endpointConfiguration.Pipeline.Register(new RecordPublishedOrSentMessagesInTraceContextBehavior(), "Records the sent or published messages to the Trace Context", hooks);
            endpointConfiguration.Pipeline.Register(new PhysicalLogBehaviour.Registration("LongRunningNetworkBoundAtMostOnceEndpoint"));
            endpointConfiguration.Pipeline.Register(new LogicalLogBehaviour.Registration(null));
            endpointConfiguration.Pipeline.Register(new InvokeLogBehaviour.Registration());
            endpointConfiguration.Pipeline.Register(new LongRunningMessageHandlerDetectionBehavior.Registration());
            

            // Registers the scoped services that the behaviors and handlers above resolve per
            // message.
            ConfigureComponents(endpointConfiguration, unscopedPrincipalFactory);

            // TransportTransactionMode.None makes the receive non-transactional; combined with
            // DisableRetries this gives the at-most-once handling the endpoint's name refers to.
            var routing = endpointConfiguration.ConfigureTransport(connectionStringProvider.GetConnectionString(),
                TransportTransactionMode.None, logger);

            // Stops the endpoint from subscribing to events automatically at startup.
            endpointConfiguration.DisableFeature<AutoSubscribe>();

            if (endpointRoutingAssembly != null)
            {
                // Routes every message type in the given assembly to this endpoint's own queue
                // name.
                routing.RouteToEndpoint(endpointRoutingAssembly, "LongRunningNetworkBoundAtMostOnceEndpoint");
            }
            
            // Runs after the optional assembly route, so the configurator adds its command routes
            // on top of it.
            commandRoutingConfigurator.ConfigureCommandRouting(routing);
        }

        /// <summary>
        /// Each RegisterComponents call adds to the same container, so a scoped registration here
        /// is shared by all consumers within one message's scope.
        /// </summary>
        private static void ConfigureComponents(EndpointConfiguration endpointConfiguration,
            IUnScopedPrincipalFactory unscopedPrincipalFactory)
        {
            // The factory delegate runs at most once because the registration is a singleton, so
            // every message on this endpoint acts as the same system runner principal.
            endpointConfiguration.RegisterComponents(c => { c.AddSingleton<IOctopusPrincipalInternal>(_ => unscopedPrincipalFactory.SystemRunner()); });

            // Space specific partitions are defined per message type
            // These are then resolved per message based on the message type
            endpointConfiguration.RegisterComponents(c =>
            {
                // The factory is scoped so that the definition built from it below is resolved
                // separately for each message, based on that message's type.
                c.AddScoped<SpacePartitionsDefinitionFactory>();
            });
            endpointConfiguration.RegisterComponents(c =>
            {
                // Built per scope by calling the factory, so a message that never asks for a
                // SpacePartitionsDefinition never builds one.
                c.AddScoped<SpacePartitionsDefinition>(serviceProvider => serviceProvider.GetRequiredService<SpacePartitionsDefinitionFactory>().BuildSpecificSpacePartitionsDefinition());
            });

            endpointConfiguration.RegisterComponents(c =>
            {
                c.AddScoped<TaskContextFactory>();
            });
            endpointConfiguration.RegisterComponents(c =>
            {
                // The task context is likewise built per message through its scoped factory.
                c.AddScoped<ITaskContext>(serviceProvider => serviceProvider.GetRequiredService<TaskContextFactory>().Build());
                // A single TaskLogStack instance is shared by all messages on the endpoint, while
                // the log and log stack factories are created per scope.
                c.AddSingleton<ITaskLogStack>(new TaskLogStack());
                c.AddScoped<ITaskLogFactory, TaskLogFactory>();
                c.AddScoped<ITaskLogStackFactory, TaskLogStackFactory>();
            });

            endpointConfiguration.RegisterComponents(c =>
            {
                // Registers ExecutionsDbContext per message scope, backed by the NServiceBus SQL
                // persistence storage session for that message.
                c.AddScoped(serviceProvider =>
                {
                    var sqlStorageSession = serviceProvider.GetRequiredService<ISqlStorageSession>();
                    var masterKeyEncryption = serviceProvider.GetRequiredService<IMasterKeyEncryption>();
                    // Uses the storage session's own connection instead of opening a new one, with
                    // master key encryption applied to the context.
                    var executionsDbContext = new ExecutionsDbContext(
                        new DbContextOptionsBuilder<ExecutionsDbContext>()
                            .UseSqlServer(sqlStorageSession.Connection)
                            .UseMasterKeyEncryption(masterKeyEncryption)
                            .Options);

                    // NSB does not give us access to EntityFramework's Database.CurrentTransaction.
                    // Instead NSB manages the transaction.
                    // So we configure DbContext.Database.UseTransaction(transaction) to pickup the NSB managed transaction,
                    // otherwise curiously EntityFramework will throw errors when trying to dispose resources
                    executionsDbContext.Database.UseTransaction(sqlStorageSession.Transaction);
                    // The context is returned with the NServiceBus-managed transaction already
                    // attached, so its writes join that transaction.
                    return executionsDbContext;
                });
            });
        }
    }

    /// <summary>
    /// Autofac module that makes the endpoint available to whatever resolves the set of
    /// IConfiguredEndpoint instances.
    /// </summary>
    public class LongRunningNetworkBoundAtMostOnceConfiguredEndpointModule : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);
            
            // InstancePerRootLifetimeScope gives one shared instance per root container, whether
            // it is resolved as itself or as IConfiguredEndpoint.
            builder.RegisterType<LongRunningNetworkBoundAtMostOnceConfiguredEndpoint>()
                .AsSelf()
                .As<IConfiguredEndpoint>()
                .InstancePerRootLifetimeScope();
        }
    }
}
