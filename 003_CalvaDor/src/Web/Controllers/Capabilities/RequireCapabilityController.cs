/*
 * Checks whether the capability named in the route exists and returns the mediator's reply either
 * way.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Capabilities.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Capabilities
{
    [ApiController]
    public class RequireCapabilityController : SystemScopedApiController
    {
        private readonly IMediator mediator;

        public RequireCapabilityController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("/api/capabilities/{capability}")]
        [AllowAnonymous]
        public async Task<RequireCapabilityResponseV1> RequireCapability(RequireCapabilityRequestV1 request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request(request, cancellationToken);
            // When the capability is missing, the reply is still returned as the body, but status
            // 404 is set directly on the HTTP response so callers can test the status code alone.
            if (!response.Exists) Response.StatusCode = 404;
            return response;
        }
    }
}
