/*
 * Read-only view of one execution: its id, type, owner, snapshot, space, project, environment,
 * tenant and task id. It also lists the actions to skip and the machines to include or exclude.
 * Its run options are guided failure, forced package download and redeployment, target discovery
 * failure, debug mode, tentacle retention period and manifest variable set. It also declares deep
 * cloning and equality against other IExecution instances.
 */
using Octopus.Data.Model.Cloning;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DebugModeValue;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.ExecutionsV2.Executions
{
    public interface IExecution : IDeepCloneable<IExecution>, System.IEquatable<IExecution>
    {
        ModellingExecutionId Id { get; }
        ExecutionType ExecutionType { get; }
        ExecutionOwnerId ExecutionOwnerId { get; }
        ExecutionSnapshotId ExecutionSnapshotId { get; }
        SpaceId SpaceId { get; }
        ProjectId ProjectId { get; }
        DeploymentEnvironmentId EnvironmentId { get; }
        TenantId TenantId { get; }
        ReferenceCollection SkipActions { get; }
        ReferenceCollection SpecificMachineIds { get; }
        ReferenceCollection ExcludedMachineIds { get; }
        string TaskId { get; }

        string DeployedById { get; }
        bool UseGuidedFailure { get; }
        bool ForcePackageDownload { get; }
        bool ForcePackageRedeployment { get; }
        bool FailTargetDiscovery { get; }
        DebugModeValue DebugMode { get; }
        RetentionPeriod TentacleRetentionPeriod { get; }
        string ManifestVariableSetId { get; }
    }
}
