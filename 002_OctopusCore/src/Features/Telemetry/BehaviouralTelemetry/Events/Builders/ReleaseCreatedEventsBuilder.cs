/*
 * Turns a release-created event into at most one analytics event. Build reloads the release and
 * returns an empty list if it is gone. Otherwise it reports the creator, the build time, the
 * release, project and channel ids, and three counts: selected packages, selected Git resource
 * references, and distinct repository URLs among those references.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Persistence;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources.Releases.Events;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using Octopus.Time;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders;

public class ReleaseCreatedEventsBuilder : IBuildAnalyticsEvents<ReleaseCreatedEventV2, ReleaseCreatedAnalyticsEvent>
{
    readonly IReadOnlyDocumentStore<Release, ReleaseId> releaseDocumentStore;
    readonly IClock clock;

    public ReleaseCreatedEventsBuilder(
        IReadOnlyDocumentStore<Release, ReleaseId> releaseDocumentStore,
        IClock clock)
    {
        this.releaseDocumentStore = releaseDocumentStore;
        this.clock = clock;
    }

    public async Task<IReadOnlyList<ReleaseCreatedAnalyticsEvent>> Build(ReleaseCreatedEventV2 source, CancellationToken cancellationToken)
    {
        // A missing release yields no event rather than an error.
        var release = await releaseDocumentStore.GetOrNullAsync(source.ReleaseId, cancellationToken);
        if (release == null)
            return System.Array.Empty<ReleaseCreatedAnalyticsEvent>();

        // The last count collapses references by RepositoryUrl. For example, three references
        // where two share one URL give counts of 3 and 2.
        return new ReleaseCreatedAnalyticsEvent[]
        {
            new ReleaseCreatedAnalyticsEvent(
                source.CreatedBy,
                clock.GetUtcTime(),
                release.Id,
                release.ProjectId,
                release.ChannelId,
                release.SelectedPackages.Count,
                release.SelectedGitResourceReferences.Count,
                release.SelectedGitResourceReferences
                    .DistinctBy(g => g.RepositoryUrl)
                    .Count()
            ),
        };
    }
}
