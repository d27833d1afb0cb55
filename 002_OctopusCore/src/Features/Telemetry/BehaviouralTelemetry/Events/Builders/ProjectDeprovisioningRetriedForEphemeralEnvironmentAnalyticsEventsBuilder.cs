/*
 * Converts a project-deprovisioning-retried message for an ephemeral environment into exactly one
 * analytics event. The event is stamped with the clock's UTC time and carries only the environment
 * and project ids, with no runbook run id.
 */
using Octopus.Core.Features.EphemeralEnvironments.MessageContracts;
using Octopus.Time;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders;

public class ProjectDeprovisioningRetriedForEphemeralEnvironmentAnalyticsEventsBuilder : IBuildAnalyticsEvents<ProjectDeprovisioningRetriedForEphemeralEnvironmentEvent,
    ProjectDeprovisioningRetriedForEphemeralEnvironmentAnalyticsEvent>
{
    private readonly IClock clock;

    public ProjectDeprovisioningRetriedForEphemeralEnvironmentAnalyticsEventsBuilder(IClock clock)
    {
        this.clock = clock;
    }

    public async Task<IReadOnlyList<ProjectDeprovisioningRetriedForEphemeralEnvironmentAnalyticsEvent>> Build(
        ProjectDeprovisioningRetriedForEphemeralEnvironmentEvent source,
        CancellationToken cancellationToken)
    {
        // No real asynchronous work happens here. The completed-task await only satisfies the
        // async signature, and exactly one event is returned.
        await Task.CompletedTask;
        return new[]
        {
            new ProjectDeprovisioningRetriedForEphemeralEnvironmentAnalyticsEvent(
                clock.GetUtcTime(),
                source.EnvironmentId,
                source.ProjectId)
        };
    }
}
