/*
 * Rebuilds the domain DeploymentState from its service-bus DTO. Planned and current steps,
 * acquired packages, acquired git resources and retention work are mapped through sibling mappers,
 * and the flags are copied as they are.
 */
using Octopus.Core.Model.Projects;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromDeploymentStateDtoToDeploymentState
{
    public static DeploymentState Map(DeploymentStateDto deploymentStateDto)
    {
        // Planned steps go into a queue in DTO order, so the first DTO entry is dequeued first.
        // Current steps stay a plain list in the same order.
        var plannedSteps = new Queue<PlannedStep>(deploymentStateDto.PlannedSteps.Select(MapFromPlannedStepDtoToPlannedStep.Map));
        var currentSteps = deploymentStateDto.CurrentSteps.Select(MapFromPlannedStepDtoToPlannedStep.Map).ToList();

        var retentionProcessings = deploymentStateDto.RetentionProcessing.Select(MapFromRequiredRetentionProcessingDtoToRequiredRetentionProcessing.Map).ToList();
        
        // Packages and git resources are each mapped by a newly created mapper object, because
        // their Map is called on an instance rather than statically.
        var deploymentState = new DeploymentState
        {
            IsInitialized = deploymentStateDto.IsInitialized,
            FailureEncountered = deploymentStateDto.FailureEncountered,
            PlannedSteps = plannedSteps,
            CurrentSteps = currentSteps,
            AcquiredPackages = new MapFromExecutionsAcquiredArtifactMapDtoToAcquirePackageMap().Map(deploymentStateDto.AcquiredPackages),
            AcquiredGitResources =  new MapFromExecutionsAcquiredArtifactMapDtoToAcquireGitResourceMap().Map(deploymentStateDto.AcquiredGitResources),
            RetentionProcessing = retentionProcessings,
            IsRetentionStepPlanned = deploymentStateDto.IsRetentionStepPlanned,
            IsOfflineArtifactStepPlanned = deploymentStateDto.IsOfflineArtifactStepPlanned,
        };

        // Offline artifact target ids are not set in the initializer. They are added afterwards to
        // the collection the new state already exposes, and an empty DTO list leaves that
        // collection as constructed.
        foreach (var deploymentTargetTagset in deploymentStateDto.OfflineArtifactTargetIds)
        {
            deploymentState.OfflineArtifactTargetIds.Add(deploymentTargetTagset);
        }

        return deploymentState;
    }
}
