/*
 * Maps one deprovisioning-marked-as-successful event to a single analytics event. The result is
 * stamped with the current UTC time from the injected clock and copies the environment and project
 * ids from the source.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.EphemeralEnvironments.MessageContracts;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders;
using Octopus.Time;

namespace Octopus.Core.Features.EphemeralEnvironments.Telemetry.Events.Builders
{
    public class ProjectDeprovisioningMarkedAsSuccessfulForEphemeralEnvironmentAnalyticsEventsBuilder : IBuildAnalyticsEvents<ProjectDeprovisioningMarkedAsSuccessfulForEphemeralEnvironmentEvent, ProjectDeprovisioningMarkedAsSuccessfulForEphemeralEnvironmentAnalyticsEvent>
    {
        readonly IClock clock;

        public ProjectDeprovisioningMarkedAsSuccessfulForEphemeralEnvironmentAnalyticsEventsBuilder(IClock clock)
        {
            this.clock = clock;
        }

        public async Task<IReadOnlyList<ProjectDeprovisioningMarkedAsSuccessfulForEphemeralEnvironmentAnalyticsEvent>> Build(
            ProjectDeprovisioningMarkedAsSuccessfulForEphemeralEnvironmentEvent source, CancellationToken cancellationToken)
        {
            // Build does no asynchronous work. Awaiting an already completed task keeps the async
            // Task signature the interface requires.
            await Task.CompletedTask;

            // The timestamp is read when Build runs, not taken from the source event. The returned
            // list always has exactly one element.
            return [new ProjectDeprovisioningMarkedAsSuccessfulForEphemeralEnvironmentAnalyticsEvent(
                clock.GetUtcTime(),
                source.EnvironmentId,
                source.ProjectId)];
        }
    }
}
