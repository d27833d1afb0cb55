/*
 * Maps a machine disabled-state change into a single analytics event. It copies who performed the
 * change, the machine and the space, and stamps the event with the clock's current UTC time.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Machines.MessageContracts;
using Octopus.Time;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders
{
    public class
        MachineIsDisabledChangedAnalyticsEventsBuilder : IBuildAnalyticsEvents<MachineIsDisabledChangedEvent,
            MachineIsDisabledChangedAnalyticsEvent>
    {
        readonly IClock clock;

        public MachineIsDisabledChangedAnalyticsEventsBuilder(IClock clock) =>
            this.clock = clock;

        public async Task<IReadOnlyList<MachineIsDisabledChangedAnalyticsEvent>> Build(MachineIsDisabledChangedEvent source,
                                                                                     CancellationToken cancellationToken)
        {
            // Awaits an already completed task only to fit the async interface; nothing here runs
            // asynchronously.
            await Task.CompletedTask;

            return [new MachineIsDisabledChangedAnalyticsEvent(source.PerformedBy, source.MachineId, source.SpaceId,
                                                               clock.GetUtcTime())];
        }
    }
}
