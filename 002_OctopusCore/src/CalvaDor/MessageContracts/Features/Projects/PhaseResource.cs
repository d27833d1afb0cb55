using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// A phase of a lifecycle as the API carries it: the environments it deploys to automatically and
/// those it may deploy to, how many must be reached before a release moves on, whether it may be
/// skipped or takes priority, and its own retention periods (when it overrides the lifecycle's).
/// </summary>
public class PhaseResource
{
    public string Id { get; set; } = default!;

    public string Name { get; set; } = default!;

    public ReferenceCollection<DeploymentEnvironmentId> AutomaticDeploymentTargets { get; set; } = new();

    public ReferenceCollection<DeploymentEnvironmentId> OptionalDeploymentTargets { get; set; } = new();

    public int MinimumEnvironmentsBeforePromotion { get; set; }

    public bool IsOptionalPhase { get; set; }

    public bool IsPriorityPhase { get; set; }

    public RetentionPeriod? ReleaseRetentionPolicy { get; set; }

    public RetentionPeriod? TentacleRetentionPolicy { get; set; }
}
