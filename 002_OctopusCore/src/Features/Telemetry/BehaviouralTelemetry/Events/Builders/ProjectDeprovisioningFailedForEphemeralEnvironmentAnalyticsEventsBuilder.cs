/*
 * Converts a project-deprovisioning-failed message for an ephemeral environment into exactly one
 * analytics event. The event carries the current UTC time from the injected clock, the environment
 * and project ids, and the id of the deprovisioning runbook run.
 */
using Octopus.Core.Features.EphemeralEnvironments.MessageContracts;
using Octopus.Core.Features.EphemeralEnvironments.Telemetry.Events;
using Octopus.Time;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders;

public class ProjectDeprovisioningFailedForEphemeralEnvironmentAnalyticsEventsBuilder : IBuildAnalyticsEvents<ProjectDeprovisioningFailedForEphemeralEnvironmentEvent,
    ProjectDeprovisioningFailedForEphemeralEnvironmentAnalyticsEvent>
{
    private readonly IClock clock;

    public ProjectDeprovisioningFailedForEphemeralEnvironmentAnalyticsEventsBuilder(IClock clock)
    {
        this.clock = clock;
    }

    public async Task<IReadOnlyList<ProjectDeprovisioningFailedForEphemeralEnvironmentAnalyticsEvent>> Build(
        ProjectDeprovisioningFailedForEphemeralEnvironmentEvent source,
        CancellationToken cancellationToken)
    {
        // Awaiting an already completed task lets the method be async without doing any
        // asynchronous work. The result is always a one-element array.
        await Task.CompletedTask;
        return new[]
        {
            new ProjectDeprovisioningFailedForEphemeralEnvironmentAnalyticsEvent(
                clock.GetUtcTime(),
                source.EnvironmentId,
                source.ProjectId,
                source.DeprovisioningRunbookRunId)
        };
    }
}
