/*
 * Records a new space under the event name "Space Created". The anonymized space id is stored
 * twice, as both "Resource Id" and "Space Id", alongside a fixed "Space" resource type.
 */
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;

public class SpaceAddedAnalyticsEvent : UserBehaviouralAnalyticsEvent
{
    public SpaceAddedAnalyticsEvent(UserId userId,
        SpaceId spaceId,
        DateTimeOffset time)
       : base("Space Created", userId, time)
    {
        // The setters return the event, which lets the three properties be set in one chain.
        SetEventProperty("Resource Type", "Space")
            .SetAnonymizedEventProperty("Resource Id", spaceId.Value)
            .SetAnonymizedEventProperty("Space Id", spaceId.Value);
    }
}
