/*
 * Counts channels, either within one space or system-wide, and returns the total under the key
 * "channels" inside an already-completed task.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors;

public class ChannelsCountCollector : ISpaceTelemetryCollector
{
    readonly ICountDocuments<Channel, string> channelsCounter;

    public ChannelsCountCollector(ICountDocuments<Channel, string> channelsCounter)
    {
        this.channelsCounter = channelsCounter;
    }
    
    public string TelemetryKey => "channels";

    [ItemNotNull]
    public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        // SpaceWideCount receives the space id and runs before the method returns, so the task is
        // already complete when handed back.
        return new KeyValuePair<string, object>(TelemetryKey, channelsCounter.SpaceWideCount(spaceId));
    }

    [ItemNotNull]
    public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        // SystemWideCount takes no space filter, so it counts channels in every space.
        return new KeyValuePair<string, object>(TelemetryKey, channelsCounter.SystemWideCount());
    }
}
