/*
 * Copies a project DeploymentState into the Executions planning DeploymentState. Each planned
 * step, current step and retention-processing entry goes through its own mapper. The acquired
 * package and Git resource maps get fresh mapper instances, and the boolean flags are copied
 * directly.
 */
using CalvaDor.ExecutionsV2.Model.Planning;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromDeploymentStateToExecutionsDeploymentState
{
    public static DeploymentState Map(Core.Model.Projects.DeploymentState deploymentState)
    {
        // Planned steps go into a queue in their source order, so the first planned step is the
        // first one dequeued.
        var plannedSteps = new Queue<Core.ExecutionsV2.Planning.PlannedStep>(deploymentState.PlannedSteps.Select(MapFromPlannedStepToExecutionsPlannedStep.Map));
        // Current steps and retention entries are materialised as lists right away rather than
        // left as lazy sequences.
        var currentSteps = deploymentState.CurrentSteps.Select(MapFromPlannedStepToExecutionsPlannedStep.Map).ToList();
        var requiredRetentionProcessing = deploymentState.RetentionProcessing.Select(MapFromRequiredRetentionProcessingToExecutionsRequiredRetentionProcessing.Map).ToList();
        var executionsDeploymentState = new DeploymentState
        {
            IsInitialized = deploymentState.IsInitialized,
            FailureEncountered = deploymentState.FailureEncountered,
            PlannedSteps = plannedSteps,
            CurrentSteps = currentSteps,
            AcquiredPackages = new MapFromAcquiredPackageMapToExecutionsAcquiredPackageMap().Map(deploymentState.AcquiredPackages),
            AcquiredGitResources = new MapFromAcquiredGitResourceMapToExecutionsAcquiredGitResourceMap().Map(deploymentState.AcquiredGitResources),
            RetentionProcessing = requiredRetentionProcessing,
            IsRetentionStepPlanned = deploymentState.IsRetentionStepPlanned,
            IsOfflineArtifactStepPlanned = deploymentState.IsOfflineArtifactStepPlanned
        };

        // OfflineArtifactTargetIds is not assigned in the initializer. Each id is added one by one
        // to the collection the new state already holds.
        foreach (var offlineArtifactState in deploymentState.OfflineArtifactTargetIds)
        {
            executionsDeploymentState.OfflineArtifactTargetIds.Add(offlineArtifactState);
        }

        return executionsDeploymentState;
    }
}
