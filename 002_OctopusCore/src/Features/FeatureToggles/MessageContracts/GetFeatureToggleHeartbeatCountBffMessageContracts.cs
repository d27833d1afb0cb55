/*
 * Message contracts for a heartbeat count query: a request with no data, and a response that
 * carries heartbeat events as an asynchronous stream.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.FeatureToggles.MessageContracts;

[MessageContract]
public class GetFeatureToggleHeartbeatCountBffRequest : IRequest<GetFeatureToggleHeartbeatCountBffRequest, GetFeatureToggleHeartbeatCountBffResponse>
{
}

[MessageContract]
public class GetFeatureToggleHeartbeatCountBffResponse
{
    public GetFeatureToggleHeartbeatCountBffResponse(IAsyncEnumerable<HeartbeatEvent> events)
    {
        Events = events;
    }

    /// <summary>
    /// Held as an IAsyncEnumerable rather than a list, so events are pulled as the consumer
    /// enumerates them.
    /// </summary>
    [Required]
    public IAsyncEnumerable<HeartbeatEvent> Events { get; set; }
}
