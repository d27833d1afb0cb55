/*
 * Mirrors releases into the insights release table. On a release-created event it loads the
 * release and adds a new insights record copied from its id, space, project, channel, assembly
 * time and version. On a release-modified event it reloads both the release and its insights
 * record and copies the channel and version across before saving. Either handler logs a warning
 * and stops when the release itself cannot be found.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NodaTime.Extensions;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Model.Insights;
using Octopus.Core.Persistence;
using Octopus.Core.Resources.Releases.Events;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using Serilog;

namespace Octopus.Core.Features.Insights.EventHandlers;

[Endpoint("MessageBusEndpoint")]
public class WhenAReleaseIsCreatedOrUpdatedUpdateTheInsightsReleaseTable :
    IEventuallyHandleEvent<ReleaseCreatedEventV2>,
    IEventuallyHandleEvent<ReleaseModifiedEvent>
{
    readonly IDocumentStore<Model.Projects.Release, ReleaseId> releaseDocumentStore;
    readonly IDocumentStore<InsightsRelease, ReleaseId> insightsReleaseDocumentStore;
    readonly ILogger logger;

    public WhenAReleaseIsCreatedOrUpdatedUpdateTheInsightsReleaseTable(
        IDocumentStore<Model.Projects.Release, ReleaseId> releaseDocumentStore,
        IDocumentStore<InsightsRelease, ReleaseId> insightsReleaseDocumentStore,
        ILogger logger)
    {
        this.releaseDocumentStore = releaseDocumentStore;
        this.insightsReleaseDocumentStore = insightsReleaseDocumentStore;
        this.logger = logger;
    }

    public async Task Handle(ReleaseCreatedEventV2 e, CancellationToken cancellationToken)
    {
        var definition = await releaseDocumentStore.GetOrNullAsync(e.ReleaseId, cancellationToken);
        if (definition == null)
        {
            logger.Warning("Cannot create insights release, Release {ReleaseId} not found", e.ReleaseId);
            return;
        }

        // Assembled is converted to a NodaTime Instant through the NodaTime.Extensions ToInstant,
        // the same conversion the deployment handler uses for task times.
        var insightsRelease = new InsightsRelease(
            definition.Id,
            definition.SpaceId,
            definition.ProjectId,
            definition.ChannelId,
            definition.Assembled.ToInstant(),
            definition.Version);
        await insightsReleaseDocumentStore.Add(insightsRelease, cancellationToken);
    }

    public async Task Handle(ReleaseModifiedEvent e, CancellationToken cancellationToken)
    {
        var release = await releaseDocumentStore.GetOrNullAsync(e.ReleaseId, cancellationToken);
        if (release is null)
        {
            logger.Warning("Cannot update insights release, Release {ReleaseId} not found", e.ReleaseId);
            return;
        }

        // A release with no insights record is skipped rather than created here, so only the
        // created handler adds records.
        var insightsRelease = await insightsReleaseDocumentStore.GetOrNullAsync(e.ReleaseId, cancellationToken);
        if (insightsRelease is null) return;

        // Only the channel and version are refreshed. The version goes through ChangeVersion
        // rather than a plain assignment, while space, project and assembly time keep the values
        // taken at creation.
        insightsRelease.ChannelId = release.ChannelId;
        insightsRelease.ChangeVersion(release.Version);
        await insightsReleaseDocumentStore.Update(insightsRelease, cancellationToken);
    }
}
