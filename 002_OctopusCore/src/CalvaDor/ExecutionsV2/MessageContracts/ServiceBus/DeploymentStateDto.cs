using System.Collections.Generic;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// Where an execution's plan stands: the steps still planned (in order) and those running, the
/// packages and Git resources acquired, the retention still to run, and the offline drop targets
/// whose artifacts are to be collected.
/// </summary>
public record DeploymentStateDto(
    bool IsInitialized,
    bool FailureEncountered,
    Queue<PlannedStepDto> PlannedSteps,
    List<PlannedStepDto> CurrentSteps,
    AcquiredPackageMapDto AcquiredPackages,
    AcquiredGitResourceMapDto AcquiredGitResources,
    List<RequiredRetentionProcessingDto> RetentionProcessing,
    bool IsRetentionStepPlanned,
    List<string> OfflineArtifactTargetIds,
    bool IsOfflineArtifactStepPlanned);
