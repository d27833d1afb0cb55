/*
 * Counts build information records, either inside one space or across the whole system, and
 * returns the number under a fixed key. Both methods count synchronously through the injected
 * counter and return the number, boxed as object, inside a task that has already completed.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Octopus.Core.Model.Packages;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors;

public class BuildInformationCountCollector : ISpaceTelemetryCollector
{
    readonly ICountDocuments<BuildInformationPersistenceModel, string> buildInformationCounter;

    public BuildInformationCountCollector(ICountDocuments<BuildInformationPersistenceModel, string> buildInformationCounter)
    {
        this.buildInformationCounter = buildInformationCounter;
    }
    
    public string TelemetryKey => "buildinformation";

    [ItemNotNull]
    public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
    {
     // Awaiting a finished task only gives this method its async form. The count below runs
     // synchronously on the caller's thread.
     await Task.CompletedTask;
     return new KeyValuePair<string, object>(TelemetryKey, buildInformationCounter.SpaceWideCount(spaceId));
    }

    [ItemNotNull]
    public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        return new KeyValuePair<string, object>(TelemetryKey, buildInformationCounter.SystemWideCount());
    }
}
