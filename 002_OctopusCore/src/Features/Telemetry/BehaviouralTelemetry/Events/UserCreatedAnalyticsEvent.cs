/*
 * Records a user creation event under the created user's id. The creation timestamp is formatted
 * with ToAmplitudeDateFormat and set as a user property, not an event property.
 */
using Octopus.Core.Extensions;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;

public class UserCreatedAnalyticsEvent : UserBehaviouralAnalyticsEvent
{
    public UserCreatedAnalyticsEvent(DateTimeOffset userCreatedAt, UserId createdUserId,
        DateTimeOffset time) : base("User Created", createdUserId, time) => SetUserProperty("Created Date", userCreatedAt.ToAmplitudeDateFormat());
}
