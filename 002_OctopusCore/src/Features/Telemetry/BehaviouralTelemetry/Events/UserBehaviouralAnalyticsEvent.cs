/*
 * Base for user-initiated events; it keeps the user's id as a property, separate from the property
 * dictionaries.
 */
using System;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events
{
    public class UserBehaviouralAnalyticsEvent(
        string eventName,
        UserId userId,
        DateTimeOffset time)
        : BehaviouralAnalyticsEvent(eventName, time)
    {
        public UserId UserId { get; } = userId;
    }
}
