/*
 * Anonymous external health check for hosted servers on GET serverstatus/hosted/external. It
 * returns the hosted external health resource from the mediator and answers with status 418 when
 * that resource reports it is unhealthy.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ServerStatus.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.Web.Infrastructure.Authentication;

namespace CalvaDor.Web.Controllers.ServerStatus
{
    public class GetServerStatusHostedExternalController : SystemScopedApiController
    {
        private readonly IMediator mediator;

        public GetServerStatusHostedExternalController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("serverstatus/hosted/external")]
        [SkipAuthentication]
        [AllowAnonymous]
        [ApiExplorerSettings(IgnoreApi = true)]
        public async Task<HostedServerStatusExternalHealthResource?> GetServerStatusHostedExternal(GetServerStatusHostedExternalRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetServerStatusHostedExternalRequest, GetServerStatusHostedExternalResponse>(request, cancellationToken);
            // When IsHealthy is false, the status becomes 418 yet the body is still returned. A
            // healthy result keeps the default 200, so probes can judge health by the status code
            // alone.
            if (!response.Resource.IsHealthy)
            {
                Response.StatusCode = 418;
            }

            return response.Resource;
        }
    }
}
