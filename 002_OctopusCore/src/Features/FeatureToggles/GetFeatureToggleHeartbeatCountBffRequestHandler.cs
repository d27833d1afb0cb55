/*
 * Answers a heartbeat count request with a response holding the beat count stream from the
 * injected FeatureToggleHeartbeat, and passes the request's cancellation token on to that stream.
 */
using Octopus.Core.Features.FeatureToggles.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.FeatureToggles;

public class GetFeatureToggleHeartbeatCountBffRequestHandler : IHandleRequest<GetFeatureToggleHeartbeatCountBffRequest, GetFeatureToggleHeartbeatCountBffResponse>
{
    private FeatureToggleHeartbeat featureToggleHeartbeat;

    public GetFeatureToggleHeartbeatCountBffRequestHandler(FeatureToggleHeartbeat featureToggleHeartbeat)
    {
        this.featureToggleHeartbeat = featureToggleHeartbeat;
    }

    public async Task<GetFeatureToggleHeartbeatCountBffResponse> Handle(GetFeatureToggleHeartbeatCountBffRequest request, CancellationToken cancellationToken)
    {
        // Awaits an already completed task only so the async method contains an await; no
        // asynchronous work happens in this handler.
        await Task.CompletedTask;

        return new(featureToggleHeartbeat.GetBeatCountStream(cancellationToken));
    }
}
