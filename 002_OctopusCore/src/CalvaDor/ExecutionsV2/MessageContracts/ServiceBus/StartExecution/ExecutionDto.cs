using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DebugModeValue;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;

/// <summary>
/// The run settings of one execution (a deployment or a runbook run) as the start message carries
/// them: what is run and for whom, which actions and machines to skip or use, and the run options.
/// A runbook run has no channel.
/// </summary>
public record ExecutionDto(
    ModellingExecutionId ExecutionId,
    ExecutionType ExecutionType,
    ExecutionOwnerId ExecutionOwnerId,
    ExecutionSnapshotId ExecutionSnapshotId,
    SpaceId SpaceId,
    ProjectId ProjectId,
    DeploymentEnvironmentId EnvironmentId,
    TenantId? TenantId,
    ChannelId? ChannelId,
    string? DeployedById,
    string TaskId,
    ReferenceCollection SkipActions,
    ReferenceCollection SpecificMachineIds,
    ReferenceCollection ExcludedMachineIds,
    bool UseGuidedFailure,
    bool ForcePackageDownload,
    bool ForcePackageRedeployment,
    bool FailTargetDiscovery,
    DebugModeValue DebugMode,
    RetentionPeriod TentacleRetentionPeriod,
    string? ManifestVariableSetId);
