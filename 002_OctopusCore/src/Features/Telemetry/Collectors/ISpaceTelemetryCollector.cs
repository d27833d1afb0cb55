/*
 * A space collector that returns one key-value pair, for one space or for all spaces. The
 * collection variant returns a whole dictionary instead.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors;

public interface ISpaceTelemetryCollector : ITelemetryCollector
{
    Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken);
    Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken);
}
