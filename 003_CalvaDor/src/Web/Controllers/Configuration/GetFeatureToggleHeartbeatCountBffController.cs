/*
 * Answers GET heartbeat/count by first awaiting the mediator for a heartbeat-count response, then
 * turning that response's Events into an IResult through the injected SseResultFactory. Unlike the
 * other controllers here, it derives from SystemScopedBffController and returns an IResult rather
 * than a model.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.FeatureToggles.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Web.Infrastructure.Streaming;

namespace CalvaDor.Web.Controllers.Configuration
{
    public class GetFeatureToggleHeartbeatCountBffController : SystemScopedBffController
    {
        private readonly IMediator _mediator;
        private readonly SseResultFactory _sseResultFactory;

        public GetFeatureToggleHeartbeatCountBffController(IMediator mediator, SseResultFactory sseResultFactory)
        {
            _mediator = mediator;
            _sseResultFactory = sseResultFactory;
        }

        [HttpGet("heartbeat/count")]
        public async Task<IResult> GetFeatureToggleHeartbeatCountBff(GetFeatureToggleHeartbeatCountBffRequest request,
            CancellationToken cancellationToken)
        {
            // The mediator call has to finish before Create runs, because the factory needs the
            // response's Events. In this method the cancellation token goes only to this call.
            var response = await _mediator.Request(request, cancellationToken);
            // The events are passed to the factory together with the name "heartbeat", and the
            // IResult it builds is what the client receives.
            return _sseResultFactory.Create(response.Events, "heartbeat");
        }
    }
}
