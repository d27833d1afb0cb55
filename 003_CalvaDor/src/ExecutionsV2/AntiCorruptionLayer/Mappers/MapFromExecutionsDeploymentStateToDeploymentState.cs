/*
 * Rebuilds a core DeploymentState from the execution-side one: steps and retention entries go
 * through their own mappers, both acquired maps through new instances of the generic map mapper
 * subclasses, and flags are copied directly.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Projects;
using ExecutionsDeploymentState = CalvaDor.ExecutionsV2.Model.Planning.DeploymentState;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromExecutionsDeploymentStateToDeploymentState
{
    public static DeploymentState Map(ExecutionsDeploymentState deploymentState)
    {
        // Planned steps are enqueued in source order, so the first planned step is the first
        // dequeued.
        var mappedToRunStepsById = new Queue<PlannedStep>(deploymentState.PlannedSteps.Select(MapFromExecutionsPlannedStepToPlannedStep.Map));
        var mappedCurrentStepsById = deploymentState.CurrentSteps.Select(MapFromExecutionsPlannedStepToPlannedStep.Map).ToList();
        var mappedRetentionProcessing = deploymentState.RetentionProcessing.Select(MapFromExecutionsRequiredRetentionProcessingToRequiredRetentionProcessing.Map).ToList();

        // Step and retention lists are built eagerly beforehand, so the new state holds no
        // deferred queries over the source.
        var mappedDeploymentState = new DeploymentState
        {
            IsInitialized = deploymentState.IsInitialized,
            FailureEncountered = deploymentState.FailureEncountered,
            PlannedSteps = mappedToRunStepsById,
            CurrentSteps = mappedCurrentStepsById,
            AcquiredPackages = new MapFromExecutionsAcquirePackageMapToAcquirePackageMap().Map(deploymentState.AcquiredPackages),
            AcquiredGitResources =
                new MapFromExecutionsAcquireGitResourceMapToAcquireGitResourceMap().Map(deploymentState.AcquiredGitResources),
            RetentionProcessing = mappedRetentionProcessing,
            IsRetentionStepPlanned = deploymentState.IsRetentionStepPlanned,
            IsOfflineArtifactStepPlanned = deploymentState.IsOfflineArtifactStepPlanned
        };

        // Target ids are added one by one to the collection the new state exposes, since the
        // initializer does not set that property.
        foreach (var offlineArtifactTargetId in deploymentState.OfflineArtifactTargetIds)
        {
            mappedDeploymentState.OfflineArtifactTargetIds.Add(offlineArtifactTargetId);
        }

        return mappedDeploymentState;
    }
}
