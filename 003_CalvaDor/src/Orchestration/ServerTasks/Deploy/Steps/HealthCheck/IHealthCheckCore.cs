/*
 * Supports the health-check step of a deployment. It finds candidate deployment targets for a
 * tenant, environment and role set, filters them by machines already involved in a deployment, and
 * wraps them as Planned entries. It also adjusts the included, excluded and re-included machine
 * sets based on the variable dictionary. The update methods report machine ids through callbacks
 * rather than return values, so the caller decides what to do with them.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Machines.DeploymentTargets;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Tenants;
using Octostache;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.HealthCheck
{
    public interface IHealthCheckCore
    {
        /// <summary>
        /// Specific and excluded machine id collections are passed separately from roles, so a
        /// caller can name or drop targets by id.
        /// </summary>
        Task<IEnumerable<DeploymentTarget>> GetPossibleMachines(TenantId tenantId, DeploymentEnvironmentId environmentId, IReadOnlyCollection<string> specificMachineIds, IReadOnlyCollection<string> excludedMachineIds, IEnumerable<string> roles, CancellationToken cancellationToken);
        IEnumerable<DeploymentTarget> FilterByMachinesAlreadyInvolvedInADeployment(IEnumerable<DeploymentTarget> machines, VariableDictionary variables);
        bool ShouldIncludeNewMachinesInDeployment(VariableDictionary variables);
        IEnumerable<Planned<DeploymentTarget>> GetMachinePlans(IEnumerable<DeploymentTarget> availableMachines, ITaskLog taskLog);
        void UpdateIncludedMachines(VariableDictionary variables, ICollection<DeploymentTarget> machines, System.Action<IEnumerable<string>> machineIdAction, ITaskLog taskLog);
        /// <summary>
        /// Two callbacks separate the automatically excluded ids from the full included set.
        /// </summary>
        void UpdateExcludedMachines(VariableDictionary variables,
            IEnumerable<DeploymentTarget> machines,
            System.Action<IEnumerable<string>> allAutomaticallyExcludedMachineIdsAction,
            System.Action<IEnumerable<string>> allIncludedMachineIdsAction,
            ITaskLog taskLog);
        void UpdateReIncludedMachines(VariableDictionary variables,
            IEnumerable<DeploymentTarget> machines,
            System.Action<IEnumerable<string>> allAutomaticallyExcludedMachineIdsAction,
            System.Action<IEnumerable<string>> allIncludedMachineIdsAction,
            ITaskLog taskLog);
    }
}
