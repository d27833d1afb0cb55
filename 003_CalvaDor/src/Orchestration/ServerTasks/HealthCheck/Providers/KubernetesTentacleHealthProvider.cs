/*
 * Health-checks Kubernetes agent targets on top of the shared machine health provider. It builds
 * the machine updater through an injected factory and reads the agent version from the health
 * script's Kubernetes agent information. After each script run it first checks that the agent
 * reports a communications address for every server node, warning otherwise. It then publishes
 * agent and permissions controller metrics and logs the response.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Clustering;
using Octopus.Core.Model.Machines;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Orchestration.ServerTasks.HealthChecks;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;
using Octopus.Shared;
using Octopus.Shared.Links;
using Octopus.Versioning;
using Serilog;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers
{
    public class KubernetesTentacleHealthProvider : MachineHealthProvider
    {
        private readonly KubernetesTentacleMachineUpdater.Factory machineUpdaterFactory;
        private readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        private readonly ITaskLogStackFactory taskLogStackFactory;
        private readonly KubernetesAgentMetricsPublisher metricsPublisher;
        private readonly OctopusPermissionsControllerMetricsPublisher opcMetricsPublisher;
        private readonly ILogger logger;

        public KubernetesTentacleHealthProvider(
            TentacleHealthCheckScriptLoader healthCheckScriptLoader,
            IMachineUpdater machineUpdater,
            IFailureDetector failureDetector,
            ICalamariUpdater calamariUpdater,
            IPlatformDeprecationChecker platformDeprecationChecker,
            IUnitOfWorkExecutor unitOfWorkExecutor,
            IAdHocActionDispatcher adHocActionDispatcher,
            ITaskLogStackFactory taskLogStackFactory,
            KubernetesTentacleMachineUpdater.Factory machineUpdaterFactory,
            KubernetesAgentMetricsPublisher metricsPublisher,
            OctopusPermissionsControllerMetricsPublisher opcMetricsPublisher,
            ILogger logger,
            IEndpointService endpointService,
            IPrecheckServiceMessageProcessor precheckServiceMessageProcessor)
            : base(healthCheckScriptLoader, machineUpdater, failureDetector, calamariUpdater, platformDeprecationChecker, unitOfWorkExecutor, adHocActionDispatcher, taskLogStackFactory, endpointService, precheckServiceMessageProcessor)
        {
            this.machineUpdaterFactory = machineUpdaterFactory;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.taskLogStackFactory = taskLogStackFactory;
            this.metricsPublisher = metricsPublisher;
            this.opcMetricsPublisher = opcMetricsPublisher;
            this.logger = logger;
        }

        /// <summary>
        /// The factory is given the current script result and target details, so each updater is
        /// built from this check's output.
        /// </summary>
        protected override IMachineEntityUpdater GetMachineEntityUpdater(IScriptRunResult scriptResult, ExecutionTargetDetails executionTargetDetails) => machineUpdaterFactory(scriptResult, executionTargetDetails);

        /// <summary>
        /// Null when the script returned no Kubernetes agent information or that information
        /// carries no version.
        /// </summary>
        protected override IVersion? GetVersion(IScriptRunResult scriptRunResult) => scriptRunResult.GetKubernetesAgentInformation()?.AgentVersion;

        protected override async Task ProcessScriptRunResult(Machine machine, IScriptRunResult scriptRunResult, CancellationToken cancellationToken)
        {
            // The cluster check runs first, so its warning flag is set on the result before any
            // metrics are published.
            await VerifyHighAvailabilityClusterConfiguration(scriptRunResult, cancellationToken);
            await PublishMetrics(machine, scriptRunResult, cancellationToken);
        }

        private async Task VerifyHighAvailabilityClusterConfiguration(IScriptRunResult scriptRunResult, CancellationToken cancellationToken)
        {
            var serverCommsAddresses = scriptRunResult.GetKubernetesAgentServerCommsAddresses();

            // No reported addresses leaves nothing to compare, so the check ends without a
            // warning.
            if (serverCommsAddresses.Length == 0)
                return;

            // Reads every stored server node inside its own unit of work; the method name labels
            // the operation.
            var allServerNodes = await unitOfWorkExecutor.Execute<IReadOnlyDocumentStore<CalvaDorNode, string>, IReadOnlyList<CalvaDorNode>>(
                async (serverNodeStore, ct) => await serverNodeStore.Query().ToListAsync(ct),
                cancellationToken,
                nameof(VerifyHighAvailabilityClusterConfiguration));

            // Only counts are compared, e.g. three nodes with two reported addresses warns, while
            // three with three passes.
            if (allServerNodes.Count != serverCommsAddresses.Length)
            {
                taskLogStackFactory.PeekTaskLog().Warn("This Kubernetes agent is not configured with a Communications URL for every Node in this Octopus Deploy HA Cluster. This can cause random deployment failures. [Learn more](" + OctoLink.Create("KubernetesAgentHAClusterSupport") + ")");
                // Marks the script result itself as having warnings, in addition to the log line.
                scriptRunResult.SetHasWarnings(true);
            }
        }

        private async Task PublishMetrics(Machine machine, IScriptRunResult scriptRunResult, CancellationToken cancellationToken)
        {
            // The metrics JSON output variable, when present, is handed to the publisher unparsed.
            if (scriptRunResult.OutputVariables.TryGetValue("KubernetesAgentMetricsJson", out var outputVariable))
            {
                metricsPublisher.Publish(outputVariable.Value);
            }

            var agentInformation = scriptRunResult.GetKubernetesAgentInformation();
            // Both the permissions controller metrics and the log line need agent information;
            // without it only the JSON metrics above are published.
            if (agentInformation != null)
            {
                if (agentInformation.OctopusPermissionsControllerMetrics != null)
                {
                    await opcMetricsPublisher.Publish(agentInformation, cancellationToken);
                }

                // Property names get the shared prefix, e.g. octopus.kubernetes_agent.version and
                // octopus.kubernetes_agent.machine_id.
                logger.ForContext(LogConstants.LogContextNamespace + ".version", scriptRunResult.GetKubernetesAgentInformation().AgentVersion)
                    .ForContext(LogConstants.LogContextNamespace + ".machine_id", machine.Id)
                    .Information("Health check response received");
            }
        }
    }
}
