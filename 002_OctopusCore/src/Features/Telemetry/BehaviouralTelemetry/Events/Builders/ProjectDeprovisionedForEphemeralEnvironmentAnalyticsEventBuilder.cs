/*
 * Maps an ephemeral environment deprovisioning event into one analytics event. The event carries
 * the environment, project and deprovisioning runbook run ids. It is stamped with the clock's
 * current UTC time, not a time from the source event.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.EphemeralEnvironments.MessageContracts;
using Octopus.Time;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders;

public class ProjectDeprovisionedForEphemeralEnvironmentAnalyticsEventBuilder: IBuildAnalyticsEvents<ProjectDeprovisionedForEphemeralEnvironmentEvent, ProjectDeprovisionedForEphemeralEnvironmentAnalyticsEvent>
{
    readonly IClock clock;

    public ProjectDeprovisionedForEphemeralEnvironmentAnalyticsEventBuilder(IClock clock) => 
        this.clock = clock;

    public async Task<IReadOnlyList<ProjectDeprovisionedForEphemeralEnvironmentAnalyticsEvent>> Build(ProjectDeprovisionedForEphemeralEnvironmentEvent source, CancellationToken cancellationToken)
    {
        // Only fits the async signature; the work is synchronous.
        await Task.CompletedTask;
        return [new ProjectDeprovisionedForEphemeralEnvironmentAnalyticsEvent(source.EnvironmentId, source.ProjectId, source.DeprovisioningRunbookRunId, clock.GetUtcTime())];
    }
}
