/*
 * Turns each space-added event into exactly one analytics event with who acted, the space id and
 * the current clock time. No stores are read, so it never returns an empty list.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Resources.Spaces.Events;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Time;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders;

public class SpaceAddedAnalyticsEventBuilder : IBuildAnalyticsEvents<SpaceAddedEvent, SpaceAddedAnalyticsEvent>
{
    readonly IClock clock;

    public SpaceAddedAnalyticsEventBuilder(
        IClock clock)
    {
        this.clock = clock;
    }
    
    public async Task<IReadOnlyList<SpaceAddedAnalyticsEvent>> Build(SpaceAddedEvent source, CancellationToken cancellationToken)
    {
        // Keeps the method async even though it awaits no real work.
        await Task.CompletedTask;

        return new SpaceAddedAnalyticsEvent[]
        {
            new SpaceAddedAnalyticsEvent(source.PerformedBy, source.SpaceId, clock.GetUtcTime()),
        };
    }
}
