/*
 * Selects the machines that a policy-wide health check should visit. Get accepts only
 * MachinePolicy applicability and loads every machine whose MachinePolicyId matches the argument.
 * It then narrows the list in a fixed order: disabled machines are dropped, the health-check
 * support filter runs, only endpoints whose target type is in the shared HashSet are kept, and the
 * tenanted team-permissions filter runs last. This class itself logs counts only for the matching
 * stage and the disabled stage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Model.Policies;
using Octopus.Core.Model.ServerTasks.HealthChecks;
using Octopus.Core.Persistence;
using Octopus.Diagnostics;
using Octopus.Kubernetes;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck
{
    public static class HealthCheckMachineQueryConstants
    {
        /// <summary>
        /// Endpoint types that a machine-policy health check covers: SSH, polling and listening
        /// tentacles, offline drops and the Kubernetes tentacle.
        /// IncludeMachinePolicyHealthCheckedMachines removes any other type.
        /// </summary>
        public static readonly HashSet<DeploymentTargetType> MachinePolicyHealthCheckedTargetTypes = new HashSet<DeploymentTargetType>
        {
            DeploymentTargetType.Ssh, PollingTentacleEndpoint.PollingTentacleDeploymentTargetType, ListeningTentacleEndpoint.ListeningTentacleDeploymentTargetType,
            OfflineDropEndpoint.OfflineDropDeploymentTargetType, KubernetesConstants.KubernetesTentacleDeploymentTargetType
        };
    }

    public class HealthCheckMachinePolicyQuery : IHealthCheckApplicableMachinesQuery
    {
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        readonly TargetsNotSupportingHealthCheckFilter targetsNotSupportingHealthCheckFilter;
        readonly TenantedTargetsNotSupportedByTeamPermissionsFilter tenantedTargetsNotSupportedByTeamPermissionsFilter;

        public HealthCheckMachinePolicyQuery(IUnitOfWorkExecutor unitOfWorkExecutor,
            TargetsNotSupportingHealthCheckFilter targetsNotSupportingHealthCheckFilter,
            TenantedTargetsNotSupportedByTeamPermissionsFilter tenantedTargetsNotSupportedByTeamPermissionsFilter)
        {
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.targetsNotSupportingHealthCheckFilter = targetsNotSupportingHealthCheckFilter;
            this.tenantedTargetsNotSupportedByTeamPermissionsFilter = tenantedTargetsNotSupportedByTeamPermissionsFilter;
        }

        public async Task<List<Machine>> Get(ServerTaskId taskId, HealthCheckTaskArguments arguments, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            // Rejects any other applicability, such as a single-machine check, which
            // HealthCheckSingleMachineQuery handles.
            if (arguments.HealthCheckApplicability != HealthCheckApplicability.MachinePolicy)
                throw new InvalidOperationException("HealthCheckMachinePolicyQuery can only be used to retrieve machines for a given machine policy");

            var machines = await GetMachinesForMachinePolicy(arguments, taskLog, cancellationToken);

            // Chooses the plural by count: 1 gives "machine", while 0 or 5 give "machines".
            taskLog.Verbose($"Found {machines.Count} matching machine{(machines.Count == 1 ? "" : "s")}");

            var enabledMachines = machines.Where(m => !m.IsDisabled).ToList();
            // For example, 5 matches with 2 disabled leave 3 enabled and log an exclusion of 2.
            // Nothing is logged when none are disabled.
            var disabledCount = machines.Count - enabledMachines.Count;
            if (disabledCount > 0)
                taskLog.Verbose($"Excluding {disabledCount} of these  machine{(disabledCount == 1 ? "" : "s")} as they are disabled");

            IEnumerable<Machine> filteredMachineList = await targetsNotSupportingHealthCheckFilter.Filter(taskId, enabledMachines, taskLog, cancellationToken);
            // Runs after the support filter and before the permissions filter, and turns the
            // sequence into a list.
            filteredMachineList = IncludeMachinePolicyHealthCheckedMachines(filteredMachineList);
            filteredMachineList = await tenantedTargetsNotSupportedByTeamPermissionsFilter.Filter(taskId, filteredMachineList, taskLog, cancellationToken);

            return filteredMachineList.ToList();
        }

        async Task<IReadOnlyList<Machine>> GetMachinesForMachinePolicy(HealthCheckTaskArguments arguments, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            // Starts as an empty list and is replaced inside the unit of work.
            IReadOnlyList<Machine> machines = new List<Machine>();

            await unitOfWorkExecutor.Execute<IMachinesQuery, IDocumentStore<MachinePolicy, string>>(
                async (machinesQuery, machinePolicyDocumentStore, ct) =>
                {
                    // The policy is loaded only so its name can appear in the log. The machine
                    // query below filters on the id from the arguments.
                    var policy = await machinePolicyDocumentStore.GetAsync(arguments.MachinePolicyId, ct);
                    taskLog.Info($"Starting health check for machines with policy: {policy.Name}.");

                    machines = await machinesQuery.FindWhere(m => m.MachinePolicyId == arguments.MachinePolicyId, ct);
                }, cancellationToken, nameof(GetMachinesForMachinePolicy));

            return machines;
        }

        /// <summary>
        /// Keeps a machine only if its endpoint's DeploymentTargetType is in
        /// MachinePolicyHealthCheckedTargetTypes, and the HashSet makes each check a hash lookup.
        /// </summary>
        static List<Machine> IncludeMachinePolicyHealthCheckedMachines(IEnumerable<Machine> machines)
        {
            return machines.Where(machine => HealthCheckMachineQueryConstants.MachinePolicyHealthCheckedTargetTypes.Contains(
                machine.Endpoint.DeploymentTargetType)).ToList();
        }
    }
}
