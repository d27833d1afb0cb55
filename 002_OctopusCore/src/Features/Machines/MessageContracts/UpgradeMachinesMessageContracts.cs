/*
 * Commands asking for machines, deployment targets or workers to be upgraded, each answered with
 * the tasks that were queued. Every input is optional. The targets and workers commands add an
 * environment or a worker pool id on top of the shared policy, space and machine id filters. The
 * targets and workers responses reuse the Tasks array from UpgradeMachinesResponse.
 */
#nullable enable
using System;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.WorkerPools;
using Octopus.Core.Model.MachinePolicies;

namespace Octopus.Core.Features.Machines.MessageContracts
{
    [ExperimentalAttribute]
    [MessageContract]
    public class UpgradeMachinesCommand : ICommand<UpgradeMachinesCommand, UpgradeMachinesResponse>
    {
        [Optional] public SpaceId SpaceId { get; set; } = default!;
        [Optional] public MachinePolicyId MachinePolicyId { get; set; } = default!;
        /// <summary>
        /// Machine ids are plain strings rather than typed ids. The default is an empty array, not
        /// null, so callers can enumerate it without a null check.
        /// </summary>
        [Optional] public string[] MachineIds { get; set; } = Array.Empty<string>();

        /// <summary>
        /// When the caller leaves this unset, the request is treated as UpgradeRequired.
        /// </summary>
        [Optional] public UpgradeLevel UpgradeLevel { get; set; } = UpgradeLevel.UpgradeRequired;
    }

    [ExperimentalAttribute]
    [MessageContract]
    public class UpgradeMachinesResponse
    {
        /// <summary>
        /// Starts as an empty array, so a response with no queued tasks still serialises a list
        /// instead of null.
        /// </summary>
        [Optional] public TaskResource[] Tasks { get; set; } = Array.Empty<TaskResource>();
    }

    [ExperimentalAttribute]
    [MessageContract]
    public class UpgradeTargetsCommand : ICommand<UpgradeTargetsCommand, UpgradeTargetsResponse>
    {
        [Optional] public SpaceId SpaceId { get; set; } = default!;
        [Optional] public MachinePolicyId MachinePolicyId { get; set; } = default!;
        /// <summary>
        /// This is the only field separating this command from UpgradeMachinesCommand. The other
        /// fields and defaults are the same.
        /// </summary>
        [Optional] public DeploymentEnvironmentId TargetEnvironmentId{ get; set; } = default!;
        [Optional] public string[] MachineIds { get; set; } = Array.Empty<string>();

        [Optional] public UpgradeLevel UpgradeLevel { get; set; } = UpgradeLevel.UpgradeRequired;
    }

    /// <summary>
    /// Inherits Tasks unchanged, so its shape matches UpgradeMachinesResponse.
    /// </summary>
    [MessageContract]
    public class UpgradeTargetsResponse : UpgradeMachinesResponse
    {
    }

    [ExperimentalAttribute]
    [MessageContract]
    public class UpgradeWorkersCommand : ICommand<UpgradeWorkersCommand, UpgradeWorkersResponse>
    {
        [Optional] public SpaceId SpaceId { get; set; } = default!;
        [Optional] public MachinePolicyId MachinePolicyId { get; set; } = default!;
        /// <summary>
        /// The worker pool id takes the place that the environment id holds in the targets command.
        /// </summary>
        [Optional] public WorkerPoolId WorkerPoolId { get; set; } = default!;
        [Optional] public string[] MachineIds { get; set; } = Array.Empty<string>();

        [Optional] public UpgradeLevel UpgradeLevel { get; set; } = UpgradeLevel.UpgradeRequired;
    }

    [MessageContract]
    public class UpgradeWorkersResponse : UpgradeMachinesResponse
    {
    }
}
