/*
 * Immutable response entry for one deployment in an insights query, pairing its identity, release
 * version, task state and timing with derived metrics such as lead time and recovery figures.
 * Every value is set once through the primary constructor and exposed as a get-only property.
 * Required marks the identity, state and timing fields, and Optional marks the nullable metrics.
 */
using System.ComponentModel.DataAnnotations;
using NodaTime;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.Features.Insights.GetDeployments.MessageContracts;

/// <summary>
/// The constructor places timeSincePreviouslySuccessfulDeployment, timeToRecovery and
/// deploymentsUntilRecovery before previousSuccessfulDeploymentId, while the properties below list
/// PreviousSuccessfulDeploymentId earlier. Callers must therefore follow the parameter list, not
/// the property order.
/// </summary>
public class InsightsDeploymentsForXResponseDeployment(
    DeploymentId id,
    string releaseVersion,
    TaskState taskState,
    Instant queueTime,
    Instant startTime,
    Instant completedTime,
    bool hadGuidedFailure,
    Duration? leadTime,
    string? leadTimeCalculatedFromVersion,
    Duration? timeSincePreviouslySuccessfulDeployment,
    Duration? timeToRecovery,
    int? deploymentsUntilRecovery,
    DeploymentId? previousSuccessfulDeploymentId,
    DeploymentId? recoveredFromFailedDeploymentId,
    string? recoveredFromFailedReleaseVersion)
{
    [Required] public DeploymentId Id { get; } = id;
    [Required] public string ReleaseVersion { get; } = releaseVersion;
    [Required] public TaskState TaskState { get; } = taskState;
    [Required] public Instant QueueTime { get; } = queueTime;
    [Required] public Instant StartTime { get; } = startTime;
    [Required] public Instant CompletedTime { get; } = completedTime;
    [Required] public bool HadGuidedFailure { get; } = hadGuidedFailure;
    [Optional] public Duration? LeadTime { get; } = leadTime;
    public string? LeadTimeCalculatedFromVersion { get; } = leadTimeCalculatedFromVersion;
    [Optional] public Duration? TimeSincePreviouslySuccessfulDeployment { get; } = timeSincePreviouslySuccessfulDeployment;
    [Optional] public DeploymentId? PreviousSuccessfulDeploymentId { get; } = previousSuccessfulDeploymentId;
    [Optional] public Duration? TimeToRecovery { get; } = timeToRecovery;
    [Optional] public int? DeploymentsUntilRecovery { get; } = deploymentsUntilRecovery;
    [Optional] public DeploymentId? RecoveredFromFailedDeploymentId { get; } = recoveredFromFailedDeploymentId;
    [Optional] public string? RecoveredFromFailedReleaseVersion { get; } = recoveredFromFailedReleaseVersion;
}
