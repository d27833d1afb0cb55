/*
 * Converts a project-provisioning-retried message for an ephemeral environment into exactly one
 * analytics event. The event is stamped with the clock's UTC time and records only the environment
 * and project ids.
 */
using Octopus.Core.Features.EphemeralEnvironments.MessageContracts;
using Octopus.Time;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders;

public class ProjectProvisioningRetriedForEphemeralEnvironmentAnalyticsEventsBuilder : IBuildAnalyticsEvents<ProjectProvisioningRetriedForEphemeralEnvironmentEvent,
    ProjectProvisioningRetriedForEphemeralEnvironmentAnalyticsEvent>
{
    private readonly IClock clock;

    public ProjectProvisioningRetriedForEphemeralEnvironmentAnalyticsEventsBuilder(IClock clock)
    {
        this.clock = clock;
    }

    public async Task<IReadOnlyList<ProjectProvisioningRetriedForEphemeralEnvironmentAnalyticsEvent>> Build(
        ProjectProvisioningRetriedForEphemeralEnvironmentEvent source,
        CancellationToken cancellationToken)
    {
        // No asynchronous work is done here. The await exists for the async signature, and the
        // array always holds one event.
        await Task.CompletedTask;
        return new[]
        {
            new ProjectProvisioningRetriedForEphemeralEnvironmentAnalyticsEvent(
                clock.GetUtcTime(),
                source.EnvironmentId,
                source.ProjectId)
        };
    }
}
