/*
 * Turns a core runbook run into the executions start DTO. It is marked as a runbook execution,
 * with the runbook as owner and the runbook snapshot as the execution snapshot.
 */
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DebugModeValue;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromRunbookRunToExecutionDto
{
    public static ExecutionDto Map(RunbookRun runbookRun)
    {
        // The arguments are positional, so their order must match the DTO constructor. The slot
        // after the tenant id is always null here, and debug mode travels as the enum's name
        // string wrapped in DebugModeValue.
        return new(
            runbookRun.Id.ToModellingExecutionId(),
            ExecutionType.Runbook,
            runbookRun.RunbookId.ToExecutionOwnerId(),
            runbookRun.RunbookSnapshotId.ToExecutionSnapshotId(),
            runbookRun.SpaceId,
            runbookRun.ProjectId,
            runbookRun.EnvironmentId,
            runbookRun.TenantId,
            null,
            runbookRun.DeployedById,
            runbookRun.TaskId,
            runbookRun.SkipActions,
            runbookRun.SpecificMachineIds,
            runbookRun.ExcludedMachineIds,
            runbookRun.UseGuidedFailure,
            runbookRun.ForcePackageDownload,
            runbookRun.ForcePackageRedeployment,
            runbookRun.FailTargetDiscovery,
            new DebugModeValue(runbookRun.DebugMode.ToString()),
            runbookRun.TentacleRetentionPeriod,
            runbookRun.ManifestVariableSetId);
    }
}
