/*
 * Builds an `Execution` of type `Runbook` from a runbook run. The run, runbook and snapshot ids
 * are converted into execution tiny types, and the remaining fields are copied.
 */
using Octopus.Core.ExecutionsV2.Executions;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DebugModeValue;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromRunbookRunToExecution
{
    public static Execution Map(Core.Model.Projects.RunbookRun runbookRun)
    {
        // The arguments are positional and must follow the `Execution` constructor's order.
        // Reordering two arguments of the same type would still compile.
        return new Execution(
            runbookRun.Id.ToModellingExecutionId(),
            ExecutionType.Runbook,
            runbookRun.RunbookId.ToExecutionOwnerId(),
            runbookRun.RunbookSnapshotId.ToExecutionSnapshotId(),
            runbookRun.SpaceId,
            runbookRun.ProjectId,
            runbookRun.EnvironmentId,
            runbookRun.TenantId,
            runbookRun.SkipActions,
            runbookRun.SpecificMachineIds,
            runbookRun.ExcludedMachineIds,
            runbookRun.DeployedById,
            runbookRun.TaskId,
            runbookRun.UseGuidedFailure,
            runbookRun.ForcePackageDownload,
            runbookRun.ForcePackageRedeployment,
            runbookRun.FailTargetDiscovery,
            new DebugModeValue(runbookRun.DebugMode.ToString()),
            runbookRun.TentacleRetentionPeriod,
            runbookRun.ManifestVariableSetId);
    }
}
