/*
 * Copies each field of an ExecutionDto into a new Execution with no conversion, defaults or
 * checks, so any null or empty value in the message reaches the domain object as it is.
 */
using Octopus.Core.ExecutionsV2.Executions;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers
{
    public class MapFromExecutionDtoToExecution
    {
        public static Execution Map(ExecutionDto executionDto)
        {
            // Arguments are matched by position, so adding or reordering a constructor parameter
            // means updating this list in the same order.
            return new Execution(
                executionDto.ExecutionId,
                executionDto.ExecutionType,
                executionDto.ExecutionOwnerId,
                executionDto.ExecutionSnapshotId,
                executionDto.SpaceId,
                executionDto.ProjectId,
                executionDto.EnvironmentId,
                executionDto.TenantId,
                executionDto.SkipActions,
                executionDto.SpecificMachineIds,
                executionDto.ExcludedMachineIds,
                executionDto.DeployedById,
                executionDto.TaskId,
                executionDto.UseGuidedFailure,
                executionDto.ForcePackageDownload,
                executionDto.ForcePackageRedeployment,
                executionDto.FailTargetDiscovery,
                executionDto.DebugMode,
                executionDto.TentacleRetentionPeriod,
                executionDto.ManifestVariableSetId);
        }
    }
}
