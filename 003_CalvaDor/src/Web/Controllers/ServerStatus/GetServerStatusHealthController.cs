/*
 * Health check for GET serverstatus/health that anyone may call. It fetches a health resource from
 * the mediator and signals trouble through the HTTP status as well as the body.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ServerStatus.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using Swashbuckle.AspNetCore.Annotations;

namespace CalvaDor.Web.Controllers.ServerStatus
{
    public class GetServerStatusHealthController : SystemScopedApiController
    {
        private readonly IMediator mediator;

        public GetServerStatusHealthController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("serverstatus/health")]
        [AllowAnonymous]
        [SwaggerResponse(418, Description = "Indicates that the server is not operating normally")]
        public async Task<ServerStatusHealthResource?> GetServerStatusHealth(GetServerStatusHealthRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetServerStatusHealthRequest, GetServerStatusHealthResponse>(request, cancellationToken);

            // When IsOperatingNormally is false, the status becomes 418 but the resource is still
            // returned, so callers get both a code to test and the details. When it is true, the
            // default 200 stands.
            if (!response.ServerStatusHealth.IsOperatingNormally)
            {
                Response.StatusCode = 418;
            }

            return response.ServerStatusHealth;
        }
    }
}
