/*
 * Records a sign-in as a "Sign In" event carrying only the user id and time.
 */
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;

public class UserSignedInAnalyticsEvent : UserBehaviouralAnalyticsEvent
{
    public UserSignedInAnalyticsEvent(UserId userId,
        DateTimeOffset time): base("Sign In", userId, time){}
}
