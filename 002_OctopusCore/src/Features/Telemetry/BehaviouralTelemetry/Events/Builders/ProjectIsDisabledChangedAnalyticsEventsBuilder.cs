/*
 * Maps a project disabled-state change into one analytics event. It copies who performed the
 * change, the project and the space, and stamps the event with the clock's current UTC time.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Projects.MessageContracts;
using Octopus.Time;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders
{
    public class
        ProjectIsDisabledChangedAnalyticsEventsBuilder : IBuildAnalyticsEvents<ProjectIsDisabledChangedEvent,
            ProjectIsDisabledChangedAnalyticsEvent>
    {
        readonly IClock clock;

        public ProjectIsDisabledChangedAnalyticsEventsBuilder(IClock clock) =>
            this.clock = clock;

        public async Task<IReadOnlyList<ProjectIsDisabledChangedAnalyticsEvent>> Build(ProjectIsDisabledChangedEvent source,
            CancellationToken cancellationToken)
        {
            // A completed task is awaited only so the method fits the async interface.
            await Task.CompletedTask;

            return [new ProjectIsDisabledChangedAnalyticsEvent(source.PerformedBy, source.ProjectId,
                source.SpaceId,
                clock.GetUtcTime())];
        }
    }
}
