/*
 * Converts a planning DeploymentState into a DeploymentStateDto by handing each nested part to its
 * own mapper: planned and current steps, retention processing, acquired packages and acquired Git
 * resources. Flags and offline target ids are passed through as they are.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.Model.Planning;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers
{
    public static class MapFromExecutionsDeploymentStateToDeploymentStateDto
    {
        public static DeploymentStateDto Map(DeploymentState deploymentState)
        {
            // Planned steps go into a Queue, so their source order becomes the DTO's dequeue
            // order; current steps become a plain list.
            var plannedSteps = new Queue<PlannedStepDto>(deploymentState.PlannedSteps.Select(MapFromExecutionsPlannedStepToPlannedStepDto.Map));
            var currentSteps = deploymentState.CurrentSteps
                .Select(MapFromExecutionsPlannedStepToPlannedStepDto.Map)
                .ToList();

            // Each required retention entry is converted by its own mapper, and the result is
            // materialised into a list.
            var plannedRetentionProcessing = deploymentState.RetentionProcessing
                .Select(MapFromExecutionsRequiredRetentionProcessingToRequiredRetentionProcessingDto.Map).ToList();

            // Packages and Git resources come from the same acquired-artifact model type, but each
            // uses a separate mapper.
            return new DeploymentStateDto(deploymentState.IsInitialized, deploymentState.FailureEncountered, plannedSteps, currentSteps,
                MapFromExecutionsAcquiredArtifactMapToAcquiredPackageMapDto.Map(deploymentState.AcquiredPackages), MapFromExecutionsAcquiredArtifactMapToAcquiredGitResourceMapDto.Map(deploymentState.AcquiredGitResources), plannedRetentionProcessing, deploymentState.IsRetentionStepPlanned, deploymentState.OfflineArtifactTargetIds, deploymentState.IsOfflineArtifactStepPlanned);
        }
    }
}
