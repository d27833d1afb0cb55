/*
 * Converts a project-provisioning-failed message for an ephemeral environment into exactly one
 * analytics event. The event carries the clock's UTC time, the environment and project ids, and
 * the id of the provisioning runbook run that failed.
 */
using Octopus.Core.Features.EphemeralEnvironments.MessageContracts;
using Octopus.Core.Features.EphemeralEnvironments.Telemetry.Events;
using Octopus.Time;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders;

public class ProjectProvisioningFailedForEphemeralEnvironmentAnalyticsEventsBuilder : IBuildAnalyticsEvents<ProjectProvisioningFailedForEphemeralEnvironmentEvent,
    ProjectProvisioningFailedForEphemeralEnvironmentAnalyticsEvent>
{
    private readonly IClock clock;

    public ProjectProvisioningFailedForEphemeralEnvironmentAnalyticsEventsBuilder(IClock clock)
    {
        this.clock = clock;
    }

    public async Task<IReadOnlyList<ProjectProvisioningFailedForEphemeralEnvironmentAnalyticsEvent>> Build(
        ProjectProvisioningFailedForEphemeralEnvironmentEvent source,
        CancellationToken cancellationToken)
    {
        // Awaiting the completed task only satisfies the async signature. Nothing is loaded, and a
        // single event is always returned.
        await Task.CompletedTask;
        return new[]
        {
            new ProjectProvisioningFailedForEphemeralEnvironmentAnalyticsEvent(
                clock.GetUtcTime(),
                source.EnvironmentId,
                source.ProjectId,
                source.ProvisioningRunbookRunId)
        };
    }
}
