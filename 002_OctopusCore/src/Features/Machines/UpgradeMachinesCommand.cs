/*
 * Turns the three upgrade commands into repository filters and handles each command. A handler
 * loads the matching deployment targets, workers, or both from the upgradeable-machine repository
 * and merges them into one Machine array. It then passes that array, with the command's space, to
 * the shared base class to create the upgrade tasks, which it returns in the response. Filter
 * fields a command does not carry stay null, and the query helpers treat null as no restriction.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Machines.MessageContracts;
using Octopus.Core.Features.ServerTasks;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Workers;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.Features.Machines
{
    public static class UpgradeMachinesCommandExtensionMethods
    {
        /// <summary>
        /// UpgradeMachinesCommand has no environment, so EnvironmentId stays null and targets in
        /// any environment qualify.
        /// </summary>
        public static UpgradeableDeploymentTargetsFilter ToUpgradeableDeploymentTargetsFilter(this UpgradeMachinesCommand command)
        {
            // Copying MachineIds replaces the filter's empty-array default. A null array from the
            // command still means no id restriction downstream.
            return new UpgradeableDeploymentTargetsFilter
            {
                SpaceId = command.SpaceId,
                MachineIds = command.MachineIds,
                MachinePolicyId = command.MachinePolicyId,
                UpgradeLevel = command.UpgradeLevel
            };
        }

        /// <summary>
        /// The command's TargetEnvironmentId becomes EnvironmentId, the only field this overload
        /// adds over the one above.
        /// </summary>
        public static UpgradeableDeploymentTargetsFilter ToUpgradeableDeploymentTargetsFilter(this UpgradeTargetsCommand command)
        {
            return new UpgradeableDeploymentTargetsFilter
            {
                SpaceId = command.SpaceId,
                MachineIds = command.MachineIds,
                MachinePolicyId = command.MachinePolicyId,
                EnvironmentId = command.TargetEnvironmentId,
                UpgradeLevel = command.UpgradeLevel
            };
        }

        /// <summary>
        /// WorkerPoolId stays null here, so workers in any pool qualify.
        /// </summary>
        public static UpgradeableWorkersFilter ToUpgradeableWorkersFilter(this UpgradeMachinesCommand command)
        {
            return new UpgradeableWorkersFilter
            {
                SpaceId = command.SpaceId,
                MachineIds = command.MachineIds,
                MachinePolicyId = command.MachinePolicyId,
                UpgradeLevel = command.UpgradeLevel
            };
        }

        /// <summary>
        /// Adds the command's worker pool, limiting the result to workers that belong to that pool.
        /// </summary>
        public static UpgradeableWorkersFilter ToUpgradeableWorkersFilter(this UpgradeWorkersCommand command)
        {
            return new UpgradeableWorkersFilter
            {
                SpaceId = command.SpaceId,
                MachineIds = command.MachineIds,
                MachinePolicyId = command.MachinePolicyId,
                WorkerPoolId = command.WorkerPoolId,
                UpgradeLevel = command.UpgradeLevel
            };
        }

    }

    /// <summary>
    /// Upgrades both kinds of machine. The same command supplies the space, ids, policy and level
    /// to the target query and to the worker query.
    /// </summary>
    public class UpgradeMachinesCommandHandler : BaseUpgradeMachinesCommandHandler, IHandleCommand<UpgradeMachinesCommand, UpgradeMachinesResponse>
    {
        readonly IUpgradeableMachineRepository upgradeableMachineRepository;

        public UpgradeMachinesCommandHandler(
            IUpgradeableMachineRepository upgradeableMachineRepository,
            IMediator mediator,
            IMachineBatcher batcher)
            : base(mediator, batcher)
        {
            this.upgradeableMachineRepository = upgradeableMachineRepository;
        }

        public async Task<UpgradeMachinesResponse> Handle(UpgradeMachinesCommand command, CancellationToken cancellationToken)
        {
            // Awaited before the worker query starts, so the two lookups run one after the other.
            var targets = await upgradeableMachineRepository
                .GetUpgradeableDeploymentTargets(command.ToUpgradeableDeploymentTargetsFilter(), cancellationToken);

            var workers = await upgradeableMachineRepository
                .GetUpgradeableWorkers(command.ToUpgradeableWorkersFilter(), cancellationToken);

            // The cast to Machine gives both lists a common element type, and without it Concat
            // cannot combine a List<DeploymentTarget> with a List<Worker>. Targets come first in
            // the array.
            var machines = targets.Cast<Machine>().Concat(workers).ToArray();

            // The command's space id goes to the base class together with the machines, and an
            // empty array is passed through as it is.
            var tasks = await CreateUpgradeTasksForMachines(command.SpaceId, machines, cancellationToken);

            return new UpgradeMachinesResponse
            {
                Tasks = tasks.ToArray()
            };
        }
    }

    /// <summary>
    /// Upgrades deployment targets only, so workers are never queried.
    /// </summary>
    public class UpgradeTargetsCommandHandler : BaseUpgradeMachinesCommandHandler, IHandleCommand<UpgradeTargetsCommand, UpgradeTargetsResponse>
    {
        readonly IUpgradeableMachineRepository upgradeableMachineRepository;

        public UpgradeTargetsCommandHandler(
            IUpgradeableMachineRepository upgradeableMachineRepository,
            IMediator mediator,
            IMachineBatcher batcher)
            : base(mediator, batcher)
        {
            this.upgradeableMachineRepository = upgradeableMachineRepository;
        }

        public async Task<UpgradeTargetsResponse> Handle(UpgradeTargetsCommand command, CancellationToken cancellationToken)
        {
            var targets = await upgradeableMachineRepository
                .GetUpgradeableDeploymentTargets(command.ToUpgradeableDeploymentTargetsFilter(), cancellationToken);

            // The cast widens the element type to Machine, giving the same kind of array the other
            // handlers pass to the base class.
            var machines = targets.Cast<Machine>().ToArray();

            var tasks = await CreateUpgradeTasksForMachines(command.SpaceId, machines, cancellationToken);

            return new UpgradeTargetsResponse
            {
                Tasks = tasks.ToArray()
            };
        }
    }

    /// <summary>
    /// Upgrades workers only, optionally limited to one worker pool, so deployment targets are
    /// never queried.
    /// </summary>
    public class UpgradeWorkersCommandHandler : BaseUpgradeMachinesCommandHandler, IHandleCommand<UpgradeWorkersCommand, UpgradeWorkersResponse>
    {
        readonly IUpgradeableMachineRepository upgradeableMachineRepository;

        public UpgradeWorkersCommandHandler(
            IUpgradeableMachineRepository upgradeableMachineRepository,
            IMediator mediator,
            IMachineBatcher batcher)
            : base(mediator, batcher)
        {
            this.upgradeableMachineRepository = upgradeableMachineRepository;
        }

        public async Task<UpgradeWorkersResponse> Handle(UpgradeWorkersCommand command, CancellationToken cancellationToken)
        {
            var workers = await upgradeableMachineRepository
                .GetUpgradeableWorkers(command.ToUpgradeableWorkersFilter(), cancellationToken);

            var machines = workers.Cast<Machine>().ToArray();

            var tasks = await CreateUpgradeTasksForMachines(command.SpaceId, machines, cancellationToken);

            return new UpgradeWorkersResponse
            {
                Tasks = tasks.ToArray()
            };
        }
    }
}
