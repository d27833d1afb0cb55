/*
 * Analytics event named "Trial Requested" for the given user and time. It carries the feature name
 * as its "Feature Name" property.
 */
using System;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.FeatureTrial;

public class TrialRequestedAnalyticsEvent : UserBehaviouralAnalyticsEvent
{
    public TrialRequestedAnalyticsEvent(string featureName, UserId userId, DateTimeOffset time) : base("Trial Requested", userId, time)
    {
        SetEventProperty("Feature Name", featureName);
    }
}
