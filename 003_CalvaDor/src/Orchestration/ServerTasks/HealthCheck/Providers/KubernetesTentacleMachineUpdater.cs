/*
 * Applies the results of a health check script run to a Kubernetes agent machine that was found
 * online. UpdateWhenOnline reads agent, operating system, Calamari and Tentacle data from the
 * injected script result. It logs any agent version change against the details already stored on
 * the endpoint, then asks the upgrade manager for the agent and permissions controller upgrade
 * states. Inside a unit of work it checks whether the machine's Kubernetes monitor has a stream
 * connection. The combined details replace the endpoint's agent details, and the machine is marked
 * online along with a precheck mapped from the execution target details.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac.Features.Indexed;
using Octopus.Core.Configuration;
using Octopus.Core.Extensions;
using Octopus.Core.Grpc.Stream;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Model.Observability;
using Octopus.Core.Orchestration.ServerTasks.HealthChecks;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Observability;
using CalvaDor.MessageContracts.Grpc;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using Serilog;
using KubernetesTentacleEndpoint = Octopus.Core.Model.Machines.Endpoints.KubernetesTentacleEndpoint;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers
{
    /// <summary>
    /// Each instance is tied to one script run result and one set of execution target details,
    /// which callers supply through the Factory delegate at the end of the class.
    /// </summary>
    public class KubernetesTentacleMachineUpdater : IMachineEntityUpdater
    {
        private readonly IKubernetesAgentUpgradeManager kubernetesAgentUpgradeManager;
        private readonly IScriptRunResult scriptResult;
        private readonly ILogger logger;
        private readonly IStreamConnectionManager<global::Octopus.Observability.MessageContracts.ClientToServerStream, global::Octopus.Observability.MessageContracts.ServerToClientStream> streamConnectionManager;
        private readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        private readonly ExecutionTargetDetails executionTargetDetails;

        public KubernetesTentacleMachineUpdater(
            IKubernetesAgentUpgradeManager kubernetesAgentUpgradeManager,
            IScriptRunResult scriptResult,
            ILogger logger,
            IStreamConnectionManager<global::Octopus.Observability.MessageContracts.ClientToServerStream, global::Octopus.Observability.MessageContracts.ServerToClientStream> streamConnectionManager,
            IUnitOfWorkExecutor unitOfWorkExecutor,
            ExecutionTargetDetails executionTargetDetails)
        {
            this.kubernetesAgentUpgradeManager = kubernetesAgentUpgradeManager;
            this.scriptResult = scriptResult;
            this.logger = logger;
            this.streamConnectionManager = streamConnectionManager;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.executionTargetDetails = executionTargetDetails;
        }

        public async Task UpdateWhenOnline(Machine machine, MachineStatus machineStatus, CancellationToken cancellationToken)
        {
            // The pattern both rejects other endpoint types and binds the typed endpoint whose
            // agent details are replaced further down.
            if (machine.Endpoint is not KubernetesTentacleEndpoint kubernetesTentacleEndpoint)
            {
                throw new InvalidOperationException("KubernetesTentacleHealthProvider is unable to update a machine that is not a Kubernetes Tentacle");
            }

            var agentInformation = scriptResult.GetKubernetesAgentInformation();
            // This has to run before KubernetesAgentDetails is reassigned below, because the
            // comparison reads the version stored from the previous health check.
            LogKubernetesAgentVersionChanges(agentInformation, kubernetesTentacleEndpoint, machine.Id, machine.Health?.LastChecked);

            // When the script reported no agent information, the upgrade manager is not consulted
            // and the status is NotAvailable.
            var upgradeStatus = agentInformation != null
                ? await kubernetesAgentUpgradeManager.GetUpgradeStatus(machine, agentInformation.AgentVersion, cancellationToken)
                : UpgradeStatus.NotAvailable;
            var kubernetesMonitorStatus = await IsKubernetesMonitorConnected(machine, cancellationToken);
            // Unlike the agent upgrade status, this is requested even when no agent information
            // was reported, in which case a null controller version is passed.
            var permissionsControllerStatus = await kubernetesAgentUpgradeManager.GetPermissionsControllerUpgradeStatus(machine, agentInformation?.OctopusPermissionsControllerVersion, cancellationToken);
            // Missing agent information clears any previously stored details instead of keeping
            // the old ones.
            kubernetesTentacleEndpoint.KubernetesAgentDetails = agentInformation != null
                ? new KubernetesAgentDetails(
                    agentInformation.AgentVersion,
                    agentInformation.TentacleVersion,
                    upgradeStatus,
                    permissionsControllerStatus,
                    agentInformation.HelmReleaseName,
                    agentInformation.KubernetesNamespace,
                    agentInformation.KubernetesMonitorEnabled,
                    kubernetesMonitorStatus,
                    agentInformation.OctopusPermissionsControllerVersion)
                : null;

            var operatingSystemDetails = scriptResult.GetOperatingSystemDetails();
            var hasLatestCalamariVersion = scriptResult.HasLatestCalamariVersion();
            var tentacleInformation = scriptResult.GetTentacleInformation();

            if (operatingSystemDetails != null)
            {
                machine.UpdateOperatingSystemDetails(operatingSystemDetails);
            }

            var precheck = Server.ExecutionsV2.AntiCorruptionLayer.Mappers.MapFromExecutionTargetDetailsToMachinePrecheck.Map(executionTargetDetails);
            // The agent version passed here is null when no agent information was reported, and
            // the upgrade status matches the one stored on the endpoint.
            machine.Online(
                machineStatus,
                agentInformation?.AgentVersion,
                upgradeStatus,
                hasLatestCalamariVersion,
                tentacleInformation.CertificateSignatureAlgorithm,
                tentacleInformation.DotNetFrameworkDescription, 
                precheck);
        }

        /// <summary>
        /// Returns NotRegistered when no monitor is stored for this machine in its space. Otherwise
        /// it returns Online or Offline, depending on whether the stream connection manager reports
        /// a connection for that monitor.
        /// </summary>
        private async Task<KubernetesMonitorStatus> IsKubernetesMonitorConnected(Machine machine, CancellationToken cancellationToken) => await unitOfWorkExecutor.Execute<IDocumentStore<KubernetesMonitor, KubernetesMonitorId>, KubernetesMonitorStatus>(
            async (kubernetesMonitorDocumentStore, ct) =>
            {
                var kubernetesMonitorForMachine = await kubernetesMonitorDocumentStore.Query()
                    .Where(l => l.SpaceId == machine.SpaceId && l.MachineId == machine.Id.ToMachineId())
                    .SingleOrDefaultAsync(ct);

                if (kubernetesMonitorForMachine is null)
                {
                    return KubernetesMonitorStatus.NotRegistered;
                }

                // The connection is keyed by the monitor's installation id, not by the machine id,
                // so the monitor document is needed to find it.
                var streamConnectionId = StreamConnectionId.FromKubernetesMonitorInstallationId(kubernetesMonitorForMachine.InstallationId);

                return await streamConnectionManager.ConnectionExistsAnywhere(streamConnectionId, ct)
                    ? KubernetesMonitorStatus.Online
                    : KubernetesMonitorStatus.Offline;
            },
            cancellationToken,
            "IsKubernetesMonitorConnected");

        /// <summary>
        /// Logs only when new information exists, a version was stored earlier, and the two differ,
        /// so a first health check logs nothing. For example, a change from 1.2.0 to 1.3.0 is
        /// logged with version.from 1.2.0 and version.to 1.3.0 as structured properties under
        /// LogConstants.LogContextNamespace, along with the new Tentacle version, the machine id
        /// and the time of the previous check.
        /// </summary>
        void LogKubernetesAgentVersionChanges(KubernetesAgentHealthCheckInformation latestAgentInformation, KubernetesTentacleEndpoint tentacleEndpoint, string machineId, DateTimeOffset? healthLastChecked)
        {
            if (latestAgentInformation == null || tentacleEndpoint.KubernetesAgentDetails?.AgentVersion == null)
            {
                return;
            }

            if (!latestAgentInformation.AgentVersion.Equals(tentacleEndpoint.KubernetesAgentDetails.AgentVersion))
            {
                logger.ForContext(LogConstants.LogContextNamespace + ".version.from", tentacleEndpoint.KubernetesAgentDetails.AgentVersion)
                    .ForContext(LogConstants.LogContextNamespace + ".version.to", latestAgentInformation.AgentVersion)
                    .ForContext(LogConstants.LogContextNamespace + ".tentacle.version.to", latestAgentInformation.TentacleVersion)
                    .ForContext(LogConstants.LogContextNamespace + ".machine_id", machineId)
                    .Information("Detected a change in the Agent version since the last health check. Last checked on {MachineLastHealthCheck}", healthLastChecked);
            }
        }

        /// <summary>
        /// Lets callers create an updater for a given script result and execution target details,
        /// while the remaining constructor dependencies come from elsewhere.
        /// </summary>
        public delegate KubernetesTentacleMachineUpdater Factory(IScriptRunResult scriptResult, ExecutionTargetDetails executionTargetDetails);
    }
}
