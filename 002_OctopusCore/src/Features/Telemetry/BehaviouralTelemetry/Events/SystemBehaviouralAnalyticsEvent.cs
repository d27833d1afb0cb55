/*
 * Base for events raised by the system, carrying only a name and time, no user.
 */
using System;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events
{
    public class SystemBehaviouralAnalyticsEvent(
        string eventName,
        DateTimeOffset time)
        : BehaviouralAnalyticsEvent(eventName, time);
}
