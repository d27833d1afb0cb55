/*
 * Builds the ExecutionDto that presents a deployment as an execution. The type is fixed to
 * Deployment, and the raw deployment, project and release id values become the execution, owner
 * and snapshot ids through the tiny-type conversions.
 */
using Octopus.Core.Model.Projects;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DebugModeValue;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromDeploymentToExecutionDto
{
    public static ExecutionDto Map(Deployment deployment)
    {
        // The remaining ids, machine lists, retention period and option flags are copied as they
        // are. The debug mode is sent as its ToString text wrapped in DebugModeValue, so the
        // receiver gets a text value rather than the core type.
        return new ExecutionDto(
            deployment.Id.Value.ToModellingExecutionId(),
            ExecutionType.Deployment,
            deployment.ProjectId.Value.ToExecutionOwnerId(),
            deployment.ReleaseId.Value.ToExecutionSnapshotId(),
            deployment.SpaceId,
            deployment.ProjectId,
            deployment.EnvironmentId,
            deployment.TenantId,
            deployment.ChannelId,
            deployment.DeployedById,
            deployment.TaskId,
            deployment.SkipActions,
            deployment.SpecificMachineIds,
            deployment.ExcludedMachineIds,
            deployment.UseGuidedFailure,
            deployment.ForcePackageDownload,
            deployment.ForcePackageRedeployment,
            deployment.FailTargetDiscovery,
            new DebugModeValue(deployment.DebugMode.ToString()),
            deployment.TentacleRetentionPeriod,
            deployment.ManifestVariableSetId
        );
    }
}
