/*
 * Records a new release as a user event named "Release Created". The release, project and channel
 * ids are stored anonymized. The package reference, Git resource reference and unique Git URL
 * counts are converted to strings, so a release with no packages records "0" rather than omitting
 * the property.
 */
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;

public class
    ReleaseCreatedAnalyticsEvent : UserBehaviouralAnalyticsEvent
{
    public ReleaseCreatedAnalyticsEvent(
        UserId userId,
        DateTimeOffset time,
        ReleaseId releaseId,
        ProjectId projectId,
        ChannelId channelId,
        int packageReferenceCount,
        int gitResourceReferenceCount,
        int uniqueGitResourceUrlCount) : base("Release Created",  userId, time)
    {
        SetAnonymizedEventProperty("Release Id", releaseId.Value);
        SetAnonymizedEventProperty("Project Id", projectId.Value);
        SetAnonymizedEventProperty("Channel Id", channelId.Value);
        // The counts are passed as strings here, unlike other events that pass ints directly. As a
        // result, 3 is recorded as "3".
        SetEventProperty("Package Reference Count", packageReferenceCount.ToString());
        SetEventProperty("Git Resource Reference Count", gitResourceReferenceCount.ToString());
        SetEventProperty("Unique Git Resource Url Count", uniqueGitResourceUrlCount.ToString());
    }
}
