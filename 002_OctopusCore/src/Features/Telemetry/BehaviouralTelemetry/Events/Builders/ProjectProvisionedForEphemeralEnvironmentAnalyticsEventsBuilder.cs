/*
 * Converts a project-provisioned message for an ephemeral environment into a single analytics
 * event. The event holds the clock's current UTC time, the environment and project ids, and the
 * provisioning runbook run id copied from the message.
 */
using Octopus.Core.Features.EphemeralEnvironments.Telemetry.Events;
using Octopus.Core.Features.EphemeralEnvironments.MessageContracts;
using Octopus.Time;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders;

public class ProjectProvisionedForEphemeralEnvironmentAnalyticsEventsBuilder : IBuildAnalyticsEvents<ProjectProvisionedForEphemeralEnvironmentEvent,
    ProjectProvisionedForEphemeralEnvironmentAnalyticsEvent>
{
    private readonly IClock clock;

    public ProjectProvisionedForEphemeralEnvironmentAnalyticsEventsBuilder(IClock clock)
    {
        this.clock = clock;
    }

    public async Task<IReadOnlyList<ProjectProvisionedForEphemeralEnvironmentAnalyticsEvent>> Build(
        ProjectProvisionedForEphemeralEnvironmentEvent source,
        CancellationToken cancellationToken)
    {
        // The completed-task await performs no I/O, so the method finishes synchronously and
        // always returns one event.
        await Task.CompletedTask;
        return new[]
        {
            new ProjectProvisionedForEphemeralEnvironmentAnalyticsEvent(
                clock.GetUtcTime(),
                source.EnvironmentId,
                source.ProjectId,
                source.ProvisioningRunbookRunId)
        };
    }
}
