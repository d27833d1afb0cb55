/*
 * Records creation of a sample project under the name "Sample Project Created". It stores the
 * sample reference Guid as a plain string and the project id in anonymized form.
 */
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;

public class SampleProjectCreatedEvent : UserBehaviouralAnalyticsEvent
{
    public SampleProjectCreatedEvent(UserId userId,
        ProjectId projectId,
        Guid sampleProjectReference,
        DateTimeOffset time
    ) : base("Sample Project Created", userId, time)
    {
        SetEventProperty("Sample Project Reference", sampleProjectReference.ToString());
        SetAnonymizedEventProperty("Project Id", projectId.Value);
    }
}
