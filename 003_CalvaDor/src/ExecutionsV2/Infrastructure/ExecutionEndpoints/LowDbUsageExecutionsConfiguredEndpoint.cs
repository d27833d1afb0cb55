/*
 * Sets up an NServiceBus endpoint named "LowDbUsageExecutionsEndpoint" whose configuration is
 * deferred. The constructor hands the base ConfiguredEndpoint a lambda that calls
 * ConfigureEndpoint with the injected dependencies. ConfigureEndpoint builds one set of JSON
 * serializer settings and shares it across data bus, persistence and serialization. It then
 * registers pipeline behaviors and the container components from ConfigureComponents, configures
 * the SQL transport with SendsAtomicWithReceive, disables AutoSubscribe and applies command
 * routing. ConfigureComponents gives each scope an ExecutionsDbContext that reuses the connection
 * and transaction of the NServiceBus SQL storage session, and IsEnabled follows the resilient
 * executions feature toggle.
 */
using System.Diagnostics;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using NServiceBus;
using NServiceBus.Features;
using NServiceBus.Persistence.Sql;
using NServiceBus.Transport;
using Octopus.Core;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.ExecutionsV2.Infrastructure;
using Octopus.Core.FeatureToggles;
using Octopus.Core.Diagnostics;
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
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.ExecutionsV2.Persistence;
using Serilog;

namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionEndpoints
{
    public class LowDbUsageExecutionsConfiguredEndpoint : ConfiguredEndpoint
    {
        /// <summary>
        /// Passed to ConfigureAssemblyScanner as the names to exclude from scanning, together with
        /// the integration test flag.
        /// </summary>
        public  static readonly IEnumerable<string> ExcludedAssemblies = new List<string>
        {
            "Octopus.Core.dll",
            "Octopus.Manager.Server.dll"
        };

        /// <summary>
        /// Kept only so IsEnabled can consult it.
        /// </summary>
        readonly ResilientExecutionsFeatureToggle resilientExecutionsFeatureToggle;

        /// <summary>
        /// Forwards with null hooks, so excludeIntegrationTestAssemblies takes its default of true.
        /// </summary>
        public LowDbUsageExecutionsConfiguredEndpoint(ISqlConnectionStringProvider connectionStringProvider,
            ServiceBusMetricProducer serviceBusMetricProducer,
            ICommandRoutingConfigurator commandRoutingConfigurator,
            IMasterKeyEncryption masterKeyEncryption,
            ILogger logger,
            ResilientExecutionsFeatureToggle resilientExecutionsFeatureToggle) : this(connectionStringProvider,
                serviceBusMetricProducer,
                commandRoutingConfigurator,
                masterKeyEncryption,
                logger,
                resilientExecutionsFeatureToggle,
                null)
        {
        }

        /// <summary>
        /// The lambda only captures the arguments, so ConfigureEndpoint runs when the base invokes
        /// it, not here. The same hooks go both to the base and to every hook-aware
        /// Pipeline.Register call.
        /// </summary>
        protected LowDbUsageExecutionsConfiguredEndpoint(ISqlConnectionStringProvider connectionStringProvider,
            ServiceBusMetricProducer serviceBusMetricProducer,
            ICommandRoutingConfigurator commandRoutingConfigurator,
            IMasterKeyEncryption masterKeyEncryption,
            ILogger logger,
            ResilientExecutionsFeatureToggle resilientExecutionsFeatureToggle,
            EndpointBehaviorHooks? hooks = null,
            bool excludeIntegrationTestAssemblies = true) : base("LowDbUsageExecutionsEndpoint",
            endpointConfiguration => ConfigureEndpoint(endpointConfiguration,
                connectionStringProvider,
                serviceBusMetricProducer,
                commandRoutingConfigurator,
                masterKeyEncryption,
                hooks,
                excludeIntegrationTestAssemblies,
                logger),
            hooks,
            logger)
        {
            this.resilientExecutionsFeatureToggle = resilientExecutionsFeatureToggle;
        }

        /// <summary>
        /// The toggle is read on each access rather than stored.
        /// </summary>
        public override bool IsEnabled => resilientExecutionsFeatureToggle.IsEnabled;

        static void ConfigureEndpoint(EndpointConfiguration endpointConfiguration, ISqlConnectionStringProvider connectionStringProvider,
            ServiceBusMetricProducer serviceBusMetricProducer,
            ICommandRoutingConfigurator commandRoutingConfigurator,
            IMasterKeyEncryption masterKeyEncryption,
            EndpointBehaviorHooks? hooks,
            bool excludeIntegrationTestAssemblies,
            ILogger logger)
        {
            // Building this once means data bus, persistence and serialization all use the same
            // master-key-aware settings instance.
            var jsonSerializerSettings = CreateEndpointJsonSerializerSettings(masterKeyEncryption);
            endpointConfiguration.ConfigureEndpointSpecificErrorQueue();
            endpointConfiguration.ConfigureMessageConcurrency(logger);
            endpointConfiguration.ConfigureMetrics(serviceBusMetricProducer);
            endpointConfiguration.ConfigureDataBus(jsonSerializerSettings);
            // The connection string is requested here and again for the transport.
            endpointConfiguration.ConfigurePersistence(connectionStringProvider.GetConnectionString(), jsonSerializerSettings);
            endpointConfiguration.EnableOpenTelemetry();
            endpointConfiguration.ConfigureSerialization(jsonSerializerSettings);
            endpointConfiguration.ConfigureAssemblyScanner(ExcludedAssemblies, excludeIntegrationTestAssemblies);
            // Each of these registrations receives the hooks passed to the constructor.
            endpointConfiguration.Pipeline.Register(new ConcurrentMessageHandlerCountingBehavior(), "Track number of concurrent message handlers.", hooks);
            endpointConfiguration.Pipeline.Register(new ExecutionsSpacePartitionConfiguringBehavior(), "Configure the space partition of the incoming message.", hooks);
            endpointConfiguration.Pipeline.Register(new TaskContextConfiguringBehavior(), "Configure the task context for the incoming message.", hooks);
            endpointConfiguration.Pipeline.Register(new UnitOfWorkCommitingBehaviour(), "Commits unit of work when pipeline succeeds", hooks);
            endpointConfiguration.Pipeline.Register(new SpaceIdPropagationBehavior(), "Propagates the space ID to outgoing message headers", hooks);
            endpointConfiguration.Pipeline.Register(new ServerTaskIdPropagationBehavior(), "Propagates the server task ID to outgoing message headers", hooks);
            endpointConfiguration.Pipeline.Register(new MessageDeploymentActivityResolutionBehavior(), "Propagates the deployment activity tracing ID to outgoing message headers", hooks);
            endpointConfiguration.Pipeline.Register(new MessageDeploymentActivityIdPropagationBehavior(), "Propagates the deployment activity tracing ID to outgoing message headers", hooks);
            endpointConfiguration.Pipeline.Register(new RecordPublishedOrSentMessagesInTraceContextBehavior(), "Records the sent or published messages to the Trace Context", hooks);

            // These registrations take no hooks; the physical log gets the same name given to the
            // base constructor.
            endpointConfiguration.Pipeline.Register(new PhysicalLogBehaviour.Registration("LowDbUsageExecutionsEndpoint"));
            endpointConfiguration.Pipeline.Register(new LogicalLogBehaviour.Registration());
            endpointConfiguration.Pipeline.Register(new InvokeLogBehaviour.Registration());
            endpointConfiguration.Pipeline.Register(new LongRunningMessageHandlerDetectionBehavior.Registration());

            // Passed as a delegate, so the registrations in ConfigureComponents are applied by the
            // endpoint configuration, not at this point.
            endpointConfiguration.RegisterComponents(ConfigureComponents);

            // Must process the connection string after ConfigureEndpointSpecificErrorQueue
            var routingConfiguration = endpointConfiguration.ConfigureTransport(connectionStringProvider.GetConnectionString(), TransportTransactionMode.SendsAtomicWithReceive, logger);

            // Disable subscription pumping
            // Essential that this is done before configuring transactions
            endpointConfiguration.DisableFeature<AutoSubscribe>();

            // Uses the routing settings returned by ConfigureTransport, so it must stay after that
            // call.
            commandRoutingConfigurator.ConfigureCommandRouting(routingConfiguration);
        }

        /// <summary>
        /// Scoped registrations here resolve once per message scope.
        /// </summary>
        static void ConfigureComponents(IServiceCollection s)
        {
            // The factory is resolved lazily on first request; after that the same SystemRunner
            // principal serves every scope.
            s.AddSingleton<IOctopusPrincipalInternal>(sp => sp.GetRequiredService<IUnScopedPrincipalFactory>().SystemRunner());
            s.AddScoped<SpacePartitionsDefinitionFactory>();
            // Resolving the factory inside the lambda yields one partitions definition per scope,
            // built by BuildSpecificSpacePartitionsDefinition.
            s.AddScoped(serviceProvider => serviceProvider.GetRequiredService<SpacePartitionsDefinitionFactory>().BuildSpecificSpacePartitionsDefinition());
            s.AddScoped<TaskContextFactory>();
            // Same pattern as above: one task context per scope, produced by
            // TaskContextFactory.Build.
            s.AddScoped(serviceProvider => serviceProvider.GetRequiredService<TaskContextFactory>().Build());
            // Created once at registration time, so every scope shares this single TaskLogStack.
            s.AddSingleton<ITaskLogStack>(new TaskLogStack());
            s.AddScoped<ITaskLogFactory, TaskLog.TaskLogFactory>();
            s.AddScoped<ITaskLogStackFactory, TaskLogStackFactory>();

            s.AddScoped(serviceProvider =>
            {
                // Use the SqlConnection that NServiceBus has open to store the Database Context storage
                var sqlStorageSession = serviceProvider.GetRequiredService<ISqlStorageSession>();
                // Resolved from the same provider so the context can be configured with master key
                // encryption.
                var masterKeyEncryption = serviceProvider.GetRequiredService<IMasterKeyEncryption>();
                // No connection of its own is opened; the null-forgiving operator assumes the
                // storage session already holds an open connection.
                var db = new ExecutionsDbContext(
                    new DbContextOptionsBuilder<ExecutionsDbContext>()
#pragma warning disable EF1001
                        // It's supported that the current connection (and Transaction) from NSB can be shared through the ExecutionContext
                        .UseSqlServer(sqlStorageSession.Connection!, sqlOptions =>
                        {
                            // Commands issued by this context time out after 60 seconds.
                            sqlOptions.CommandTimeout(60);
                        })
                        .UseMasterKeyEncryption(masterKeyEncryption)
#pragma warning restore EF1001
                        .Options);

                // SqlClient rejects commands on a connection with a pending local transaction
                // unless they enlist in it. This makes EF work run inside the storage session's
                // transaction.
                db.Database.UseTransaction(sqlStorageSession.Transaction);
                return db;
            });
        }
    }
}
