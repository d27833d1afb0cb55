/*
 * A space collector that returns many key-value pairs as a dictionary, for one space or for all
 * spaces.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors;

public interface ISpaceTelemetryCollectionCollector : ITelemetryCollector
{
    Task<Dictionary<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken);
    Task<Dictionary<string, object>> CollectForAllSpaces(CancellationToken cancellationToken);
}
