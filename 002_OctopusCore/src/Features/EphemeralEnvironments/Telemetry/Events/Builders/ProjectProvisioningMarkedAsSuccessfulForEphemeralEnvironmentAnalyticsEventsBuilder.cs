/*
 * Builds the analytics record for provisioning being marked as successful: one event per source
 * event. Each carries the source's environment and project ids and the injected clock's UTC time
 * at the moment of building.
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
    public class ProjectProvisioningMarkedAsSuccessfulForEphemeralEnvironmentAnalyticsEventsBuilder : IBuildAnalyticsEvents<ProjectProvisioningMarkedAsSuccessfulForEphemeralEnvironmentEvent, ProjectProvisioningMarkedAsSuccessfulForEphemeralEnvironmentAnalyticsEvent>
    {
        readonly IClock clock;

        public ProjectProvisioningMarkedAsSuccessfulForEphemeralEnvironmentAnalyticsEventsBuilder(IClock clock)
        {
            this.clock = clock;
        }

        public async Task<IReadOnlyList<ProjectProvisioningMarkedAsSuccessfulForEphemeralEnvironmentAnalyticsEvent>> Build(
            ProjectProvisioningMarkedAsSuccessfulForEphemeralEnvironmentEvent source, CancellationToken cancellationToken)
        {
            // Nothing is truly awaited here. The completed task only lets the method stay async to
            // match IBuildAnalyticsEvents.
            await Task.CompletedTask;

            // A collection expression builds the one-element list, and its time reflects when the
            // builder ran.
            return [new ProjectProvisioningMarkedAsSuccessfulForEphemeralEnvironmentAnalyticsEvent(
                clock.GetUtcTime(),
                source.EnvironmentId,
                source.ProjectId)];
        }
    }
}
