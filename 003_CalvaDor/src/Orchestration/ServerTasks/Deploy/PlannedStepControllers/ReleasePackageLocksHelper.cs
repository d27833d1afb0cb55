/*
 * Plans the release of package locks on each machine that received staged packages or Git
 * resources during the deployment. Machine ids come from the plan's acquired state and are loaded
 * in one unit of work. Targets with offline drop endpoints are dropped. Each remaining target is
 * mapped and wrapped in a planned item with its own grouped log block.
 */
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Packages;
using Octopus.Core.Persistence;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers
{
    public class ReleasePackageLocksHelper(
        ITaskLogFactory taskLogFactory,
        IUnitOfWorkExecutor unitOfWorkExecutor,
        IEndpointService endpointService) : IReleasePackageLocksHelper
    {
        /// <summary>
        /// Distinct keeps a machine that appears in both maps from being planned twice. Packages on
        /// {A,B} and resources on {B,C} yield A, B, C.
        /// </summary>
        public async Task<IReadOnlyList<Planned<ReleasePackageLocksPlan>>> GetMachinePlans(ExecutionPlan plan, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            var packagesForMachines = plan.State.AcquiredPackages.StagedPackagesByMachine;
            var resourcesForMachines = plan.State.AcquiredGitResources.StagedPackagesByMachine;

            // We need to get the union of ids(because kubernetes targets will receive a copy of the same package)
            var machineIds = packagesForMachines.Keys.Concat(resourcesForMachines.Keys).Distinct().ToList();

            var machines = await GetTargets(machineIds, cancellationToken);
            return CreateMachinePlans(machines, taskLog);
        }

        private async Task<IReadOnlyList<DeploymentTarget>> GetTargets(IReadOnlyCollection<string> ids, CancellationToken cancellationToken)
        {
            // Ids with no stored target are simply absent from the result. Offline drop targets
            // are filtered out, so they get no release plan.
            return (await unitOfWorkExecutor.Execute<IDocumentStore<DeploymentTarget, string>, IReadOnlyList<DeploymentTarget>>(
                    async (documentStore, _) => await documentStore.TryGetManyAsync(ids, cancellationToken), cancellationToken, nameof(GetTargets)))
                .Where(t => t.Endpoint is not OfflineDropEndpoint)
                .ToList();
        }

        /// <summary>
        /// Each target becomes a plan named after the machine, with a grouped log block under the
        /// given task log.
        /// </summary>
        private IReadOnlyList<Planned<ReleasePackageLocksPlan>> CreateMachinePlans(IReadOnlyList<DeploymentTarget> deploymentTargets, ITaskLog taskLog)
        {
            return deploymentTargets.Select(machine => Planned.Create(new ReleasePackageLocksPlan(MapFromMachineToExecutionsMachine.Map(machine, endpointService)),
                            machine.Name,
                            taskLogFactory.PlanGroupedBlock(taskLog, machine.Name)))
                .ToList();
        }
    }
}
