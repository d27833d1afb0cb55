/*
 * Records a user accessing an archived event file. The constructor chains the resource type, file
 * name, created date and byte size onto the event.
 */
using System.Globalization;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;

public class ArchivedEventFileAccessedAnalyticsEvent : UserBehaviouralAnalyticsEvent
{
    public ArchivedEventFileAccessedAnalyticsEvent(string eventName, UserId userId, string fileName, string createdDate, double fileSize, DateTimeOffset time) : base(eventName, userId, time)
    {
        SetEventProperty("Resource Type", "Archived Event File")
            .SetEventProperty("File Name", fileName)
            .SetEventProperty("Created Date", createdDate)
            .SetEventProperty("File Size (bytes)", fileSize.ToString(CultureInfo.InvariantCulture));
    }
}
