/*
 * Anonymous internal health endpoint for hosted servers on GET serverstatus/hosted/internal. It is
 * left out of the API description and returns the mediator's internal health resource.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ServerStatus.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ServerStatus
{
    public class GetServerStatusHostedInternalController : SystemScopedApiController
    {
        private readonly IMediator mediator;

        public GetServerStatusHostedInternalController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("serverstatus/hosted/internal")]
        [AllowAnonymous]
        [ApiExplorerSettings(IgnoreApi = true)]
        public async Task<HostedServerStatusInternalHealthResource?> GetServerStatusHostedInternal(GetServerStatusHostedInternalRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetServerStatusHostedInternalRequest, GetServerStatusHostedInternalResponse>(request, cancellationToken);
            // Unlike the general and external health endpoints, this one sets no status code from
            // the resource, so callers must read the body to judge health. A null resource is
            // passed through unchanged.
            return response.Resource;
        }
    }
}
