/*
 * Reports when the most recent build information event occurred, with the event store scoped to
 * one space or to all space partitions. The lookup keeps only build information created and
 * modified events, orders them newest first and takes the first. The reported value is therefore a
 * nullable timestamp, not a count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Events;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors;

public class LatestBuildInformationEventDateCollector(IReadOnlyDocumentStore<Event, string> eventDocumentStore) : ISpaceTelemetryCollector
{
    /// <summary>
    /// Only these two categories are matched by the query's Contains filter. Adding a category here
    /// widens which events can set the reported date.
    /// </summary>
    static readonly EventCategory[] LatestBuildInformationEventsThatMatter = {
        EventCategory.BuildInformationCreated,
        EventCategory.BuildInformationModified
    };
    public string TelemetryKey => "latestbuildinformationeventdate";

    public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
    {
        var scopedStore = eventDocumentStore.ForSpace(spaceId);
        var latestBuildInformationEventDate = await GetLatestBuildInformationEventDate(scopedStore, cancellationToken);

        return new(TelemetryKey, latestBuildInformationEventDate);
    }

    public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
    {
        var scopedStore = eventDocumentStore.ForAllSpacePartitions();
        var latestBuildInformationEventDate = await GetLatestBuildInformationEventDate(scopedStore, cancellationToken);

        return new(TelemetryKey, latestBuildInformationEventDate);
    }

    static async Task<DateTimeOffset?> GetLatestBuildInformationEventDate(IReadOnlyDocumentStore<Event, string> scopedStore, CancellationToken cancellationToken)
    {
        var latestBuildInformationEvent = await scopedStore
            .Query()
            .Where(q => LatestBuildInformationEventsThatMatter.Contains(q.Category))
            .OrderByDescending(q => q.Occurred)
            .FirstOrDefaultAsync(cancellationToken);

        // When no matching event exists, FirstOrDefaultAsync gives null and the reported value is
        // null.
        return latestBuildInformationEvent?.Occurred;
    }
}
